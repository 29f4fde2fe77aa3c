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
    private static readonly Dictionary<int, string> Textos = new()
    {
        [0] = "sin empezar",
        [1] = "en curso",
        [2] = "ok",
        [3] = "ok con errores",
        [4] = "falló",
        [5] = "abortada",
    };

    private static readonly Dictionary<int, string> Claves = new()
    {
        [2] = "ok",
        [3] = "conErrores",
        [4] = "fallidas",
        [5] = "abortadas",
    };

    public static DateTimeOffset? Fecha(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }
        // Strings that do not parse give null, the same as an absent date, so such entries are
        // dropped from the window later.
        return DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var a)
            ? a
            : null;
    }

    /// <summary>
    /// Cuenta resultados y entradas dentro de la ventana: desde <c>desde</c>, o siete días
    /// antes de <c>ahora</c> si no se da. Se piden las últimas 50 entradas del historial.
    /// </summary>
    public static JsonObject Leer(IVigilanciaSistema sistema, DateTimeOffset? desde, DateTimeOffset ahora)
    {
        var a = new JsonObject
        {
            ["estado"] = (JsonNode)"sin-datos",
            ["desde"] = null!,
            ["ok"] = (JsonNode)0,
            ["conErrores"] = (JsonNode)0,
            ["fallidas"] = (JsonNode)0,
            ["abortadas"] = (JsonNode)0,
            ["entradas"] = (JsonNode)new JsonArray(),
            ["error"] = (JsonNode)null!,
        };

        // Example: with no "desde" and ahora at 10 March 12:00, the window starts 3 March 12:00.
        var b = desde ?? ahora.AddDays(-7);
        a["desde"] = (JsonNode)b.ToString("o", CultureInfo.InvariantCulture);

        IReadOnlyList<EntradaHistorialWu> c;
        try
        {
            // Only the latest 50 entries are requested, so a busy window can be undercounted
            // regardless of "desde".
            c = sistema.HistorialWu(50);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            a["estado"] = (JsonNode)"error";
            a["error"] = (JsonNode)ex.Message;
            return a;
        }

        var d = new JsonArray();
        foreach (var j in c)
        {
            var k = Fecha(j.Fecha);
            if (k is null || k < b)
            {
                continue; // sin fecha o más vieja que la ventana: no entra al desglose
            }
            // Codes 0 and 1, and any unknown code, are listed but not counted in any total.
            if (Claves.TryGetValue(j.ResultCode, out var l))
            {
                a[l] = (JsonNode)((JsonExtensiones.Entero(a, l) ?? 0) + 1);
            }
            d.Add(new JsonObject
            {
                ["fecha"] = (JsonNode)k.Value.ToString("o", CultureInfo.InvariantCulture),
                ["titulo"] = (JsonNode)j.Titulo,
                ["codigo"] = (JsonNode)j.ResultCode,
                ["resultado"] = (JsonNode?)Textos.GetValueOrDefault(j.ResultCode),
                ["hresult"] = (JsonNode)("0x" + j.HResult.ToString("X8", CultureInfo.InvariantCulture)),
                ["operacion"] = (JsonNode?)(j.Operacion switch { 1 => "instalación", 2 => "desinstalación", _ => null }),
            });
        }
        a["entradas"] = (JsonNode)d;

        // Status priority is failed or aborted, then with-errors, then ok; a window holding only
        // uncounted codes stays "sin-datos".
        if ((JsonExtensiones.Entero(a, "fallidas") ?? 0) + (JsonExtensiones.Entero(a, "abortadas") ?? 0) > 0)
        {
            a["estado"] = (JsonNode)"fallo";
        }
        else if ((JsonExtensiones.Entero(a, "conErrores") ?? 0) > 0)
        {
            a["estado"] = (JsonNode)"con-errores";
        }
        else if ((JsonExtensiones.Entero(a, "ok") ?? 0) > 0)
        {
            a["estado"] = (JsonNode)"ok";
        }

        return a;
    }

    public static List<JsonObject> DriftDelInforme(JsonNode? informe)
    {
        // Only items whose "drift" is true are kept; missing text fields become empty strings so
        // every result has all four keys.
        return JsonExtensiones.Lista(informe, "items")
            .Where(i => i is not null && JsonExtensiones.Bool(i, "drift", false))
            .Select(i => new JsonObject
            {
                ["id"] = (JsonNode)JsonExtensiones.Cad(i, "id", ""),
                ["titulo"] = (JsonNode)JsonExtensiones.Cad(i, "titulo", ""),
                ["nivel"] = (JsonNode)JsonExtensiones.Cad(i, "nivel", ""),
                ["categoria"] = (JsonNode)JsonExtensiones.Cad(i, "categoria", ""),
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
