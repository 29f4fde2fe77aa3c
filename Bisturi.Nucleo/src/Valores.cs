using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo;

/// <summary>
/// Conversión y formato de los valores leídos del sistema y de los valores de un manifiesto. Funciones puras.
/// </summary>
public static partial class Valores
{
    /// <summary>Texto corto para humanos: los bytes en hex, el resto tal cual (<c>(no existe)</c> si es null).</summary>
    public static string Formato(object? valor)
    {
        if (valor is JsonNode n) valor = Json.AClr(n); // un valor del JSON conserva su tipo
        return valor switch
        {
            byte[] b => string.Join(' ', b.Select(x => x.ToString("X2"))),
            string s => "\"" + s + "\"",
            bool bo => bo ? "True" : "False",
            IEnumerable e when valor is not null => "[" + string.Join(", ", e.Cast<object?>().Select(Formato)) + "]", // una lista
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => "(no existe)",
            _ => valor.ToString() ?? "",
        };
    }

    /// <summary>Valor como DWORD: lee también registros guardados como Int64, y si guardaron un
    /// número negativo en un campo de 32 bits devuelve su complemento a 2 (son dos formas del mismo registro).</summary>
    public static uint? AUInt32(object? valor)
    {
        if (valor is JsonNode n) valor = Json.AClr(n); // un valor del JSON conserva su tipo
        if (valor is null) return null;
        long v = AInt64(valor);
        // A negative value is read as the two's complement of a 32-bit field: -1 becomes
        // 4294967295 (0xFFFFFFFF). Anything below -2147483648 or above 4294967295 still overflows
        // the checked cast and throws.
        if (v < 0) v += 4294967296L; // -1 ↔ 0xFFFFFFFF
        return checked((uint)v);
    }

    /// <summary>Valor como QWORD sin signo (un <c>ulong</c> real, o un <c>long</c>/<c>int</c> con su complemento a 2).</summary>
    public static ulong? AUInt64(object? valor)
    {
        if (valor is JsonNode n) valor = Json.AClr(n); // un valor del JSON conserva su tipo
        if (valor is null) return null;
        if (valor is ulong u) return u;
        // A numeric string is parsed straight as ulong, so values above long.MaxValue that AInt64
        // would reject still come through. A negative string throws here.
        if (valor is string s) return ulong.Parse(s, CultureInfo.InvariantCulture); // un número guardado como texto
        long v = AInt64(valor);
        // Adding 2^64 as a decimal avoids overflow in long arithmetic: -1 becomes
        // 18446744073709551615. A ulong above long.MaxValue returns earlier, before AInt64 can
        // reject it.
        return v < 0 ? (ulong)((decimal)v + 18446744073709551616m) : (ulong)v;
    }

    /// <summary>
    /// Every branch is checked or parses strictly, so a value that doesn't fit a long throws
    /// instead of wrapping. A double is rounded half to even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static long AInt64(object valor) => valor switch
    {
        int i => i,
        uint u => u,
        long l => l,
        ulong ulg => checked((long)ulg),
        double d => checked((long)Math.Round(d, MidpointRounding.ToEven)), // un número del JSON viene como double
        bool bo => bo ? 1 : 0,
        string s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture), // un texto que se quiso usar como número: se cae si no lo es
        _ => Convert.ToInt64(valor, CultureInfo.InvariantCulture),
    };

    /// <summary>De texto hexadecimal a bytes (admite espacios, <c>-</c> y <c>,</c> como separadores).</summary>
    public static byte[] DesdeHex(string hex)
    {
        // Every non-hex character is removed, not only the listed separators, so "0A-1B, 2C"
        // becomes "0A1B2C" and reads as three bytes.
        var limpio = NoHex().Replace(hex, ""); // fuera espacios, guiones y cualquier separador
        // An odd digit count would leave the last byte ambiguous, so it is rejected here with the
        // original text in the message.
        if (limpio.Length % 2 != 0) throw new FormatException("Hex con cantidad impar de dígitos: " + hex);
        return Convert.FromHexString(limpio);
    }

    /// <summary>Valor como una secuencia de bytes: un byte[] queda como está, un texto se lee como hex
    /// (el formato en el que un manifiesto anota un REG_BINARY), y una lista lleva un byte por celda.</summary>
    public static byte[] ABytes(object? valor)
    {
        if (valor is JsonNode n) valor = Json.AClr(n); // un valor del JSON conserva su tipo
        return valor switch
        {
            byte[] b => b,
            string s => DesdeHex(s),
            IEnumerable e => e.Cast<object?>().Select(x => checked((byte)AInt64(x ?? 0))).ToArray(),
            null => [],
            _ => [checked((byte)AInt64(valor))], // un único número se lee como su único byte
        };
    }

    /// <summary>Valor como la lista de textos de un REG_MULTI_SZ: un texto solo es una lista de uno,
    /// y cada celda de una lista se lee como texto.</summary>
    public static string[] ACadenas(object? valor)
    {
        if (valor is JsonNode n) valor = Json.AClr(n); // un valor del JSON conserva su tipo
        return valor switch
        {
            string s => [s],
            IEnumerable e => e.Cast<object?>().Select(ATexto).ToArray(),
            null => [],
            _ => [ATexto(valor)],
        };
    }

    /// <summary>El texto de un valor de manifiesto o instantánea.</summary>
    public static string ATexto(object? valor) => valor switch
    {
        JsonNode j => j.ComoTexto(),
        string s => s,
        bool b => b ? "True" : "False", // como se escribe en el JSON
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => valor?.ToString() ?? "",
    };

    [GeneratedRegex("[^0-9A-Fa-f]")]
    private static partial Regex NoHex();
}
