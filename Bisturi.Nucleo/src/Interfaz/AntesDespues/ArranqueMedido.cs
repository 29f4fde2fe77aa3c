namespace Bisturi.Nucleo.Interfaz.AntesDespues;

/// <summary>
/// Medición del tiempo que tarda preparar la interfaz al abrir.
/// </summary>
/// <param name="UltimoMs">Milisegundos de la vuelta medida ahora.</param>
/// <param name="PromedioMs">Promedio de las guardadas; <c>null</c> si no hay.</param>
/// <param name="Fecha">Instante en que la vuelta se midió; <c>null</c> si no se indica.</param>
public sealed record ArranqueMedido(
    long UltimoMs, long? PromedioMs = null, string? Fecha = null);
