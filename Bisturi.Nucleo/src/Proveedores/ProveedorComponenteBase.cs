namespace Bisturi.Nucleo.Proveedores;

using Bisturi.Nucleo.Sistema;

/// <summary>Base de los proveedores de componentes de Windows (DISM, apps): dan acceso a los componentes y a las apps Win32 de la sesión, y al resultado que pide reinicio.</summary>
public abstract class ProveedorComponenteBase<TEstado>(Sesion sesion) : ProveedorBase<TEstado> where TEstado : class
{
    protected Sesion Sesion { get; } = sesion;
    protected IComponentes Componentes => Sesion.Sistema.Componentes;
    protected IAppsWin32 AppsWin32 => Sesion.Sistema.AppsWin32;

    /// <summary>¿El estado actual del componente o aplicación es alguno de estos?</summary>
    protected static bool En(string? estado, params string[] estados) => estado is not null && estados.Contains(estado, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared result for DISM strategies, signalling a reboot is needed.
    /// </summary>
    protected static readonly ResultadoEstrategia PideReinicio = new(null, true, false);
}
