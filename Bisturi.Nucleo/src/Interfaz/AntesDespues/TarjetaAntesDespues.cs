namespace Bisturi.Nucleo.Interfaz.AntesDespues;

/// <summary>
/// La ficha de un arreglo ANTES → DESPUÉS.
/// </summary>
/// <param name="Filas">Una por cada métrica que se midió.</param>
/// <param name="Titulo">El titular grande.</param>
/// <param name="Subtitulo">Texto secundario, o <c>null</c>.</param>
/// <param name="Hubo">Si hubo con qué comparar.</param>
/// <param name="FaltaReiniciar">Si hace falta reiniciar para ver el efecto completo.</param>
/// <param name="Fecha">Instante de la ficha, o <c>null</c>.</param>
public sealed record TarjetaAntesDespues(
    IReadOnlyList<FilaAntesDespues> Filas,
    string Titulo,
    string? Subtitulo,
    bool Hubo,
    bool FaltaReiniciar,
    string? Fecha);
