/*
 * Contract with one parameterless Leer call that returns a JsonNode.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Corridas;

public interface IEstadoActualizaciones
{
    JsonNode Leer();
}
