using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows.Herramientas;

/// <summary>
/// Discos físicos y volúmenes por el proveedor de almacenamiento (<c>root\Microsoft\Windows\Storage</c>),
/// con los contadores SMART que da Windows. Los textos son los de Get-PhysicalDisk.
/// </summary>
public sealed class DiscosWindows(Sesiones contexto) : IDiscosSistema
{
    private const string Almacenamiento = @"root\Microsoft\Windows\Storage";

    public Sesiones Contexto { get; } = contexto;

    private static string Media(long? v) => v switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" };

    private static string Bus(long? v) => v switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "1394", 5 => "SSA", 6 => "Fibre Channel", 7 => "USB", 8 => "RAID",
        9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC", 14 => "Virtual", 15 => "File Backed Virtual",
        16 => "Storage Spaces", 17 => "NVMe", 18 => "SCM", 19 => "UFS", _ => "Unknown",
    };

    private static string Salud(long? v) => v switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" };

    private static string Operativo(object? v)
    {
        var codigo = (v as Array)?.Cast<object>().Select(x => Convert.ToInt32(x, CultureInfo.InvariantCulture)).FirstOrDefault();
        return codigo switch
        {
            2 => "OK", 3 => "Degraded", 4 => "Stressed", 5 => "Predictive Failure", 6 => "Error", 7 => "Non-Recoverable Error",
            8 => "Starting", 9 => "Stopping", 10 => "Stopped", 11 => "In Service", 12 => "No Contact", 13 => "Lost Communication",
            null => null!, _ => "Unknown",
        };
    }

    public LecturaDiscos LeerDiscos()
    {
        try
        {
            var discos = Cim.Consultar("SELECT * FROM MSFT_PhysicalDisk", Almacenamiento);
            try
            {
                var lista = new List<DiscoRaw>();
                foreach (var d in discos)
                {
                    var (contadores, sinPermiso) = Contadores(d);
                    lista.Add(new DiscoRaw(int.TryParse(Cim.Cad(d, "DeviceId"), out var n) ? n : null, Cim.Cad(d, "FriendlyName"),
                        Media(Cim.Num(d, "MediaType")), Bus(Cim.Num(d, "BusType")), Cim.Num(d, "Size") ?? 0,
                        Salud(Cim.Num(d, "HealthStatus")), Operativo(Cim.Prop(d, "OperationalStatus")), contadores, sinPermiso));
                }
                return new LecturaDiscos(true, null, lista);
            }
            finally { Cim.Liberar(discos); }
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            return new LecturaDiscos(false, e.Message, []);
        }
    }

    /// <summary>Los contadores del disco; sin administrador Windows los niega y se dice así.</summary>
    private static (ContadoresDisco, bool SinPermiso) Contadores(ManagementObject disco)
    {
        var vacio = new ContadoresDisco(null, null, null, null, null, null, null, null);
        try
        {
            foreach (ManagementObject c in disco.GetRelated("MSFT_StorageReliabilityCounter"))
                using (c)
                {
                    double? D(string p) => Cim.Prop(c, p) is { } v ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : null;
                    return (new ContadoresDisco(D("Wear"), D("Temperature"), D("TemperatureMax"), D("ReadErrorsTotal"),
                        D("ReadErrorsUncorrected"), D("WriteErrorsTotal"), D("WriteErrorsUncorrected"), D("PowerOnHours")), false);
                }
            return (vacio, false);
        }
        catch (ManagementException e) when (e.ErrorCode == ManagementStatus.AccessDenied) { return (vacio, true); }
        catch (UnauthorizedAccessException) { return (vacio, true); }
        catch (ManagementException) { return (vacio, false); }
    }

    public LecturaVolumenes LeerVolumenes()
    {
        try
        {
            static char Letra(ManagementBaseObject o) => Cim.Prop(o, "DriveLetter") is { } l ? char.ToUpperInvariant(Convert.ToChar(l, CultureInfo.InvariantCulture)) : '\0';
            var discoDeLetra = Cim.Leer(Almacenamiento, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition", o => (Letra: Letra(o), Disco: (int?)Cim.Num(o, "DiskNumber")))
                .Where(p => char.IsLetter(p.Letra)).GroupBy(p => p.Letra).ToDictionary(g => g.Key, g => g.First().Disco);
            // Volumes without a letter (EFI, recovery) are left out: the view lists drives.
            var volumenes = Cim.Leer(Almacenamiento, "SELECT DriveLetter, FileSystemLabel, Size, SizeRemaining FROM MSFT_Volume",
                    o => new VolumenRaw(Letra(o).ToString(), Cim.Cad(o, "FileSystemLabel"), Cim.Num(o, "Size") ?? 0, Cim.Num(o, "SizeRemaining") ?? 0,
                        discoDeLetra.GetValueOrDefault(Letra(o))))
                .Where(v => char.IsLetter(v.Letra[0])).OrderBy(v => v.Letra, StringComparer.Ordinal).ToList();
            return new LecturaVolumenes(true, null, volumenes);
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            return new LecturaVolumenes(false, e.Message, []);
        }
    }
}
