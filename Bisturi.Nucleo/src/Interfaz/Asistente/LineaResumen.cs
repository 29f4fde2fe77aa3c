namespace Bisturi.Nucleo.Interfaz.Asistente;

/// <summary>Línea del resumen de aplicación: el texto, un glifo al margen y su tono.</summary>
/// <param name="Texto">Texto de la línea.</param>
/// <param name="Glifo">Glifo a su izquierda.</param>
/// <param name="Tono">Tono de la línea.</param>
/// <param name="Detalle">Detalle de la línea.</param>
public sealed record LineaResumen(string Texto, string Glifo, string Tono, string Detalle = "");
