using System.Globalization;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Los textos de la app en el idioma elegido. El español es el idioma de origen: cada texto viene
/// escrito en español donde se usa (<c>porDefecto</c>) y los demás idiomas salen del diccionario
/// <c>&lt;idioma&gt;.json</c> de la carpeta de la app (p. ej. <c>en.json</c>):
/// <code>
/// {
///   "textos": { "clave": "texto", "clave.plural": { "uno": "{0} item", "varios": "{0} items" } },
///   "motor":  { "mensaje del motor en español": "su traducción" }
/// }
/// </code>
/// Lo que el diccionario no trae sale en español. Los textos del catálogo y de la interfaz que
/// vienen en sus propios archivos traen cada idioma en su campo (<see cref="DeIdioma"/>).
/// </summary>
public sealed class Textos
{
    private readonly Dictionary<string, JsonNode> _textos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _motor = new(StringComparer.Ordinal);

    /// <summary>"es", "en"…</summary>
    public string Idioma { get; }

    /// <summary>
    /// Sin carpeta, o en español, no se lee nada: todo sale del texto por defecto. Si falta el
    /// diccionario del idioma, también; un diccionario mal escrito sí es un error.
    /// </summary>
    public Textos(string? dirApp = null, string idioma = "es")
    {
        Idioma = idioma;
        if (dirApp is null || idioma == "es") return;
        var ruta = Path.Combine(dirApp, idioma + ".json");
        if (!File.Exists(ruta)) return;
        var doc = Json.LeerArchivo(ruta);
        if (doc.Nodo("textos") is JsonObject textos)
            foreach (var (clave, valor) in textos)
                if (valor is not null) _textos[clave] = valor;
        if (doc.Nodo("motor") is JsonObject motor)
            foreach (var (original, valor) in motor)
                if (valor.ComoTexto() is { Length: > 0 } traducido) _motor[original] = traducido;
    }

    /// <summary>El idioma de Windows para la app: español si Windows está en español; si no, inglés.</summary>
    public static string IdiomaDelSistema() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";

    /// <summary>El texto de <paramref name="clave"/> en el idioma activo, o <paramref name="porDefecto"/>; acepta {0}, {1}...</summary>
    public string T(string clave, string porDefecto, params object[] args)
    {
        var texto = _textos.GetValueOrDefault(clave) is JsonValue v && v.ComoTexto() is { Length: > 0 } t ? t : porDefecto;
        return Formato(texto, args);
    }

    /// <summary>El texto en singular (n = 1) o en plural según <paramref name="n"/>, que va en {0}.</summary>
    public string TN(string clave, long n, string uno, string varios)
    {
        var campo = n == 1 ? "uno" : "varios";
        var texto = _textos.GetValueOrDefault(clave).Cad(campo) is { Length: > 0 } t ? t : n == 1 ? uno : varios;
        return Formato(texto, n);
    }

    /// <summary>
    /// El campo del idioma activo de un nodo del catálogo o de la interfaz (<c>prefijo + idioma</c>,
    /// p. ej. <c>desc_en</c>); si está vacío, el de español.
    /// </summary>
    public string DeIdioma(JsonNode? nodo, string prefijo = "")
    {
        var texto = nodo.Cad(prefijo + Idioma);
        return texto.Length > 0 ? texto : nodo.Cad(prefijo + "es");
    }

    /// <summary>Un mensaje del motor (que escribe en español) en el idioma activo si hay traducción; si no, tal cual.</summary>
    public string Motor(string? texto) =>
        texto is null ? "" : _motor.GetValueOrDefault(texto, texto);

    /// <summary>Sin argumentos el texto queda tal cual, así una "{" suelta no rompe el formato.</summary>
    private static string Formato(string texto, params object[] args) =>
        args.Length == 0 ? texto : string.Format(CultureInfo.CurrentCulture, texto, args);
}
