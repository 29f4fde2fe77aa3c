/*
 * Shapes notification text: it folds each line break and its surrounding whitespace into one
 * space, caps message length, and builds a query URL with escaped title, priority and optional
 * tags, plus toast XML with escaped title and text.
 */
using System;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Sistema;

public static partial class TextoAviso
{
    public static string UnaLinea(string texto) => SaltosDeLinea().Replace(texto, " ");

    public static string ParaMsg(string texto)
    {
        string s = UnaLinea(texto).Trim();
        // A text of 300 characters keeps its first 247 plus three dots, so the result is exactly
        // 250 long.
        return s.Length <= 250 ? s : s.Substring(0, 247) + "...";
    }

    public static string UrlNtfy(string url, string titulo, string prioridad, string etiquetas)
    {
        // Appends with an ampersand when the URL already has a query string, otherwise starts one
        // with a question mark.
        string sep = url.Contains('?') ? "&" : "?";
        string u = url + sep + $"title={Uri.EscapeDataString(titulo)}&priority={Uri.EscapeDataString(prioridad)}";
        if (!string.IsNullOrEmpty(etiquetas))
            u += $"&tags={Uri.EscapeDataString(etiquetas)}";
        return u;
    }

    public static string XmlToast(string titulo, string texto) =>
        "<toast><visual><binding template=\"ToastGeneric\"><text>"
        + System.Security.SecurityElement.Escape(titulo) + "</text><text>"
        + System.Security.SecurityElement.Escape(UnaLinea(texto)) + "</text></binding></visual></toast>";

    [GeneratedRegex(@"\s*\r?\n\s*")]
    private static partial Regex SaltosDeLinea();
}
