using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Bisturi.Nucleo.Motor;

/// <summary>
/// Registro de "cómo era Windows antes de tocarlo": el estado ORIGINAL de un destino junto con la
/// acción que lo cambia y las categorías que lo tocan.
/// </summary>
public sealed class RegistroOriginal
{
    [JsonPropertyName("capturado")] public string Capturado { get; set; } = "";
    [JsonPropertyName("corrida")] public string Corrida { get; set; } = "";
    [JsonPropertyName("tipo")] public string Tipo { get; set; } = "";
    [JsonPropertyName("accion")] public JsonObject Accion { get; set; } = [];
    [JsonPropertyName("original")] public JsonObject Original { get; set; } = [];
    [JsonPropertyName("items")] [JsonConverter(typeof(ListaTolerante))] public List<string> Items { get; set; } = [];
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// Registro de los destinos aplicados por una corrida.
/// </summary>
public sealed class RegistroAplicado
{
    public const string Deshaciendo = "deshaciendo";
    [JsonPropertyName("aplicado")] public string Aplicado { get; set; } = "";
    [JsonPropertyName("corrida")] public string Corrida { get; set; } = "";
    [JsonPropertyName("destinos")] [JsonConverter(typeof(ListaTolerante))] public List<string> Destinos { get; set; } = [];
    [JsonPropertyName("estado")] public string Estado { get; set; } = "";
    /// <summary>
    /// La opción de la tanda que aplicó estos destinos; si falta, no se escribe.
    /// </summary>
    [JsonPropertyName("opcion")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Opcion { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class OriginalesArchivo
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("destinos")] public Dictionary<string, RegistroOriginal> Destinos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class AplicadosArchivo
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("items")] public Dictionary<string, RegistroAplicado> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// La lista puede venir como una cadena suelta o como un arreglo; al reescribirse sale siempre como
/// arreglo. Null se lee como lista vacía y cualquier otro token se rechaza.
/// </summary>
public sealed class ListaTolerante : JsonConverter<List<string>>
{
    /// <summary>
    /// A single string becomes a one-item list, so files that stored a plain value still load.
    /// </summary>
    public override List<string> Read(ref Utf8JsonReader lector, Type tipo, JsonSerializerOptions opciones) => lector.TokenType switch
    {
        JsonTokenType.String => [lector.GetString()!],
        JsonTokenType.StartArray => LeerArreglo(ref lector),
        JsonTokenType.Null => [],
        _ => throw new JsonException($"Se esperaba una lista y vino {lector.TokenType}."),
    };

    private static List<string> LeerArreglo(ref Utf8JsonReader lector)
    {
        var valores = new List<string>();
        while (lector.Read() && lector.TokenType != JsonTokenType.EndArray)
        {
            // Un valor que no es texto se ignora en vez de rechazar todo el archivo por una entrada mala.
            if (lector.TokenType == JsonTokenType.String) valores.Add(lector.GetString()!);
        }
        return valores;
    }
    public override void Write(Utf8JsonWriter escritor, List<string> valor, JsonSerializerOptions opciones)
    { escritor.WriteStartArray(); foreach (var v in valor) escritor.WriteStringValue(v); escritor.WriteEndArray(); }
}

/// <summary>
/// Los archivos donde Bisturí guarda sus registros. Las categorías renombradas entre versiones se
/// reconocen por su clave VIEJA; un archivo dañado NO se toma por registro vacío: se recupera de su
/// copia .tmp o .prev y, si no hay ninguna sana, no se sigue; durante una tanda los registros viven
/// en memoria y se vuelcan a disco cada tanto.
/// </summary>
public sealed class Almacen(Sesion sesion)
{
    /// <summary>Destinos cuyos originales se capturaron en la tanda en curso.</summary>
    public HashSet<string> CapturadosTanda { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public bool HayTanda => _tanda != null;

    public static readonly IReadOnlyDictionary<string, string> Renombrados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["interfaz.efectos-visuales-atlas"] = "interfaz.efectos-visuales-livianos",
        ["red.nic-propiedades-atlas"] = "red.nic-ahorro-avanzado",
        ["otros.protocolo-ms-gamebar-neutralizado"] = "juegos.sin-popup-ms-gamingoverlay",
    };

    private static List<string> SinRepetir(IEnumerable<string> ids)
    {
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var salida = new List<string>();
        foreach (var id in ids)
        {
            // Old ids are mapped to their new names before deduplicating, so an old and a new id
            // for the same category collapse into one entry.
            var nuevo = Renombrados.GetValueOrDefault(id, id);
            if (vistos.Add(nuevo)) salida.Add(nuevo);
        }
        return salida;
    }

