/*
 * Reads and changes the install state of OneDrive and Edge, using the registry's Uninstall entries
 * and known folders. Each uninstall first calls its Leer method again, takes the registered
 * uninstaller from the result, closes the related processes and runs it through
 * _contexto.Procesos. The Edge uninstall briefly adds a registry value, a folder and a file, then
 * removes in a finally block only what it created. The install methods judge success by reading
 * the state again, not by the exit code. _contexto supplies the registry, the log and the process
 * runner to every method.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;
/// <summary>
/// Vía Win32 (<see cref="IAppsWin32"/>) sobre Windows: OneDrive y Edge Chromium. La lectura es de registro (clave <c>Uninstall</c> y rutas
/// conocidas) y no exige admin; las acciones, sí.
/// </summary>
public sealed class AppsWin32Windows : IAppsWin32
{
    private const string RutaUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string RutaUninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly Sesiones _contexto;
    public AppsWin32Windows(Sesiones contexto) => _contexto = contexto;
    public Sesiones Contexto { get => _contexto; }
    private IRegistro Registro => _contexto.Registro;
    /// <summary>
    /// Returns "" when the value is absent, so callers test Length == 0 instead of null.
    /// </summary>
    private string Texto(string hive, string ruta, string nombre) { var l = Registro.Leer(hive, ruta, nombre); return l.ExisteValor ? Valores.ATexto(l.Valor!) : ""; }
    /// <summary>
    /// Cierra los procesos con esos nombres; si alguno no se puede cerrar, se anota y se sigue.
    /// </summary>
    private void CerrarProcesos(params string[] nombres)
    {
        // Kills every process with each given name; only the three listed exception types are
        // logged and skipped, and any other exception stops the loop. Dispose runs either way.
        foreach (var nombre in nombres)
            foreach (var p in Process.GetProcessesByName(nombre))
            {
                try { p.Kill(); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                { _contexto.Log.Detalle("No se pudo cerrar " + nombre + ": " + e.Message); }
                finally { p.Dispose(); }
            }
    }

    // --- OneDrive ---
    public OneDriveRaw LeerOneDrive()
    {
        bool inst = false, todos = false; string version = "", des = "", email = "";
        foreach (var (hive, rutaBase) in new[] { ("HKCU", RutaUninstall), ("HKLM", RutaUninstall), ("HKLM", RutaUninstall32) })
        {
            var r = rutaBase + @"\OneDriveSetup.exe";
            var u = Texto(hive, r, "UninstallString");
            if (u.Length == 0) continue;
            // The all-users flag is true only for a machine-wide entry.
            inst = true; des = u; todos = hive == "HKLM";
            version = Texto(hive, r, "DisplayVersion");
            break;
        }
        // Personal is read before Business1, and the first non-empty email is kept.
        foreach (var cuenta in new[] { "Personal", "Business1" })
        {
            var em = Texto("HKCU", @"Software\Microsoft\OneDrive\Accounts\" + cuenta, "UserEmail");
            if (em.Length > 0) { email = em; break; }
        }
        return new OneDriveRaw(inst, version, des, todos, email);
    }
    public void DesinstalarOneDrive()
    {
        // Por el registro, nunca por rutas en duro:
        var ins = LeerOneDrive();
        // Returns without error when OneDrive is not registered.
        if (!ins.Instalado) return;
        var (exe, args) = LineaComando.Partir(ins.Desinstalador);
        // Que el binario sea el de Microsoft lo dicen su nombre y su firma.
        if (!File.Exists(exe)) throw new InvalidOperationException("no se encontró el desinstalador de OneDrive (" + exe + ")");
        // Both the file name (case-insensitive) and the signature check must pass, or the method
        // throws before any process is closed or run.
        if (!string.Equals(Path.GetFileName(exe), "OneDriveSetup.exe", StringComparison.OrdinalIgnoreCase)
            || !FirmaMicrosoft.EsValida(exe))
            throw new InvalidOperationException("el desinstalador registrado de OneDrive no es el de Microsoft (" + exe + "): no se ejecuta");
        // Cerrar todo el stack: si no, el desinstalador falla y quedan cosas sin borrar.
        CerrarProcesos("OneDrive", "OneDriveStandaloneUpdater", "FileCoAuth");
        // A null separator splits on whitespace, and empty pieces are dropped.
        var argv = args.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Flags are added only when missing, so they never repeat. For example, a registered
        // "/uninstall" from HKLM gives ["/uninstall", "/allusers"].
        if (!argv.Contains("/uninstall")) argv.Add("/uninstall");
        if (ins.TodosLosUsuarios && !argv.Contains("/allusers")) argv.Add("/allusers");
        var r = _contexto.Procesos.Ejecutar(exe, argv, 300, false, 5000);
        // A non-zero exit is only logged, not thrown.
        if (r.ExitCode != 0) _contexto.Log.Aviso($"El desinstalador de OneDrive devolvió {r.ExitCode}");
    }

    public bool InstalarOneDrive(bool todosLosUsuarios)
    {
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The System32 copy is tried first, then SysWOW64. The loop stops at the first run after
        // which OneDrive reads as installed.
        foreach (var exe in new[] { Path.Combine(win, @"System32\OneDriveSetup.exe"), Path.Combine(win, @"SysWOW64\OneDriveSetup.exe") })
        {
            if (!File.Exists(exe)) continue;
            var a = new List<string> { "/silent" };
            if (todosLosUsuarios) a.Add("/allusers");
            var r = _contexto.Procesos.Ejecutar(exe, a, 300, false, 5000);
            if (LeerOneDrive().Instalado) return true;
            _contexto.Log.Aviso($"OneDriveSetup.exe devolvió {r.ExitCode}");
        }
        // winget is tried only when no bundled setup left OneDrive registered and a winget path is
        // found.
        if (WingetWindows.Ruta() != null)
        {
            var r = WingetWindows.Instalar(_contexto.Procesos, "Microsoft.OneDrive", "winget", 600);
            if (LeerOneDrive().Instalado) return true;
            _contexto.Log.Aviso("winget Microsoft.OneDrive: " + r.Texto);
        }
        return false;
    }

    // --- Edge ---
    private static string DirEdge()
    {
        var pf = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        // Uses ProgramFiles(x86) if it is set, then ProgramFiles, then a fixed default.
        if (string.IsNullOrEmpty(pf)) pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
        return Path.Combine(pf, "Microsoft");
    }
    private List<string> Navegadores()
    {
        var r = new List<string>();
        foreach (var (hive, baseRuta) in new[] { ("HKLM", @"SOFTWARE\Clients\StartMenuInternet"), ("HKLM", @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet"), ("HKCU", @"Software\Clients\StartMenuInternet") })
            foreach (var sub in Registro.Subclaves(hive, baseRuta))
            {
                // Skips, case-insensitively, any subkey whose name contains "edge" or "iexplore",
                // so only the other browsers are listed.
                if (sub.Contains("edge", StringComparison.OrdinalIgnoreCase) || sub.Contains("iexplore", StringComparison.OrdinalIgnoreCase)) continue;
                // The empty value name reads the key's default value. The subkey name is used when
                // that is empty.
                var nombre = Texto(hive, baseRuta + "\\" + sub, "");
                nombre = nombre.Length > 0 ? nombre : sub;
                // Removes exact duplicate names across the three roots.
                if (!r.Contains(nombre)) r.Add(nombre);
            }
        return r;
    }
    public EdgeRaw LeerEdge()
    {
        // Only the 32-bit HKLM view is read for Edge and WebView2.
        string rutaU = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge";
        var u = Registro.Leer("HKLM", rutaU, "UninstallString");
        var version = Texto("HKLM", rutaU, "DisplayVersion");
        var wv = Registro.Leer("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft EdgeWebView", "UninstallString");
        // WebView2 counts as present if its UninstallString exists or its Application folder
        // exists.
        bool webview2 = wv.ExisteValor
            || Directory.Exists(Path.Combine(DirEdge(), @"EdgeWebView\Application"));
        // Edge counts as installed if msedge.exe exists or an UninstallString is registered. The
        // uninstaller text is "" when that value is absent.
        return new EdgeRaw(File.Exists(Path.Combine(DirEdge(), @"Edge\Application\msedge.exe")) || u.ExisteValor,
            version, u.ExisteValor ? Valores.ATexto(u.Valor!) : "", webview2, Navegadores());
    }
    /// <summary>
    /// Borra <c>AllowUninstall</c>: si el desinstalador estaba corriendo y se cerró a la fuerza,
    /// la clave no siempre se borra al primer intento. Se reintenta un rato y si no se puede,
    /// se avisa en vez de inventar que quedó limpio.
    /// </summary>
    private bool BorrarAllowUninstall(string ruta, int esperaMs = 2000)
    {
        // Tries at once, then every 250 ms until esperaMs has passed. The 2000 ms default gives
        // about nine tries.
        var sw = Stopwatch.StartNew();
        string? ultimo = null;
        while (true)
        {
            // Any exception is caught, and its message is kept for the final error log. The first
            // success returns true.
            try { Registro.Borrar("HKLM", ruta, "AllowUninstall"); return true; }
            catch (Exception e) { ultimo = e.Message; }
            if (sw.ElapsedMilliseconds >= esperaMs) break;
            Thread.Sleep(250);
        }
        _contexto.Log.Error($@"Quedó el valor AllowUninstall en HKLM\{ruta}: borralo a mano. No se cumplió: borrar AllowUninstall (esperé {esperaMs} ms; último error: {ultimo})");
        return false;
    }
    public void DesinstalarEdge()
    {
        var edge = LeerEdge();
        if (!edge.Instalado) return;
        // Quitar Edge sin tener WebView2 deja rotas muchas apps de Windows; con avisar no alcanza.
        if (!edge.WebView2) throw new InvalidOperationException("WebView2 no está instalado: no se toca Edge (muchas apps de Windows lo necesitan)");
        var (exe, args) = LineaComando.Partir(edge.Desinstalador);
        // Falls back when the registered command is empty or its executable is missing.
        if (exe.Length == 0 || !File.Exists(exe))
        {
            var appDir = Path.Combine(DirEdge(), @"Edge\Application");
            // Looks for Installer\setup.exe in each subfolder of Application and takes the path
            // that sorts highest, case-insensitive, by its text.
            var setup = Directory.Exists(appDir)
                ? Directory.GetDirectories(appDir).Select(d => Path.Combine(d, @"Installer\setup.exe")).Where(File.Exists)
                    .OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
            if (setup == null) throw new InvalidOperationException("no se encontró el desinstalador de Edge (setup.exe)");
            // The fallback always uses this fixed set of arguments.
            args = "--uninstall --msedge --channel=stable --system-level --verbose-logging";
            exe = setup;
        }
        // AllowUninstall debe estar para que el desinstalador borre. Si no estaba, se pone y se
        // retira al terminar, para no dejar la puerta abierta de más.
        var yaEsta = Registro.Leer("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdateDev", "AllowUninstall").ExisteValor;
        // Same path as the AllowUninstall read just above, kept for the cleanup.
        var rutaAu = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdateDev";
        var shimDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                    @"SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe");
        var shimExe = Path.Combine(shimDir, "MicrosoftEdge.exe");
        // Both flags are taken before anything is changed, so the finally block removes only what
        // this call created.
        bool noEsta = !Directory.Exists(shimDir);
        bool shimNoTeniaExe = !File.Exists(shimExe);
        // Stays empty when AllowUninstall already existed, so there are no keys to clean up.
        IReadOnlyList<string> clavesCreadas = Array.Empty<string>();
        try
        {
            if (!yaEsta) clavesCreadas = Registro.Escribir("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdateDev", "AllowUninstall", "String", "");
            // El desinstalador sólo quita Edge si está la contraparte "…_8wekyb3d8bbwe" con su
            // MicrosoftEdge.exe. Se crea sólo si faltaba, y el finally la retira después.
            if (noEsta) Directory.CreateDirectory(shimDir);
            // Writes an empty, zero-byte file only so that the path exists.
            if (shimNoTeniaExe) File.WriteAllBytes(shimExe, []);
            CerrarProcesos("msedge", "MicrosoftEdgeUpdate");
            // "--delete-profile" is removed, so the run never gets that flag.
            var argv = args.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Where(x => x != "--delete-profile").ToList();
            if (!argv.Contains("--force-uninstall")) argv.Add("--force-uninstall");
            if (!argv.Contains("--system-level")) argv.Add("--system-level");
            // The exit code is only logged, not checked.
            var r = _contexto.Procesos.Ejecutar(exe, argv, 300, false, 5000);
            _contexto.Log.Info($"Desinstalador de Edge: código {r.ExitCode}");
        }
        finally
        {
            // Se retira lo que se puso, aunque el desinstalador haya fallado.
            if (shimNoTeniaExe) BorrarSiExiste(shimExe, false);
            // The folder is deleted recursively, and only if this call created it.
            if (noEsta) BorrarSiExiste(shimDir, true);
            // Created keys are removed only after AllowUninstall is gone, since a key that still
            // holds a value can't be removed as empty.
            if (!yaEsta && BorrarAllowUninstall(rutaAu))
            {
                // Walks the created keys from last to first and stops at the first one that
                // BorrarClaveSiVacia reports it did not remove.
                for (int q = clavesCreadas.Count - 1; q >= 0; q--)
                    if (!Registro.BorrarClaveSiVacia("HKLM", clavesCreadas[q])) break;
            }
        }
        // Sin Edge, WebView2 tiene que seguir: si falta, sólo se avisa.
        if (!LeerEdge().WebView2) _contexto.Log.Error("Después de quitar Edge falta WebView2: reinstalalo (winget install Microsoft.EdgeWebView2Runtime).");
    }

    private void BorrarSiExiste(string ruta, bool directorio)
    {
        // IO and access errors are logged, not thrown, so the remaining cleanup in DesinstalarEdge
        // still runs.
        try { if (directorio) Directory.Delete(ruta, true); else File.Delete(ruta); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _contexto.Log.Detalle("No se pudo borrar " + ruta + ": " + e.Message); }
    }

    public bool InstalarEdge()
    {
        // Without winget it returns false and tries nothing.
        if (WingetWindows.Ruta() == null) return false;
        // The winget source is tried first, then the msstore id. Each try is judged by reading the
        // Edge state again.
        foreach (var (id, source) in new[] { ("Microsoft.Edge", "winget"), ("XPFFTQ037JWMHS", "msstore") })
        {
            var r = WingetWindows.Instalar(_contexto.Procesos, id, source, 600);
            if (LeerEdge().Instalado) return true;
            _contexto.Log.Aviso(id + ": " + r.Texto);
        }
        return false;
    }
}
