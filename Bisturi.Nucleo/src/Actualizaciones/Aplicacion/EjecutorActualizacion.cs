using System.Diagnostics;

namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>Los procesos de verdad detrás de <see cref="InstalacionActualizacion"/> y <see cref="ComandosActualizacion"/>.</summary>
public sealed class EjecutorActualizacion : IEjecutorActualizacion
{
    public bool EsperarSalida(int pid, int segundos)
    {
        Process p;
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException) { return true; } // ya no vive
        using (p) return p.WaitForExit(TimeSpan.FromSeconds(segundos));
    }

    public int Correr(string archivo, IReadOnlyList<string> argumentos)
    {
        var psi = new ProcessStartInfo(archivo) { UseShellExecute = false };
        foreach (var a in argumentos) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar " + archivo);
        p.WaitForExit();
        return p.ExitCode;
    }

    public void Abrir(string exe) => Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })?.Dispose();
}
