/*
 * Two parameterless hooks, LimpiarCaches and LimpiarRestosSistema, that return nothing.
 */
namespace Bisturi.Nucleo.Corridas;

public interface IGanchosCorrida
{
    void LimpiarCaches();

    void LimpiarRestosSistema();
}
