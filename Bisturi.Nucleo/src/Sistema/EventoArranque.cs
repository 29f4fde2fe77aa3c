namespace Bisturi.Nucleo.Sistema;

/// <summary>Un inicio del sistema, con su duracion y su fecha.</summary>
public sealed record EventoArranque(double BootTimeMs, DateTime Fecha);
