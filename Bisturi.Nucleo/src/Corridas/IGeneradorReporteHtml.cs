/*
 * Turns a JsonObject informe into a string through Generar.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Corridas;

public interface IGeneradorReporteHtml
{
    string Generar(JsonObject informe);
}
