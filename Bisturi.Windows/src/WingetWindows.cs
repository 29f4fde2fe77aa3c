/*
 * Locates winget.exe and runs package installs with it. Ruta tries each PATH folder, then the
 * WindowsApps alias under LOCALAPPDATA, then the last-named App Installer folder under Program
 * Files\WindowsApps. The first two sources must pass RutaWinget.Confiable. Instalar runs the found
 * executable with non-interactive install arguments and turns its exit code into text, with a
 * decimal and hex fallback.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Bisturi.Nucleo.Herramientas.Programas;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

internal static class WingetWindows
{
    public static string? Ruta()
    {
        string? local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        string? perfil = Environment.GetEnvironmentVariable("USERPROFILE");
        foreach (string segmento in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each entry is stripped of spaces and quotes before winget.exe is appended; the first
            // existing file that passes Confiable is returned.
            string candidato = Path.Combine(segmento.Trim().Trim('"'), "winget.exe");
            if (File.Exists(candidato) && Confiable(candidato, perfil, local))
                return candidato;
        }

        if (!string.IsNullOrEmpty(local))
        {
            string datos = Path.Combine(local, "Microsoft\\WindowsApps\\winget.exe");
            if (File.Exists(datos) && Confiable(datos, perfil, local))
                return datos;
        }

        string? programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        if (string.IsNullOrEmpty(programFiles))
            return null;

        try
        {
            // Picks the matching folder whose name sorts last in ordinal, case-insensitive order.
            // This candidate is not run through Confiable.
            string? instalado = Directory.GetDirectories(Path.Combine(programFiles, "WindowsApps"), "Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe")
                .OrderByDescending(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            // An access or IO error while listing the folders falls through to null.
            if (instalado != null && File.Exists(Path.Combine(instalado, "winget.exe")))
                return Path.Combine(instalado, "winget.exe");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
        }

        return null;
    }


    /// <summary>
    /// Supplies RutaWinget with whether the file itself is a reparse point.
    /// </summary>
    private static bool Confiable(string ruta, string perfil, string? datosLocales)
        => RutaWinget.Confiable(ruta, perfil, datosLocales, new FileInfo(ruta).Attributes.HasFlag(FileAttributes.ReparsePoint));

    /// <summary>
    /// Throws InvalidOperationException when Ruta finds nothing. --exact matches the id exactly,
    /// and --source limits the lookup to fuente. Success is whatever ServicioProgramas.WingetOk
    /// reports for the exit code.
    /// </summary>
    public static ResultadoWinget Instalar(IProcesos procesos, string id, string fuente, int tiempoSeg)
    {
        string ruta = Ruta() ?? throw new InvalidOperationException("winget no está instalado.");
        var argumentos = new System.Collections.Generic.List<string>
        {
            "install", "--id", id, "--exact", "--silent",
            "--disable-interactivity", "--accept-source-agreements",
            "--accept-package-agreements", "--source", fuente
        };
        ResultadoProceso resultado = procesos.Ejecutar(ruta, argumentos, tiempoSeg, false, 5000);
        // Codes missing from WingetCodigos read, for example, "código -1 (0xFFFFFFFF)", since X8
        // prints the two's-complement bits.
        string significado = ServicioProgramas.WingetCodigos.TryGetValue(resultado.ExitCode, out string? s)
            ? s
            : string.Create(CultureInfo.InvariantCulture, $"código {resultado.ExitCode} (0x{resultado.ExitCode:X8})");
        return new ResultadoWinget(ServicioProgramas.WingetOk(resultado.ExitCode), resultado.ExitCode, significado);
    }
}

/// <summary>
/// Qué winget.exe se puede correr. Dentro del perfil del usuario solo vale el alias de
/// <c>WindowsApps</c> que pone Windows (un punto de reparse): cualquier otra copia ahí la pudo dejar
/// cualquiera. Fuera del perfil, la que esté en el PATH o en Program Files.
/// </summary>
internal static class RutaWinget
{
    public static bool Confiable(string ruta, string? perfil, string? datosLocales, bool esReparse)
    {
        string completa = Path.GetFullPath(ruta);
        // Appends a separator to the folder before the prefix test, so C:\Users\ab is not taken as
        // inside C:\Users\a. GetFullPath on both sides also resolves ".." segments first.
        bool Dentro(string? carpeta) => !string.IsNullOrEmpty(carpeta)
            && completa.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(carpeta)) + "\\", StringComparison.OrdinalIgnoreCase);
        // Outside both folders, any path passes. Inside them, only a reparse point at exactly
        // <LOCALAPPDATA>\Microsoft\WindowsApps\winget.exe does.
        if (!Dentro(perfil) && !Dentro(datosLocales)) return true;
        return esReparse && !string.IsNullOrEmpty(datosLocales)
            && completa.Equals(Path.GetFullPath(Path.Combine(datosLocales, @"Microsoft\WindowsApps\winget.exe")), StringComparison.OrdinalIgnoreCase);
    }
}
