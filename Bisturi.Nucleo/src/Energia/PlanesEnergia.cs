using System;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Energia;

public static partial class PlanesEnergia
{
    /// <summary>
    /// Los planes que crea Bisturí llevan un guid propio que empieza así. Sirve para
    /// no confundir un plan nuestro con los ajenos.
    /// </summary>
    public const string PrefijoBisturi = "b157c0de-";

    /// <summary>Equilibrado, el único que trae Windows y está en todos lados.</summary>
    public const string Equilibrado = "381b4222-f694-41f0-9685-ff5bb260df2e";

    public static bool EsDeBisturi(string guid)
    {
        // Matching is ordinal against the lowercased input and the lowercase prefix, so an
        // uppercase guid still counts. A null guid is treated as empty and never matches.
        return (guid ?? "").ToLowerInvariant().StartsWith(PrefijoBisturi, StringComparison.Ordinal);
    }

    /// <summary>
    /// Que el texto sea un guid. El del plan activo se lee de salidas que cambian de
    /// idioma (la palabra del texto) y de la región (el separador), pero el guid es
    /// siempre el mismo: por ahí se lo encuentra en vez de empatar una etiqueta.
    /// </summary>
    public static bool EsGuid(string texto)
    {
        // Null is treated as empty and is never a guid. Braces and surrounding spaces are
        // rejected, so the text must already be trimmed.
        return Guid().IsMatch(texto ?? "");
    }

    [GeneratedRegex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$")]
    private static partial Regex Guid();
}
