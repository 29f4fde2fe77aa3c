namespace Bisturi.Nucleo.Herramientas.Juegos;

/// <summary>
/// Perfil de optimizacion de un juego/lanzador. Es un registro inmutable.
/// </summary>
public sealed record PerfilJuego(
    string Nombre,
    string RutaExe,
    string Origen,
    bool GpuAlta,
    bool SinPowerThrottling,
    PrioridadJuego PrioridadCpu,
    bool Personalizado)
{
    /// <summary>
    /// True when at least one tweak applies; Personalizado, Origen and paths never count, so a
    /// profile with only Normal and both flags false has nothing to apply.
    /// </summary>
    public bool TieneOptimizaciones =>
        GpuAlta || SinPowerThrottling || PrioridadCpu != PrioridadJuego.Normal;
}
