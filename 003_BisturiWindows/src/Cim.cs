using System.Collections;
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

    public static List<ManagementObject> Consultar(string wql)
    {
        // Connects on the first query and reuses the connection afterwards.
        if (!Ambito.IsConnected) Ambito.Connect();
        using var buscador = new ManagementObjectSearcher(Ambito, new ObjectQuery(wql));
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

    private static readonly ManagementScope Ambito = new(@"\\.\root\StandardCimv2");
}
