using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Sistema;

// ============================================================
// ClasificadorRed — qué llama el PC, separado en
// necesario/función/telemetría/terceros. La clasificación viene
// de data/endpoints.json; va con transparencia (categoría,
// área funcional y fuente por regla). Reglas POR PATRÓN, no una
// lista de IPs. Lo que no coincide con ninguna regla sale como «otro».
// ============================================================

namespace Bisturi.Nucleo.Red;

public sealed class ClasificadorRed
{
    private readonly IReadOnlyList<Endpoint> _endpoints;
    public ClasificadorRed(IReadOnlyList<Endpoint> endpoints) { _endpoints = endpoints; }

    public IReadOnlyList<Endpoint> Endpoints => _endpoints;

    public static ClasificadorRed Cargar(string raiz) =>
        Cargar(Json.LeerArchivo(Path.Combine(raiz, "data", "endpoints.json")));

    public static ClasificadorRed Cargar(JsonNode doc)
    {
        var lista = new List<Endpoint>();
        foreach (var nodo in doc.Lista("endpoints"))
        {
            string p = nodo.Cad("patron", "").ToLowerInvariant();
            // Especificidad: cuantos menos «*», más específico; las reglas exactas (sin *) ganan
            int especificidad = p.Replace("*", "", StringComparison.Ordinal).Length + (p.Contains('*') ? 0 : 1000);
            lista.Add(new Endpoint(
                Patron: p,
                Categoria: nodo.Cad("categoria", ""),
                Area: nodo.Cad("area", ""),
                Detalle: nodo.Cad("detalle", ""),
                AdGuard: nodo.Bool("adguard"),
                Especificidad: especificidad));
        }
        // Orden: gana la regla exacta; a igualdad, la primera del archivo.
        var ordenado = new List<Endpoint>();
        // Categoria returns the first matching rule, so this ordering decides which rule wins. The
        // stable sort keeps file order between rules with equal specificity.
        ordenado.AddRange(lista.OrderByDescending(x => x.Especificidad));        // OrderByDescending es estable
        return new ClasificadorRed(ordenado.AsReadOnly());
    }

    // Dominio contra patrón: exacto, o con comodín
    public static bool DominioCoincide(string dominio, string patron)
    {
        string d = dominio.ToLowerInvariant().TrimEnd('.');
        // With no wildcard, the comparison is an exact match on the lowercased name with its
        // trailing dot removed. Patterns are assumed to be lowercased already, as Cargar does.
        if (!patron.Contains('*')) return d == patron;
        if (patron.StartsWith("*.", StringComparison.Ordinal) && patron.IndexOf('*', 1) < 0)
            return d.EndsWith(patron[1..], StringComparison.Ordinal);   // "*.x.eu" -> ".x.eu" (no incluye el apex)
        return Patron.Coincide(d, patron);
    }

    public CategoriaDominio Categoria(string dominio)
    {
        foreach (var e in _endpoints)
            if (DominioCoincide(dominio, e.Patron))
                return new CategoriaDominio(e.Categoria, e.Area, e.Detalle, e.Patron, e.AdGuard);
        return new CategoriaDominio("otro", null, null, null, AdGuard: false);
    }