    private JsonNode? LeerEstado(string ruta)
    {
        foreach (var copia in new[] { ruta, ruta + ".tmp", ruta + ".prev" })
        {   // .tmp es la escritura en curso: si se cortó a mitad, puede ser la única copia íntegra
            if (!File.Exists(copia)) continue;
            // A copy that fails to parse or read, or yields null, is treated like a missing one
            // and the next copy is tried.
            JsonNode? n; try { n = Json.LeerArchivo(copia); } catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { n = null; }
            if (n == null) continue;
            // Marking the path as recovered keeps the next write from copying the bad live file
            // over the good .prev.
            if (copia != ruta) { sesion.Log.Aviso(Path.GetFileName(ruta) + " estaba vacío o dañado: se recuperó desde " + Path.GetFileName(copia)); _recuperados.Add(ruta); }
            return n;
        }
        // A non-empty file with no sane backup stops everything instead of passing for an empty
        // record, since that would erase the state needed to undo. A missing or zero-length file
        // returns null and reads as empty.
        if (File.Exists(ruta) && new FileInfo(ruta).Length > 0) throw new InvalidDataException(ruta
            + " está dañado y no hay un respaldo sano: Bisturí no toca nada para no perder la vuelta atrás. Mandá el reporte para soporte.");
        return null;
    }

