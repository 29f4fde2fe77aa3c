using System.Globalization;

namespace Bisturi.Nucleo.Herramientas;

/// <summary>
/// Traducción en tiempo de ejecución. Es una función con la forma <c>(clave, textoPorDefecto, argumentos) → texto</c>
/// que el programa principal inyecta.
///
/// Esta biblioteca no carga ningún paquete de idioma: el programa principal construye el traductor sobre su propio almacén de traducciones
/// </summary>
public delegate string Traductor(string clave, string porDefecto, params object[] argumentos);

/// <summary>Traductor por defecto: devuelve el texto en español, con los argumentos aplicados.</summary>
public static class Textos
{
    /// <summary>
    /// Without arguments the text is returned as is, so a literal "{" in it does not trip
    /// string.Format.
    /// </summary>
    public static string Espanol(string clave, string texto, params object[] argumentos)
        => argumentos.Length == 0 ? texto : string.Format(CultureInfo.CurrentCulture, texto, argumentos);

    public static readonly Traductor PorDefecto = Espanol;
}

/// <summary>Formato de tamaños.</summary>
public static class Tamanos
{
    /// <summary>1536 bytes → "1,5 KB". Unidades binarias (KB = 1024 bytes), que es lo que usa el Explorador de Windows.</summary>
    public static string Formato(long bytes)
    {
        // Negative sizes give an empty string instead of a negative amount.
        if (bytes < 0)
            return "";
        string[] unidades = ["bytes", "KB", "MB", "GB", "TB"];
        double valor = bytes;
        int u = 0;
        // Stops at TB, so larger sizes show as thousands of TB.
        while (valor >= 1024 && u < unidades.Length - 1)
        {
            valor /= 1024;
            u++;
        }
        // Whole bytes have no decimals: 1023 gives "1023 bytes" and 1536 gives "1.5 KB", with the
        // decimal separator of the current culture.
        return u == 0 ? $"{(long)valor} {unidades[u]}" : $"{valor.ToString("N1", CultureInfo.CurrentCulture)} {unidades[u]}";
    }
}
