/*
 * Looks up reinstall data by package name in a table read lazily on the first Buscar call and kept
 * for the life of the instance.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Las apps que se saben volver a poner. La tabla se lee una sola vez de
/// data/reinstalar-apps.json.
/// </summary>
public sealed class ReinstalarApps
{
    private readonly string raiz;
    private readonly Bitacora log;
    private Dictionary<string, JsonObject>? _datos;

    public ReinstalarApps(string raiz, Bitacora log)
    {
        this.raiz = raiz;
        this.log = log;
    }

    public JsonObject? Buscar(string paquete)
    {
        if (_datos is null)
        {
            // The dictionary is assigned before the file is read, so a missing or unreadable file
            // leaves it empty and the read is never retried. Only entries whose value is a JSON
            // object are kept, and lookups ignore case.
            _datos = new(StringComparer.OrdinalIgnoreCase);
            var archivo = Path.Combine(raiz, "data", "reinstalar-apps.json");
            try
            {
                if (File.Exists(archivo) && Json.LeerArchivo(archivo).Nodo("paquetes") is JsonObject paquetes)
                    foreach (var kv in paquetes)
                        if (kv.Value is JsonObject app) _datos[kv.Key] = app;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                log.Detalle($"No se pudo leer reinstalar-apps.json: {ex.Message}");
            }
        }
        return _datos.GetValueOrDefault(paquete);
    }
}
