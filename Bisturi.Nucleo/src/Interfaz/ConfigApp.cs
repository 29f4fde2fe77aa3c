/*
 * Holds the app's preferences as a JSON object that starts from the defaults, is loaded from
 * app.json in the base folder and is written back on request. Cargar reads the file and, if the
 * main copy cannot be parsed, falls back to the .tmp copy and then the .prev copy. Only keys that
 * the defaults already have are taken from the file. Guardar keeps the last good file as .prev
 * before writing. A failed save is logged and raised through NoSePudoGuardar, and the user is
 * warned only the first time. Poner and Guardar take the same lock.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz;

public sealed class ConfigApp
{
    private readonly Rutas _rutas;
    private readonly Bitacora? _log;
    private readonly Action<string>? _avisar;
    private readonly Action<string, string>? _escribir;
    /// <summary>
    /// Set by the first failed save, so the user warning appears at most once per instance.
    /// </summary>
    private bool _avisada;

    public JsonObject Datos { get; }

    public event Action<string>? NoSePudoGuardar;

    public static string RutaDe(Rutas rutas) => Path.Combine(rutas.Base, "app.json");

    public string Ruta => RutaDe(_rutas);
    public Rutas Rutas => _rutas;

    /// <summary>
    /// Paths whose state was read from a .tmp or .prev copy; while a path is listed, Guardar skips
    /// copying the main file over .prev, so the good backup is not replaced by the damaged file.
    /// </summary>
    readonly HashSet<string> _recuperados = new(StringComparer.OrdinalIgnoreCase);
    readonly Lock _candado = new();

    private ConfigApp(Rutas rutas, Bitacora? log, Action<string>? avisar, Action<string, string>? escribir)
    {
        _rutas = rutas;
        _log = log;
        _avisar = avisar;
        _escribir = escribir ?? ((ruta, texto) => Json.EscribirTexto(ruta, texto));
        Datos = PorDefecto();
    }

    public static JsonObject PorDefecto() => new()
    {
        ["idioma"] = "auto",
        ["tema"] = "sistema",
        ["experto"] = false,
        ["puntoRestauracion"] = true,
        ["modo"] = "",
        ["actualizaciones"] = true,
        ["canal"] = "estable",
        ["ultimaBusqueda"] = "",
        ["animaciones"] = "auto",
        ["asistente"] = null,
        ["medicion"] = null,
        ["ultimaVersionVista"] = ""
    };

    public static ConfigApp Cargar(Rutas rutas, Action<string>? avisar = null,
                                   Action<string, string>? escribir = null, Bitacora? log = null)
    {
        var c = new ConfigApp(rutas, log, avisar, escribir);
        if (!File.Exists(c.Ruta))
            return c;
        JsonNode? raiz = null;
        // If no candidate can be read, the error is logged, the main file is copied aside as
        // .corrupto and Datos keeps the defaults.
        try { raiz = c.LeerEstado(c.Ruta); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ErroresApp.Registrar(rutas, "Get-BxConfigApp", e);
            try { File.Copy(c.Ruta, c.Ruta + ".corrupto", true); }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException)
            { ErroresApp.Registrar(rutas, "Get-BxConfigApp (apartar el dañado)", e2); }
        }
        // Only default keys are copied, and JSON nulls are skipped: from
        // {"tema":"oscuro","extra":1,"modo":null}, tema becomes "oscuro", extra is dropped and
        // modo stays "".
        if (raiz is JsonObject o)
            foreach (var clave in c.Datos.Select(kv => kv.Key).ToList())
                if (o.TryGetPropertyValue(clave, out var valor) && valor is not null)
                    c.Datos[clave] = valor.DeepClone();
        return c;
    }

    public static ConfigApp Cargar(Rutas rutas, Bitacora? log) => Cargar(rutas, null, null, log);

    public string Texto(string clave, string porDefecto = "") => Datos.Cad(clave, porDefecto);
    public string Cad(string clave, string porDefecto = "") => Texto(clave, porDefecto);

    public void Poner(string clave, JsonNode? valor)
    {
        using var _ = _candado.EnterScope();
        Datos[clave] = valor;
    }

    public bool Bool(string clave, bool porDefecto = false) => Datos.Bool(clave, porDefecto);

    private JsonNode? LeerEstado(string ruta)
    {
        // Tried in this order: main file, then .tmp, then .prev; a candidate that is missing,
        // unparsable or parses to null is skipped.
        foreach (var candidato in new[] { ruta, ruta + ".tmp", ruta + ".prev" })
        {
            if (!File.Exists(candidato)) continue;
            JsonNode? nodo;
            try { nodo = Json.LeerArchivo(candidato); }
            catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
            { nodo = null; }
            if (nodo is null) continue;
            if (candidato != ruta)
            {
                _log?.Aviso(Path.GetFileName(ruta) + " estaba vacío o dañado: se recuperó desde " + Path.GetFileName(candidato));
                _recuperados.Add(ruta);
            }
            return nodo;
        }
        // Throws only when the main file has content and no candidate could be read; an empty main
        // file with no usable copy yields null, which leaves the defaults in place.
        if (File.Exists(ruta) && new FileInfo(ruta).Length > 0)
            throw new InvalidDataException(ruta + " está dañado y no hay un respaldo sano: Bisturí no toca nada para no perder la vuelta atrás. Mandá el reporte para soporte.");
        return null;
    }

    public bool Guardar()
    {
        using var _ = _candado.EnterScope();
        try
        {
            // A non-empty main file becomes .prev before it is overwritten, unless it was damaged
            // at load time.
            if (File.Exists(Ruta) && !_recuperados.Contains(Ruta) && new FileInfo(Ruta).Length > 0)
                File.Copy(Ruta, Ruta + ".prev", true);
            _escribir!(Ruta, Datos.ToJsonString(Json.Lindo));
            // After a successful write the main file is good again, so later saves go back to
            // refreshing .prev.
            _recuperados.Remove(Ruta);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ErroresApp.Registrar(_rutas, "Save-BxConfigApp", e);
            NoSePudoGuardar?.Invoke(e.Message);
            if (!_avisada)
            {
                _avisada = true;
                // A failure inside the warning callback is only logged, so Guardar still returns
                // false.
                try { _avisar?.Invoke("No se pudieron guardar tus preferencias (¿disco lleno o carpeta protegida?). Bisturí sigue andando, pero al cerrarlo se pierden."); }
                catch (Exception e2) when (e2 is not OutOfMemoryException)
                { ErroresApp.Registrar(_rutas, "Save-BxConfigApp (aviso)", e2); }
            }
            return false;
        }
    }
}
