using System.Diagnostics;
using System.Runtime.InteropServices;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows.Herramientas;

/// <summary>Lo que la limpieza pide al sistema: programas abiertos, la Papelera y el espacio libre.</summary>
public sealed class LimpiezaWindows(Sesiones contexto) : ILimpiezaSistema
{
    public Sesiones Contexto { get; } = contexto;

    /// <summary>Los nombres (de la lista) que tienen una ventana abierta.</summary>
    public IReadOnlyList<string> ProcesosConVentana(IReadOnlyList<string> nombres)
    {
        var abiertos = new List<string>();
        foreach (var nombre in nombres)
        {
            bool conVentana = false;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(nombre)))
                using (p)
                {
                    try { conVentana |= p.MainWindowHandle != IntPtr.Zero; }
                    catch (InvalidOperationException) { /* terminó mientras se miraba */ }
                }
            if (conVentana) abiertos.Add(nombre);
        }
        return abiertos;
    }

    public LecturaPapelera LeerPapelera()
    {
        // A null root asks for the Recycle Bins of every drive together.
        var info = new InfoPapelera { Tamano = Marshal.SizeOf<InfoPapelera>() };
        return SHQueryRecycleBin(null, ref info) == 0
            ? new LecturaPapelera(true, info.Bytes, (int)Math.Min(info.Elementos, int.MaxValue))
            : new LecturaPapelera(false, 0, 0);
    }

    public void VaciarPapelera()
    {
        // No confirmation, no progress window, no sound. An already empty bin answers E_UNEXPECTED.
        int r = SHEmptyRecycleBin(IntPtr.Zero, null, 0x1 | 0x2 | 0x4);
        if (r != 0 && r != unchecked((int)0x8000FFFF))
            throw new InvalidOperationException($"No se pudo vaciar la Papelera (0x{r:X8}).");
    }

    public long? EspacioLibreSistema()
    {
        try { return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>SHQUERYRBINFO con el empaque de 64 bits: los dos contadores alineados a 8.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InfoPapelera { public int Tamano; public long Bytes; public long Elementos; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? raiz, ref InfoPapelera info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr ventana, string? raiz, uint banderas);
}
