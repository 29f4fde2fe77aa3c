using System.Security.Cryptography;

namespace Bisturi.Licencia;

/// <summary>Base64url sin relleno y comparación en tiempo constante, para Firma y Sobre.</summary>
internal static class Formato
{
    public static string ToBase64Url(byte[] datos) =>
        Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string texto)
    {
        var s = texto.Trim().Replace('-', '+').Replace('_', '/');
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(s);
    }

    public static bool SecureEquals(byte[] a, byte[] b) =>
        a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
}
