using System.Management;
using Bisturi.Nucleo.Directivas;

namespace Bisturi.Windows;

/// <summary>
/// Las directivas locales en <c>%SystemRoot%\System32\GroupPolicy</c>; lo único propio de Windows
/// es saber si el Editor de directivas (gpedit.msc) está abierto, porque al cerrarse pisa el archivo.
/// </summary>
public sealed class DirectivasWindows() : DirectivasEnDisco(Path.Combine(Environment.SystemDirectory, "GroupPolicy"))
{
    public override bool GpeditAbierto()
    {
        try
        {
            return Cim.Leer(Cim.EspacioCimv2, "SELECT CommandLine FROM Win32_Process WHERE Name = 'mmc.exe'", o => Cim.Cad(o, "CommandLine"))
                .Any(l => l.Contains("gpedit.msc", StringComparison.OrdinalIgnoreCase));
        }
        // Unreadable processes are not taken as an open editor.
        catch (ManagementException) { return false; }
    }
}
