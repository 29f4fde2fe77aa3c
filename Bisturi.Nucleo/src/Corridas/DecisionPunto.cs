using System.Collections.Generic;
using System.Linq;
namespace Bisturi.Nucleo.Corridas;
/// <summary>Resultado de pedir un punto de restauración.</summary>
public sealed record ResultadoPuntoRestauracion(string Estado, string Detalle);
/// <summary>
/// Qué contar de la creación de un punto de restauración. Si Windows falla y no había ningún punto
/// previo, el punto queda en desactivado en lugar de contarse como error.
/// </summary>
public static class DecisionPunto
{
    /// <summary>
    /// Compares restore-point sequence numbers taken before and after the request; "ultimo" is only
    /// used to name the previous point when the request was refused as too recent.
    /// </summary>
    public static ResultadoPuntoRestauracion Decidir(IReadOnlyCollection<uint> antes,
        IReadOnlyCollection<uint> despues, string descripcion, string error, string ultimo = null)
    {
        // A Windows error with no earlier point reads as protection turned off, not as a failure;
        // with earlier points it is reported as a plain error.
        if (error != null)
            return antes.Count == 0
                ? new ResultadoPuntoRestauracion("desactivado",
                    "Windows no pudo crearlo (la protección del sistema parece apagada): " + error)
                : new ResultadoPuntoRestauracion("error", error);
        // Any sequence number in "despues" that is absent from "antes" counts as a new point,
        // whatever else changed.
        if (despues.Any(s => !antes.Contains(s))) return new ResultadoPuntoRestauracion("creado", descripcion);
        // Nothing new, but points already existed, so the request was refused by the 24-hour
        // limit.
        if (antes.Count > 0)
            return new ResultadoPuntoRestauracion("reciente",
                ultimo is { Length: > 0 }
                    ? "Windows sólo permite uno cada 24 h; el último es \"" + ultimo + "\""
                    : "Windows sólo permite uno cada 24 h");
        // No error, nothing new and no earlier point: protection is assumed to be off.
        return new ResultadoPuntoRestauracion("desactivado",
            "Windows no creó ninguno: la protección del sistema parece apagada");
    }
}
