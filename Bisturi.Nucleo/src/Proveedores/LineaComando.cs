using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Cómo se parte la línea de desinstalación guardada en el registro
/// (DisplayIcon, UninstallString, QuietUninstallString), que la arma cada instalador a su manera.
/// </summary>
public static partial class LineaComando
{
    public static (string Ejecutable, string Argumentos) Partir(string? linea)
    {
        var texto = linea ?? "";

        var conComillas = ConComillas().Match(texto);
        if (conComillas.Success) return Par(conComillas.Groups[1].Value, conComillas.Groups[2].Value);

        var sinComillas = SinComillas().Match(texto);
        // Without quotes, the executable runs up to the first ".exe" with no spaces before it.
        if (sinComillas.Success) return Par(sinComillas.Groups[1].Value, sinComillas.Groups[2].Value);

        // When neither pattern matches, the whole trimmed line is taken as the executable, with no
        // arguments.
        return (texto.Trim(), "");
    }

    private static (string, string) Par(string ejecutable, string argumentos) => (ejecutable, argumentos.Trim());

    [GeneratedRegex(@"^\s*""([^""]+)""\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ConComillas();

    [GeneratedRegex(@"^\s*(\S+\.exe)\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex SinComillas();
}
