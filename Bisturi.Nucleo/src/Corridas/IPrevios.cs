/*
 * Two queries over a Contexto that return JSON object lists; DesviosFabrica also takes salud.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Corridas;

public interface IPrevios
{
    IReadOnlyList<JsonObject> Buscar(Contexto contexto);

    IReadOnlyList<JsonObject> DesviosFabrica(Contexto contexto, IReadOnlyList<JsonObject> salud);
}