    // ---------- Resumen por categoría de una lista de consultas ----------
    public JsonObject Resumen(IReadOnlyList<ConsultaDns> consultas, string metodo, DateTime inicio, DateTime fin, string etiqueta)
    {
        var porDominio = new Dictionary<string, (int Consultas, SortedSet<string> Procesos)>();
        foreach (var c in consultas)
        {
            if (string.IsNullOrEmpty(c.Dominio)) continue;
            string d = c.Dominio.ToLowerInvariant().TrimEnd('.');
            // Names without a dot, such as bare hostnames or search-suffix lookups, are excluded
            // from the summary.
            if (!d.Contains('.')) continue;                 // nombres relativos fuera
            // A new entry starts at zero queries. Process names are compared case-insensitively,
            // so differently cased names count once.
            if (!porDominio.TryGetValue(d, out var actual)) actual = (0, new SortedSet<string>(StringComparer.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(c.Proceso)) actual.Procesos.Add(c.Proceso);
            porDominio[d] = (actual.Consultas + 1, actual.Procesos);
        }
        // All categories are pre-seeded so the counts object always lists them, even at zero. A
        // category from the file that is not listed here is added by GetValueOrDefault.
        var cuentas = new Dictionary<string, int>
        {
            ["telemetria"] = 0, ["necesario"] = 0, ["funcion"] = 0, ["terceros"] = 0, ["desconocido"] = 0, ["otro"] = 0,
        };
        var filas = new List<(string Cat, int N, JsonObject Nodo)>();
        foreach (var (d, info) in porDominio)
        {
            var cat = Categoria(d);
            cuentas[cat.Categoria] = cuentas.GetValueOrDefault(cat.Categoria) + 1;
            filas.Add((cat.Categoria, info.Consultas, new JsonObject
            {
                ["dominio"] = d,
                ["consultas"] = info.Consultas,
                ["procesos"] = Informes.Lista(info.Procesos),
                ["categoria"] = cat.Categoria,
                ["area"] = cat.Area,
                ["detalle"] = cat.Detalle,
                ["patron"] = cat.Patron,
            }));
        }
        // Entries are grouped in a fixed category order, starting with telemetry and ending with
        // necessary. Within a category, the most queried come first.
        var dominios = filas.OrderBy(f => OrdenCategoria(f.Cat)).ThenByDescending(f => f.N).Select(f => (JsonNode?)f.Nodo).ToArray();

        var porCategoria = new JsonObject();
        foreach (var (cat, n) in cuentas) porCategoria[cat] = n;
        return new JsonObject
        {
            ["captura"] = new JsonObject
            {
                ["etiqueta"] = etiqueta,
                ["metodo"] = metodo,
                ["inicio"] = inicio.ToString("o", CultureInfo.InvariantCulture),
                ["fin"] = fin.ToString("o", CultureInfo.InvariantCulture),
                ["duracionSeg"] = (int)(fin - inicio).TotalSeconds,
                ["consultas"] = consultas.Count,
            },
            ["cuentas"] = porCategoria,
            ["dominios"] = new JsonArray(dominios),
        };
    }

    private static readonly string[] OrdenCategorias = { "telemetria", "terceros", "desconocido", "otro", "funcion", "necesario" };
    internal static int OrdenCategoria(string categoria)
    {
        int i = Array.IndexOf(OrdenCategorias, categoria);
        // An unknown category sorts together with "telemetria" at position 0.
        return i < 0 ? 0 : i;
    }

    // ---------- Comparar: qué desapareció y qué no ----------
    public static JsonObject Comparar(JsonNode? antes, JsonNode? despues)
    {
        // ToDictionary throws if a capture contains the same domain twice. Summaries built by
        // Resumen have unique keys.
        var a = antes.Lista("dominios").Where(d => d != null).ToDictionary(d => d!.Cad("dominio", ""), d => d!);
        var b = despues.Lista("dominios").Where(d => d != null).ToDictionary(d => d!.Cad("dominio", ""), d => d!);
        var desaparecidos = a.Keys.Where(k => !b.ContainsKey(k)).Order(StringComparer.Ordinal).ToList();
        var nuevos = b.Keys.Where(k => !a.ContainsKey(k)).Order(StringComparer.Ordinal).ToList();

        return new JsonObject
        {
            ["antes"]    = antes.Nodo("captura")?.DeepClone(),
            ["despues"]  = despues.Nodo("captura")?.DeepClone(),
            ["telemetriaAntes"] = a.Values.Count(d => d.Cad("categoria", "") == "telemetria"),
            ["telemetriaDespues"] = b.Values.Count(d => d.Cad("categoria", "") == "telemetria"),
            ["telemetriaQueDesaparecio"] = Informes.Lista(desaparecidos.Where(k => a[k].Cad("categoria", "") == "telemetria")),
            ["telemetriaQueSigue"] = Informes.Lista(b.Keys.Where(k => b[k].Cad("categoria", "") == "telemetria").Order(StringComparer.Ordinal)),
            ["desaparecieron"] = Informes.Lista(desaparecidos),
            ["nuevos"] = Informes.Lista(nuevos),
        };
    }

    // ---------- Lista para AdGuard Home ----------
    // Solo lo que endpoints.json declara como telemetría con "adguard": true, más los dominios de
    // telemetría observados cuya regla por patrón lo permite.
    //
    // No se emite ninguna regla que bloquearía un host declarado necesario: una regla
    // "||x.com^" bloquea también todos los subdominios de x.com.
    public static bool ReglaBloquea(string regla, string dominio)
    {
        // "||dominio^" o "||*.dominio^": dominio (o cualquiera de sus subdominios) estaría bloqueado
        string dom = regla.TrimStart('|').TrimEnd('^').ToLowerInvariant();
        string obj = dominio.ToLowerInvariant();
        // A wildcard rule is also tested with a "*." prefix so that subdomains of the pattern
        // count as blocked, in the same way the bare form blocks them.
        if (dom.Contains('*')) return Patron.Coincide(obj, dom) || Patron.Coincide(obj, "*." + dom);
        // The leading dot keeps "evilx.com" from matching rule "x.com" while still matching
        // "a.x.com".
        return obj == dom || obj.EndsWith("." + dom, StringComparison.Ordinal);
    }

    public ListaAdGuard ListaParaAdGuard(IEnumerable<JsonNode>? dominiosObservados = null)
    {
        var reglas = new List<string>();
        foreach (var e in _endpoints.Where(x => x.Categoria == "telemetria" && x.AdGuard))
        {
            string patron = e.Patron;
            // Stripping "*." gives a bare AdGuard rule, which also covers the apex that the
            // original pattern excluded.
            if (patron.StartsWith("*.", StringComparison.Ordinal)) patron = patron[2..];   // "*.x.com" -> "||x.com^"
            reglas.Add("||" + patron + "^");
        }
        // A null argument is treated as no observed domains, leaving only the declared rules.
        foreach (var d in (dominiosObservados ?? Array.Empty<JsonNode>()).Where(d => d != null && d.Cad("categoria", "") == "telemetria"))
        {
            var cat = Categoria(d.Cad("dominio", ""));
            // An observed domain is emitted only if the rule it matches now allows AdGuard
            // blocking. The category stored in the capture alone is not enough.
            if (cat.AdGuard) reglas.Add("||" + d.Cad("dominio", "").ToLowerInvariant() + "^");
        }

        // Puerta de seguridad: una regla que tocaría algún host declarado necesario se descarta
        var necesarioHosts = _endpoints.Where(e => e.Categoria == "necesario")
            .Select(e => (e.Patron.StartsWith("*.", StringComparison.Ordinal) ? "x." + e.Patron[2..] : e.Patron).Replace("*", "x", StringComparison.Ordinal))
            .ToList();
        var finales = new List<string>();
        var descartadas = new List<string>();
        // Duplicates are removed case-insensitively, and the sorted order makes the output
        // deterministic.
        foreach (var regla in reglas.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            var tocaria = necesarioHosts.Where(n => ReglaBloquea(regla, n)).ToList();
            if (tocaria.Count > 0) descartadas.Add(regla + " (tocaría " + string.Join(", ", tocaria) + ")");
            else finales.Add(regla);
        }
        // Una regla "bare" ya incluye a todos los hijos: la regla de un subdominio
        // cubierto por otra regla no aporta nada y no viaja a AdGuard
        var deduplicadas = finales.Where(r => !finales.Any(o => o != r && ReglaBloquea(o, r.TrimStart('|').TrimEnd('^')))).ToList();
        return new ListaAdGuard(deduplicadas, descartadas);
    }

    // Cuerpo de texto para AdGuard: cabecera con transparencia, descartadas y reglas
    public static string TextoAdGuard(IEnumerable<string> reglas, IEnumerable<string>? descartadas = null, DateTime? ahora = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("! Bisturí — telemetría de Windows (lista conservadora)");
        // Without an explicit time, the header uses local machine time, so output is only
        // repeatable when ahora is supplied.
        sb.AppendLine($"! Generada: {(ahora ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}");
        sb.AppendLine("! Fuente: \"Manage connection endpoints for Windows 11 Enterprise\" (Microsoft) + dominios de telemetría observados.");
        sb.AppendLine("! NO incluye Windows Update, Defender/SmartScreen, certificados (CRL/OCSP), activación, NCSI ni hora.");
        sb.AppendLine("! Cargala a mano en AdGuard Home (Filtros > Reglas personalizadas o como lista). Bisturí no la sube.");
        // Discarded rules are written as "!" comment lines, which AdGuard ignores but keeps
        // visible to the reader.
        foreach (var d in descartadas ?? Array.Empty<string>()) sb.AppendLine($"! descartada por seguridad: {d}");
        foreach (var r in reglas) sb.AppendLine(r);
        return sb.ToString();
    }
}
