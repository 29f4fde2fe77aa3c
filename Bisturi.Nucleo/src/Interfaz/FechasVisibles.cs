/*
 * Formats dates for display, day-first for Spanish or month-first for English, using the invariant
 * culture so the machine's locale doesn't change the separators. The string overloads parse the
 * text, convert it to local time, and pass unparseable text through unchanged.
 */
using System.Globalization;

namespace Bisturi.Nucleo.Interfaz;

public static class FechasVisibles
{
    // Idioma de la interfaz: 'es' (default) o 'en'.
    private static volatile string _idioma = "es";
    public static string Idioma
    {
        get => _idioma;
        // Any value other than "en", including null, falls back to "es".
        set => _idioma = value == "en" ? "en" : "es";
    }

    private static string FormatoDia(string idioma) => idioma == "en" ? "MM/dd/yyyy" : "dd/MM/yyyy";

    public static string Dia(DateTime d, string idioma) => d.ToString(FormatoDia(idioma), CultureInfo.InvariantCulture);
    public static string DiaHora(DateTime d, string idioma) => d.ToString(FormatoDia(idioma) + " HH:mm", CultureInfo.InvariantCulture);

    // Sobrecargas con el idioma actual de la interfaz.
    public static string Dia(DateTime d) => Dia(d, Idioma);
    public static string DiaHora(DateTime d) => DiaHora(d, Idioma);

    public static string Dia(string texto) => Convertir(texto, Dia);
    public static string DiaHora(string texto) => Convertir(texto, DiaHora);

    private static string Convertir(string texto, Func<DateTime, string> formato)
    {
        // Null becomes an empty string, while whitespace-only text is returned as is.
        if (string.IsNullOrWhiteSpace(texto)) return texto ?? "";
        if (!DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture,
                                     DateTimeStyles.AssumeLocal, out var dto))
            return texto;
        // Text without an offset is taken as local time, so converting it back leaves the clock
        // time unchanged.
        return formato(dto.LocalDateTime);
    }
}
