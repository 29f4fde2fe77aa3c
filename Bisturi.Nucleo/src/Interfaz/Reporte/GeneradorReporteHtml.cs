using System.Text;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz.Reporte;

/// <summary>
/// Arma el reporte HTML de un informe JSON (auditoría, plan, aplicación o reporte). El informe va embebido y
/// JavaScript lo dibuja. Recibe el informe YA armado en memoria y solo lee recursos del ensamblado: no toca el
/// equipo. La plantilla (HTML/CSS/JS) vive en plantilla.html.
/// </summary>
public sealed class GeneradorReporteHtml : Bisturi.Nucleo.Corridas.IGeneradorReporteHtml
{
    private const string NombreRecurso = "Bisturi.Nucleo.Interfaz.Reporte.plantilla.html";

    private static readonly Lazy<string> Plantilla = new(CargarPlantilla);

    /// <summary>El nombre de cada modo tal como aparece en el título, junto a «Bisturí».</summary>
    private static readonly Dictionary<string, string> Modos = new()
    {
        ["audit"] = "Auditoría",
        ["plan"] = "Plan",
        ["apply"] = "Aplicación",
        ["verify"] = "Verificación",
        ["revert"] = "Reversión",
        ["report"] = "Reporte",
        ["watch"] = "Vigilancia",
        ["updates"] = "Actualizaciones",
        ["network"] = "Red",
        ["repair"] = "Reparación",
    };

    /// <summary>Dónde cambia el título y dónde va el JSON dentro del <c>&lt;script&gt;</c>.</summary>
    public const string MarcadorTitulo = "__BX_TITULO__";
    public const string MarcadorDatos = "__BX_DATOS__";

    /// <summary>El reporte HTML de un informe que la aplicación armó en memoria (no del disco).</summary>
    public string Generar(JsonObject informe)
    {
        var plantilla = Plantilla.Value;
        int posTitulo = plantilla.IndexOf(MarcadorTitulo, StringComparison.Ordinal);
        int posDatos = plantilla.IndexOf(MarcadorDatos, StringComparison.Ordinal);
        // The title marker must come before the data marker, because Generar copies the template
        // in three slices in that order; a missing or swapped marker would cut the page wrongly.
        if (posTitulo < 0 || posDatos < 0 || posDatos < posTitulo)
            throw new InvalidOperationException("La plantilla del reporte HTML está rota (marcadores).");

        // Quién corrió: el modo (como título junto a Bisturí) y el nombre de la corrida.
        var banda = informe.Nodo("bisturi");
        // An unknown or empty mode is kept as it came, and empty parts are dropped from the title,
        // so a report with no mode or run name gets just "Bisturí".
        string modo = banda.Cad("modo");
        if (Modos.TryGetValue(modo, out string? modoTitulo))
            modo = modoTitulo;
        string titulo = string.Join(" · ", new[] { "Bisturí", modo, banda.Cad("corrida") }.Where(x => x.Length > 0));

        // El título y los datos se pegan por piezas entre los marcadores: el título va escapado como HTML, así
        // una corrida con <b> en el nombre no se dibuja como etiqueta, y los datos pasan por JsonEmbebido, que
        // impide que un valor cierre el script a mitad o abra un <script> propio.
        var reporte = new StringBuilder(plantilla.Length + 4096);
        // Only the first occurrence of each marker is replaced; any later copy stays in the page
        // as literal text.
        reporte.Append(plantilla, 0, posTitulo).Append(TextoHtml(titulo));
        reporte.Append(plantilla, posTitulo + MarcadorTitulo.Length, posDatos - (posTitulo + MarcadorTitulo.Length));
        // The JSON is pasted raw into the script, so everything that could end the script early
        // has to be escaped by JsonEmbebido first.
        reporte.Append(JsonEmbebido(informe)).Append(plantilla, posDatos + MarcadorDatos.Length, plantilla.Length - (posDatos + MarcadorDatos.Length));
        return reporte.ToString();
    }

    /// <summary>La plantilla viene del recurso incrustado en el ensamblado.</summary>
    private static string CargarPlantilla()
    {
        // Lazy runs this once; if the resource is missing, every later Generar call throws again.
        using var recurso = typeof(GeneradorReporteHtml).Assembly.GetManifestResourceStream(NombreRecurso)
            ?? throw new InvalidOperationException("Falta la plantilla del reporte HTML en el ensamblado.");
        using var lector = new StreamReader(recurso, Encoding.UTF8);
        return lector.ReadToEnd();
    }

    /// <summary>
    /// Escape de HTML para el valor que va entre etiquetas y dentro de comillas dobles o simples.
    /// </summary>
    public static string TextoHtml(string? texto) => string.IsNullOrEmpty(texto) ? "" : texto
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal)
        .Replace("'", "&#39;", StringComparison.Ordinal);

    /// <summary>
    /// El informe como JSON listo para ir dentro de un &lt;script&gt;: un valor con corchetes angulares acabaría
    /// el script a mitad o abriría un <c>&lt;script&gt;</c> propio. Se escapan a mano &lt;, &gt; y &amp;, y los
    /// terminadores de línea U+2028/U+2029.
    /// </summary>
    public static string JsonEmbebido(JsonNode? informe) => (informe == null ? "null" : informe.ToJsonString(Json.Compacto))
        .Replace("<", "\\u003c", StringComparison.Ordinal)
        .Replace(">", "\\u003e", StringComparison.Ordinal)
        .Replace("&", "\\u0026", StringComparison.Ordinal)
        .Replace("\u2028", "\\u2028", StringComparison.Ordinal)
        .Replace("\u2029", "\\u2029", StringComparison.Ordinal);
}
