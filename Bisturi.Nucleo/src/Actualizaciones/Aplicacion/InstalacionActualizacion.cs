/*
 * Runs a downloaded installer as the last step of an update. It waits for a given process to exit,
 * checks the file's SHA-256 against the expected value, and runs the installer silently. If the
 * installer exits nonzero, it rebuilds the app folder from its sibling '.vieja' copy, but only
 * when that copy holds a marker file. Each outcome becomes a short code that is written to the
 * result file and returned; the install steps report failure only through that code, never by
 * throwing, except out-of-memory. The app is then reopened if asked and its executable still
 * exists.
 */
using System.Security.Cryptography;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Interfaz;

namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>Corre el instalador (.exe) de la actualización con guarda de copia previa.</summary>
public sealed class InstalacionActualizacion(IEjecutorActualizacion ejecutor, Action<int>? pausaSeg = null, Func<DateTime>? ahoraUtc = null)
{
    /// <summary>
    /// A folder counts as holding the app when any one of these names exists in it. This decides
    /// both whether a backup is worth restoring and whether to reopen.
    /// </summary>
    public static readonly string[] Marcas = ["Bisturi.exe", "BisturiMotor.exe", "Bisturi.ps1"];

    private IEjecutorActualizacion _ejecutor = ejecutor;
    /// <summary>
    /// The default pause takes seconds and sleeps that many times 1000 ms; the clock is injectable
    /// so the time in the result line can be fixed.
    /// </summary>
    private readonly Action<int> _pausa = pausaSeg ?? (s => Thread.Sleep(s * 1000));
    private readonly Func<DateTime> _ahora = ahoraUtc ?? (() => DateTime.UtcNow);

    public string Correr(OpcionesInstalacion o)
    {
        var app = CarpetaApp(o.Exe);
        var vieja = app + ".vieja";
        // Trimmed so surrounding spaces don't count; a blank value becomes empty and yields
        // 'sinhash'.
        var esperado = o.Sha256.Trim().ToUpperInvariant();
        // Each step sets codigo before it can fail, so the catch needs no code of its own. A
        // missing or unreadable installer fails inside HashDe while codigo is still 'error'.
        var codigo = "error";
        try
        {
            // EsperarPid 0 means there is no process to wait for.
            if (o.EsperarPid != 0 && !_ejecutor.EsperarSalida(o.EsperarPid, o.EsperarSeg))
            {
                codigo = "abierta";
                throw new InvalidOperationException("la app sigue abierta");
            }
            _pausa(1); // las DLL sueltan el archivo apenas el proceso cierra
            if (esperado.Length == 0)
            {
                codigo = "sinhash";
                throw new InvalidOperationException("la ficha no trajo SHA-256");
            }
            if (!string.Equals(HashDe(o.Ruta), esperado, StringComparison.OrdinalIgnoreCase))
            {
                codigo = "hash";
                throw new InvalidOperationException("SHA-256 distinto");
            }
            // If starting the installer throws, this value is the one that reaches the result.
            codigo = "noarranca";
            // The exit code is formatted with invariant culture, so 0 gives '0' and -1 gives '-1'
            // whatever the locale.
            codigo = _ejecutor.Correr(o.Ruta, ["/S", "/ACTUALIZAR"]).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // If Restaurar throws, the catch keeps the bare exit code without '+restaurada'.
            if (codigo != "0" && TieneApp(vieja))
            {
                Restaurar(app, vieja);
                codigo += "+restaurada";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // la excepción queda solo en `codigo`; el resultado va al archivo
        }
        // Written on every path, including the early 'abierta' exit.
        EscribirResultado(o, codigo);
        // Reabre SIEMPRE que la app exista en su carpeta (instalo nueva, restauré vieja, o cerré y no se movió).
        if (o.Reabrir && codigo != "abierta" && File.Exists(o.Exe))
        {
            // Reopen when the exe has no app folder at all or the folder holds a marker; an app
            // folder with no marker is skipped.
            if (!Directory.Exists(app) || TieneApp(app))
            {
                try { _ejecutor.Abrir(o.Exe); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
        }
        return codigo;
    }

    /// <summary>
    /// For 'C:\P\app\Bisturi.exe' this gives 'C:\P\app', and for 'C:\P\Bisturi.exe' it gives
    /// 'C:\P\app' too; the folder-name check ignores case.
    /// </summary>
    public static string CarpetaApp(string exe)
    {
        var carpeta = Path.GetDirectoryName(exe) ?? "";
        return string.Equals(Path.GetFileName(carpeta), "app", StringComparison.OrdinalIgnoreCase) ? carpeta : Path.Combine(carpeta, "app");
    }

    /// <summary>
    /// Deletes entries one by one and skips any that are locked, then copies the backup over them
    /// with overwrite, then removes the backup. Copy errors propagate to Correr.
    /// </summary>
    private static void Restaurar(string app, string vieja)
    {
        if (Directory.Exists(app))
        {
            foreach (var sub in new DirectoryInfo(app).EnumerateDirectories())
            {
                try { sub.Delete(recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            foreach (var f in new DirectoryInfo(app).EnumerateFiles())
            {
                try { f.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        Directory.CreateDirectory(app);
        CopiarCarpeta(new DirectoryInfo(vieja), new DirectoryInfo(app));
        try { Directory.Delete(vieja, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Recursive: files first, then each subfolder, which is created in the destination under the
    /// same name.
    /// </summary>
    private static void CopiarCarpeta(DirectoryInfo origen, DirectoryInfo destino)
    {
        foreach (var f in origen.EnumerateFiles())
        {
            f.CopyTo(Path.Combine(destino.FullName, f.Name), overwrite: true);
        }
        foreach (var sub in origen.EnumerateDirectories())
        {
            CopiarCarpeta(sub, destino.CreateSubdirectory(sub.Name));
        }
    }

    private static bool TieneApp(string carpeta)
        => Directory.Exists(carpeta) && Marcas.Any(m => File.Exists(Path.Combine(carpeta, m)));

    private static string HashDe(string ruta)
    {
        using var fs = File.OpenRead(ruta);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    private void EscribirResultado(OpcionesInstalacion o, string codigo)
    {
        try
        {
            var carpeta = Path.GetDirectoryName(o.Resultado);
            if (!string.IsNullOrEmpty(carpeta)) { Directory.CreateDirectory(carpeta); }
            // One line 'codigo|version|time', with the time in UTC round-trip ('o') format,
            // written as UTF-8 without a BOM and replacing any earlier file.
            var linea = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{codigo}|{o.Version}|{_ahora().ToUniversalTime():o}");
            File.WriteAllText(o.Resultado, linea + Environment.NewLine, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // el resultado es aviso, no requisito
        }
    }
}
