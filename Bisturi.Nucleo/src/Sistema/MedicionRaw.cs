namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// Recuentos de la toma de mediciones de <c>diagnosticar.ps1 -Json</c> y su fecha.
/// </summary>
/// <param name="Apps">Apps abiertas.</param>
/// <param name="ServiciosAuto">Servicios ajenos en arranque automático.</param>
/// <param name="Tareas">Tareas programadas.</param>
/// <param name="LibreBytes">Bytes libres del disco del sistema, o <see langword="null"/> si no se pudo medir.</param>
/// <param name="Procesos">Procesos contados en la toma, o <see langword="null"/> si no se pudo medir.</param>
/// <param name="Fecha">Fecha de la medición, o <see langword="null"/> si no se pudo medir.</param>
public sealed record MedicionRaw(
    int? Apps,
    int? ServiciosAuto,
    int? Tareas,
    ulong? LibreBytes,
    int? Procesos,
    string? Fecha);
