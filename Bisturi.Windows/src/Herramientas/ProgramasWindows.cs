/*
 * Lists installed MSIX packages, runs winget as a child process with captured UTF-8 output under
 * time limits, and installs App Installer (which brings winget) from the latest winget-cli release
 * on GitHub. The install downloads into a private temporary folder and checks the Microsoft
 * signature on the bundle. It then installs the bundle with the dependencies for the system
 * architecture and tries to provision it for future accounts. Finally it confirms that winget can
 * be found. Every path reports through the log taken from the shared session context.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows.Herramientas;

/// <summary>Paquetes MSIX instalados, ejecución de winget e instalación de App Installer (winget).</summary>
public sealed class ProgramasWindows : IProgramasSistema
{
    /// <summary>
    /// Session context; this class uses only its log.
    /// </summary>
    Sesiones _contexto;

    /// <summary>
    /// Package family name used for provisioning for all users.
    /// </summary>
    const string FamiliaAppInstaller = "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe";
    /// <summary>
    /// Limit in seconds for each PackageManager wait, one for the install and one for provisioning.
    /// </summary>
    const int SegundosPaquete = 600;

    public ProgramasWindows(Sesiones contexto) => _contexto = contexto;

    Bitacora Log => _contexto.Log;

    public IReadOnlyList<PaqueteAppx> LeerPaquetesAppx()
    {
        try
        {
            var pm = new global::Windows.Management.Deployment.PackageManager();
            var paquetes = new List<PaqueteAppx>();
            paquetes.AddRange(pm.FindPackages().Select(p => new PaqueteAppx(
                p.Id.Name, p.Id.FamilyName, $"{p.Id.Version.Major}.{p.Id.Version.Minor}.{p.Id.Version.Build}.{p.Id.Version.Revision}")));
            return paquetes;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            Log.Detalle("No se pudo leer la lista de paquetes MSIX: " + ex.Message);
            return Array.Empty<PaqueteAppx>();
        }
    }

    /// <summary>
    /// Null means winget was not found.
    /// </summary>
    public string? RutaWinget() => WingetWindows.Ruta();

    /// <summary>
    /// tiempoSeg bounds the run, and esperaLecturaMs bounds each stream read after exit separately.
    /// The worst case is therefore tiempoSeg*1000 + 2*esperaLecturaMs ms; with 30 s and the default
    /// that is 40 s.
    /// </summary>
    public ResultadoProceso EjecutarWinget(IReadOnlyList<string> argumentos, int tiempoSeg, int esperaLecturaMs = 5_000)
    {
        var ruta = WingetWindows.Ruta() ?? throw new InvalidOperationException("winget no está instalado.");
        var psi = new ProcessStartInfo(ruta) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        foreach (var a in argumentos) psi.ArgumentList.Add(a); // sin re-tokenizar por espacios
        using var proceso = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar winget.");
        // Both pipes are drained concurrently before waiting. Reading them one after another could
        // block if winget fills the other pipe's buffer.
        var salidaTask = proceso.StandardOutput.ReadToEndAsync();
        var errorTask = proceso.StandardError.ReadToEndAsync();
        // On timeout the whole process tree is killed, and the result has exit code -1 with the
        // timeout flag set.
        if (!proceso.WaitForExit(tiempoSeg * 1000))
        {
            // Kill can fail if the process has already exited or access is denied; the timeout
            // result is returned anyway.
            try { proceso.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            return new ResultadoProceso(-1, "", $"timeout de {tiempoSeg} s", true, false);
        }
        // Si el exe ya terminó pero un hijo hereda sus handles, la lectura puede no terminar nunca: no colgar la escaneada.
        var salida = "";
        var error = "";
        bool lecturaIncompleta = false;
        // A read that does not finish leaves that stream empty and marks the result as incomplete
        // rather than waiting forever.
        if (salidaTask.Wait(esperaLecturaMs)) salida = salidaTask.Result; else lecturaIncompleta = true;
        if (errorTask.Wait(esperaLecturaMs)) error = errorTask.Result; else lecturaIncompleta = true;
        return new ResultadoProceso(proceso.ExitCode, salida, error, false, lecturaIncompleta);
    }

    public async Task<string> InstalarWingetAsync(IProgress<string>? avance, CancellationToken cancelar)
    {
        // A fresh GUID folder per call keeps repeated installs from colliding; the finally block
        // removes it.
        string tmp = Path.Combine(Path.GetTempPath(), "bisturi-winget-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            // The five-minute timeout applies to each request. The GitHub API rejects requests
            // that have no User-Agent header.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Bisturi");

            JsonNode? rel;
            try
            {
                string json = await http.GetStringAsync("https://api.github.com/repos/microsoft/winget-cli/releases/latest", cancelar).ConfigureAwait(false);
                rel = JsonNode.Parse(json);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network errors, timeouts and cancellation are rewrapped as
                // InvalidOperationException with a message for the user.
                throw new InvalidOperationException("No hay internet (o GitHub no responde), así que no se pudo bajar winget. Conectate y probá de nuevo. (" + ex.Message + ")", ex);
            }

            // Picks the first release asset whose name matches, streams it into the temporary
            // folder under that name and reports progress. If no asset matches, it throws with the
            // description passed in.
            async Task<string> Descargar(Func<string, bool> coincide, string que)
            {
                var activo = rel!.Lista("assets").OfType<JsonObject>().FirstOrDefault(x => coincide(x.Cad("name")))
                             ?? throw new InvalidOperationException("el release no trae " + que);
                string destino = Path.Combine(tmp, activo.Cad("name"));
                string mensaje = $"Bajando {activo.Cad("name")}…";
                Log.Info(mensaje);
                avance?.Report(mensaje);
                await using (Stream entrada = await http.GetStreamAsync(activo.Cad("browser_download_url"), cancelar).ConfigureAwait(false))
                await using (FileStream salida = File.Create(destino))
                    await entrada.CopyToAsync(salida, cancelar).ConfigureAwait(false);
                return destino;
            }

            // Asset names must match exactly. The bundle and the dependencies are downloaded one
            // after the other.
            string bundle = await Descargar(n => n == "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle", "el paquete .msixbundle").ConfigureAwait(false);
            string deps = await Descargar(n => n == "DesktopAppInstaller_Dependencies.zip", "las dependencias").ConfigureAwait(false);

            // Nunca se instala un binario que no sea de Microsoft.
            if (!FirmaMicrosoft.EsValida(bundle))
                throw new InvalidOperationException("el paquete no está firmado por Microsoft: no se instala");

            string depsDir = Path.Combine(tmp, "deps");
            ZipFile.ExtractToDirectory(deps, depsDir);
            // Solo las dependencias de la arquitectura del sistema.
            string arq = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            char sep = Path.DirectorySeparatorChar;
            // Keeps files whose path contains separator+arch+separator. For example,
            // deps\x64\Foo.appx matches on a 64-bit OS, while arm64 or x86 folders do not, because
            // the separator must come directly before "x64".
            var dependencias = Directory.EnumerateFiles(depsDir, "*.appx", SearchOption.AllDirectories)
                .Where(f => f.Contains(sep + arq + sep, StringComparison.OrdinalIgnoreCase))
                .Select(f => new Uri(f)).ToList();

            avance?.Report("Instalando App Installer (winget)…");
            Log.Info("Instalando App Installer (winget)…");
            var pm = new global::Windows.Management.Deployment.PackageManager();
            // Sin forzar el cierre de las apps abiertas.
            var dep = pm.AddPackageAsync(new Uri(bundle), dependencias, global::Windows.Management.Deployment.DeploymentOptions.None).AsTask(cancelar);
            if (!dep.Wait(TimeSpan.FromSeconds(SegundosPaquete), cancelar))
                throw new TimeoutException($"Windows no terminó de instalar App Installer en {SegundosPaquete} s");
            var resultado = dep.Result;
            // A non-null extended error code means the deployment failed; its HResult is shown as
            // eight hex digits.
            if (resultado.ExtendedErrorCode is { } errorPaquete)
                throw new InvalidOperationException($"No se pudo instalar App Installer: {resultado.ErrorText.Trim()} (0x{errorPaquete.HResult:X8})");

            // Aprovisionar deja listo el componente para las cuentas que se creen DESPUÉS. Solo informa: el usuario ya
            // lo tiene, winget funciona igual, y además requiere elevación — un aviso bien explicado vale más que un fallo.
            try
            {
                // A timeout or error code here is only logged as a warning, because the current
                // user already has the package.
                var prov = pm.ProvisionPackageForAllUsersAsync(FamiliaAppInstaller).AsTask(cancelar);
                if (!prov.Wait(TimeSpan.FromSeconds(SegundosPaquete), cancelar))
                    Log.Aviso("Aprovisionar App Installer para las cuentas nuevas tardó demasiado.");
                else if (prov.Result.ExtendedErrorCode is { } errorProvision)
                    Log.Aviso($"No se pudo aprovisionar App Installer para las cuentas nuevas (0x{errorProvision.HResult:X8}); queda para este usuario.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or AggregateException)
            { Log.Aviso("No se pudo aprovisionar App Installer para las cuentas nuevas: " + ex.Message); }

            // The install can succeed while winget is still not found for the current session, so
            // this is reported with sign-out advice instead of returning a version.
            if (WingetWindows.Ruta() is null)
                throw new InvalidOperationException("winget quedó instalado, pero Windows todavía no lo activó para tu usuario. Cerrá sesión y volvé a entrar (o reiniciá) y abrí Bisturí de nuevo. Si sigue sin aparecer, la guía oficial de Microsoft: https://learn.microsoft.com/windows/package-manager/winget/");
            // The release tag is what gets returned as the installed version.
            string version = rel.Cad("tag_name");
            Log.Ok("winget instalado (" + version + ").");
            return version;
        }
        finally
        {
            // Runs whether the install succeeds or fails. A cleanup failure is only logged, so it
            // neither replaces the result nor hides an earlier exception.
            try { Directory.Delete(tmp, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Detalle("No se pudo borrar la carpeta temporal de winget: " + ex.Message); }
        }
    }
}
