using System.Collections.Concurrent;
using System.Management;

namespace Bisturi.Windows;

/// <summary>Consultas al repositorio de gestión del equipo local. Estado de la clase, no de la vía.</summary>
internal static class Cim
{
    /// <summary>
    /// Backslashes are escaped before quotes. In the other order, the backslash added for a quote
    /// would be doubled. For example, a'b\c becomes a\'b\\c.
    /// </summary>
    public static string Texto(string valor) => valor.Replace("\\", "\\\\", StringComparison.Ordinal)
                                                    .Replace("'", "\\'", StringComparison.Ordinal);

    public static List<ManagementObject> Consultar(string wql) => Consultar(wql, EspacioRed);

    /// <summary>La misma consulta en otro espacio de nombres (<c>root\cimv2</c>, <c>root\Microsoft\Windows\Storage</c>…).</summary>
    public static List<ManagementObject> Consultar(string wql, string espacio)
    {
        // Connects on the first query of each namespace and reuses the connection afterwards.
        var ambito = Ambitos.GetOrAdd(espacio, e => new ManagementScope(@"\\.\" + e));
        if (!ambito.IsConnected) ambito.Connect();
        using var buscador = new ManagementObjectSearcher(ambito, new ObjectQuery(wql));
        using var objetos = buscador.Get();
        var r = new List<ManagementObject>();
        // The caller owns the returned objects and must hand them to Liberar.
        foreach (ManagementBaseObject o in objetos) r.Add((ManagementObject)o);
        return r;
    }

    /// <summary>Las instancias se liberan al final: sin este paso el proveedor se queda abierto.</summary>
    public static void Liberar(IEnumerable<ManagementObject> objetos)
    { foreach (var o in objetos) o.Dispose(); }

    public static object? Prop(ManagementBaseObject o, string nombre)
    { try { return o[nombre]; } catch (ManagementException) { return null; } }

    public static string Cad(ManagementBaseObject o, string nombre)
        => Prop(o, nombre)?.ToString() ?? "";

    public static long? Num(ManagementBaseObject o, string nombre)
        => Prop(o, nombre) is { } v ? Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture) : null;

    public static bool? Bool(ManagementBaseObject o, string nombre)
        => Prop(o, nombre) is { } v ? Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>Consulta, pasa cada instancia por <paramref name="leer"/> y las libera.</summary>
    public static List<T> Leer<T>(string espacio, string wql, Func<ManagementObject, T> leer)
    {
        var objetos = Consultar(wql, espacio);
        try { return objetos.Select(leer).ToList(); }
        finally { Liberar(objetos); }
    }

    public const string EspacioRed = @"root\StandardCimv2";
    public const string EspacioCimv2 = @"root\cimv2";

    private static readonly ConcurrentDictionary<string, ManagementScope> Ambitos = new(StringComparer.OrdinalIgnoreCase);
}
