/*
 * Reads and writes the tool's own config file at rutas.Config. Whatever is read is deep-merged
 * over a fixed default tree, so every default key is present. If the file is missing, unreadable
 * or not a JSON object, the defaults are used and a warning is logged. Guardar copies the existing
 * file to .prev before writing, and also to .roto when it cannot be parsed.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz;

public static class ConfigBisturi
{
    public static JsonObject PorDefecto() => new()
    {
        ["version"] = 1,
        ["vigilancia"] = new JsonObject
        {
            ["activa"] = false,
            ["reaplicar_oficiales"] = false,
            ["ntfy"] = new JsonObject { ["url"] = null, ["token"] = null },
            ["limpieza_mensual"] = false
        }
    };

    /// <summary>
    /// Returns a new object, so neither input is changed. Keys in encima win, and nested objects
    /// are merged key by key.
    /// </summary>
    public static JsonObject Mezclar(JsonObject baseo, JsonObject encima)
    {
        var r = new JsonObject();
        foreach (var (k, v) in baseo)
            r[k] = v?.DeepClone();
        foreach (var (k, v) in encima)
        {
            r.TryGetPropertyValue(k, out var actual);
            // A null on top does not wipe a default section: {"vigilancia":null} keeps the default
            // vigilancia object. A null over a plain value still sets it to null.
            if (v is null && actual is JsonObject) continue;
            // When either side is not an object, the top value replaces the base as a clone; for
            // example, a number given for vigilancia replaces the whole section.
            if (actual is JsonObject ao && v is JsonObject vo)
                r[k] = Mezclar(ao, vo);
            else
                r[k] = v?.DeepClone();
        }
        return r;
    }

    public static JsonObject Leer(Rutas rutas, Bitacora? log = null)
    {
        var basico = PorDefecto();
        var ruta = rutas.Config;
        if (!File.Exists(ruta)) return basico;
        try
        {
            var nodo = Json.LeerArchivo(ruta);
            // A top-level array or scalar is ignored with a warning instead of being merged.
            if (nodo is JsonObject o)
                basico = Mezclar(basico, o);
            else if (nodo is not null)
                log?.Aviso(ruta + " no es un objeto JSON: se usan los valores por defecto.");
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            log?.Aviso($"No se pudo leer {ruta} ({e.Message}): se usan los valores por defecto.");
        }
        return basico;
    }

    public static JsonObject Seccion(Rutas rutas, string seccion, Bitacora? log = null)
        => Leer(rutas, log).Nodo(seccion) as JsonObject ?? new JsonObject();

    public static bool EsLegible(string ruta)
    {
        try { return Json.LeerArchivo(ruta) is JsonObject; }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        { return false; }
    }

    public static void Guardar(Rutas rutas, JsonObject config, Bitacora? log = null)
    {
        var ruta = rutas.Config;
        if (File.Exists(ruta))
        {
            // The unreadable file is kept as .roto and is still copied to .prev before being
            // overwritten.
            if (!EsLegible(ruta))
            {
                File.Copy(ruta, ruta + ".roto", true);
                log?.Aviso(ruta + " no se podía leer: se usaron los valores por defecto y el archivo quedó guardado como " + ruta + ".roto.");
            }
            File.Copy(ruta, ruta + ".prev", true);
        }
        Json.EscribirArchivo(ruta, config);
    }

    /// <summary>
    /// True only for a JSON value that reads as boolean true; null, missing nodes, objects and
    /// arrays give false.
    /// </summary>
    public static bool Activado(JsonNode? valor) => valor is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
