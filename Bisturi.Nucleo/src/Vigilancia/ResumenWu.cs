/*
 * Turns Windows Update history into a standalone JSON summary. Leer asks the system for the latest
 * 50 history entries and keeps only those dated inside the window. It counts the final result
 * codes and lists each kept entry, then derives an overall state from the counts. DriftDelInforme
 * separately extracts the items flagged as drift from a report node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Vigilancia;

/// <summary>
/// Lo que pasó con Windows Update en la ventana, llevado a un objeto JSON aparte.
/// </summary>
public static class ResumenWu
{
    /// <summary>
    /// Labels for result codes 0 to 5. Any other code leaves the entry's "resultado" as null.
    /// </summary>
    private static readonly Dictionary<int, string> Textos = new()
    {
        [0] = "sin empezar",
        [1] = "en curso",
        [2] = "ok",
        [3] = "ok con errores",
        [4] = "falló",
        [5] = "abortada",
    };

    /// <summary>
    /// Only the final codes 2 to 5 are counted. Entries with codes 0, 1 or unknown codes are still
    /// listed but add to no counter.
    /// </summary>
    private static readonly Dictionary<int, string> Claves = new()
    {
        [2] = "ok",
        [3] = "conErrores",
        [4] = "fallidas",
        [5] = "abortadas",
    };

    /// <summary>
    /// Returns null for blank or unparseable text, and the caller treats that as out of the window.
    /// </summary>
    public static DateTimeOffset? Fecha(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }
        // Invariant culture keeps parsing independent of the machine's locale.
        return DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? fecha
            : null;
    }

    /// <summary>
    /// Cuenta resultados y entradas dentro de la ventana: desde <c>desde</c>, o siete días
    /// antes de <c>ahora</c> si no se da. Se piden las últimas 50 entradas del historial.
    /// </summary>
    public static JsonObject Leer(IVigilanciaSistema sistema, DateTimeOffset? desde, DateTimeOffset ahora)
    {
        // Every key exists from the start, so callers always see the same shape. "sin-datos"
        // survives when no kept entry has a counted code.
        var resumen = new JsonObject
        {
            ["estado"] = "sin-datos",
            ["desde"] = null!,
            ["ok"] = 0,
            ["conErrores"] = 0,
            ["fallidas"] = 0,
            ["abortadas"] = 0,
            ["entradas"] = new JsonArray(),
            ["error"] = null!,
        };

        // For example, with ahora at noon on day 10 and no desde, the window starts at noon on day
        // 3.
        var inicioVentana = desde ?? ahora.AddDays(-7);
        resumen["desde"] = inicioVentana.ToString("o", CultureInfo.InvariantCulture);

        IReadOnlyList<EntradaHistorialWu> historial;
        try
        {
            // Any failure here, except running out of memory, ends the summary with estado "error"
            // and the exception message instead of propagating.
            historial = sistema.HistorialWu(50);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            resumen["estado"] = "error";
            resumen["error"] = ex.Message;
            return resumen;
        }

        var entradas = new JsonArray();
        foreach (var entrada in historial)
        {
            var fecha = Fecha(entrada.Fecha);
            // An entry dated exactly at the window start is kept.
            if (fecha is null || fecha < inicioVentana)
            {
                continue; // sin fecha o más vieja que la ventana: no entra al desglose
            }
            if (Claves.TryGetValue(entrada.ResultCode, out var clave))
            {
                // The ?? 0 covers the case where the counter cannot be read as an integer.
                resumen[clave] = (JsonExtensiones.Entero(resumen, clave) ?? 0) + 1;
            }
            // A negative HResult shows its raw bits in hexadecimal, so -1 becomes 0xFFFFFFFF.
            entradas.Add(new JsonObject
            {
                ["fecha"] = fecha.Value.ToString("o", CultureInfo.InvariantCulture),
                ["titulo"] = entrada.Titulo,
                ["codigo"] = entrada.ResultCode,
                ["resultado"] = Textos.GetValueOrDefault(entrada.ResultCode),
                ["hresult"] = "0x" + entrada.HResult.ToString("X8", CultureInfo.InvariantCulture),
                ["operacion"] = entrada.Operacion switch { 1 => "instalación", 2 => "desinstalación", _ => null },
            });
        }
        resumen["entradas"] = entradas;

        // Worse outcomes take precedence. With 3 ok and 1 abortada the estado is "fallo".
        // Conversely, "ok" needs no failures, no aborts and no errors.
        if ((JsonExtensiones.Entero(resumen, "fallidas") ?? 0) + (JsonExtensiones.Entero(resumen, "abortadas") ?? 0) > 0)
        {
            resumen["estado"] = "fallo";
        }
        else if ((JsonExtensiones.Entero(resumen, "conErrores") ?? 0) > 0)
        {
            resumen["estado"] = "con-errores";
        }
        else if ((JsonExtensiones.Entero(resumen, "ok") ?? 0) > 0)
        {
            resumen["estado"] = "ok";
        }

        return resumen;
    }

    /// <summary>
    /// Keeps items whose "drift" flag is true, treating a missing flag as false, and copies four
    /// fields, using "" for any that are missing.
    /// </summary>
    public static List<JsonObject> DriftDelInforme(JsonNode? informe)
    {
        return JsonExtensiones.Lista(informe, "items")
            .Where(i => i is not null && JsonExtensiones.Bool(i, "drift", false))
            .Select(i => new JsonObject
            {
                ["id"] = JsonExtensiones.Cad(i, "id", ""),
                ["titulo"] = JsonExtensiones.Cad(i, "titulo", ""),
                ["nivel"] = JsonExtensiones.Cad(i, "nivel", ""),
                ["categoria"] = JsonExtensiones.Cad(i, "categoria", ""),
            })
            .ToList();
    }
}

/// <summary>Estado de la vigilancia.</summary>
public sealed record EstadoVigilancia(
    bool Activa,
    bool TareaVieja,
    string TareaError,
    string BuildActual,
    JsonObject UltimoBuild,
    JsonObject UltimoEvento,
    string UltimoChequeo,
    bool ReaplicarOficiales,
    bool Ntfy,
    bool LimpiezaMensual,
    string UltimaLimpieza);

public sealed record ResultadoTareaVieja(bool Quitada, string Error);

public sealed record ResultadoActivar(bool Activa, string Build);
