/*
 * Runs single DISM operations on the running Windows installation through DismApi.dll, loaded only
 * from System32. Each of the two public entry points wraps one native call in a lambda and hands
 * it to Correr. On a pool thread, Correr initializes DISM, opens a session on the ImagenOnline
 * path, runs the call, then closes the session and shuts DISM down. A shared lock keeps these
 * sequences from overlapping. The caller waits at most the given seconds, and failures become
 * InvalidOperationException with a text from MensajesDism.Traducir.
 */
using System.Runtime.InteropServices;
using Bisturi.Nucleo.Proveedores;

namespace Bisturi.Windows;

internal static partial class DismNativo
{
    private const string ImagenOnline = "DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";
    /// <summary>
    /// Held for the whole initialize-to-shutdown sequence, so a second call waits until the first
    /// has shut DISM down, even when the first caller has already stopped waiting.
    /// </summary>
    private static readonly System.Threading.Lock Candado = new();

    [LibraryImport("DismApi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int DismCloseSession(uint session);

    [LibraryImport("DismApi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int DismShutdown();

    [LibraryImport("DismApi.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int DismInitialize(int logLevel, string? logFilePath, string? scratchDirectory);

    [LibraryImport("DismApi.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int DismOpenSession(string imagePath, string? windowsDirectory, string? systemDrive, out uint session);

    [LibraryImport("DismApi.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int DismRemoveCapability(uint session, string name, nint cancelEvent, nint progress, nint userData);

    [LibraryImport("DismApi.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int DismDisableFeature(uint session, string featureName, string? packageName,
        [MarshalAs(UnmanagedType.Bool)] bool removePayload, nint cancelEvent, nint progress, nint userData);

    [LibraryImport("DismApi.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int DismEnableFeature(uint session, string featureName, string? identifier, int packageIdentifier,
        [MarshalAs(UnmanagedType.Bool)] bool limitAccess, nint sourcePaths, uint sourcePathCount,
        [MarshalAs(UnmanagedType.Bool)] bool enableAll, nint cancelEvent, nint progress, nint userData);

    public static Task QuitarCapacidad(string nombre, string que, int segundos) =>
        Correr(sesion => DismRemoveCapability(sesion, nombre, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero), que, segundos);

    /// <summary>
    /// Enabling passes no source paths (null pointer, count 0) and false for limitAccess and
    /// enableAll, while disabling passes false for removePayload; cancel event, progress callback
    /// and user data are null in both branches, as in QuitarCapacidad.
    /// </summary>
    public static Task PonerCaracteristica(string nombre, bool habilitada, string que, int segundos) =>
        Correr(sesion => habilitada
            ? DismEnableFeature(sesion, nombre, null, 0, false, IntPtr.Zero, 0, false, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)
            : DismDisableFeature(sesion, nombre, null, false, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero), que, segundos);

    private static Task Correr(Func<uint, int> operacion, string que, int segundos)
    {
        var tarea = Task.Run(() =>
        {
            using var _ = Candado.EnterScope();
            // A failed initialization throws before the try, so DismShutdown runs only after a
            // successful DismInitialize.
            var res = DismInitialize(0, null, null);
            if (res != 0)
            {
                throw new InvalidOperationException(MensajesDism.Traducir(res, que));
            }
            try
            {
                res = DismOpenSession(ImagenOnline, null, null, out var sesion);
                if (res != 0)
                {
                    throw new InvalidOperationException(MensajesDism.Traducir(res, que));
                }
                try
                {
                    res = operacion(sesion);
                    // The two setup steps demand exactly 0, but the operation's own code is judged
                    // by MensajesDism.Exito.
                    if (!MensajesDism.Exito(res))
                    {
                        throw new InvalidOperationException(MensajesDism.Traducir(res, que));
                    }
                }
                finally
                {
                    DismCloseSession(sesion);
                }
            }
            finally
            {
                DismShutdown();
            }
        });
        try
        {
            // Blocks the caller for up to segundos seconds. On timeout the still-running task is
            // returned; it keeps holding the lock, and any later error reaches only whoever awaits
            // it. A fault within the time arrives as AggregateException and is rethrown below with
            // its base exception's message.
            if (!tarea.Wait(TimeSpan.FromSeconds(segundos)))
            {
                // El hilo no puede abortarse: se devuelve la tarea sin esperar más.
                return tarea;
            }
        }
        catch (AggregateException e)
        {
            throw new InvalidOperationException(e.GetBaseException().Message, e.GetBaseException());
        }
        return tarea;
    }
}
