/*
 * Reads a service by name and sets its start mode through sc, an API or the registry. It also
 * stops or starts a service, returning a bool, with tiempoSeg defaulting to 20.
 */
namespace Bisturi.Nucleo.Sistema
{
    public interface IServicios
    {
        EstadoServicioRaw Leer(string nombre);
        void InicioSc(string nombre, string inicio);
        void InicioApi(string nombre, string inicio);
        void InicioRegistro(string nombre, string inicio);
        bool Detener(string nombre, int tiempoSeg = 20);
        bool Iniciar(string nombre, int tiempoSeg = 20);
    }
}
