using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Vigilancia;

/// <summary>
/// Acceso a la configuración del producto.
///
/// El archivo se lee y se guarda COMPLETO: las secciones que este código no conoce las
/// devuelve tal cual, mezcladas sobre los valores por defecto, para no perderlas al guardar.
/// </summary>
public sealed class ConfigBisturi
{
    private readonly Rutas _rutas;
    private readonly Bitacora _log;

    public ConfigBisturi(Rutas rutas, Bitacora log)
    {
        _rutas = rutas;
        _log = log;
    }

    public string Ruta
    {
        get { return _rutas.Config; }
    }

    public static JsonObject PorDefecto()
    {
        return new JsonObject { ["version"] = 1, ["vigilancia"] = new JsonObject { ["activa"] = false, ["reaplicar_oficiales"] = false, ["ntfy"] = new JsonObject { ["url"] = null!, ["token"] = null! }, ["limpieza_mensual"] = false } };
    }

    /// <summary>
    /// Defaults ⊕ lo del usuario. Una sección que falta en el archivo vuelve con su valor
    /// por defecto; un <c>null</c> del usuario no pisa una sección por defecto, y el resto
    /// se copia tal cual llegó.
    /// </summary>
    public static JsonObject Mezclar(JsonObject basePor, JsonObject encima)
    {
        // Builds a fresh tree: defaults are deep-cloned and user nodes are copied, so neither
        // input object is attached to the result or changed by it.
        var resultado = new JsonObject();
        foreach (var (clave, valor) in basePor)
            resultado[clave] = valor?.DeepClone();
        foreach (var (clave, valor) in encima)
        {
            var actual = resultado[clave];
            if (valor is null && actual is JsonObject)
                continue; // el usuario escribió null: no pisa la sección por defecto
            // Only when both sides are objects is the merge recursive; otherwise the user value,
            // including arrays and scalars, replaces the default whole.
            if (actual is JsonObject objetoBase && valor is JsonObject objetoEncima)
                resultado[clave] = Mezclar(objetoBase, objetoEncima);
            else
                resultado[clave] = valor?.DeepClone();
        }
        return resultado;
    }

    public JsonObject Leer()
    {
        var resultado = PorDefecto();
        // A missing file is not an error: defaults are returned with no warning.
        if (!File.Exists(Ruta))
            return resultado;
        try
        {
            var leido = Json.LeerArchivo(Ruta);
            // A top-level JSON null falls through silently and leaves the defaults; any other
            // non-object is reported.
            if (leido is JsonObject leidoObjeto)
                resultado = Mezclar(resultado, leidoObjeto);
            else if (leido is not null)
                _log.Aviso(Ruta + " no es un objeto JSON: se usan los valores por defecto.");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.Aviso($"No se pudo leer {Ruta} ({ex.Message}): se usan los valores por defecto.");
        }
        return resultado;
    }

    /// <summary>Una sección como objeto mutable; las que no existen vienen vacías.</summary>
    public JsonObject Seccion(string nombre)
    {
        // Works on a fresh read, so edits to the returned object are not saved unless passed back
        // through Guardar.
        return Leer()[nombre] as JsonObject ?? new JsonObject();
    }

    /// <summary>Si el archivo se lee como un objeto JSON.</summary>
    public static bool Legible(string ruta)
    {
        try
        {
            return Json.LeerArchivo(ruta) is JsonObject;
        }
        catch (Exception c) when (c is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Guardar(JsonObject config)
    {
        if (File.Exists(Ruta))
        {
            // An unreadable file is kept as ".roto" before ".prev" is overwritten by the same
            // content, so the damaged original survives the next save too.
            if (!Legible(Ruta))
            {
                File.Copy(Ruta, Ruta + ".roto", overwrite: true);
                _log.Aviso(Ruta + " no se podía leer: se usaron los valores por defecto y el archivo quedó guardado como " + Ruta + ".roto.");
            }
            // Each save keeps exactly one previous version; older ones are overwritten.
            File.Copy(Ruta, Ruta + ".prev", overwrite: true);
        }
        Json.EscribirArchivo(Ruta, config);
    }

    public static bool Activado(JsonNode? valor)
    {
        // Only a JSON boolean true counts; the string "true", 1, null or a missing node all give
        // false.
        return valor is JsonValue valorJson && valorJson.TryGetValue<bool>(out var activo) && activo;
    }

    public void Poner(string seccion, string clave, JsonNode? valor)
    {
        var config = Leer();
        // A section that is missing or not an object is replaced by an empty object, discarding
        // any non-object value there.
        if (config[seccion] is not JsonObject objetoSeccion)
        {
            objetoSeccion = new JsonObject();
            config[seccion] = objetoSeccion;
        }
        objetoSeccion[clave] = valor;
        Guardar(config);
    }
}
