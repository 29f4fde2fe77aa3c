/*
 * Loads the app's page, subgroup and title catalogs from JSON and answers where each item is shown
 * and what text it uses. The constructor reads the three files once and builds the item-to-page
 * map, the risk set, the package lists and the simple titles; the query methods only read that
 * state afterwards. An item's page comes from the direct map first, then from the relocation
 * rules, then from the page category lists. A separate helper appends app-side exceptions to a log
 * file.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Un subgrupo de una página: id, datos, lista de Items y banderas.</summary>
public sealed record Subgrupo(string Id, JsonNode Datos, IReadOnlyList<string> Items, bool Riesgo, bool Esencial);

/// <summary>Carga paginas.json, subgrupos.json y titulos.json.</summary>
public sealed class CatalogoApp
{
    public JsonNode Paginas { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<Subgrupo>> SubgruposPorPagina { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Paquetes { get; }
    public IReadOnlyDictionary<string, JsonNode> TitulosSimples { get; }

    /// <summary>
    /// Maps item id to page id. Writes overwrite earlier ones, so an item listed in two subgroups
    /// ends up on the last page read, and package members are reassigned after the subgroups.
    /// </summary>
    private readonly Dictionary<string, string> _mapa = new(StringComparer.Ordinal);
    private readonly HashSet<string> _riesgo = new(StringComparer.Ordinal);

    public CatalogoApp(string dirApp)
    {
        // A null result from paginas.json or subgrupos.json aborts construction, while
        // titulos.json below may be null and simply leaves the simple titles empty.
        Paginas = Json.LeerArchivo(Path.Combine(dirApp, "paginas.json"))
            ?? throw new InvalidDataException("paginas.json está vacío.");
        var sub = Json.LeerArchivo(Path.Combine(dirApp, "subgrupos.json"))
            ?? throw new InvalidDataException("subgrupos.json está vacío.");

        var porPagina = new Dictionary<string, IReadOnlyList<Subgrupo>>(StringComparer.Ordinal);
        if (sub.Nodo("paginas") is JsonObject bloque)
        {
            foreach (var (id, nodo) in bloque)
            {
                // A page entry may be a single subgroup object or an array of them. A single
                // object is wrapped so both shapes yield a list.
                var nodos = nodo is JsonArray arr ? arr.ToList() : [nodo!];
                var grupos = nodos.Select(g => new Subgrupo(
                    g.Cad("id"), g, g.ListaCad("items"), g.Bool("riesgo"), g.Bool("esencial"))).ToList();
                porPagina[id!] = grupos;
                foreach (var g in grupos)
                    foreach (var itemId in g.Items)
                    {
                        _mapa[itemId] = id!;
                        if (g.Riesgo) _riesgo.Add(itemId);
                    }
            }
        }
        SubgruposPorPagina = porPagina;

        var pq = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (sub.Nodo("paquetes") is JsonObject bloquePq)
            foreach (var (id, nodo) in bloquePq)
                pq[id!] = (nodo is JsonArray arr ? arr.ToList() : [nodo!])
                    .Select(x => x.ComoTexto()).ToList();
        Paquetes = pq;

        // Los miembros de un paquete van a la página de su ítem principal, si este tiene una.
        foreach (var (paq, miembros) in pq)
            if (_mapa.TryGetValue(paq, out var pagina))
                foreach (var m in miembros) _mapa[m] = pagina;

        var simples = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        // Null title nodes are skipped, so an id with a null title gets no simple title.
        if (Json.LeerArchivo(Path.Combine(dirApp, "titulos.json")) is { } titulos
            && titulos.Nodo("titulos") is JsonObject bloqueT)
            foreach (var (id, nodo) in bloqueT)
                if (nodo is not null) simples[id!] = nodo;
        TitulosSimples = simples;
    }

    public bool EnRiesgo(string id) => _riesgo.Contains(id);

    /// <summary>Página de cada item (subgrupos + paquetes). Solo lectura.</summary>
    public IReadOnlyDictionary<string, string> MapaPaginas => _mapa;

    /// <summary>Regla de reubicación que cubre el ítem, si la hay (por ids o prefijo).</summary>
    public JsonNode? Reubicacion(Item item)
    {
        // Rules are checked in file order and the first match wins. Within a rule the explicit id
        // list is tested before the prefix. An empty prefix is skipped because it would match
        // every id.
        foreach (var r in Paginas.Lista("reubicar"))
        {
            if (r.ListaCad("ids").Contains(item.Id)) return r;
            var pre = r.Cad("prefijo");
            if (pre.Length > 0 && item.Id.StartsWith(pre, StringComparison.Ordinal)) return r;
        }
        return null;
    }

    public string CategoriaVista(Item item)
    {
        var r = Reubicacion(item);
        // The rule's category is used only if it is non-empty. Otherwise the item's own category
        // applies, defaulting to "otros".
        return r != null && r.Cad("categoria").Length > 0 ? r.Cad("categoria") : item.Datos.Cad("categoria", "otros");
    }

    public string PaginaDe(Item item)
    {
        // Resolution order is the direct map, then the page of a relocation rule, then the first
        // page whose categories list contains the item's category, and finally "aspecto".
        if (_mapa.TryGetValue(item.Id, out var directo)) return directo;
        if (Reubicacion(item) is JsonNode r) return r.Cad("pagina");
        var cat = item.Categoria;
        foreach (var p in Paginas.Lista("paginas"))
            if (p.ListaCad("categorias").Contains(cat)) return p.Cad("id");
        return "aspecto";
    }

    public string NombreCategoria(string categoria, Textos textos)
    {
        if (Paginas.Nodo("categorias").Nodo(categoria) is { } info) return textos.DeIdioma(info, "");
        // Without a catalog entry the raw id is capitalized, for example "red" becomes "Red".
        return categoria.Length == 0 ? "" : char.ToUpperInvariant(categoria[0]) + categoria[1..];
    }

    public string? TituloSimple(string id, Textos textos)
    {
        if (!TitulosSimples.TryGetValue(id, out var t)) return null;
        var s = textos.DeIdioma(t);
        // An empty translation becomes null, so callers can fall back to other text.
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>Texto directo del Item en el idioma activo; si falta, cae al castellano del Datos.</summary>
    public string TextoItem(Item item, string campo, Textos textos, bool tecnico = false)
    {
        // The simple title applies only to the non-technical "titulo" field. After that, a field
        // under the active language's node is tried, where blank counts as missing. The last
        // fallback is the field at the root of Datos.
        if (campo == "titulo" && !tecnico && TituloSimple(item.Id, textos) is { } simple) return simple;
        if (textos.Idioma != "es")
        {
            var t = item.Datos.Nodo(textos.Idioma).Cad(campo);
            if (!string.IsNullOrWhiteSpace(t)) return t;
        }
        return item.Datos.Cad(campo);
    }

    /// <summary>Conecta cada Vista con sus paquetes y su lista de miembros.</summary>
    public static void ConectarPaquetes(IReadOnlyDictionary<string, VistaItem> vistas, IReadOnlyDictionary<string, IReadOnlyList<string>> paquetes)
    {
        // Packages whose main item has no view are skipped, and members without a view are left
        // out. Miembros is replaced on each call, not appended to.
        foreach (var (paquete, miembros) in paquetes)
            if (vistas.TryGetValue(paquete, out var principal))
            {
                var hijos = new List<VistaItem>();
                foreach (var m in miembros)
                    if (vistas.TryGetValue(m, out var hijo)) { hijo.EnPaquete = paquete; hijos.Add(hijo); }
                principal.Miembros = hijos;
            }
    }
}

/// <summary>Registro best-effort de fallos del lado app (capturar sin tragar en silencio).</summary>
public static class ErroresApp
{
    public static void Registrar(Rutas rutas, string donde, Exception e)
    {
        try
        {
            // The folder is created on every call so the first error can still be written. Each
            // line holds the local time, the location and the exception's full ToString text,
            // written as UTF-8 without a BOM.
            Directory.CreateDirectory(rutas.Log);
            var linea = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, donde, e, Environment.NewLine);
            File.AppendAllText(Path.Combine(rutas.Log, "app-errores.log"), linea, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
    }
}
