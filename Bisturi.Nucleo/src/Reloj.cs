using System.Globalization;

namespace Bisturi.Nucleo;

/// <summary>La hora tal como se escribe en los registros y en los nombres de las corridas.</summary>
public static class Reloj
{
    /// <summary>La hora local con su desfase, en ISO 8601 (p. ej. <c>2026-12-14T01:15:00-03:00</c>).</summary>
    public static string Ahora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>Un sello ordenable como texto, para nombres de archivos y corridas (<c>20261214-011500</c>).</summary>
    public static string Sello() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
}
