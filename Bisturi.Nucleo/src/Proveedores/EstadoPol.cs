using Bisturi.Nucleo.Directivas;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Lo que leímos del <c>Registry.pol</c> efectivo: si no pudo leerse
/// (<see cref="Error"/>), o las entradas relevantes y el efectivo que
/// resulta de ellas. Solo comunica lo que la directiva de grupo manda
/// sobre EditionFlags.
/// </summary>
/// <param name="Legible">si el fichero se leyó y las entradas son válidas</param>
/// <param name="Error">por qué no se leyó, o "" si sí</param>
/// <param name="Relevantes">las entradas que la GPO gobierna sobre EditionFlags</param>
/// <param name="Efectivo">el efectivo de Tier2, si figura; si no, uno vacío</param>
public sealed record EstadoPol(
    bool Legible,
    string Error,
    IReadOnlyList<EntradaPol> Relevantes,
    EfectivoPol Efectivo);
