using System.Runtime.Serialization.Json;

namespace Bisturi.Licencia;

/// <summary>Lo que comparten las licencias y las actualizaciones: el cliente HTTP, el JSON de los
/// DataContract y el texto firmado (<c>prefijo + base64url(datos) + "." + base64url(firma)</c>).</summary>
internal static class Red
{
    /// <summary>Un cliente con tope en segundos (al menos uno).</summary>
    internal static HttpClient Cliente(int segundos)
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, segundos)) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Bisturi");
        return http;
    }

    /// <summary>La dirección de la variable de entorno si está puesta; si no, la de fábrica.</summary>
    internal static string Direccion(string variable, string deFabrica) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? v : deFabrica;

    internal static T? DeJson<T>(Stream s) where T : class =>
        new DataContractJsonSerializer(typeof(T)).ReadObject(s) as T;

    internal static T? DeJson<T>(byte[] datos) where T : class
    {
        using var ms = new MemoryStream(datos);
        return DeJson<T>(ms);
    }

    internal static byte[] AJson<T>(T objeto)
    {
        using var ms = new MemoryStream();
        new DataContractJsonSerializer(typeof(T)).WriteObject(ms, objeto);
        return ms.ToArray();
    }

    /// <summary>
    /// Los datos de un texto firmado, solo si la firma es de una llave de confianza
    /// (Firma.VerificarConConfiables sobre los bytes de los datos). Los espacios y saltos de línea
    /// se ignoran (el texto puede llegar pegado en varias líneas). null si no verifica o no se entiende.
    /// </summary>
    internal static byte[]? AbrirFirmado(string? texto, string prefijo) =>
        Partir(texto, prefijo) is var (datos, firma) && Firma.VerificarConConfiables(datos, firma) ? datos : null;

    /// <summary>Los datos y la firma de un texto firmado, sin verificar nada; null si no tiene esa forma.</summary>
    internal static (byte[] Datos, byte[] Firma)? Partir(string? texto, string prefijo)
    {
        var t = string.Concat((texto ?? "").Where(c => !char.IsWhiteSpace(c)));
        if (!t.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)) return null;
        var partes = t[prefijo.Length..].Split('.');
        if (partes.Length != 2) return null;
        try { return (Formato.FromBase64Url(partes[0]), Formato.FromBase64Url(partes[1])); }
        catch (FormatException) { return null; }
    }
}
