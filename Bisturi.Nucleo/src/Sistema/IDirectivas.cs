/*
 * Handles Pol bytes per ambito and the gpt.ini text through read, write, copy and delete calls.
 * Both reads can return null.
 */
namespace Bisturi.Nucleo.Sistema
{
    public interface IDirectivas
    {
        byte[]? LeerPol(string ambito);
        void EscribirPol(string ambito, byte[] bytes);
        void BorrarPol(string ambito);
        bool CopiarPol(string ambito, string destino);
        string? LeerGptIni();
        void EscribirGptIni(string texto);
        bool CopiarGptIni(string destino);
        bool GpeditAbierto();
    }
}
