namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// El estado de arranque de un servicio.
/// </summary>
/// <param name="Nombre">Nombre corto del servicio.</param>
/// <param name="Inicio">Modo de arranque.</param>
/// <param name="Codigo">Código de arranque del servicio.</param>
/// <param name="Diferido">Inicio automático diferido.</param>
/// <param name="Estado">Estado del servicio.</param>
/// <param name="Tipo">Tipo del servicio.</param>
/// <param name="Triggers">Si el servicio arranca por desencadenadores.</param>
public sealed record EstadoServicioRaw(
    string? Nombre,
    string? Inicio,
    int Codigo,
    bool Diferido,
    string? Estado,
    int Tipo,
    bool Triggers);
