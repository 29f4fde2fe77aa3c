using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;

namespace Bisturi.Nucleo.Licencia;

/// <summary>
/// Dice qué parte del programa es Pro y cuál es gratis, qué items van en cada
/// página y qué items marca cada nivel de Quita Bloatware.
/// </summary>
public sealed class ReglasPro
{
    /// <summary>
    /// Order sets how levels nest: a level includes every level with a lower index here.
    /// </summary>
    private static readonly string[] OrdenDebloat = ["seguro", "recomendado", "fuerte"];

    private readonly string _raiz;
    private readonly string _dirApp;
    private Dictionary<string, string>? _mapaPaginas;   // el armado desde subgrupos.json
    private JsonNode? _paginas;          // la reubicación manual por paginas.json
    private JsonNode? _debloat;

    /// <summary>Los datos crudos (para quien quiera leer algo más).</summary>
    public JsonNode Datos { get; }

    public ReglasPro(string raiz, string? dirApp = null)
    {
        _raiz = raiz;
        _dirApp = dirApp ?? Path.Combine(raiz, "App");
        string ruta = Path.Combine(raiz, "data", "pro.json");
        // With no pro.json, empty defaults are used so Cad and Lista read "" or nothing; a file
        // that cannot be parsed ends up as an empty object.
        Datos = File.Exists(ruta)
            ? Json.LeerArchivo(ruta) ?? new JsonObject()
            : new JsonObject() { ["reglas"] = new JsonArray(), ["funciones"] = new JsonObject(), ["tienda_url"] = string.Empty, ["paginas_pro"] = new JsonArray() };
    }

    public string TiendaUrl => Datos.Cad("tienda_url");

    /// <summary>Ya casi todo es gratis: ninguna función es Pro (política nueva).</summary>
    public bool FuncionEsPro(string funcion) => false;

    /// <summary>Ya casi todo es gratis: ningún item es Pro (política nueva).</summary>
    public bool ItemEsPro(Item item, string? pagina = null) => false;

    /// <summary>Los ids de items que se pueden llevar a la llave ahora mismo; ninguno.</summary>
    public IReadOnlyList<string> IdsCifrables(System.Collections.Generic.IEnumerable<Item> items)
        => System.Array.Empty<string>();

    /// <summary>
    /// Los items que marca un nivel de Quita Bloatware y los anteriores (cada
    /// nivel incluye el de abajo). Lee data/debloat.json.
    /// </summary>
    public System.Collections.Generic.HashSet<string> IdsDebloat(string nivel)
    {
        // Read once and cached; if the file is missing it stays null and is checked again on every
        // call.
        _debloat ??= File.Exists(Path.Combine(_raiz, "data", "debloat.json"))
            ? Json.LeerArchivo(Path.Combine(_raiz, "data", "debloat.json"))
            : null;
        // An unknown level gives -1, and any level id that is also not in OrdenDebloat gives -1
        // too, so both still match each other.
        int tope = System.Array.IndexOf(OrdenDebloat, nivel);
        var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (JsonNode? n in _debloat.Lista("niveles"))
        {
            string id = n.Cad("id");
            // For example, "recomendado" (1) takes levels "seguro" and "recomendado" but skips
            // "fuerte" (2).
            if (System.Array.IndexOf(OrdenDebloat, id) > tope) continue;
            foreach (string i in n.ListaCad("items")) ids.Add(i);
            foreach (JsonNode? g in n.Lista("grupos"))
            foreach (string i in g.ListaCad("items").Concat(g.ListaCad("complementos")))
                ids.Add(i);
        }
        return ids;
    }

    /// <summary>
    /// La página de la navegación de un item.
    /// Orden: lo armado desde subgrupos.json manda; si no lo nombra, paginas.json
    /// (ids, un prefijo o la categoría); si nada calza, "aspecto".
    /// </summary>
    public string PaginaDe(Item item)
    {
        _mapaPaginas ??= ArmarMapaPaginas();
        // The subgroup map overrides every other rule; lookups ignore case.
        if (_mapaPaginas.TryGetValue(item.Id, out string? manual)) return manual;

        _paginas ??= Json.LeerArchivo(Path.Combine(_dirApp, "paginas.json"));
        foreach (JsonNode? r in _paginas.Lista("reubicar"))
        {
            // Listed ids are compared ignoring case, but the prefix check below is case-sensitive.
            if (r.ListaCad("ids").Contains(item.Id, System.StringComparer.OrdinalIgnoreCase))
                return r.Cad("pagina");
            string prefijo = r.Cad("prefijo");
            if (prefijo.Length > 0 && item.Id.StartsWith(prefijo, System.StringComparison.Ordinal))
                return r.Cad("pagina");
        }
        string cat = item.Categoria;
        // Pages are checked in file order; the first page whose categories include the item's
        // category wins.
        foreach (JsonNode? p in _paginas.Lista("paginas"))
        {
            if (p.ListaCad("categorias")
                 .Contains(cat, System.StringComparer.OrdinalIgnoreCase))
                return p.Cad("id");
        }
        return "aspecto";
    }

    /// <summary>
    /// El mapa de cada item-id a su página, sacado de subgrupos.json: los items de
    /// cada página y, por cada item ya ubicado, los de su paquete.
    /// </summary>
    private Dictionary<string, string> ArmarMapaPaginas()
    {
        var mapa = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        string subgrupos = Path.Combine(_dirApp, "subgrupos.json");
        if (!File.Exists(subgrupos)) return mapa;
        JsonNode? doc = Json.LeerArchivo(subgrupos);

        if (doc.Nodo("paginas") is JsonObject sg)
        {
            foreach (KeyValuePair<string, JsonNode?> pg in sg)
                foreach (JsonNode? g in pg.Value as JsonArray ?? new JsonArray { pg.Value?.DeepClone() })
                    foreach (string id in g.ListaCad("items"))
                        mapa[id] = pg.Key;
        }
        // Packages run after all pages, so a package's members follow the page of their head item
        // and overwrite any page they were given earlier.
        if (doc.Nodo("paquetes") is JsonObject pq)
        {
            foreach (KeyValuePair<string, JsonNode?> p in pq)
                if (mapa.TryGetValue(p.Key, out string? dest))
                    foreach (JsonNode? k in p.Value as JsonArray ?? new JsonArray { p.Value?.DeepClone() })
                        mapa[k.ComoTexto()] = dest;
        }
        return mapa;
    }
}
