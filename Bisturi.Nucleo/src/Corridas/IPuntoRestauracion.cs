/*
 * Crear takes a description string and returns a ResultadoPuntoRestauracion.
 */
namespace Bisturi.Nucleo.Corridas;

public interface IPuntoRestauracion
{
    ResultadoPuntoRestauracion Crear(string descripcion);
}
