using System.ComponentModel;
using System.Diagnostics;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// La única puerta para correr programas: sin ventana, con la salida y el error leídos aparte y un
/// tiempo máximo. Al vencer, el árbol del proceso se corta salvo que se pida no matarlo.
/// </summary>
public sealed class ProcesosWindows : IProcesos
{
    public ResultadoProceso Ejecutar(string archivo, IReadOnlyList<string> argumentos,
        int tiempoSeg = 120, bool noMatar = false, int esperaLecturaMs = 5000)
    {
        var psi = new ProcessStartInfo(archivo)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Each argument is quoted by the runtime as needed; nothing is split again on spaces.
        foreach (var a in argumentos) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar " + archivo);
        // Both streams are read before the wait, so a child that fills one pipe cannot block.
        var salida = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(TimeSpan.FromSeconds(tiempoSeg)))
        {
            if (!noMatar)
            {
                try { p.Kill(entireProcessTree: true); }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
            }
            string parcial = salida.Wait(Math.Min(esperaLecturaMs, 1000)) ? salida.Result : "";
            return new ResultadoProceso(-1, parcial, $"{Path.GetFileName(archivo)}: no terminó en {tiempoSeg} s", true, false);
        }
        // A grandchild that inherited the pipes can keep them open after the exit: each stream
        // gets its own budget and whatever is missing is reported instead of hanging.
        bool incompleta = false;
        string s = "", e2 = "";
        if (salida.Wait(esperaLecturaMs)) s = salida.Result; else incompleta = true;
        if (error.Wait(esperaLecturaMs)) e2 = error.Result; else incompleta = true;
        return new ResultadoProceso(p.ExitCode, s, e2, false, incompleta);
    }
}
