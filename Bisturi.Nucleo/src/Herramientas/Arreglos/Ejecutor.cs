namespace Bisturi.Nucleo.Herramientas.Arreglos;

/// <summary>El resultado de aplicar un arreglo.</summary>
public sealed record ResultadoArreglo(bool Ok, string Detalle, bool PideReinicio = false);

/// <summary>
/// El proxy del sistema (WinHTTP), o que no se pudo leer y, en ese caso,
/// lo que dijo Windows en <see cref="Texto" />.
/// </summary>
public sealed record ProxyWinHttp(bool Hay, string Servidor, string Excepciones, bool NoSePudoLeer = false, string Texto = "")
{
    /// <summary>
    /// Lee la configuración binaria de WinHTTP: servidor y excepciones
    /// si la marca de proxy está puesta; sin proxy si los datos no alcanzan.
    /// </summary>
    public static ProxyWinHttp Leer(byte[]? bytes)
    {
        const string Sin = "";
        var sinDatos = new ProxyWinHttp(false, Sin, Sin);
        // Fewer than 16 bytes cannot hold the flags and the server length, so it counts as no
        // proxy.
        if (bytes is null || bytes.Length < 16) return sinDatos;
        if ((bytes[8] & 0x02) == 0) return sinDatos;  // sin la marca de proxy no hay servidor

        var longitudServidor = BitConverter.ToInt32(bytes, 12);
        // A negative length, or one that runs past the end, is treated as no proxy rather than
        // throwing.
        if (longitudServidor < 0 || 16 + longitudServidor > bytes.Length) return sinDatos;

        var servidor = System.Text.Encoding.ASCII.GetString(bytes, 16, longitudServidor);
        var excepciones = Sin;
        // Offset just past the server text; with a 9-byte server it is 25, and the exceptions
        // length is read at 25..28.
        var tras = 16 + longitudServidor;
        // Exceptions are optional: if the 4-byte length is missing or does not fit, the proxy is
        // still reported with an empty list.
        if (tras + 4 <= bytes.Length)
        {
            var longitudExcepciones = BitConverter.ToInt32(bytes, tras);
            if (longitudExcepciones > 0 && tras + 4 + longitudExcepciones <= bytes.Length)
                excepciones = System.Text.Encoding.ASCII.GetString(bytes, tras + 4, longitudExcepciones);
        }
        return new ProxyWinHttp(true, servidor, excepciones);
    }

    /// <summary>Describe en una frase el proxy que había antes.</summary>
    public static string FormatoAntes(ProxyWinHttp? sistema, bool manualActivo, string servidorManual, string pac)
    {
        var partes = new List<string>();
        if (sistema is { Hay: true })
            partes.Add($"proxy del sistema (WinHTTP) {sistema.Servidor}" + (sistema.Excepciones.Length > 0 ? $" (excepciones: {sistema.Excepciones})" : ""));
        else if (sistema is { NoSePudoLeer: true })
            partes.Add("proxy del sistema (WinHTTP): no se pudo leer" + (sistema.Texto.Length > 0 ? $" (Windows dice: {System.Text.RegularExpressions.Regex.Replace(sistema.Texto, @"\s+", " ")})" : ""));
        if (manualActivo) partes.Add("proxy manual activado" + (servidorManual.Length > 0 ? $" ({servidorManual})" : ""));
        if (pac.Length > 0) partes.Add($"script de configuración automática {pac} (no se tocó)");
        // Parts are joined with "; "; when none apply, a fixed no-proxy sentence is returned.
        return partes.Count > 0 ? "Antes tenías: " + string.Join("; ", partes) + "." : "No había ningún proxy configurado.";
    }
}

/// <summary>Los procesos viejos que se cerraron y si terminaron.</summary>
public sealed record CierreProcesos(IReadOnlyList<int> Viejos, bool Murieron);
