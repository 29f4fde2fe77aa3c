/*
 * Manages one run of the tool from start to report. Iniciar creates the folders, stamps the run,
 * stores it in the shared Sesion and prunes old data once, and Terminar clears it again. Actual
 * throws unless Iniciar came first, so NuevoDirRespaldo, NuevoInforme and other callers of Actual
 * depend on that order. An exclusive file handle taken by EntrarBloqueo and released by
 * SalirBloqueo keeps other openers out while it is held. Timings gather per key until
 * EscribirCronos logs and resets them, and the report is written as JSON, Markdown and optional
 * HTML, with an optional copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Corridas;

/// <summary>Ciclo de una corrida: sello, candado y la escritura del informe.</summary>
public sealed class GestorCorridas
{
    /// <summary>
    /// Open handle on the lock file, non-null only between a successful EntrarBloqueo and the next
    /// SalirBloqueo.
    /// </summary>
    private FileStream? _candado;
    /// <summary>
    /// Set by the first Retencion call, so every later unforced call returns at once, including the
    /// one inside each Iniciar.
    /// </summary>
    private bool _retencionHecha;
    /// <summary>
    /// Per key, the summed milliseconds and the number of measurements. IniciarCronos and
    /// EscribirCronos replace the dictionary rather than clear it.
    /// </summary>
    private Dictionary<string, (double Ms, int N)> _cronos;

    public GestorCorridas(Sesion sesion, DependenciasCorrida deps)
    {
        Sesion = sesion;
        Dependencias = deps;
        _cronos = new Dictionary<string, (double, int)>();
    }

    public Sesion Sesion { get; }
    public DependenciasCorrida Dependencias { get; }
    public bool AplicandoAhora { get; set; }
    /// <summary>La corrida actual del motor. Si no hay ninguna, es un error de programación: el motor tiene que haber llamado a Iniciar.</summary>
    public CorridaActual Actual => Sesion.Corrida ?? throw new InvalidOperationException("No hay una corrida en curso.");

    public CorridaActual Iniciar(string modo, string? perfil = null)
    {
        Sesion.Rutas.Crear();
        // The stamp is both the run id and part of the log file name, giving
        // corrida-<stamp>-<modo>.log in the log folder.
        var stamp = Reloj.Sello();
        Sesion.Log.ArchivoCorrida = Path.Combine(Sesion.Rutas.Log, $"corrida-{stamp}-{modo}.log");
        var c = new CorridaActual(stamp, modo, perfil);
        Sesion.Corrida = c;
        Dependencias.Ganchos.LimpiarCaches();
        // Because forzar is false, only the first Iniciar on this instance actually prunes.
        Retencion(100, 200, 365, 20971520, forzar: false);
        Sesion.Log.Paso($"Bisturí {Sesion.Version} · modo {modo} · corrida {stamp}");
        return c;
    }

    public void Terminar()
    {
        // With the run cleared, Actual throws and GpUpdatePendiente does nothing until the next
        // Iniciar.
        Sesion.Corrida = null;
        Sesion.Log.ArchivoCorrida = null;
    }

    public void Retencion(int reportes = 100, int logs = 200, int diasRespaldos = 365, long maxBytes = 20971520, bool forzar = false)
    {
        // A forced call always prunes again and re-sets the flag.
        if (_retencionHecha && !forzar) return;
        _retencionHecha = true;
        var r = Sesion.Rutas;
        // Borrar swallows its own deletion errors, so this catch only sees failures in listing or
        // reading folders. Such a failure skips the remaining pruning steps and is logged as a
        // warning.
        try {
            // Names sort descending without regard to case, and the first reportes entries are
            // kept. With 105 report folders and reportes at 100, the five lowest names are
            // deleted.
            if (Directory.Exists(r.Reportes))
                foreach (var d in new DirectoryInfo(r.Reportes).GetDirectories().OrderByDescending(x => x.Name, StringComparer.OrdinalIgnoreCase).Skip(reportes))
                    Borrar(d);
            // Only files matching corrida-*.log are counted, so other files in the log folder are
            // never pruned here.
            if (Directory.Exists(r.Log))
                foreach (var f in new DirectoryInfo(r.Log).GetFiles("corrida-*.log").OrderByDescending(x => x.Name, StringComparer.OrdinalIgnoreCase).Skip(logs))
                    Borrar(f);
            if (Directory.Exists(r.Respaldos)) {
                var limite = DateTime.Now.AddDays(-diasRespaldos);
                // Backups go by last write time rather than name, and any folder holding
                // fabrica.json is kept regardless of age. ToList takes the listing before
                // deletions start.
                foreach (var d in new DirectoryInfo(r.Respaldos).GetDirectories().Where(x => x.LastWriteTime < limite && !File.Exists(Path.Combine(x.FullName, "fabrica.json"))).ToList())
                    Borrar(d);
            }
            // Rotation keeps a single older copy. A file over maxBytes gets .1 before its
            // extension and replaces any earlier copy, so app-errores.log becomes
            // app-errores.1.log.
            foreach (var f in new[] { r.Transacciones, Path.Combine(r.Log, "app-errores.log") }) {
                var fi = new FileInfo(f);
                if (fi.Exists && fi.Length > maxBytes) {
                    var rotado = Path.Combine(fi.DirectoryName!, Path.GetFileNameWithoutExtension(fi.Name) + ".1" + fi.Extension);
                    // An IOException leaves this file unrotated and moves on to the next one.
                    try { File.Move(f, rotado, overwrite: true); } catch (IOException) { }
                }
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Sesion.Log.Aviso("No se pudieron podar los datos viejos: " + e.Message); }
        // This runs even when pruning failed. Every exception except OutOfMemoryException is only
        // logged as detail.
        try { Dependencias.Ganchos.LimpiarRestosSistema(); } catch (Exception e) when (e is not OutOfMemoryException) { Sesion.Log.Detalle("No se pudieron limpiar los restos de un cambio como SYSTEM: " + e.Message); }
    }

    /// <summary>Nunca recorre por un punto de reanálisis, y no tira el corte por una carpeta atorada o sin acceso.</summary>
    private static void Borrar(FileSystemInfo info)
    {
        // A reparse point is left in place and not deleted.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return;
        try { if (info is DirectoryInfo d) Directory.Delete(d.FullName, recursive: true); else info.Delete(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ── Candado ─────────────────────────────────────────

    public bool EntrarBloqueo()
    {
        try {
            Sesion.Rutas.Crear();
            // FileShare.None makes a second open fail with IOException while this handle exists,
            // which is what makes the file a lock. The handle must stay open until SalirBloqueo.
            _candado = new FileStream(Sesion.Rutas.Bloqueo, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        } catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void SalirBloqueo()
    {
        // The field is cleared before disposing, so a repeated call returns early.
        var c = _candado; _candado = null;
        if (c == null) return;
        try { c.Dispose(); } catch (IOException) { }
    }

    // ── Informe ─────────────────────────────────────────

    public string NuevoDirRespaldo()
    {
        // The backup folder is named after the run id and recorded on the run. An existing folder
        // is reused.
        var d = Path.Combine(Sesion.Rutas.Respaldos, Actual.Id);
        Directory.CreateDirectory(d);
        Actual.DirRespaldo = d;
        return d;
    }

    public void GpUpdatePendiente()
    {
        var c = Sesion.Corrida;
        if (c == null) return;
        // Machine is handled before User. Each flag is reset before gpupdate runs, so a failed
        // attempt is not repeated by a later call.
        foreach (var ambito in new[] { "Machine", "User" })
            if (c.GpUpdatePendiente.GetValueOrDefault(ambito)) {
                Sesion.Log.Info("Aplicando directiva local (" + ambito + ") con gpupdate...");
                c.GpUpdatePendiente[ambito] = false;
                if (Dependencias.Directivas.GpUpdate(ambito)) Sesion.Log.Ok("gpupdate " + ambito + " OK");
                else Sesion.Log.Aviso("gpupdate " + ambito + " no terminó bien: los valores igual quedaron escritos en el registro");
            }
    }

    /// <summary>Cuánto da cada comando caro en la consola, para ver qué se lleva el tiempo del análisis.</summary>
    public void IniciarCronos() => _cronos = new Dictionary<string, (double Ms, int N)>();

    public void Cronometrar(string clave, double ms)
    {
        // A missing key yields (0, 0), so the first measurement stores (ms, 1). For example, 120
        // ms and then 80 ms give (200, 2).
        var prev = _cronos.GetValueOrDefault(clave);
        _cronos[clave] = (prev.Ms + ms, prev.N + 1);
    }

    public T Medir<T>(string clave, Func<T> bloque)
    {
        var sw = Stopwatch.StartNew();
        // The finally records the time even when the block throws, and the exception still
        // propagates.
        try { return bloque(); }
        finally { Cronometrar(clave, sw.Elapsed.TotalMilliseconds); }
    }

    /// <summary>
    /// Wraps the action as a function returning null, so both overloads share the same timing path.
    /// </summary>
    public void Medir(string clave, Action bloque) => Medir<object?>(clave, () => { bloque(); return null; });

    public void EscribirCronos()
    {
        if (_cronos.Count == 0) return;
        // Each entry shows total seconds with one decimal, plus a count when measured more than
        // once. For example, (1500, 3) gives "key 1.5 s (x3)". N1 follows the current culture.
        var partes = _cronos.Select(kv => $"{kv.Key} {kv.Value.Ms / 1000.0:N1} s" + (kv.Value.N > 1 ? $" (x{kv.Value.N})" : ""));
        Sesion.Log.Detalle("⏱ " + string.Join(" · ", partes));
        // Resetting here means each call logs only what was measured since the previous write.
        _cronos = new Dictionary<string, (double Ms, int N)>();
    }

    public JsonObject SistemaInforme(Contexto c)
    {
        var bitlocker = "desconocido";
        // If reading fails, bitlocker stays "desconocido" and the section is still built.
        try { bitlocker = Dependencias.BitLocker.Leer(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Sesion.Log.Detalle("No se pudo leer el estado de BitLocker: " + e.Message); }
        return new JsonObject {
            ["equipo"] = c.Equipo, ["edicion"] = c.EditionID, ["producto"] = c.Edicion.ProductName, ["version"] = c.Edicion.DisplayVersion,
            ["build"] = c.BuildCompleto, ["esLtsc"] = c.EsLTSC, ["esEvaluacion"] = c.EsEvaluacion, ["admin"] = c.Admin,
            ["usuario"] = c.UsuarioInteractivo?.Nombre, ["elevadoConOtraCuenta"] = c.ElevadoConOtraCuenta,
            ["reinicioPendiente"] = new JsonObject { ["hay"] = c.ReinicioPendiente.Hay, ["motivos"] = Informes.Lista(c.ReinicioPendiente.Motivos) },
            ["runtime"] = ".NET " + Environment.Version, ["bitlocker"] = bitlocker,
        };
    }

    public JsonObject NuevoInforme(Contexto c, JsonArray? items = null, JsonObject? resumen = null, JsonObject? salud = null, JsonArray? tweaksPrevios = null, JsonArray? desvios = null, JsonObject? respaldos = null, JsonNode? actualizaciones = null, JsonNode? red = null, JsonObject? catalogo = null)
    {
        var ca = Actual;
        var logCorrida = new JsonArray();
        // Only entries whose corrida field equals the current run id are taken from the shared
        // transactions file.
        foreach (var item in Json.LeerLineas(Sesion.Rutas.Transacciones))
            if (item.Cad("corrida") == ca.Id) logCorrida.Add(item);
        var historial = new JsonArray();
        // Only the last 200 history entries are included.
        foreach (var item in Json.LeerLineas(Sesion.Rutas.Historial).TakeLast(200)) historial.Add(item);
        // Missing list sections become empty arrays, while missing object sections stay null. fin
        // is taken at build time.
        return new JsonObject {
            ["bisturi"] = new JsonObject { ["version"] = Sesion.Version, ["modo"] = ca.Modo, ["corrida"] = ca.Id, ["inicio"] = ca.Inicio, ["fin"] = Reloj.Ahora(), ["perfil"] = ca.Perfil },
            ["sistema"] = SistemaInforme(c),
            ["resumen"] = resumen, ["items"] = items ?? new JsonArray(), ["salud"] = salud,
            ["tweaksPrevios"] = tweaksPrevios ?? new JsonArray(), ["desviosFabrica"] = desvios ?? new JsonArray(),
            ["respaldos"] = respaldos, ["actualizaciones"] = actualizaciones, ["red"] = red,
            ["historial"] = historial, ["catalogo"] = catalogo, ["log"] = logCorrida,
        };
    }

    /// <summary>Suma un renglón al historial de corridas.</summary>
    public void AgregarHistorial(JsonObject informe)
    {
        var resumen = informe.Nodo("resumen");
        var salud = informe.Nodo("salud");
        var saludFallas = salud.Lista("despues").Concat(salud.Lista("antes")).Count(x => x != null && x.Cad("estado") == "falla");
        // Values are DeepClone'd because a JsonNode can have only one parent, and these still
        // belong to informe.
        Json.AgregarLinea(Sesion.Rutas.Historial, new JsonObject {
            ["fecha"] = informe.Nodo("bisturi")?.Nodo("fin")?.DeepClone(), ["modo"] = informe.Nodo("bisturi")?.Nodo("modo")?.DeepClone(),
            ["corrida"] = informe.Nodo("bisturi")?.Nodo("corrida")?.DeepClone(), ["build"] = informe.Nodo("sistema")?.Nodo("build")?.DeepClone(),
            ["aplicado"] = resumen?.Nodo("aplicado")?.DeepClone(), ["pendiente"] = resumen?.Nodo("pendiente")?.DeepClone(), ["na"] = resumen?.Nodo("na")?.DeepClone(),
            ["error"] = resumen?.Nodo("error")?.DeepClone(), ["drift"] = resumen?.Nodo("drift")?.DeepClone(), ["total"] = resumen?.Nodo("total")?.DeepClone(),
            ["regresiones"] = salud.Lista("regresiones").Count, ["saludFallas"] = saludFallas,
        });
    }

    /// <summary>A dónde mandar una copia del reporte. Si el pedido viene vacío, manda el destino por defecto de las dependencias.</summary>
    public string? CopiarA(string? pedido)
    {
        // Null and empty count alike, so the result is either a non-empty path or null, which
        // means no copy.
        if (string.IsNullOrEmpty(pedido)) return string.IsNullOrEmpty(Dependencias.CopiarAPorDefecto) ? null : Dependencias.CopiarAPorDefecto;
        return pedido;
    }

    public string Guardar(JsonObject informe, string? copiarA = null)
    {
        copiarA = CopiarA(copiarA);
        var b = informe.Nodo("bisturi");
        // The folder is run id plus mode, the same names Retencion sorts and trims in the reports
        // folder.
        var nombre = b.Cad("corrida") + "-" + b.Cad("modo");
        var dir = Path.Combine(Sesion.Rutas.Reportes, nombre);
        Directory.CreateDirectory(dir);
        Json.EscribirArchivo(Path.Combine(dir, "reporte.json"), informe);
        Json.EscribirTexto(Path.Combine(dir, "reporte.md"), Informes.Markdown(informe));
        string? html = null;
        // HTML is optional. A missing generator, an empty result or a thrown exception all skip
        // reporte.html, and only the exception is logged.
        try { if (Dependencias.ReporteHtml is { } gen) html = gen.Generar(informe); }
        catch (Exception e) when (e is not OutOfMemoryException) { Sesion.Log.Aviso("No se pudo generar el HTML: " + e.Message); }
        if (!string.IsNullOrEmpty(html)) Json.EscribirTexto(Path.Combine(dir, "reporte.html"), html);
        if (copiarA != null)
            try {
                var dirCopia = Path.Combine(copiarA, nombre);
                Directory.CreateDirectory(dirCopia);
                // Every file in the report folder is copied with overwrite. ultimo-reporte.html in
                // the target root is rewritten on each save that produces HTML.
                foreach (var f in Directory.GetFiles(dir)) File.Copy(f, Path.Combine(dirCopia, Path.GetFileName(f)), overwrite: true);
                if (!string.IsNullOrEmpty(html)) Json.EscribirTexto(Path.Combine(copiarA, "ultimo-reporte.html"), html);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Sesion.Log.Aviso("No se pudo copiar el reporte a " + copiarA + ": " + e.Message); }
        // Returns the local report folder even when the copy failed.
        return dir;
    }
}
