/*
 * Builds a support ZIP from Bisturí's working files. Crear picks a destination folder, in order:
 * the one given, the session desktop from the optional context, the process desktop, then the temp
 * folder. It then stages a summary, logs, state files, watch files and the newest HTML report
 * under a unique temp folder, zips that folder and deletes it in a finally block. Most files go
 * through CopiarRecortado, which keeps only the tail of large files. config.json goes through
 * ConfigSinSecretos and Tapar, which mask credential-like values. The optional sources in
 * DatosSoporte are invoked inside try blocks, so a failing source becomes a summary line or a log
 * entry instead of aborting the package.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Soporte;

/// <summary>Empaqueta el estado de Bisturí -log, archivos de estado, configuración sin secretos y
/// reportes recientes— para adjuntarlo a una consulta de soporte.</summary>
public sealed partial class ReporteSoporte
{
    private readonly Sesion _sesion;
    private readonly DatosSoporte _datos;

    public ReporteSoporte(Sesion sesion, DatosSoporte? datos = null)
    {
        _sesion = sesion;
        // A default DatosSoporte is used when none is passed, but its delegates are still invoked
        // with ?., so any of them may be null.
        _datos = datos ?? new DatosSoporte();
    }

    /// <summary>Copia un archivo recortándolo a sus últimos <paramref name="max"/> bytes: un log puede
    /// crecer mucho y el soporte no necesita toda la historia en un adjunto de correo.</summary>
    public static void CopiarRecortado(string origen, string destino, long max = 4L << 20)
    {
        var longitud = new FileInfo(origen).Length;
        if (longitud <= max)
        {
            // FileShare.ReadWrite lets this open a log that another writer still holds open.
            using var entrada = new FileStream(origen, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var salida = File.Create(destino);
            entrada.CopyTo(salida);
            return;
        }

        using var fuente = new FileStream(origen, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Reading starts max bytes before the end: for a 10 MiB log and max 4 MiB, reading begins
        // at offset 6 MiB. The cut can fall in the middle of a line or a UTF-8 sequence.
        fuente.Seek(-max, SeekOrigin.End);
        // The whole tail is held in one array, so max has to fit in an array length.
        var buffer = new byte[max];
        // With throwOnEndOfStream false, a file that shrank after its length was read yields fewer
        // bytes. leidos, not max, is what gets written and reported.
        var leidos = fuente.ReadAtLeast(buffer, buffer.Length, false);
        var cabecera = new UTF8Encoding(false).GetBytes($"[recortado: sólo los últimos {leidos:N0} bytes de {longitud:N0}]\r\n");
        using var salidaR = File.Create(destino);
        salidaR.Write(cabecera, 0, cabecera.Length);
        salidaR.Write(buffer, 0, leidos);
    }

    /// <summary>Reproduce config.json con los valores que parezcan secretos tapados con "***", para que el
    /// reporte se pueda pasar sin filtrar credenciales.</summary>
    public static string ConfigSinSecretos(string texto)
    {
        var raiz = Json.Parsear(texto);
        // Tapar edits the parsed tree in place; the root has no parent key, so it gets "".
        Tapar(raiz, "");
        // A document whose root is the JSON literal null comes back as the text "null".
        return raiz?.ToJsonString(Json.Lindo) ?? "null";
    }

    private static void Tapar(JsonNode? x, string padre)
    {
        switch (x)
        {
            case JsonObject o:
                {
                    // The keys are copied to a list first because the loop replaces values in the
                    // same object it walks.
                    foreach (var clave in o.Select(p => p.Key).ToList())
                    {
                        var hijo = o[clave];
                        // The match is a case-insensitive substring, so "apiKey", "Usuario" or
                        // "passwordHash" all match. The whole value is replaced, and an object
                        // under such a key is not descended into.
                        if (NombreSecreto().IsMatch(clave))
                        {
                            // null and empty values stay visible so the report shows the field was
                            // unset. An empty object is not empty for Vacio, so it is masked too.
                            if (hijo is not null && !Vacio(hijo)) o[clave] = "***";
                        }
                        else if (padre == "ntfy" && clave == "url" && hijo is not null && hijo.ComoTexto().Length > 0)
                        {
                            o[clave] = UrlNtfy().Replace(hijo.ComoTexto(), "$1***");
                        }
                        else
                        {
                            // The key becomes the parent name for the child, which is how the
                            // "url" under "ntfy" is recognised.
                            Tapar(hijo, clave);
                        }
                    }
                    break;
                }
            case JsonArray a:
                // Array elements inherit the key that holds the array, so an array under "ntfy"
                // still gets its url handled.
                foreach (var hijo in a) Tapar(hijo, padre);
                break;
        }
    }

    private static bool Vacio(JsonNode v) =>
        v is JsonArray arr ? arr.Count == 0 : v is JsonValue && v.ComoTexto().Length == 0;

    /// <summary>El escritorio de la sesión interactiva, si no estamos en ella. Con un administrador
    /// elevado con otra cuenta, GetFolderPath daría la carpeta de escritorio de la cuenta elevada,
    /// cuando lo que necesita el soporte es el escritorio del usuario del equipo.</summary>
    public string EscritorioSesion(Contexto contexto)
    {
        var defecto = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // HKCU is only read when the process is elevated with another account and that hive is
        // available; otherwise the process desktop is used.
        if (!contexto.ElevadoConOtraCuenta || !contexto.HkcuDisponible) return defecto;
        try
        {
            var valor = _sesion.Sistema.Registro.Leer("HKCU",
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Desktop");
            var ruta = valor.ExisteValor ? Valores.ATexto(valor.Valor) : "";
            // An empty registry value or a folder that no longer exists falls back to the default.
            if (ruta.Length > 0 && Directory.Exists(ruta)) return ruta;
        }
        catch (Exception e) { _sesion.Log.Detalle("No se pudo leer el Escritorio del usuario de la sesión: " + e.Message); }
        return defecto;
    }

    /// <summary>Crea el ZIP en <paramref name="destino"/> (o en el Escritorio) y devuelve su ruta.
    /// Si <paramref name="destino"/> es null y hay un <see cref="Contexto"/> cargado en los datos de
    /// soporte, el Escritorio se toma de ese contexto (no de GetFolderPath): ese método devuelve el del
    /// usuario con el que se inició el proceso, y con un administrador elevado con otra cuenta sería
    /// el de esa cuenta.</summary>
    public string Crear(string? destino = null)
    {
        if (string.IsNullOrEmpty(destino))
        {
            Contexto? contexto = null;
            // Only InvalidOperationException and IOException from the context source are absorbed;
            // any other exception propagates out of Crear.
            try { contexto = _datos.Contexto?.Invoke(); }
            catch (Exception e) when (e is InvalidOperationException or IOException)
            { _sesion.Log.Detalle("No se pudo leer el contexto para el Escritorio: " + e.Message); }
            destino = contexto is null
                ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                : EscritorioSesion(contexto);
        }
        // The last fallback is the temp folder, used when the chosen desktop does not exist.
        if (string.IsNullOrEmpty(destino) || !Directory.Exists(destino)) destino = Path.GetTempPath();
        var rutas = _sesion.Rutas;
        // The GUID keeps simultaneous runs from sharing a staging folder. The ZIP is built from
        // raizZip, so its single top folder is "bisturi-soporte".
        var raizZip = Path.Combine(Path.GetTempPath(), "bisturi-soporte-" + Guid.NewGuid().ToString("N"));
        var staging = Path.Combine(raizZip, "bisturi-soporte");
        Directory.CreateDirectory(staging);
        try
        {
            EscribirResumen(staging);

            // 1. Logs
            var dirLog = Directory.CreateDirectory(Path.Combine(staging, "log")).FullName;
            if (Directory.Exists(rutas.Log))
            {
                var archivos = new DirectoryInfo(rutas.Log).GetFiles();
                // Each non-run log file is capped at 4 MiB. Run logs ("corrida-") are limited to
                // the 20 newest by write time, at 1 MiB each.
                foreach (var f in archivos.Where(f => !f.Name.StartsWith("corrida-", StringComparison.OrdinalIgnoreCase)))
                    CopiarRecortado(f.FullName, Path.Combine(dirLog, f.Name), 4L << 20);
                // las últimas 20 corridas
                foreach (var f in archivos.Where(f => f.Name.StartsWith("corrida-", StringComparison.OrdinalIgnoreCase))
                                          .OrderByDescending(f => f.LastWriteTime).Take(20))
                    CopiarRecortado(f.FullName, Path.Combine(dirLog, f.Name), 1L << 20);
            }

            // 2. Estado
            var dirEst = Directory.CreateDirectory(Path.Combine(staging, "estado")).FullName;
            foreach (var archivo in new[] { rutas.Aplicados, rutas.Originales, Path.Combine(rutas.Base, "app.json") })
                if (File.Exists(archivo))
                    CopiarRecortado(archivo, Path.Combine(dirEst, Path.GetFileName(archivo)), 4L << 20);
            if (File.Exists(rutas.Config))
            {
                // Unlike the other files, config.json is rewritten with secrets masked and has no
                // size cap. If reading, parsing or writing fails, it is left out with a warning
                // and the package is still built.
                try { File.WriteAllText(Path.Combine(dirEst, "config.json"), ConfigSinSecretos(File.ReadAllText(rutas.Config)), new UTF8Encoding(false)); }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
                { _sesion.Log.Aviso("No se pudo copiar config.json al paquete de soporte: " + e.Message); }
            }
            if (File.Exists(rutas.Historial)) CopiarRecortado(rutas.Historial, Path.Combine(dirEst, "historial.jsonl"), 2L << 20);

            // 3. Vigilancia y último informe
            if (Directory.Exists(rutas.Vigilancia))
            {
                var dirVig = Directory.CreateDirectory(Path.Combine(staging, "vigilancia")).FullName;
                // Only the 30 most recently written files from the whole watch tree are kept, each
                // capped at 1 MiB.
                foreach (var f in new DirectoryInfo(rutas.Vigilancia).GetFiles("*", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTime).Take(30))
                    CopiarRecortado(f.FullName, Path.Combine(dirVig, f.Name), 1L << 20);
            }
            if (Directory.Exists(rutas.Reportes))
            {
                // Only the newest reporte.html in any subfolder is kept, capped at 8 MiB.
                var ultimo = new DirectoryInfo(rutas.Reportes).GetFiles("reporte.html", SearchOption.AllDirectories)
                                  .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                if (ultimo is not null) CopiarRecortado(ultimo.FullName, Path.Combine(staging, "ultimo-reporte.html"), 8L << 20);
            }

            // Everything except ASCII letters, digits and hyphens is removed, so "OFICINA_01"
            // becomes "OFICINA01".
            var equipo = NoNombre().Replace(_sesion.Sistema.Equipo.NombreEquipo(), "");
            // The invariant culture keeps the date digits ASCII. Minute resolution means two runs
            // in the same minute produce the same name, which is why an existing file is deleted
            // first.
            var salida = Path.Combine(destino, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Bisturi-soporte-{equipo}-{DateTime.Now:yyyyMMdd-HHmm}.zip"));
            if (File.Exists(salida)) File.Delete(salida);
            ZipFile.CreateFromDirectory(raizZip, salida, CompressionLevel.Optimal, false);
            return salida;
        }
        finally
        {
            // Runs on success and on failure. A failed delete is only logged, so the ZIP path is
            // still returned.
            try { Directory.Delete(raizZip, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _sesion.Log.Detalle("No se pudo borrar la carpeta temporal del soporte: " + e.Message); }
        }
    }

    private void EscribirResumen(string raiz)
    {
        var lineas = new System.Collections.Generic.List<string>
        {
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Bisturí {_sesion.Version} · reporte para soporte · {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}"),
            $"Equipo: {_sesion.Sistema.Equipo.NombreEquipo()} · usuario: {Environment.UserName} · idioma: {System.Globalization.CultureInfo.CurrentUICulture.Name}",
        };

        try
        {
            // A missing context source is turned into an exception so it takes the same catch and
            // yields the same "could not read" line.
            var contexto = _datos.Contexto?.Invoke()
                           ?? throw new InvalidOperationException("sin contexto");
            lineas.Add($"Windows: {contexto.EditionID} {contexto.Edicion.DisplayVersion} · build {contexto.BuildCompleto} · admin: {(contexto.Admin ? "True" : "False")}");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException)
        {
            lineas.Add("Windows: no se pudo leer (" + e.Message + ")");
        }

        try
        {
            // A missing source and a null result both give the default licence line.
            lineas.Add(_datos.LineaLicencia?.Invoke() ?? "Licencia: no se pudo leer");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or JsonException)
        {
            lineas.Add("Licencia: no se pudo leer");
        }

        try
        {
            // Catalog lines are optional; a failure only goes to the log and adds nothing to the
            // summary.
            if (_datos.ResumenCatalogo is { } resumen) lineas.AddRange(resumen());
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or JsonException)
        {
            _sesion.Log.Detalle("No se pudo leer el catálogo para el paquete de soporte: " + e.Message);
        }

        // The summary is written with CRLF and a UTF-8 BOM, unlike config.json, which is written
        // without one.
        File.WriteAllText(Path.Combine(raiz, "resumen.txt"), string.Join("\r\n", lineas), new UTF8Encoding(true));
    }

    [GeneratedRegex("token|clave|pass|contrase|usuario|user|secret|key", RegexOptions.IgnoreCase)]
    private static partial Regex NombreSecreto();

    /// <summary>
    /// Group 1 captures scheme, host and the first slash; ".+" requires a non-empty path, so a URL
    /// ending at the host does not match.
    /// </summary>
    [GeneratedRegex(@"^(https?://[^/]+/).+$")]
    private static partial Regex UrlNtfy();

    [GeneratedRegex("[^A-Za-z0-9-]")]
    private static partial Regex NoNombre();
}
