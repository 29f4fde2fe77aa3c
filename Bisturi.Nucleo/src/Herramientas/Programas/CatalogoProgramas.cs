/*
 * Loads the program catalog JSON, by default from data/programas.json under the given root, into a
 * category object and a read-only list of program entries.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Herramientas.Programas;

/// <summary>data/programas.json: categorías con colores y la lista de programas.</summary>
public sealed class CatalogoProgramas(JsonObject categorias, IReadOnlyList<ProgramaCatalogo> programas)
{
    public JsonObject Categorias { get; } = categorias;
    public IReadOnlyList<ProgramaCatalogo> Programas { get; } = programas;

    public static CatalogoProgramas Cargar(string raiz, string? ruta = null)
    {
        var arch = ruta ?? System.IO.Path.Combine(raiz, "data", "programas.json");
        var raw = Json.LeerArchivo(arch);

        // A missing or non-object categorias node becomes an empty object.
        JsonObject cats = raw.Nodo("categorias") as JsonObject ?? [];
        var lista = new List<ProgramaCatalogo>();
        // Non-object items in programas are skipped.
        lista.AddRange(raw.Lista("programas").OfType<JsonObject>().Select(o => new ProgramaCatalogo(o)));
        return new CatalogoProgramas(cats, lista.AsReadOnly());
    }
}
