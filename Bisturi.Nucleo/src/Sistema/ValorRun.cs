namespace Bisturi.Nucleo.Sistema;

/// <summary>Un valor de registro ligado a un programa de arranque.</summary>
public sealed record ValorRun(string Nombre, string Valor);
