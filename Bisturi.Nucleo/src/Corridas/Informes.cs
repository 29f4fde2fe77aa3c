/*
 * Builds the JSON pieces of the report files and renders a finished report as Markdown.
 * ItemsInforme pairs each plan entry with its catalog item by id and with its execution result,
 * then hands each trio to ItemInforme. ResumenPlan, SaludInforme, CatalogoInforme and ItemSimple
 * build the other sections. Markdown reads the keys sistema, resumen, bisturi, salud,
 * tweaksPrevios, desviosFabrica and items back from a complete report, so those names must match
 * what the writers store. Leer loads a saved report from disk.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Constructores del informe — forma de los archivos que emiten audit/apply/verify/revert/factory.
/// </summary>
public static class Informes
{
    /// <summary>
    /// Turns each string into a JSON string value inside a new array.
    /// </summary>
    public static JsonArray Lista(IEnumerable<string> textos) =>
        [.. textos.Select(x => JsonValue.Create(x)! as JsonNode)];

    /// <summary>
    /// Each object is deep-cloned because a JsonNode can have only one parent. Adding an object
    /// that already sits in another tree would throw.
    /// </summary>
    public static JsonArray Lista(IEnumerable<JsonObject> nodos) =>
        [.. nodos.Select(x => (JsonNode?)x.DeepClone())];

    /// <summary>
    /// Counts plan entries by state. All eight keys are always present, even at zero, so readers
    /// such as Markdown find every column.
    /// </summary>
    public static JsonObject ResumenPlan(IEnumerable<PlanItem> plan)
    {
        var r = new Dictionary<string, int>
        {
            ["total"] = 0, ["aplicado"] = 0, ["pendiente"] = 0, ["na"] = 0,
            ["error"] = 0, ["bloqueado"] = 0, ["drift"] = 0, ["enPerfil"] = 0
        };
        foreach (var p in plan)
        {
            r["total"]++;
            // The state is counted only if it names one of the state keys. "total", "drift" and
            // "enPerfil" are excluded so they cannot be double-counted. An unknown state such as
            // "pro" only raises total. For example, aplicado with drift, pendiente and pro give
            // total 3, aplicado 1, pendiente 1, drift 1.
            if (p.Estado is not ("total" or "drift" or "enPerfil") && r.ContainsKey(p.Estado)) r[p.Estado]++;
            if (p.Drift) r["drift"]++;
            if (p.EnPerfil) r["enPerfil"]++;
        }
        var o = new JsonObject();
        foreach (var (k, v) in r) o[k] = v;
        return o;
    }

    /// <summary>
    /// Uses the same eight keys as ResumenPlan plus one extra. If claveExtra equals an existing
    /// key, such as "error", the later indexer assignment wins and valorExtra replaces the earlier
    /// value.
    /// </summary>
    public static JsonObject ResumenSimple(int total, int error, string claveExtra, int valorExtra) => new()
    {
        ["total"] = total, ["aplicado"] = 0, ["pendiente"] = 0, ["na"] = 0, ["error"] = error,
        ["bloqueado"] = 0, ["drift"] = 0, ["enPerfil"] = 0, [claveExtra] = valorExtra
    };

    /// <summary>
    /// El JSON por ítem del informe.
    /// </summary>
    public static JsonObject ItemInforme(PlanItem p, Item? item, ResultadoItem? resultado)
    {
        var acciones = new JsonArray();
        foreach (var a in p.Acciones)
        {
            // Each action's result is matched by Destino, and the first match is used. Without a
            // match, resultado, estrategia and detalle are null and intentos is an empty array.
            var r = resultado?.Resultados.FirstOrDefault(x => x.Destino == a.Destino);
            acciones.Add(new JsonObject
            {
                ["tipo"] = a.Tipo, ["descripcion"] = a.Descripcion, ["actual"] = a.Actual,
                ["deseado"] = a.Deseado, ["enDeseado"] = a.EnDeseado, ["na"] = a.Na,
                ["motivoNa"] = a.MotivoNa, ["error"] = a.Error,
                ["resultado"] = r?.Resultado, ["estrategia"] = r?.Estrategia,
                ["intentos"] = r?.Intentos is { } ints ? Lista(ints) : [],
                ["detalle"] = r?.Detalle,
            });
        }
        var fuentes = new JsonArray();
        // Only these four fields of each source are copied. A missing catalog item yields an empty
        // fuentes array.
        foreach (var f in item?.Datos.Lista("fuentes") ?? [])
            fuentes.Add(new JsonObject
            {
                ["nombre"] = f.Nodo("nombre")?.DeepClone(), ["url"] = f.Nodo("url")?.DeepClone(),
                ["seccion"] = f.Nodo("seccion")?.DeepClone(), ["consultado"] = f.Nodo("consultado")?.DeepClone(),
            });
        // Catalog fields are deep-cloned because they belong to the catalog's own tree. When the
        // item or its field is missing, anticheat defaults to "ninguno".
        return new JsonObject
        {
            ["id"] = p.Id, ["titulo"] = p.Titulo,
            ["descripcion"] = item?.Datos.Nodo("descripcion")?.DeepClone(),
            ["motivoItem"] = item?.Datos.Nodo("motivo")?.DeepClone(),
            ["categoria"] = p.Categoria, ["nivel"] = p.Nivel, ["veredicto"] = p.Veredicto,
            ["riesgo"] = p.Riesgo, ["persistencia"] = p.Persistencia, ["porDefecto"] = p.PorDefecto,
            ["enPerfil"] = p.EnPerfil, ["estado"] = p.Estado, ["motivo"] = p.Motivo,
            ["drift"] = p.Drift, ["reinicio"] = p.Reinicio,
            ["rompe"] = item?.Datos.Nodo("rompe")?.DeepClone(),
            ["anticheat"] = item?.Datos.Nodo("anticheat")?.DeepClone() ?? (JsonNode)"ninguno",
            ["notas"] = item?.Datos.Nodo("notas")?.DeepClone(),
            ["fuentes"] = fuentes, ["acciones"] = acciones, ["resultado"] = resultado?.Estado,
        };
    }

    public static JsonArray ItemsInforme(IEnumerable<PlanItem> plan, IEnumerable<Item> catalogo,
        IReadOnlyList<ResultadoItem>? resultados = null)
    {
        // The catalog lookup ignores case, and a duplicate id keeps the last item. Results,
        // however, are matched with ordinal ==, which is case-sensitive.
        var porId = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in catalogo) porId[i.Id] = i;
        var arr = new JsonArray();
        foreach (var p in plan)
            arr.Add(ItemInforme(p, porId.GetValueOrDefault(p.Id),
                resultados?.FirstOrDefault(x => x.Id == p.Id)));
        return arr;
    }

    /// <summary>
    /// The state is written under both estado and resultado. Each action gets an empty tipo and
    /// uses its Destino as the description.
    /// </summary>
    public static JsonObject ItemSimple(string id, string titulo, string estado, IEnumerable<ResultadoAccion> resultados) => new()
    {
        ["id"] = id, ["titulo"] = titulo, ["estado"] = estado, ["resultado"] = estado,
        ["acciones"] = new JsonArray([.. resultados.Select(x => (JsonNode?)new JsonObject
        {
            ["tipo"] = "", ["descripcion"] = x.Destino, ["resultado"] = x.Resultado, ["detalle"] = x.Detalle,
        })]),
    };

    public static JsonObject CatalogoInforme(CatalogoCargado c) => new()
    {
        ["archivos"] = Lista(c.Archivos),
        ["errores"] = new JsonArray([.. c.Errores.Select(e => (JsonNode?)new JsonObject
        {
            // These keys are capitalised, unlike the camelCase used in the rest of the report.
            ["Archivo"] = e.Archivo, ["Id"] = e.Id, ["Errores"] = Lista(e.Errores),
        })]),
    };

    /// <summary>Sin "después" (una auditoría, una verificación) solo van las mediciones de antes.</summary>
    public static JsonObject SaludInforme(IEnumerable<JsonObject> antes, IEnumerable<JsonObject>? despues = null,
        IEnumerable<string>? regresiones = null) => new()
    {
        ["antes"] = Lista(antes), ["despues"] = Lista(despues ?? []), ["regresiones"] = Lista(regresiones ?? []),
    };

    /// <summary>El Markdown del informe.</summary>
    public static string Markdown(JsonObject informe)
    {
        var sb = new StringBuilder();
        var sistema = informe.Nodo("sistema");
        var resumen = informe.Nodo("resumen");
        var bisturi = informe.Nodo("bisturi");
        // Every lookup goes through Cad, so a missing section or key is printed with whatever Cad
        // returns for it.
        sb.AppendLine($"# Bisturí · {bisturi.Cad("modo")} · {bisturi.Cad("corrida")}");
        sb.AppendLine();
        sb.AppendLine($"**{sistema.Cad("equipo")}** · {sistema.Cad("edicion")} ({sistema.Cad("version")}) · build {sistema.Cad("build")} · {sistema.Cad("runtime")}");
        sb.AppendLine();
        sb.AppendLine("| Aplicado | Pendiente | N/A | Error | Bloqueado | Drift | Total |");
        sb.AppendLine("|---|---|---|---|---|---|---|");
        // The enPerfil counter from the summary is not shown in this table.
        sb.AppendLine($"| {resumen.Cad("aplicado")} | {resumen.Cad("pendiente")} | {resumen.Cad("na")} | {resumen.Cad("error")} | {resumen.Cad("bloqueado")} | {resumen.Cad("drift")} | {resumen.Cad("total")} |");

        if (informe.Nodo("salud") is { } salud)
        {
            sb.AppendLine();
            sb.AppendLine("## Salud");
            var medidas = salud.Lista("despues");
            // Measurements taken after the run are preferred. The ones from before are shown only
            // when the "despues" list is empty, as in audit or verify.
            if (medidas.Count == 0) medidas = salud.Lista("antes");
            foreach (var m in medidas)
                sb.AppendLine($"- `{m.Cad("estado")}` **{m.Cad("titulo")}** — {m.Cad("valor")} ({m.Cad("detalle")})");
            var reg = salud.ListaCad("regresiones");
            if (reg.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"> ⛔ **REGRESIONES**: {string.Join(", ", reg)}");
            }
        }
        var tweaks = informe.Lista("tweaksPrevios");
        if (tweaks.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Tweaks previos detectados");
            foreach (var t in tweaks) sb.AppendLine($"- [{t.Cad("gravedad")}] **{t.Cad("herramienta")}**: {t.Cad("evidencia")}");
        }
        var desvios = informe.Lista("desviosFabrica");
        if (desvios.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Desvíos de fábrica en cosas críticas");
            foreach (var d in desvios)
                sb.AppendLine($"- **{d.Cad("titulo")}** (regla {d.Cad("regla")}): actual `{d.Cad("actual")}`, de fábrica `{d.Cad("fabrica")}`");
        }

        sb.AppendLine();
        sb.AppendLine("## Ítems");
        sb.AppendLine("| Estado | Ítem | Categoría | Nivel | Veredicto | Persistencia |");
        sb.AppendLine("|---|---|---|---|---|---|");
        // Rows are sorted alphabetically, ignoring case, by estado, then categoria, then id. So
        // "aplicado" rows come before "error", which come before "pendiente".
        foreach (var p in informe.Lista("items")
            .OrderBy(x => x.Cad("estado"), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Cad("categoria"), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Cad("id"), StringComparer.OrdinalIgnoreCase))
        {
            var estado = p.Cad("estado");
            // The drift flag is shown only as a suffix on the state, for example "aplicado
            // (drift)".
            if (p.Bool("drift")) estado += " (drift)";
            sb.AppendLine($"| {estado} | `{p.Cad("id")}` {p.Cad("titulo")} | {p.Cad("categoria")} | {p.Cad("nivel")} | {p.Cad("veredicto")} | {p.Cad("persistencia")} |");
        }
        return sb.ToString();
    }

    /// <summary>
    /// A null read throws JsonException with the path. A root that is not an object fails the cast
    /// instead.
    /// </summary>
    public static JsonObject Leer(string ruta) => (JsonObject)(Json.LeerArchivo(ruta)
        ?? throw new JsonException(ruta + " está vacío."));
}
