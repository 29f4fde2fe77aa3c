using System.Text;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo;

/// <summary>Comparación con comodines estilo VBS:
/// <c>*</c> cualquier cosa, <c>?</c> un carácter, <c>[...]</c> un conjunto, <c>`</c> escapa.</summary>
public static class Patron
{
    // Cada patrón se compila una sola vez y queda guardado: el patrón es la clave.
    private static readonly Dictionary<string, Regex> Memo = new();
    /// <summary>
    /// One lock guards the shared cache, because Dictionary is not safe for concurrent writes.
    /// </summary>
    private static readonly Lock Candado = new();

    /// <summary>Si el patrón comodín coincide con el texto (mayúsculas no importan).</summary>
    public static bool Coincide(string texto, string patron)
    {
        Regex re;
        using (Candado.EnterScope())
        {
            // The key is the raw pattern text, so patterns that differ only in case get separate
            // entries. The cache never evicts.
            if (!Memo.TryGetValue(patron, out re!))
                Memo[patron] = re = new Regex(AExpresion(patron),
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
        // Matching runs outside the lock, since a compiled Regex can be used from several threads.
        return re.IsMatch(texto);
    }

    private static string AExpresion(string patron)
    {
        // Anchoring at both ends makes the mask match the whole text, not a substring.
        var sb = new StringBuilder("^");
        for (int j = 0; j < patron.Length; j++)
        {
            char c = patron[j];
            switch (c)
            {
                case '*':
                    sb.Append(".*");
                    break;
                case '?':
                    sb.Append('.');
                    break;
                // A backtick at the very end has no character to escape, so it falls through to
                // default and matches a literal backtick.
                case '`' when j + 1 < patron.Length:
                    sb.Append(Regex.Escape(patron[++j].ToString()));
                    break;
                case '[':
                    {
                        int cierre = patron.IndexOf(']', j + 1);
                        // An unclosed bracket is taken literally instead of producing an invalid
                        // regex.
                        if (cierre < 0) sb.Append(@"\[");
                        else
                        {
                            // The set's contents pass through unescaped, so ranges like a-z and
                            // negation ^ keep their regex meaning. Only backslashes are doubled,
                            // so they stay literal. For example "[ab]" becomes "[ab]", and "[]"
                            // becomes "[]", which Regex rejects.
                            sb.Append('[').Append(patron[(j + 1)..cierre].Replace(@"\", @"\\")).Append(']');
                            j = cierre;
                        }
                        break;
                    }
                default:
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        return sb.Append('$').ToString();
    }
}
