/*
 * Reads JSON records for a Contexto, with optional phase and depth, and compares two readings into
 * strings.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Corridas;

public interface ISaludMotor
{
    IReadOnlyList<JsonObject> Leer(Contexto contexto, string? fase = null, bool profundo = false);

    IReadOnlyList<string> Comparar(IReadOnlyList<JsonObject> antes, IReadOnlyList<JsonObject> despues);
}
