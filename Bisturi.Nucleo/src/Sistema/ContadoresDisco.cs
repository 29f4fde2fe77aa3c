namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// Los contadores SMART que el disco reporta, cada uno opcional.
/// </summary>
public sealed record ContadoresDisco(
    double? Desgaste,
    double? Temp,
    double? TempMax,
    double? LecturaErr,
    double? LecturaNoCorr,
    double? EscrituraErr,
    double? EscrituraNoCorr,
    double? Horas);
