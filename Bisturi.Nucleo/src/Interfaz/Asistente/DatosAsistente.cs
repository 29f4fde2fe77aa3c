using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz.Asistente;

/// <summary>
/// Lo que el «Qué hacer a este equipo» ofrece, leído de data/ (el guion de preguntas, los programas y los perfiles
/// de DNS, la limpieza, lo que desinstalar del todo y las listas de debloat).
/// Lo que falta o se rompe queda listado aparte, en Errores.
/// </summary>
public sealed class DatosAsistente
{
    public JsonNode Plan { get; }
    public IReadOnlyList<JsonNode> Preguntas { get; }
    public IReadOnlyList<JsonNode> Tarjetas { get; }
    public JsonNode? Debloat { get; }
    public IReadOnlyList<JsonNode> CategoriasLimpieza { get; }
    public JsonNode? Dns { get; }
    public IReadOnlyList<JsonNode> ProveedoresDns { get; }
    public IReadOnlyList<JsonNode> Programas { get; }
    public List<string> Errores { get; } = [];
    private Dictionary<string, string>? _desinstalar;

    public DatosAsistente(string raiz)
    {
        var data = Path.Combine(raiz, "data");
        JsonNode? plan = Leer(data, "asistente-plan.json");
        // When the plan is missing or broken, an empty plan keeps Preguntas and Tarjetas as empty
        // lists instead of null, and the reason is recorded in Errores.
        if (plan == null) { plan = new JsonObject { ["preguntas"] = new JsonArray(), ["tarjetas"] = new JsonArray() }; }
        Plan = plan;
        Preguntas = Plan.Lista("preguntas");
        Tarjetas = Plan.Lista("tarjetas");
        Debloat = Leer(data, "debloat.json");
        CategoriasLimpieza = Leer(data, "limpieza.json").Lista("categorias");
        Dns = Leer(data, "dns.json");
        ProveedoresDns = Dns.Lista("proveedores");
        Programas = Leer(data, "programas.json").Lista("programas");
    }

    /// <summary>
    /// Only read and parse errors are caught and logged; any other exception still propagates.
    /// </summary>
    private JsonNode? Leer(string data, string nombre)
    {
        try { return Json.LeerArchivo(Path.Combine(data, nombre)); }
        catch (Exception e) when (e is IOException or JsonException) { Errores.Add(nombre + ": " + e.Message); return null; }
    }

    /// <summary>Una pregunta del plan; null si el id no existe.</summary>
    public JsonNode? Pregunta(string id) => Preguntas.FirstOrDefault(q => q.Cad("id") == id);

    public JsonNode? Tarjeta(string id) => Tarjetas.FirstOrDefault(t => t.Cad("id") == id);

    public JsonNode? CategoriaLimpieza(string id) => CategoriasLimpieza.FirstOrDefault(c => c.Cad("id") == id);

    public JsonNode? Programa(string id) => Programas.FirstOrDefault(p => p.Cad("id") == id);

    /// <summary>Nombre de un perfil de DNS para el resumen: el que toca en este idioma o, si no lo trae, el id tal cual.</summary>
    public string NombrePerfilDns(string perfil, Textos textos)
    {
        var nombres = Dns.Nodo("perfiles").Nodo(perfil);
        string n = textos.DeIdioma(nombres);
        return n.Length > 0 ? n : perfil;
    }

    /// <summary>
    /// Los ids de debloat que entran en un nivel. <paramref name="grupos"/> marca qué grupos del nivel fuerte se
    /// quieren (casilla marcada): sin <paramref name="grupos"/> (la vista previa, sin preguntar), todos.
    /// </summary>
    public IReadOnlyList<string> IdsDebloat(string nivel, IReadOnlyCollection<string>? grupos = null)
    {
        // An unknown level gives -1, and every known level ranks above that, so nothing is
        // selected.
        int n = Array.IndexOf(OrdenNiveles, nivel);
        var ids = new List<string>();
        foreach (var lvl in Debloat.Lista("niveles"))
        {
            string lid = lvl.Cad("id");
            var items = lvl.ListaCad("items");
            var paquetes = new List<(string GrupoId, string Nivel, List<string> Ids)>();
            // The level's loose items are treated as a package whose group id is the level id, so
            // at the fuerte level they are filtered by that id.
            if (items.Count > 0) { paquetes.Add((lid, lid, items)); }
            foreach (var grupo in lvl.Lista("grupos"))
            {
                string gid = grupo.Cad("id");
                paquetes.Add((gid, lid, [.. grupo.ListaCad("items"), .. grupo.ListaCad("complementos")]));
            }
            foreach (var (gid, lgrupo, gitems) in paquetes)
            {
                int ln = Array.IndexOf(OrdenNiveles, lgrupo);
                // Lower levels are included: asking for "recomendado" also takes everything from
                // "seguro".
                if (ln > n) { continue; }
                if (lgrupo == "fuerte" && grupos != null && !grupos.Contains(gid)) { continue; }
                // The first occurrence wins, so ids keep the order of the levels and groups, with
                // no duplicates; the Contains check makes this quadratic.
                foreach (var i in gitems) { if (!ids.Contains(i)) { ids.Add(i); } }
            }
        }
        return ids;
    }

    /// <summary>La ruta relativa de lo que desinstala del todo un programa, o null si no hay o no existe.</summary>
    public string? DesinstalarDelTodo(string id, string raiz, Func<string, bool> existe)
    {
        // The relations file is read only once; if it fails, the map stays empty and every later
        // call returns null without trying again.
        if (_desinstalar == null)
        {
            _desinstalar = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var relacionesNodo = Json.LeerArchivo(Path.Combine(raiz, "data", "desinstalar-del-todo.json")).Nodo("relaciones");
                if (relacionesNodo is JsonObject relaciones)
                {
                    foreach (var (k, v) in relaciones) { _desinstalar[k] = v.ComoTexto(); }
                }
            }
            catch (Exception e) when (e is IOException or JsonException) { Errores.Add("desinstalar-del-todo.json: " + e.Message); }
        }
        // The existe callback checks the relative path, so whether that path is resolved against
        // raiz is up to the caller.
        if (!_desinstalar.TryGetValue(id, out string? rel) || !existe(rel)) { return null; }
        return rel;
    }

    private static readonly string[] OrdenNiveles = ["seguro", "recomendado", "fuerte"];
}
