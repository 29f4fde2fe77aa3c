namespace Bisturi.Nucleo.Interfaz.AntesDespues;

/// <summary>
/// Los textos de la imagen ANTES → DESPUÉS.
/// </summary>
/// <param name="Titulo">La línea grande.</param>
/// <param name="Subtitulo">Línea secundaria, o <c>null</c>.</param>
/// <param name="Pie">El pie de la imagen.</param>
/// <param name="Web">El título para la tarjetita de la web.</param>
public sealed record TextosImagenAntesDespues(
    string Titulo, string? Subtitulo, string Pie, string Web);
