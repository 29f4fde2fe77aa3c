/*
 * One parameterless Medir call that returns a MedicionRaw.
 */
using Bisturi.Nucleo.Interfaz.AntesDespues;

namespace Bisturi.Nucleo.Interfaz;

public interface IMedidor
{
    MedicionRaw Medir();
}
