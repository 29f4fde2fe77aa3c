using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Bisturi.Windows;

/// <summary>
/// Una sola copia de la app a la vez, por un mutex con nombre. La segunda copia le pide a la
/// primera que se ponga delante y se cierra.
/// </summary>
public sealed class InstanciaUnica : IDisposable
{
    private readonly Mutex _mutex;
    private bool _cerrada;

    private InstanciaUnica(Mutex mutex, bool primera) { _mutex = mutex; EsLaPrimera = primera; }

    public bool EsLaPrimera { get; }

    public static InstanciaUnica Tomar(string nombre)
    {
        var mutex = new Mutex(true, nombre, out bool creado);
        bool primera = creado;
        if (!creado)
        {
            // A copy that died without releasing leaves the mutex abandoned: it is taken over.
            try { primera = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { primera = true; }
        }
        return new InstanciaUnica(mutex, primera);
    }

    /// <summary>Trae al frente la ventana de la copia abierta; sin ventana a la vista, lo dice.</summary>
    public static void AvisarYaAbierto()
    {
        using var yo = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(yo.ProcessName))
            using (p)
            {
                if (p.Id == yo.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                // 9 = SW_RESTORE, so a minimized window comes back before taking the focus.
                ShowWindow(p.MainWindowHandle, 9);
                SetForegroundWindow(p.MainWindowHandle);
                return;
            }
        MessageBox(IntPtr.Zero, "Bisturí ya está abierto.", "Bisturí", 0x40);
    }

    /// <summary>Un aviso de error sin ventana propia (cuando la app no llegó a abrir la suya).</summary>
    public static void MensajeDeError(string mensaje, string titulo) => MessageBox(IntPtr.Zero, mensaje, titulo, 0x10);

    public void Dispose()
    {
        if (_cerrada) return;
        _cerrada = true;
        if (EsLaPrimera)
        {
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { /* otro hilo: el sistema lo suelta al salir */ }
        }
        _mutex.Dispose();
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr ventana, int modo);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr ventana);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr ventana, string texto, string titulo, uint tipo);
}
