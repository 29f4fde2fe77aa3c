namespace Bisturi.Nucleo.Interfaz.AntesDespues;

/// <summary>
/// Una métrica numérica con su valor de antes y de después.
/// </summary>
/// <param name="Clave">Identificador interno de la métrica.</param>
/// <param name="Etiqueta">Nombre para leer de la métrica.</param>
/// <param name="Antes">Valor de antes, en la unidad de la métrica.</param>
/// <param name="Despues">Valor de después, en la misma unidad.</param>
/// <param name="TxtAntes">Lo que se escribe de antes.</param>
/// <param name="TxtDespues">Lo que se escribe de después.</param>
/// <param name="Pct">Cuánto mejora o cuánto cae, en tanto por ciento, o
/// <c>null</c> si no hay con qué comparar.</param>
/// <param name="TxtPct">El porcentaje escrito.</param>
/// <param name="Mejora">Si mejoró; <c>null</c> si
/// no hay con qué compararlo.</param>
public sealed record FilaAntesDespues(
    string Clave, string Etiqueta,
    double Antes, double Despues,
    string TxtAntes, string TxtDespues,
    int? Pct, string? TxtPct, bool? Mejora);
