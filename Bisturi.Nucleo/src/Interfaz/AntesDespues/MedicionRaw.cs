namespace Bisturi.Nucleo.Interfaz.AntesDespues;

/// <summary>
/// Lo que se anota de una medición en bruto.
/// </summary>
/// <param name="Apps">Cantidad de apps.</param>
/// <param name="ServiciosAuto">Cantidad de servicios automáticos.</param>
/// <param name="Tareas">Cantidad de tareas programadas.</param>
/// <param name="LibreBytes">Memoria libre, en bytes.</param>
/// <param name="Procesos">Cantidad de procesos.</param>
/// <param name="Fecha">Instante en que se anotó.</param>
public sealed record MedicionRaw(
    long? Apps = null,
    long? ServiciosAuto = null,
    long? Tareas = null,
    long? LibreBytes = null,
    long? Procesos = null,
    string? Fecha = null);
