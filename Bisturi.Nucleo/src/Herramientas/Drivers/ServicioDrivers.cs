/*
 * Builds a report of the third-party driver packages in the Windows driver store, and deletes
 * selected ones, by running pnputil.exe and parsing its text output. Listar runs pnputil twice. It
 * collects the oemN.inf names that devices reference, splits the driver listing into
 * blank-line-separated blocks, and marks each package as in use or outdated. It then measures each
 * package's folder, using the registry and then FileRepository. Eliminar relies on the EnUso flags
 * and sizes that Listar produced, so a list should come from a recent Listar call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Drivers;

/// <summary>
/// Drivers de terceros (no-Microsoft) del almacén de drivers de Windows (DriverStore), vía pnputil. Para cada paquete: si está en uso
/// (lo usa algún dispositivo actual, sin importar que sea oem82 u otro número), si tiene una versión MÁS NUEVA instalada del mismo driver
/// (obsoleto), su tamaño y su carpeta en el DriverStore — y puede eliminarlos con la política SEGURO (rehúsa los que están en uso; pnputil
/// /delete-driver sin /force ya lo impide en el sistema).
/// </summary>
public sealed partial class ServicioDrivers
{
    private readonly SistemaWindows _sistema;
    private readonly Bitacora _log;

    public ServicioDrivers(SistemaWindows sistema, Bitacora log)
    {
        _sistema = sistema;
        _log = log;
    }

    /// <summary>
    /// Built from Environment.SystemDirectory, so the tool is always launched from the system
    /// folder rather than found through PATH.
    /// </summary>
    private static string Pnputil => Path.Combine(Environment.SystemDirectory, "pnputil.exe");
    private static string FileRepository => Path.Combine(Environment.SystemDirectory, "DriverStore", "FileRepository");

    public InformeDrivers Listar()
    {
        ResultadoProceso drv;
        ResultadoProceso dev;
        try
        {
            // If either launch throws one of the filtered exceptions, the catch below returns an
            // empty report whose error text is the exception message.
            drv = _sistema.Procesos.Ejecutar(Pnputil, ["/enum-drivers"], 45, false, 5000);
            dev = _sistema.Procesos.Ejecutar(Pnputil, ["/enum-devices", "/drivers"], 45, false, 5000);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            _log.Aviso("No se pudo ejecutar pnputil: " + ex.Message);
            return new InformeDrivers(Array.Empty<PaqueteDriver>(), 0, 0, 0, ex.Message);
        }

        // A nonzero exit code counts as failure only when stdout is also blank; output that comes
        // with an error code is still parsed.
        if (drv.ExitCode != 0 && string.IsNullOrWhiteSpace(drv.Salida))
            return new InformeDrivers(Array.Empty<PaqueteDriver>(), 0, 0, 0, $"pnputil devolvió código {drv.ExitCode}");

        var enUso = ExtraerOemsEnUso(dev.Salida);

        var bloques = ParsearBloques(drv.Salida);

        // máxima versión instalada por familia (proveedor + paquete original) entre todos los paquetes listados (en uso o no)
        var maxPorFamilia = new Dictionary<string, Version>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in bloques)
            if (TryParseVersion(b.Version, out var v))
            {
                var clave = b.InfOriginal + "|" + b.Proveedor;
                if (!maxPorFamilia.TryGetValue(clave, out var cur) || v > cur) maxPorFamilia[clave] = v;
            }

        var paquetes = new List<PaqueteDriver>(bloques.Count);
        foreach (var b in bloques)
        {
            // Matching ignores case, because the set is built with OrdinalIgnoreCase.
            var usado = enUso.Contains(b.OemInf);
            var clave = b.InfOriginal + "|" + b.Proveedor;
            // Only unused packages can be outdated, and only when both versions parse. For
            // example, if a family key "x.inf|Vendor" holds 1.0 (unused) and 2.0, the 1.0 package
            // is outdated and the 2.0 one is not. Packages with an unparsable version are never
            // marked.
            var obsoleto = !usado && TryParseVersion(b.Version, out var pv) && maxPorFamilia.TryGetValue(clave, out var mx) && pv < mx;
            var (carpeta, bytes) = MedirPaquete(b.OemInf, b.InfOriginal, b.Version);
            paquetes.Add(new PaqueteDriver(b.OemInf, b.InfOriginal, b.Proveedor, b.Clase, b.Version, b.Fecha, usado, obsoleto, bytes, carpeta));
        }

        // Outdated packages come first. Then unused come before in-use, because false sorts before
        // true. Then larger packages come first, and ties fall back to the provider name.
        var ordenados = paquetes.OrderByDescending(x => x.EsObsoleto).ThenBy(x => x.EnUso).ThenByDescending(x => x.Bytes)
            .ThenBy(x => x.Proveedor, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The summary counts and byte total cover only unused packages. In-use packages are listed
        // but never counted as reclaimable.
        var sinUso = ordenados.Where(x => !x.EnUso).ToList();
        return new InformeDrivers(ordenados, sinUso.Count, sinUso.Count(x => x.EsObsoleto), sinUso.Sum(x => x.Bytes), Error: null);
    }

    public ResultadoEliminarDrivers Eliminar(IReadOnlyList<PaqueteDriver> paquetes)
    {
        int borrados = 0, fallidos = 0;
        long liberados = 0;
        var mensajes = new List<string>();

        foreach (var p in paquetes)
        {
            // Packages that are in use, or whose name is not exactly oemN.inf, are refused before
            // pnputil runs. They count as failures, and their name is never passed as an argument.
            if (p.EnUso || !OemValido().IsMatch(p.OemInf))
            {
                fallidos++;
                mensajes.Add($"{p.OemInf}: en uso o nombre inválido");
                continue;
            }
            try
            {
                var r = _sistema.Procesos.Ejecutar(Pnputil, ["/delete-driver", p.OemInf], 60, false, 5000);
                if (r.ExitCode == 0)
                {
                    borrados++;
                    // The freed bytes come from the size measured at listing time, not from a new
                    // measurement after deletion.
                    liberados += p.Bytes;
                }
                else
                {
                    fallidos++;
                    // The message is the first non-empty line of stderr, or of stdout when stderr
                    // is blank. If both are empty, it falls back to "código N" with the exit code.
                    var msg = (string.IsNullOrWhiteSpace(r.Error) ? r.Salida.Trim() : r.Error.Trim()).Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? $"código {r.ExitCode}";
                    mensajes.Add($"{p.OemInf} ({p.InfOriginal}): {msg}");
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                fallidos++;
                mensajes.Add($"{p.OemInf}: {ex.Message}");
            }
        }

        return new ResultadoEliminarDrivers(borrados, fallidos, liberados, mensajes);
    }

    /// <summary>Números oemN.inf en uso por dispositivos instalados, a partir de la salida de 'pnputil /enum-devices /drivers', sin repetir.</summary>
    public static HashSet<string> ExtraerOemsEnUso(string salidaDispositivos)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Null or blank output gives an empty set, so every package would then be treated as
        // unused.
        if (string.IsNullOrWhiteSpace(salidaDispositivos)) return set;
        foreach (Match m in OemEnTexto().Matches(salidaDispositivos)) set.Add(m.Value);
        return set;
    }

    internal static List<BloqueDriver> ParsearBloques(string? texto)
    {
        var salida = new List<BloqueDriver>();
        if (string.IsNullOrWhiteSpace(texto)) return salida;

        // CRLF is normalized so that blank lines, which separate pnputil's per-package blocks, can
        // be found with a single split.
        var lineas = texto.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var bloque = new List<string>();

        void CerrarBloque()
        {
            // Blocks with fewer than four lines, such as headers, are dropped without being
            // parsed.
            if (bloque.Count < 4) { bloque.Clear(); return; }
            string? oem = null, original = null, proveedor = null, clase = null; string fecha = "", version = "";
            foreach (var l in bloque)
            {
                // Each line's value is the text after its first colon. Fields are assigned by
                // position, not by label, so any label language works. The first value matching
                // oemN.inf starts the record, and the next three values become the original INF,
                // the provider and the class.
                var i = l.IndexOf(':'); if (i < 0) continue;
                var v = l[(i + 1)..].Trim();
                if (oem is null) { if (OemValido().IsMatch(v)) oem = v; }
                else if (original is null) original = v;
                else if (proveedor is null) proveedor = v;
                else if (clase is null) clase = v;
                else if (!GuidClase().IsMatch(v)) { var m = FechaVersion().Match(v); if (m.Success) { fecha = m.Groups[1].Value; version = m.Groups[2].Value; break; } }
            }
            // A block needs at least the oem name and the original INF name. A missing provider or
            // class becomes an empty string.
            if (oem is not null && original is not null) salida.Add(new BloqueDriver(oem, original, proveedor ?? "", clase ?? "", fecha, version));
            bloque.Clear();
        }

        foreach (var l in lineas)
        {
            if (string.IsNullOrWhiteSpace(l)) CerrarBloque(); else bloque.Add(l);
        }
        // Closes the last block when the text does not end with a blank line.
        CerrarBloque();
        return salida;
    }

    /// <summary>(nombre de carpeta del DriverStore, bytes), midiendo los archivos del paquete: primero el registro de DriverDatabase (valor Active), después el valor predeterminado de la misma clave, y por último heurística sobre FileRepository cruzando el nombre del INF con la DriverVer.</summary>
    private (string, long) MedirPaquete(string oemInf, string infOriginal, string version)
    {
        try
        {
            var clave = @"SYSTEM\DriverDatabase\DriverInfFiles\" + oemInf;
            var active = _sistema.Registro.Leer("HKLM", clave, "Active");
            string? carpeta = active.ExisteValor ? ExtraerCarpeta(active.Valor) : null;
            if (string.IsNullOrEmpty(carpeta))
            {
                var predeterminado = _sistema.Registro.Leer("HKLM", clave, "");
                carpeta = predeterminado.ExisteValor ? ExtraerCarpeta(predeterminado.Valor) : null;
            }

            string? dir = !string.IsNullOrEmpty(carpeta) ? Path.Combine(FileRepository, carpeta) : null;
            if (dir is null || !Directory.Exists(dir))
            {
                dir = BuscarCarpetaEnFileRepository(infOriginal, version);
                // When the heuristic also fails, any folder name found in the registry is kept,
                // even though that directory does not exist. The size is then 0.
                carpeta = dir is null ? carpeta ?? "" : Path.GetFileName(dir);
            }
            if (dir is null || !Directory.Exists(dir)) return (carpeta ?? "", 0);

            long total = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Files that cannot be read are skipped, so the total can undercount rather than
                // fail.
                try { total += new FileInfo(f).Length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return (carpeta ?? "", total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ("", 0); }
    }

    private static string? BuscarCarpetaEnFileRepository(string infOriginal, string version)
    {
        if (string.IsNullOrWhiteSpace(infOriginal) || !Directory.Exists(FileRepository)) return null;
        try
        {
            // Store folders are named after the INF followed by an underscore and a suffix. When
            // there is exactly one candidate, it is returned without checking its version.
            var candidatos = Directory.EnumerateDirectories(FileRepository, infOriginal + "_*", SearchOption.TopDirectoryOnly).ToList();
            if (candidatos.Count == 0) return null;
            if (candidatos.Count == 1) return candidatos[0];
            if (!string.IsNullOrWhiteSpace(version))
                foreach (var dir in candidatos)
                {
                    var inf = Path.Combine(dir, infOriginal);
                    if (!File.Exists(inf)) continue;
                    try
                    {
                        // With several candidates, only the first 80 lines of each INF are scanned
                        // for a DriverVer line that contains the version text. The first folder
                        // that matches wins, and no match gives null.
                        foreach (var l in File.ReadLines(inf).Take(80))
                            if (l.Contains("DriverVer", StringComparison.OrdinalIgnoreCase) && l.Contains(version, StringComparison.OrdinalIgnoreCase)) return dir;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// For a multi-string value, the first non-blank entry is used. For a single string, blank
    /// gives null. Braces and spaces are trimmed from both ends. Other value types give null.
    /// </summary>
    internal static string? ExtraerCarpeta(object? valor)
        => (valor is string[] ms ? ms.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim('{', '}', ' ')
           : valor is string s ? (string.IsNullOrWhiteSpace(s) ? null : s.Trim('{', '}', ' '))
           : null);

    private static bool TryParseVersion(string s, out Version ver)
    {
        if (Version.TryParse(s, out var v)) { ver = v; return true; }
        // On failure the out value is 0.0, but callers check the return value before using it.
        ver = new Version(0, 0); return false;
    }

    /// <summary>
    /// Anchored to the whole string, and used to validate single names and values.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^oem\d+\.inf$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex OemValido();
    /// <summary>
    /// Unanchored, with word boundaries, to find names inside free text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\boem\d+\.inf\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial Regex OemEnTexto();
    /// <summary>
    /// Matches a braced 36-character run of hex digits and hyphens. It is used to skip class GUID
    /// values during block parsing.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\{[0-9a-fA-F-]{36}\}$")]
    private static partial Regex GuidClase();
    /// <summary>
    /// Group 1 is the date and group 2 is the dotted version, which must make up the entire value.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\d{2}/\d{2}/\d{4})\s+([\d.]+)$")]
    private static partial Regex FechaVersion();

    /// <summary>
    /// One parsed pnputil block. Date and Version are empty strings when the block has no
    /// date-version line.
    /// </summary>
    internal sealed record BloqueDriver(string OemInf, string InfOriginal, string Proveedor, string Clase, string Fecha, string Version);

}
