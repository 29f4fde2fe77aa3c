namespace Bisturi.Nucleo.Interfaz.Asistente;

using System.Globalization;

/// <summary>Formatos legibles para la capa de presentación.</summary>
public static class FormatoApp
{
    /// <summary>Tamaño en bytes con unidad legible (KB, MB, GB, TB).</summary>
    /// <param name="bytes">Número de bytes.</param>
    /// <returns>Tamaño formateado, o vacío si es negativo.</returns>
    public static string Tamano(long bytes)
    {
        if (bytes < 0) return "";
        string[] unidades = ["bytes", "KB", "MB", "GB", "TB"];
        var valor = (double)bytes;
        var i = 0;
        // Divides by 1024 until under 1024 or at TB, which absorbs anything larger: 1536 gives 1.5
        // KB in the current culture's decimals.
        while (valor >= 1024d && i < unidades.Length - 1) { valor /= 1024d; i++; }
        // Plain bytes print as a whole number with no decimals.
        return i == 0 ? $"{(long)valor} {unidades[0]}" : string.Format(CultureInfo.CurrentCulture, "{0:N1} {1}", valor, unidades[i]);
    }
}
