using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>La lista de cambios que ofrece cada panel en «Ver los datos del equipo», ya confeccionada.</summary>
public sealed record ListaCambios(ResumenCambios Resumen, IReadOnlyList<LineaCambio> Lineas);

/// <summary>Los cambios que un panel recuperó de un JSON de Bisturí, con sus opciones y los recuentos.</summary>
public sealed record CambiosImportados(
    IReadOnlyDictionary<string, TipoCambio> Cambios,
    IReadOnlyDictionary<string, string> Opciones,
    int Ya,
    int NoAplican,
    int Pro);

/// <summary>La configuración exportada: la versión de la app, el Windows, la fecha y cada cambio con su opción.</summary>
public sealed record ConfiguracionExportada(
    string App,
    string Windows,
    string Fecha,
    IReadOnlyList<(string, string)> Items)
{
    /// <summary>El JSON de la configuración; la opción solo va si el cambio la tiene.</summary>
    public JsonObject AJson()
    {
        // Items keep their order, so the exported array lists the changes in the same order they
        // were given.
        var items = new JsonArray();
        foreach (var (id, opcion) in Items)
        {
            var item = new JsonObject { ["id"] = id };
            // A null or empty option leaves the key out entirely rather than writing "opcion": ""
            // or null.
            if (!string.IsNullOrEmpty(opcion)) { item["opcion"] = opcion; }
            items.Add(item);
        }
        // The "bisturi" tag and version 1 mark the file as a configuration export; readers can
        // check both before trusting the items.
        return new JsonObject
        {
            ["bisturi"] = "configuracion",
            ["version"] = 1,
            ["app"] = App,
            ["windows"] = Windows,
            ["fecha"] = Fecha,
            ["items"] = items,
        };
    }
}
