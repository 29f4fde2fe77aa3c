namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// La plataforma sobre la que trabaja la sesión: cada parte del sistema que el núcleo lee o cambia.
/// En Windows la arma <c>Bisturi.Windows</c>; fuera de Windows, el equipo simulado.
/// </summary>
public sealed class SistemaWindows
{
    public required IRegistro Registro { get; init; }
    public required IServicios Servicios { get; init; }
    public required ITareas Tareas { get; init; }
    public required IProcesos Procesos { get; init; }
    public required IEquipo Equipo { get; init; }
    public required IDirectivas Directivas { get; init; }
    /// <summary>Lo que el administrador no puede hacer y se hace como SYSTEM.</summary>
    public required IComoSistema ComoSistema { get; init; }

    // Las partes que usan los proveedores del catálogo, la app y las herramientas: Windows las da
    // todas; el equipo simulado da las que usan los modos del catálogo (Componentes, AppsWin32,
    // Adaptadores, Energia, Dns y Memoria), no los avisos.
    public IComponentes Componentes { get; init; } = null!;
    public IAdaptadores Adaptadores { get; init; } = null!;
    public IEnergia Energia { get; init; } = null!;
    public IDnsSistema Dns { get; init; } = null!;
    public IMemoriaSistema Memoria { get; init; } = null!;
    public IAvisos Avisos { get; init; } = null!;
    public IAppsWin32 AppsWin32 { get; init; } = null!;
}
