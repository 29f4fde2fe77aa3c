using System.Collections;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Salud;

/// <summary>
/// Accesores comunes de las firmas del orquestador Bisturi.Nucleo: evidencia de que una
/// herramienta estuvo en esta máquina. Se apoyan en <see cref="SistemaWindows"/>
/// (registro y archivos reales) y en el ISaludSistema (archivos de texto).
/// </summary>
public sealed class LectorFirmas
{
    private readonly SistemaWindows _sistema;
    private readonly ISaludSistema _salud;

    /// <summary>
    /// Ends with a backslash so a service name can be appended directly to form its key path.
    /// </summary>
    private const string Servicios = @"SYSTEM\CurrentControlSet\Services\";

    /// <param name="sistema">Sistema de Windows real.</param>
    /// <param name="salud">Acceso de sólo lectura (leer archivos de texto).</param>
    public LectorFirmas(SistemaWindows sistema, ISaludSistema salud)
    {
        _sistema = sistema;
        _salud = salud;
    }

    /// <summary>Estado de salud, para que las comprobaciones lean archivos de texto.</summary>
    public ISaludSistema Salud => _salud;

    /// <summary>Sistema de Windows real, para que las comprobaciones de registro reales lo reciban.</summary>
    public SistemaWindows Sistema => _sistema;

    /// <summary>¿Existe esta ruta (con variables de entorno expandidas)?</summary>
    /// <param name="ruta">Ruta a comprobar.</param>
    public bool Existe(string ruta)
    {
        // Variables are expanded first so paths such as "%SystemRoot%\..." are checked against the
        // real location, not the literal text.
        return _salud.ExisteRuta(_sistema.Equipo.ExpandirVariables(ruta));
    }

    /// <summary>¿Existe esta clave en el registro?</summary>
    /// <param name="hive">Colmena del registro.</param>
    /// <param name="ruta">Ruta de la clave.</param>
    public bool Clave(string hive, string ruta)
    {
        return _sistema.Registro.ExisteClave(hive, ruta);
    }

    /// <summary>¿Existe este valor en el registro?</summary>
    /// <param name="hive">Colmena del registro.</param>
    /// <param name="ruta">Ruta de la clave.</param>
    /// <param name="nombre">Nombre del valor.</param>
    public bool Valor(string hive, string ruta, string nombre)
    {
        return _sistema.Registro.Leer(hive, ruta, nombre).ExisteValor;
    }

    /// <summary>Nombres de las subclaves directas de una clave del registro.</summary>
    /// <param name="hive">Colmena del registro.</param>
    /// <param name="ruta">Ruta de la clave.</param>
    public IReadOnlyList<string> Subclaves(string hive, string ruta)
    {
        return _sistema.Registro.Subclaves(hive, ruta);
    }

    /// <summary>Lee un valor numérico del registro: número real o cadena numérica.</summary>
    /// <param name="hive">Colmena del registro.</param>
    /// <param name="ruta">Ruta de la clave.</param>
    /// <param name="nombre">Nombre del valor.</param>
    public long? Num(string hive, string ruta, string nombre)
    {
        // A missing value and a value present but null both yield null, so callers cannot tell
        // them apart.
        LecturaRegistro lectura = _sistema.Registro.Leer(hive, ruta, nombre);
        if (!lectura.ExisteValor || lectura.Valor == null)
        {
            return null;
        }
        // A value that cannot be converted yields null, the same as a missing one, instead of
        // failing the whole check.
        try
        {
            // The value goes through an unsigned conversion and is then cast to long.
            return Valores.AUInt64(lectura.Valor) is { } numero ? (long)numero : null;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>Lee un valor de texto del registro; null si el valor no existe.</summary>
    /// <param name="hive">Colmena del registro.</param>
    /// <param name="ruta">Ruta de la clave.</param>
    /// <param name="nombre">Nombre del valor.</param>
    public string? Texto(string hive, string ruta, string nombre)
    {
        LecturaRegistro lectura = _sistema.Registro.Leer(hive, ruta, nombre);
        return lectura.ExisteValor ? Valores.ATexto(lectura.Valor) : null;
    }

    /// <summary>Valor "Start" de un servicio (null si no existe).</summary>
    /// <param name="servicio">Nombre del servicio.</param>
    public long? Inicio(string servicio)
    {
        return Num("HKLM", Servicios + servicio, "Start");
    }

    /// <summary>¿Existe este servicio en el registro?</summary>
    /// <param name="servicio">Nombre del servicio.</param>
    public bool ExisteServicio(string servicio)
    {
        return Clave("HKLM", Servicios + servicio);
    }

    /// <summary>Cuántos de los servicios indicados tienen este "Start".</summary>
    /// <param name="servicios">Nombres de servicios a contar.</param>
    /// <param name="start">Valor "Start" que se busca.</param>
    public int ContarInicio(IEnumerable<string> servicios, long start)
    {
        // A service with no "Start" gives null, which never equals start, so missing services are
        // never counted.
        return servicios.Count(s => Inicio(s) == start);
    }

    /// <summary>Compara dos nombres ignorando mayúsculas y minúsculas.</summary>
    /// <param name="a">Primer nombre.</param>
    /// <param name="b">Segundo nombre.</param>
    public static bool Es(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Coincidencia con comodines (* y ?, sin distinguir mayúsculas).</summary>
    /// <param name="texto">Texto donde se busca.</param>
    /// <param name="patron">Patrón con comodines.</param>
    public static bool Como(string? texto, string patron)
    {
        if (texto == null)
        {
            return false;
        }
        // Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and . ; for
        // example "svc*" becomes "^svc.*$". The anchors force the pattern to match the whole text.
        string re = "^" + Regex.Escape(patron)
            .Replace(@"\*", ".*", StringComparison.Ordinal)
            .Replace(@"\?", ".", StringComparison.Ordinal) + "$";
        // Singleline lets * also match across line breaks.
        return Regex.IsMatch(texto, re, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>Coincidencia con una expresión regular (sin distinguir mayúsculas).</summary>
    /// <param name="texto">Texto donde se busca.</param>
    /// <param name="regex">Expresión regular.</param>
    public static bool Coincide(string? texto, string regex)
    {
        // Unlike Como, this is not anchored, so a match anywhere in the text counts.
        return texto != null && Regex.IsMatch(texto, regex, RegexOptions.IgnoreCase);
    }

    /// <summary>Líneas del hosts del sistema. Si no se lee, devuelve una lista vacía (igual que un archivo ausente) en vez de reventar la comprobación.</summary>
    public IReadOnlyList<string> Hosts()
    {
        // A null result from LineasArchivo becomes an empty list, so callers can iterate without
        // null checks.
        return _salud.LineasArchivo(_sistema.Equipo.ExpandirVariables(@"%SystemRoot%\System32\drivers\etc\hosts")) ?? Array.Empty<string>();
    }
}
