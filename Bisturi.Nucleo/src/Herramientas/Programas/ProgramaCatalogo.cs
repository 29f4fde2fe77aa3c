using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Herramientas.Programas;

/// <summary>Un programa del catálogo (data/programas.json).</summary>
public sealed class ProgramaCatalogo(JsonObject datos)
{
    public JsonObject Datos { get; } = datos;

    public string Id => Datos.Cad("id");
    public string Nombre => Datos.Cad("nombre");
    public string Categoria => Datos.Cad("categoria");
    public string Editor => Datos.Cad("editor");
    public string Web => Datos.Cad("web");

    /// <summary>Id en winget y fuente. Puede estar vacío si no está en winget.</summary>
    public string WingetId => Datos.Nodo("winget")?.Cad("id") ?? "";
    /// <summary>
    /// When the "winget" block is missing the source falls back to "winget", while the id falls
    /// back to empty.
    /// </summary>
    public string WingetFuente => Datos.Nodo("winget")?.Cad("fuente", "winget") ?? "winget";

    /// <summary>Bloque "deteccion"; null si no hay.</summary>
    public System.Text.Json.Nodes.JsonNode? Deteccion => Datos.Nodo("deteccion");
}
