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
    public required IComponentes Componentes { get; init; }
    public required IAdaptadores Adaptadores { get; init; }
    public required IEnergia Energia { get; init; }
    public required IDirectivas Directivas { get; init; }
    public required IDnsSistema Dns { get; init; }
    public required IMemoriaSistema Memoria { get; init; }
    public required IAvisos Avisos { get; init; }
    public required IAppsWin32 AppsWin32 { get; init; }
    /// <summary>Lo que el administrador no puede hacer y se hace como SYSTEM.</summary>
    public required IComoSistema ComoSistema { get; init; }
}