    /// <summary>Lee "originales.json" con categorías renombradas aplicadas.</summary>
    public OriginalesArchivo LeerOriginales()
    {
        var nodo = LeerEstado(sesion.Rutas.Originales);
        var o = nodo == null ? null : nodo.Deserialize<OriginalesArchivo>();
        if (o?.Destinos == null) return new OriginalesArchivo();
        // The deserializer builds a default dictionary, so it is rebuilt here to keep lookups
        // case-insensitive.
        o.Destinos = new Dictionary<string, RegistroOriginal>(o.Destinos, StringComparer.OrdinalIgnoreCase);
        foreach (var (destino, rec) in o.Destinos)
        {
            rec.Items = SinRepetir(rec.Items);
            // Un destino de una categoría dividida pasa a la categoría nueva que lo contiene.
            foreach (var (alias, separados) in Divididos)
                if (rec.Items.Contains(alias, StringComparer.OrdinalIgnoreCase))
                    foreach (var (id, suyos) in separados)
                        if (suyos.Contains(destino, StringComparer.OrdinalIgnoreCase))
                            rec.Items = rec.Items.Where(x => !x.Equals(alias, StringComparison.OrdinalIgnoreCase)).Append(id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        return o;
    }

    /// <summary>Lee "aplicados.json" y lo devuelve con las categorías renombradas ya aplicadas.</summary>
    public AplicadosArchivo LeerAplicados()
    {
        var nodo = LeerEstado(sesion.Rutas.Aplicados);
        var a = nodo == null ? null : nodo.Deserialize<AplicadosArchivo>();
        if (a?.Items == null) return new AplicadosArchivo();
        // Rebuilt for case-insensitive keys, as in LeerOriginales.
        a.Items = new Dictionary<string, RegistroAplicado>(a.Items, StringComparer.OrdinalIgnoreCase);
        foreach (var (viejo, nuevo) in Renombrados)
        {
            if (!a.Items.TryGetValue(viejo, out var regViejo)) continue;
            if (a.Items.TryGetValue(nuevo, out var regNuevo))
            {   // las dos versiones llegaron a registrar el mismo destino: se juntan los aplicados
                regNuevo.Destinos = SinRepetir([.. regNuevo.Destinos, .. regViejo.Destinos]);
                // When the two registrations are merged, "parcial" on either side wins, so a
                // partial apply is never reported as complete.
                if (regViejo.Estado == "parcial") regNuevo.Estado = "parcial";
            }
            else a.Items[nuevo] = regViejo;
            a.Items.Remove(viejo);
        }
        // Lo aplicado bajo una categoría que ahora se divide pasa a la categoría nueva que le corresponde.
        foreach (var (alias, separados) in Divididos)
        {
            if (!a.Items.TryGetValue(alias, out var fuente)) continue;
            foreach (var (id, suyos) in separados)
            {
                var apilados = fuente.Destinos.Where(d => suyos.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
                if (apilados.Count == 0) continue;
                if (!a.Items.TryGetValue(id, out var destino))
                    a.Items[id] = destino = new RegistroAplicado { Aplicado = fuente.Aplicado, Corrida = fuente.Corrida, Estado = fuente.Estado, Opcion = fuente.Opcion };
                destino.Destinos = SinRepetir([.. destino.Destinos, .. apilados]);
                fuente.Destinos = fuente.Destinos.Where(d => !suyos.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
            }
            // The old category is removed only once all its targets have moved; targets with no
            // new home stay under it.
            if (fuente.Destinos.Count == 0) a.Items.Remove(alias);
        }
        return a;
    }

    private sealed class Tanda { public OriginalesArchivo? Originales; public AplicadosArchivo? Aplicados; public Stopwatch Reloj = Stopwatch.StartNew(); }
    private Tanda? _tanda;
    private readonly HashSet<string> _recuperados = [];   // rutas ya leídas de su respaldo

    /// <summary>Arranca la modalidad en memoria: los Guardar solo pisan la copia viva y se vuelca a disco cuando pasaron 3 s o más desde el último volcado.</summary>
    public void IniciarTanda() => _tanda = new Tanda();

    /// <summary>Vuelca a disco AHORA los registros en memoria.</summary>
    public void SincronizarTanda()
    {
        var t = _tanda;
        if (t == null) return;
        // The pending copy is cleared before writing, so if the write throws it is not retried
        // with the same data.
        if (t.Originales is { } o) { t.Originales = null; EscribirOriginales(o); }
        if (t.Aplicados is { } a) { t.Aplicados = null; EscribirAplicados(a); }
        t.Reloj.Restart();
    }

    /// <summary>Cierra la modalidad: ningún registro vive en memoria.</summary>
    public void TerminarTanda() { try { SincronizarTanda(); } finally { _tanda = null; CapturadosTanda = new(StringComparer.OrdinalIgnoreCase); } }

    public void GuardarOriginales(OriginalesArchivo originales, bool inmediato = false)
    {
        var t = _tanda;
        // While a batch is open, saving only replaces the in-memory copy; the disk is written when
        // 3 s or more have passed since the last flush. inmediato=true forces an immediate write.
        if (t != null && !inmediato) { t.Originales = originales; if (t.Reloj.Elapsed.TotalSeconds >= 3) SincronizarTanda(); return; }
        // The pending copy is dropped because the direct write below already covers it, and a
        // later flush must not write an older copy.
        if (t != null) t.Originales = null;
        EscribirOriginales(originales);
    }

    public void GuardarAplicados(AplicadosArchivo aplicados, bool inmediato = false)
    {
        var t = _tanda;
        if (t != null && !inmediato) { t.Aplicados = aplicados; if (t.Reloj.Elapsed.TotalSeconds >= 3) SincronizarTanda(); return; }
        if (t != null) t.Aplicados = null;
        EscribirAplicados(aplicados);
    }

    /// <summary>
    /// Maps an old category to the new categories that take over some of its targets, each listed
    /// with the target ids it owns.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string[]>> Divididos = new Dictionary<string, IReadOnlyDictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase)
    {
        ["apps.promocionadas"] = new Dictionary<string, string[]>
        {
            ["apps.promocionadas-streaming"] = ["appx|spotifyab.spotifymusic", "appx|disney.37853fc22b2ce", "appx|4df9e0f8.netflix", "appx|amazonvideo.primevideo", "appx|amazon.com.amazon"],
        },
        ["apps.heredadas-otras"] = new Dictionary<string, string[]>
        {
            ["apps.onenote-windows10"] = ["appx|microsoft.office.onenote"],
        },
    };

    private void EscribirOriginales(OriginalesArchivo o)
    { string r = sesion.Rutas.Originales; GuardarPrevio(r); Json.EscribirTexto(r, JsonSerializer.Serialize(o, Json.Lindo)); }
    private void EscribirAplicados(AplicadosArchivo a)
    { string r = sesion.Rutas.Aplicados; GuardarPrevio(r); Json.EscribirTexto(r, JsonSerializer.Serialize(a, Json.Lindo)); }

    /// <summary>Copia el archivo vigente a .prev antes de reescribirlo, salvo si recién se recuperó
    /// de un respaldo: entonces el .prev sigue siendo la última copia buena.</summary>
    private void GuardarPrevio(string ruta)
    {
        // Removing the mark means only the first write after a recovery skips the copy; later
        // writes refresh .prev as usual.
        if (_recuperados.Remove(ruta)) return;   // la copia recuperada YA es el respaldo, no se pisa
        // An empty live file is not copied, so it can't overwrite a good .prev.
        if (File.Exists(ruta) && new FileInfo(ruta).Length > 0)
            File.Copy(ruta, ruta + ".prev", true);
    }

    public void AgregarTransaccion(JsonObject registro)
    {
        registro["ts"] = Reloj.Ahora();
        Json.AgregarLinea(sesion.Rutas.Transacciones, registro);
    }
}
