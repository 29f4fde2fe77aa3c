namespace Bisturi.Nucleo.Herramientas.Arranque;

/// <summary>Resumen liviano de una vuelta de servicios del usuario.</summary>
/// <param name="Prendidos">Cuántos servicios se prendieron en esta vuelta.</param>
/// <param name="YaEstaban">Cuántos ya estaban corriendo (sin tocar).</param>
/// <param name="Fallaron">Cuántos no se pudieron prender.</param>
/// <param name="Total">Total de servicios configurados en el catálogo.</param>
public sealed record VueltaArranque(int Prendidos, int YaEstaban, int Fallaron, int Total);
