using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz.Asistente;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Caché del último estado conocido del equipo, para que la app abra al instante y revalide en segundo plano.
/// Guarda el estado de cada vista con su Huella y el resumen del equipo.
/// </summary>
public sealed class CacheEstado
{
    private readonly Sesion sesion;

    /// <summary>Días de antigüedad a partir de los que la caché obliga a hacer una lectura completa.</summary>
    public const int DiasLecturaCompleta = 7;
    /// <summary>Margen de reloj: una «última completa» más de esto en el futuro se toma como corrupta.</summary>
    private const int MargenFuturoMin = 5;

    public CacheEstado(Sesion sesion) => this.sesion = sesion;

    /// <summary>Ruta del archivo de la caché dentro de la carpeta de datos del usuario.</summary>
    public string Ruta => Path.Combine(sesion.Rutas.Base, "cache-estado.json");

    /// <summary>
    /// Huella de validez de toda la caché: versión del programa, build de Windows, las banderas pro y experto y
    /// el conjunto de vistas visibles. Si cambia cualquiera de esos, la caché se descarta por entero.
    /// </summary>
    public string HuellaCache(IEnumerable<string> ids, bool pro, bool experto)
    {
        var info = Detector.InfoSo(sesion.Sistema.Registro);
        // When both Build and UBR read zero the build part is left empty rather than "0.0"; the
        // fingerprint then still differs from one taken on a machine that reported its build.
        var build = info.Build == 0 && info.UBR == 0 ? "" : $"{info.Build}.{info.UBR}";
        // Only the first 16 hex characters of the SHA-1 are kept, which is enough to notice a
        // change in the visible id set. The ids are joined in the order given, so the same set
        // listed in another order gives a different fingerprint and discards the cache.
        var resumenIds = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join(",", ids)))).Substring(0, 16);
        return $"{sesion.Version}|{build}|pro={pro}|experto={experto}|{resumenIds}";
    }

    /// <summary>Guarda el último estado conocido. Best-effort: si el disco falla, la app sigue y va sin caché.</summary>
    public bool Guardar(IEnumerable<VistaItem> vistas, string huella, HechosEquipo? equipo, string ultimaCompleta)
    {
        try
        {
            var items = new JsonObject();
            foreach (var v in vistas)
            {
                // Lo que sigue cargando o no pudo leerse no es un dato del equipo: no se guarda. Lo que venía
                // de la caché tampoco, para no arrastrar el dato sin renovarlo.
                if (v.Estado is "cargando" or "error" || v.DeCache) continue;
                items[v.Id] = new JsonObject
                {
                    ["e"] = v.Estado, ["m"] = v.Motivo ?? "", ["b"] = v.AplicadoPorBisturi,
                    ["d"] = v.Drift, ["n"] = v.Novedad, ["o"] = v.Opcion ?? "", ["p"] = v.Parcial,
                    ["f"] = v.FabricaPosible, ["h"] = v.Huella,
                };
            }
            var doc = new JsonObject
            {
                ["version"] = 1,
                ["huella"] = huella,
                ["fecha"] = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ["items"] = items,
                ["equipo"] = equipo?.AJson(),
                ["completa"] = ultimaCompleta,
                ["sello"] = Sello(),
            };
            Json.EscribirTexto(Ruta, doc.ToJsonString(Json.Compacto));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            sesion.Log.Error("No se pudo guardar la caché del estado: " + e.Message);
            return false;
        }
    }

    /// <summary>Devuelve la caché válida para esta máquina y esta versión, o null si no sirve (se cargará en vivo).</summary>
    public CacheLeida? Leer(string huellaActual)
    {
        if (!File.Exists(Ruta)) return null;
        JsonNode? doc;
        try { doc = Json.LeerArchivo(Ruta); }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException)
        {
            sesion.Log.Error("No se pudo leer la caché del estado: " + e.Message);
            return null;
        }
        // Comparing against the current validity fingerprint drops the whole cache when the
        // program version, Windows build, pro or expert flags or visible view set changed, so no
        // stale entry is ever mixed with a new layout.
        if (doc is null || doc.Cad("huella", "") != huellaActual) return null;   // otra versión/equipo → cargar en vivo
        if (doc.Nodo("items") is not JsonObject items) return null;

        var resultados = new Dictionary<string, LecturaEstado>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, n) in items)
        {
            if (n is null) continue;
            var motivo = n.Cad("m", "");
            resultados[id] = new LecturaEstado(
                n.Cad("e", ""), motivo.Length > 0 ? motivo : null, null,
                n.Bool("b", false), n.Bool("d", false), n.Bool("n", false), n.Cad("o", ""),
                n.Bool("p", false), n.Bool("f", false), DeCache: true, Huella: n.Nodo("h")?.ComoTexto());
        }
        // A cache with no usable entries gives nothing to show, so the caller loads live instead
        // of opening on an empty screen.
        if (resultados.Count == 0) return null;
        var equipo = doc.Nodo("equipo") is JsonObject o ? HechosEquipo.DeJson(o) : null;
        return new CacheLeida(resultados, doc.Cad("completa", ""), doc.Cad("sello", ""), equipo);
    }

    /// <summary>
    /// Huella de la vista: la última escritura de cada clave de registro o servicio que tocan sus acciones y
    /// el estado de sus tareas. Null si no se puede formar (clave ausente, tarea ilegible o acción de otro
    /// tipo) → la vista se calcula siempre, por seguridad.
    /// </summary>
    public string? HuellaItem(Item item)
    {
        var partes = new List<string>();
        foreach (var a in item.Acciones)
        {
            string clave;
            long? marca;
            switch (a.Tipo)
            {
                case "registro":
                case "politica":
                    var hive = a.Cad("hive", "HKLM"); var ruta = a.Cad("ruta", "");
                    marca = sesion.Sistema.Registro.UltimaEscritura(hive, ruta);
                    clave = $"r:{hive}\\{ruta}";
                    break;
                case "servicio":
                    var nombre = a.Cad("nombre", "");
                    marca = sesion.Sistema.Registro.UltimaEscritura("HKLM", @"SYSTEM\CurrentControlSet\Services\" + nombre);
                    clave = $"s:{nombre}";
                    break;
                case "tarea":
                    var rutaT = a.Cad("ruta", ""); var nombreT = a.Cad("nombre", "");
                    // A task adds its enabled state ("on", "off", or "-1" when it does not exist)
                    // instead of a write stamp. A missing task still forms a fingerprint, while a
                    // read failure makes the whole view uncacheable.
                    try { var st = sesion.Sistema.Tareas.Leer(rutaT, nombreT); clave = $"t:{rutaT}{nombreT}"; partes.Add(clave.ToLowerInvariant() + "=" + (st is null ? "-1" : st.Habilitada ? "on" : "off")); continue; }
                    catch (Exception e) when (e is InvalidOperationException or IOException or NotImplementedException)
                    { sesion.Log.Detalle($"No se pudo leer la tarea {rutaT}{nombreT}: {e.Message}"); return null; }
                default:
                    return null;
            }
            // A missing key or service has no write stamp, so the view cannot be fingerprinted and
            // is always recalculated.
            if (marca is null) return null;
            // Parts are lowercased and the stamp is written with the invariant culture, so the
            // same machine state always produces the same string. For example
            // "r:hklm\software\x=133..." for a registry action.
            partes.Add(clave.ToLowerInvariant() + "=" + marca.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // An item with no actions yields an empty string, which is a valid fingerprint rather than
        // null.
        return string.Join("|", partes);
    }

    /// <summary>
    /// Sello barato de los archivos de aplicados y originales (tamaño y fecha de modificación). Si no cambia
    /// entre dos lecturas, nada se movió y se puede saltar la lectura completa de las vistas.
    /// </summary>
    public string Sello()
    {
        var partes = new[] { sesion.Rutas.Aplicados, sesion.Rutas.Originales }.Select(f =>
        {
            // A missing file contributes "-", so creating or deleting either file also changes the
            // seal.
            if (!File.Exists(f)) return "-";
            var fi = new FileInfo(f);
            return $"{fi.Length}:{fi.LastWriteTimeUtc.Ticks}";
        });
        return string.Join("|", partes);
    }

    /// <summary>
    /// Si la caché obliga a una lectura completa: su «última completa» falta o es ilegible, viene de
    /// una fecha futura (fuera del margen de reloj) o tiene 7 días o más. Es el único criterio de
    /// antigüedad; el sello y las huellas deciden, dentro de una lectura, qué vistas se recalculan.
    /// </summary>
    public static bool LecturaCompletaVencida(string ultima, DateTime? ahora = null)
    {
        if (string.IsNullOrEmpty(ultima)
            || !DateTime.TryParse(ultima, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var cuando))
            return true;
        var momento = (ahora ?? DateTime.UtcNow);
        // RoundtripKind keeps the "o" offset or Z written by Guardar, and converting to UTC makes
        // the subtraction compare like with like.
        cuando = cuando.ToUniversalTime();
        // A date more than 5 minutes ahead can only come from a clock change or a damaged file.
        // Trusting it would delay the full read indefinitely.
        if (cuando > momento.AddMinutes(MargenFuturoMin)) return true;
        // Exactly 7.0 days already forces a full read; 6.99 days does not.
        return (momento - cuando).TotalDays >= DiasLecturaCompleta;
    }

    /// <summary>
    /// Decide qué vistas de la caché se pueden reutilizar: null = cargar todo en vivo (sin revalidar, la
    /// «última completa» vencida, el sello ilegible o cambiado, o ninguna vista de la caché). Si no, las
    /// huellas (id → Huella) de cada vista que vino de la caché.
    /// </summary>
    public IReadOnlyDictionary<string, string>? HuellasParaCargar(IEnumerable<VistaItem> vistas,
        bool revalidando, string ultimaCompleta, string selloGuardado, DateTime? ahora = null)
    {
        if (!revalidando) return null;                 // sin revalidar: cargar todo en vivo
        if (LecturaCompletaVencida(ultimaCompleta, ahora)) return null;
        string selloActual;
        // Sello reads file metadata, which can fail between the existence check and FileInfo.
        try { selloActual = Sello(); } catch (IOException) { return null; }   // no se sabe qué reutilizar → en vivo
        if (selloActual != selloGuardado) return null;
        var huellas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in vistas)
            if (v.DeCache) huellas[v.Id] = v.Huella ?? "";
        return huellas.Count > 0 ? huellas : null;
    }
}
