namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>
/// Lo que viene de mirar el archivito de resultado de la actualización: Bien si
/// se instaló; cuando falla, Titulo y Mensaje traen qué escribirle a la persona
/// y Reintentar dice si conviene volver a probar.
/// </summary>
public sealed record AvisoResultadoActualizacion(bool Bien, string Titulo,
    string Mensaje, bool Reintentar = false);
