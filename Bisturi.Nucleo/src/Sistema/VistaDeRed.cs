using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Sistema;

public static partial class VistaDeRed
{
    /// Nombre legible del editor: «CN=Google LLC, O=..., C=US» → «Google
    /// LLC»; un editor que es un UUID o está vacío no se muestra.
    public static string EditorLegible(string editor)
    {
        // The pattern is anchored and greedy after the comma, so a value without a leading "CN="
        // passes through unchanged and only the first CN component survives.
        string n = EditorCn().Replace(editor ?? "", "$1").Trim();
        // A publisher that is only a UUID gives no readable name, so it yields an empty string,
        // which DetalleApp then drops.
        return EsGuid().IsMatch(n) ? "" : n;
    }

    [GeneratedRegex(@"^CN=([^,]+).*$")]
    private static partial Regex EditorCn();
    // UUID, con o sin llaves: no es nombre de empresa
    [GeneratedRegex(@"^\{?[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\}?$")]
    private static partial Regex EsGuid();

    /// Editor y versión en una línea, sin partes vacías.
    public static string DetalleApp(AppInstalada app) =>
        string.Join(" · ", new[] { EditorLegible(app.Editor), app.Version }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    /// Título legible de un nombre técnico: lo que sigue al primer punto,
    /// con «.», «_» y «-» como espacios y las palabras pegadas separadas
    /// («comctl32.DllGetActivationFactory» → «Dll Get Activation Factory»,
    /// «EdgeWebView» → «Edge Web View», «XMLParser» → «XML Parser»).
    /// Un nombre con espacio, o uno sin minúsculas, con dígitos y de más
    /// de 8 caracteres, queda tal cual.
    [GeneratedRegex(@"(?<=[a-z])(?=[A-Z])")]
    private static partial Regex LimiteMinMay();
    /// <summary>
    /// Splits an acronym from the next word: "XMLParser" breaks before the "P", leaving "XML"
    /// whole.
    /// </summary>
    [GeneratedRegex(@"(?<=[A-Z])(?=[A-Z][a-z])")]
    private static partial Regex LimiteSiglaPalabra();
    [GeneratedRegex(@"(?<=[0-9])(?=[A-Z][a-z])")]
    private static partial Regex LimiteNumeroPalabra();

    /// <summary>
    /// Null is treated as empty; the result is always trimmed and single-spaced.
    /// </summary>
    public static string NombreLegible(string nombre)
    {
        string t = (nombre ?? "").Trim();
        if (t.Length == 0 || t.Contains(' '))
            return t;
        int p = t.IndexOf('.');
        // A dot at the first or last position is not treated as a prefix separator, so ".net" or
        // "abc." keep their whole text.
        string a = (p > 0 && p < t.Length - 1) ? t[(p + 1)..] : t;
        // An all-caps name with digits longer than 8 characters, such as a build code, is returned
        // untouched, prefix included.
        if (!a.Any(char.IsLower))
            if (a.Any(char.IsDigit) && a.Length > 8) return t;
        a = a.Replace('.', ' ').Replace('_', ' ').Replace('-', ' ');
        // The order matters: the lower-to-upper boundary runs before the acronym boundary so
        // "EdgeWebView" splits cleanly and runs of capitals stay together.
        a = LimiteMinMay().Replace(a, " ");
        a = LimiteSiglaPalabra().Replace(a, " ");
        a = LimiteNumeroPalabra().Replace(a, " ");
        // Collapses the repeated spaces left by separators and boundary inserts, e.g. "a__b" → "a
        // b".
        return string.Join(' ', a.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// Alfabético sin distinguir mayúsculas.
    public static IReadOnlyList<AppInstalada> Ordenar(IEnumerable<AppInstalada> apps)
    {
        // The sort is ordinal, not culture-aware, so accented letters sort by code point.
        return [.. apps.OrderBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase)];
    }

    /// Velocidad de enlace en la unidad más grande que alcance; vacía si
    /// es 0.
    public static string Velocidad(ulong bitsPorSegundo)
    {
        // Zero means an unknown speed, so an empty string is returned instead of "0 bps".
        if (bitsPorSegundo == 0) return "";
        (double v, string u) = bitsPorSegundo >= 1_000_000_000 ? (bitsPorSegundo / 1e9, "Gbps")
                     : bitsPorSegundo >= 1_000_000 ? (bitsPorSegundo / 1e6, "Mbps")
                     : bitsPorSegundo >= 1_000 ? (bitsPorSegundo / 1000.0, "Kbps")
                     : (bitsPorSegundo, "bps");
        // Invariant culture keeps the decimal point independent of the system locale, e.g.
        // 2_500_000_000 → "2.5 Gbps", 100_000_000 → "100 Mbps".
        return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + u;
    }
}
