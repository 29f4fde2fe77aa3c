using Bisturi.Nucleo.Energia;
using Bisturi.Nucleo.Proveedores;

namespace Bisturi.Windows;

/// <summary>
/// Takes all power behaviour from its base class; it adds only the context property.
/// </summary>
public sealed class EnergiaWindows : EnergiaPowercfg
{
    public Sesiones Contexto { get; }
}
