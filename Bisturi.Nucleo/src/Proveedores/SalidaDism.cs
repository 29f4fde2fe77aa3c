/*
 * Parses English DISM text output in three forms: table rows into name and state pairs, the State
 * line of a detail listing, and DisplayName and PackageName pairs for provisioned packages. States
 * are normalized by removing whitespace.
 */
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// De la salida de DISM en inglés a pares (nombre, estado). Sólo acá se conoce el
/// formato de DISM.
/// </summary>
public static partial class SalidaDism
{
    public static List<(string Nombre, string Estado)> Tabla(string texto)
    {
        var paquetes = new List<(string Nombre, string Estado)>();

        foreach (var linea in texto.Split('\n'))
        {
            var partes = linea.Split('|');
            // Only lines with exactly one '|' count as table rows. Trimming also drops any
            // trailing '\r' left by CRLF output.
            if (partes.Length != 2) continue;
            var nombre = partes[0].Trim();
            var estado = partes[1].Trim();
            // Dash separator lines are skipped here, and the two known header rows just below.
            if (nombre.Length == 0 || estado.Length == 0 || Guiones().IsMatch(nombre)) continue;
            if (nombre.Equals("Capability Identity", StringComparison.OrdinalIgnoreCase)) continue;
            if (nombre.Equals("Feature Name", StringComparison.OrdinalIgnoreCase)) continue;
            paquetes.Add((nombre, NormalizarEstado(estado)));
        }
        return paquetes;
    }

    public static string? EstadoDeFicha(string texto)
    {
        foreach (var linea in texto.Split('\n'))
        {
            // Splitting into at most two parts keeps values that contain ':' whole. The first
            // State line with a value wins.
            var par = linea.Split([':'], 2);
            if (par.Length == 2 && par[0].Trim().Equals("State", StringComparison.OrdinalIgnoreCase) && par[1].Trim().Length > 0)
                return NormalizarEstado(par[1].Trim());
        }
        return null;
    }

    public static string NormalizarEstado(string estado)
    {
        // All whitespace is removed. "Enable Pending" becomes "EnablePending", and "Disabled with
        // Payload Removed" becomes "DisabledwithPayloadRemoved", which is then corrected to
        // "DisabledWithPayloadRemoved".
        var compacto = Espacios().Replace(estado, "");
        return compacto.Equals("DisabledwithPayloadRemoved", StringComparison.OrdinalIgnoreCase)
            ? "DisabledWithPayloadRemoved"
            : compacto;
    }

    public static List<(string Nombre, string PackageName)> Provisionados(string texto)
    {
        var paquetes = new List<(string, string)>();
        string? pendiente = null;

        foreach (var linea in texto.Split('\n'))
        {
            var i = linea.IndexOf(':');
            if (i < 0) continue;
            var clave = linea[..i].Trim();
            var valor = linea[(i + 1)..].Trim();
            // A PackageName pairs with the latest DisplayName seen before it, and a second
            // DisplayName replaces the first. A PackageName with no pending DisplayName, or with
            // an empty value, is dropped.
            if (clave.Equals("DisplayName", StringComparison.OrdinalIgnoreCase)) pendiente = valor;
            else if (clave.Equals("PackageName", StringComparison.OrdinalIgnoreCase) && pendiente is not null && valor.Length > 0)
            {
                paquetes.Add((pendiente, valor));
                pendiente = null;
            }
        }
        return paquetes;
    }

    [GeneratedRegex(@"^-+$")] private static partial Regex Guiones();
    [GeneratedRegex(@"\s+")] private static partial Regex Espacios();
}
