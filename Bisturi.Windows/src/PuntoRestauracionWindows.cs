using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Corridas;

namespace Bisturi.Windows;

/// <summary>
/// Puntos de restauración por la clase <c>SystemRestore</c> de <c>root\default</c>. Lo creado se
/// decide comparando los puntos de antes y de después (<see cref="DecisionPunto"/>): Windows no
/// avisa cuando no crea uno por el límite de uno cada 24 h.
/// </summary>
public sealed class PuntoRestauracionWindows(Bitacora log) : IPuntoRestauracion
{
    private const string Espacio = @"root\default";

    private static List<(uint Secuencia, string Descripcion)> Puntos()
        => Cim.Leer(Espacio, "SELECT SequenceNumber, Description FROM SystemRestore",
            o => ((uint)(Cim.Num(o, "SequenceNumber") ?? 0), Cim.Cad(o, "Description")));

    public ResultadoPuntoRestauracion Crear(string descripcion)
    {
        try
        {
            var antes = Puntos();
            string? error = null;
            try
            {
                using var clase = new ManagementClass(new ManagementScope(@"\\.\" + Espacio), new ManagementPath("SystemRestore"), null);
                using var pedido = clase.GetMethodParameters("CreateRestorePoint");
                // 12 = MODIFY_SETTINGS, 100 = BEGIN_SYSTEM_CHANGE.
                pedido["Description"] = descripcion;
                pedido["RestorePointType"] = 12;
                pedido["EventType"] = 100;
                using var r = clase.InvokeMethod("CreateRestorePoint", pedido, null);
                uint codigo = Convert.ToUInt32(r?["ReturnValue"] ?? 0u, CultureInfo.InvariantCulture);
                if (codigo != 0) error = $"SystemRestore devolvió {codigo}";
            }
            catch (Exception e) when (e is ManagementException or COMException) { error = e.Message; }
            var despues = Puntos();
            string ultimo = antes.OrderBy(p => p.Secuencia).LastOrDefault().Descripcion ?? "";
            return DecisionPunto.Decidir(antes.Select(p => p.Secuencia).ToList(), despues.Select(p => p.Secuencia).ToList(), descripcion, error!, ultimo);
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            log.Detalle("No se pudo leer los puntos de restauración: " + e.Message);
            return new ResultadoPuntoRestauracion("error", e.Message);
        }
    }
}
