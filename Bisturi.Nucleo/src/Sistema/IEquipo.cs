/*
 * Machine queries: admin check, process and interactive users, whether a hive is loaded for a sid,
 * path existence, variable expansion and the computer name.
 */
namespace Bisturi.Nucleo.Sistema
{
    public interface IEquipo
    {
        bool EsAdmin();
        UsuarioSistema UsuarioProceso();
        UsuarioSistema UsuarioInteractivo();
        bool HiveUsuarioCargado(string sid);
        bool ExisteRuta(string ruta);
        string ExpandirVariables(string texto);
        string NombreEquipo();
    }
}
