namespace Bisturi.Nucleo.Interfaz.Asistente;

/// <summary>
/// Capa pura de presentación. Solo <see cref="LineaResumen"/>, banderas y conteos.
/// </summary>
public sealed record ResumenPlan(IReadOnlyList<LineaResumen> Lineas, bool Reiniciar, int Problemas, bool HayAntesDespues);
