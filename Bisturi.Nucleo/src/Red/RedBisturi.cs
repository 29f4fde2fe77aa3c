/*
 * Records which domains the machine looks up over a time window, classifies them, saves each
 * capture as a JSON file and compares it with the one before. A capture reads an AdGuard Home
 * querylog, or the DNS client ETW log with process names, and falls back to domains sampled from
 * the local DNS cache when ETW is unavailable or returns nothing. The captures folder is shared by
 * every method: files are ordered by name and the last one counts as the latest. Capturar runs
 * between Corridas.Iniciar and Terminar and also stores a run report.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Sistema;
using Bisturi.Nucleo.Vigilancia;

namespace Bisturi.Nucleo.Red;

/// <summary>
/// Red · telemetría: toma el registro de consultas DNS antes y después de algo que aplicaste, y
/// compara qué dominios de telemetría dejaron de contactarse, cuáles aparecieron y cuáles siguen.
/// Cada captura se clasifica con <see cref="ClasificadorRed"/> y se guarda en la carpeta de capturas.
///
/// Métodos:
/// 1. AdGuard Home, configurado en config.json: se lee su querylog.
/// 2. Log ETW del cliente DNS: consultas por dominio con PID; si estaba apagado se enciende y al
///    terminar se deja como estaba.
/// 3. Caché DNS local, sin proceso por dominio.
/// </summary>
public sealed class RedBisturi
{
    private readonly ComandosBisturi _cmd;
    private readonly IVigilanciaSistema _sis;
    /// <summary>
    /// The sleep and clock are injectable so the waiting loops can run without real delays; by
    /// default they use Thread.Sleep and DateTime.Now.
    /// </summary>
    private readonly Action<TimeSpan> _dormir;
    private readonly Func<DateTime> _ahora;
    /// <summary>
    /// Lazy defers loading the classifier from the session root until its first use, so
    /// constructing this class reads nothing from disk.
    /// </summary>
    private readonly Lazy<ClasificadorRed> _clasificador;

    public RedBisturi(ComandosBisturi comandos, IVigilanciaSistema sistema, Action<TimeSpan>? dormir = null, Func<DateTime>? ahora = null)
    {
        _cmd = comandos;
        _sis = sistema;
        _dormir = dormir ?? Thread.Sleep;
        _ahora = ahora ?? (() => DateTime.Now);
        _clasificador = new Lazy<ClasificadorRed>(() => ClasificadorRed.Cargar(comandos.Sesion.Raiz));
    }

    /// <summary>El clasificador de dominios, cargado la primera vez que se usa.</summary>
    public ClasificadorRed Clasificador => _clasificador.Value;

    private Sesion Sesion => _cmd.Sesion;
    private Bitacora Log => Sesion.Log;
    private string DirCapturas
    {
        // Every read creates the session folders and the captures folder if they are missing, so
        // callers never hit a missing directory.
        get
        {
            Sesion.Rutas.Crear();
            var d = Path.Combine(Sesion.Rutas.Red, "capturas");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// Sorted by full path with an ordinal, case-insensitive comparison; the other methods take
    /// [^1] as the latest capture and [^2] as the one before it.
    /// </summary>
    private List<string> Capturas() => Directory.GetFiles(DirCapturas, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Logs the total count but details only the last ten captures; it returns the names of all of
    /// them.
    /// </summary>
    public IReadOnlyList<string> Estado()
    {
        var guardadas = Capturas();
        Log.Info($"Capturas guardadas: {guardadas.Count}");
        foreach (var f in guardadas.TakeLast(10))
        {
            var datos = Json.LeerArchivo(f);
            Log.Detalle($"{Path.GetFileNameWithoutExtension(f)} · {datos.Nodo("captura").Cad("metodo")} · {datos.Lista("dominios").Count} dominios · telemetría: {datos.Nodo("cuentas").Cad("telemetria")}");
        }
        return guardadas.Select(Path.GetFileNameWithoutExtension).OfType<string>().ToList();
    }

    /// <summary>
    /// Polls every 5 seconds until the clock passes inicio plus minutos, so it may overshoot by up
    /// to 5 seconds; zero or negative minutes return at once.
    /// </summary>
    private void Esperar(int minutos, DateTime inicio)
    {
        var fin = inicio.AddMinutes(minutos);
        while (_ahora() < fin) _dormir(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Registra durante "minutos" los dominios consultados, los clasifica, guarda la captura y la
    /// compara con la anterior si la hay.
    /// </summary>
    public JsonObject Capturar(int minutos = 10, string? etiqueta = null, string metodo = "auto", string? copiarA = null)
    {
        // The list is read before the new file is written, so previas[^1] below is the capture
        // that existed before this call.
        var previas = Capturas();
        _cmd.Corridas.Iniciar("network", null);
        try
        {
            // Without a label, any applied item makes this a "despues" capture; with none it is
            // "antes".
            etiqueta ??= _cmd.Motor.Almacen.LeerAplicados().Items.Count > 0 ? "despues" : "antes";
            var inicio = _ahora();
            IReadOnlyList<ConsultaDns> consultas = [];
            string? usado = null;
            // The AdGuard settings are read for every method but are only required when metodo is
            // "adguard".
            var adguard = new ConfigBisturi(Sesion.Rutas, Log).Leer()["adguard"] as JsonObject;

            if (metodo == "adguard")
            {
                if (adguard is null || adguard.Cad("url").Length == 0)
                    throw new InvalidOperationException("Falta configurar AdGuard (url, usuario, clave, cliente) en config.json");
                Log.Info($"Esperando {minutos} min y leyendo el querylog de AdGuard...");
                Esperar(minutos, inicio);
                consultas = _sis.QuerylogAdGuard(adguard.Cad("url"), adguard.Cad("usuario"), adguard.Cad("clave"), adguard.Cad("cliente"), inicio, 5000);
                usado = "adguard";
            }
            else
            {
                EstadoLogDns? estadoLog = null;
                // Both "auto" and "etw" try ETW; any other method value skips it and relies only
                // on cache sampling.
                var usarEtw = metodo is "auto" or "etw";
                if (usarEtw)
                {
                    try
                    {
                        estadoLog = _sis.EstadoLogDns();
                        // If the log was off, it is turned on with a maximum size of at least 20
                        // MiB (20 × 1024 × 1024 = 20,971,520 bytes), keeping any larger size it
                        // already had.
                        if (!estadoLog.Habilitado) _sis.PonerLogDns(true, Math.Max(estadoLog.TamMax, 20L * 1024 * 1024));
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        Log.Aviso("No se pudo usar el log ETW del cliente DNS (" + ex.Message + "); uso la caché DNS.");
                        usarEtw = false;
                    }
                }

                // PIDs and cache entries build up across all samples, so a process seen in any
                // sample can be matched to its events; a reused PID keeps the last name seen.
                var procesos = new Dictionary<int, string>();
                var cache = new HashSet<string>();
                void Muestrear()
                {
                    foreach (var (pid, nombre) in _sis.Procesos()) procesos[pid] = nombre;
                    foreach (var d in _sis.CacheDns()) cache.Add(d);
                }

                try
                {
                    Log.Info($"Capturando {minutos} min... usá la PC normalmente.");
                    var fin = inicio.AddMinutes(minutos);
                    // Sampling once before the loop and once after catches processes and cache
                    // entries present at both edges of the window.
                    Muestrear();
                    while (_ahora() < fin)
                    {
                        Muestrear();
                        _dormir(TimeSpan.FromSeconds(5));
                    }
                    Muestrear();
                    if (usarEtw)
                    {
                        // Events whose PID was never seen in a sample get a null process name.
                        consultas = [.. _sis.EventosDns(inicio).Select(e => new ConsultaDns(e.Dominio, procesos.GetValueOrDefault(e.Pid), e.Fecha))];
                        usado = "etw-dns-client";
                    }
                }
                finally
                {
                    // The log is switched off only if it was off before this capture, which leaves
                    // a log the user had enabled untouched.
                    if (estadoLog is not null && !estadoLog.Habilitado)
                    {
                        try { _sis.PonerLogDns(false, 0); }
                        catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Aviso("No se pudo dejar el registro de consultas DNS como estaba: " + ex.Message); }
                    }
                }

                // Reached when ETW was skipped, failed, or returned no events; the cache set has
                // been filled throughout the window either way.
                if (consultas.Count == 0)
                {
                    consultas = [.. cache.Select(n => new ConsultaDns(n, null, null))];
                    usado = "cache-dns";
                    if (usarEtw) Log.Aviso("El log ETW no trajo consultas: se usó la caché DNS (sin proceso por dominio).");
                }
            }

            var resumen = Clasificador.Resumen(consultas, usado ?? "", inicio, _ahora(), etiqueta);
            // The file name joins the Reloj.Sello stamp and the label, and the name ordering in
            // Capturas relies on it.
            Json.EscribirArchivo(Path.Combine(DirCapturas, Reloj.Sello() + "-" + etiqueta + ".json"), resumen);
            var cuentas = resumen.Nodo("cuentas");
            // Unknown and "otro" domains are summed as unclassified, with a missing count taken as
            // 0.
            var sinClasificar = cuentas.Entero("desconocido").GetValueOrDefault() + cuentas.Entero("otro").GetValueOrDefault();
            Log.Ok($"{resumen.Lista("dominios").Count} dominios · telemetría {cuentas.Cad("telemetria")} · necesarios {cuentas.Cad("necesario")} · funciones {cuentas.Cad("funcion")} · terceros {cuentas.Cad("terceros")} · sin clasificar {sinClasificar}");
            foreach (var d in resumen.Lista("dominios").Where(d => d.Cad("categoria") == "telemetria"))
            {
                var procs = d.ListaCad("procesos");
                Log.Aviso($"telemetría: {d.Cad("dominio")} ({d.Cad("consultas")} consultas{(procs.Count > 0 ? ", " + string.Join('/', procs) : "")})");
            }

            // Nodes are deep-cloned because a JsonNode can belong to only one parent and these
            // still belong to resumen.
            var salida = new JsonObject
            {
                ["captura"] = resumen["captura"]!.DeepClone(),
                ["cuentas"] = resumen["cuentas"]!.DeepClone(),
                ["dominios"] = resumen["dominios"]!.DeepClone(),
                ["comparacion"] = null
            };
            if (previas.Count > 0)
            {
                // Compares the newest earlier capture with the one just taken; on the first
                // capture, comparacion stays null.
                var comparacion = ClasificadorRed.Comparar(Json.LeerArchivo(previas[^1]), resumen);
                salida["comparacion"] = comparacion;
                Log.Info($"Contra la captura anterior: telemetría {comparacion.Cad("telemetriaAntes")} → {comparacion.Cad("telemetriaDespues")}; dejaron de aparecer {comparacion.Lista("desaparecieron").Count} dominios, aparecieron {comparacion.Lista("nuevos").Count}.");
            }

            var contexto = Detector.Armar(Sesion.Sistema, Log, false, false);
            // All the totals are zero; the network result travels in the salida clone passed to
            // the report.
            var totales = new JsonObject
            {
                ["total"] = 0,
                ["aplicado"] = 0,
                ["pendiente"] = 0,
                ["na"] = 0,
                ["error"] = 0,
                ["bloqueado"] = 0,
                ["drift"] = 0,
                ["enPerfil"] = 0
            };
            // salida is cloned again because the same object is also returned to the caller.
            var informe = _cmd.Corridas.NuevoInforme(contexto, null, totales, null, null, null, null, null, salida.DeepClone(), null);
            _cmd.Corridas.Guardar(informe, copiarA);
            return salida;
        }
        finally
        {
            _cmd.Corridas.Terminar();
        }
    }

    /// <summary>
    /// Compares the second-to-last capture with the last one and logs the telemetry change; with
    /// fewer than two captures it warns and returns null.
    /// </summary>
    public JsonObject? Comparar()
    {
        var caps = Capturas();
        if (caps.Count < 2) { Log.Aviso("Hacen falta al menos dos capturas."); return null; }
        var antes = Json.LeerArchivo(caps[^2]);
        var despues = Json.LeerArchivo(caps[^1]);
        var diff = ClasificadorRed.Comparar(antes, despues);
        Log.Ok("Telemetría: " + diff.Cad("telemetriaAntes") + " dominios → " + diff.Cad("telemetriaDespues"));
        foreach (var d in diff.ListaCad("telemetriaQueDesaparecio")) Log.Ok("ya no aparece: " + d);
        foreach (var d in diff.ListaCad("telemetriaQueSigue")) Log.Aviso("sigue apareciendo: " + d);
        return diff;
    }

    /// <summary>
    /// Escribe <c>bisturi-telemetria-adguard.txt</c> con las reglas para la última captura; se carga
    /// a mano en AdGuard Home.
    /// </summary>
    public ResultadoExportarAdGuard ExportarAdGuard(string? copiarA = null)
    {
        var capturas = Capturas();
        IEnumerable<JsonNode?> dominios = [];
        // With no captures, an empty domain list is passed to the classifier, so the file is still
        // written from whatever ListaParaAdGuard returns.
        if (capturas.Count > 0) dominios = Json.LeerArchivo(capturas[^1]).Lista("dominios");

        var lista = Clasificador.ListaParaAdGuard(dominios);
        var texto = ClasificadorRed.TextoAdGuard(lista.Reglas, lista.Descartadas, _ahora());

        var archivo = Path.Combine(Sesion.Rutas.Red, "bisturi-telemetria-adguard.txt");
        Json.EscribirTexto(archivo, texto);
        // The copy is made only when CopiarA returns a folder; a failed copy is logged as a
        // warning, and the main file has already been written.
        var copiado = _cmd.Corridas.CopiarA(copiarA);
        if (copiado is not null)
        {
            try { Json.EscribirTexto(Path.Combine(copiado, "bisturi-telemetria-adguard.txt"), texto); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Aviso("No se pudo copiar la lista a " + copiado + ": " + ex.Message); }
        }

        Log.Ok($"Lista con {lista.Reglas.Count} reglas en {archivo}");
        foreach (var d in lista.Descartadas) Log.Aviso("descartada por seguridad: " + d);
        Log.Info("No se subió a ningún lado: si la querés, cargala a mano en AdGuard Home.");
        return new ResultadoExportarAdGuard(archivo, lista.Reglas, lista.Descartadas);
    }
}

/// <summary>Resultado del exportador: lo que se escribió y lo que se descartó por seguridad.</summary>
public sealed record ResultadoExportarAdGuard(string Archivo, IReadOnlyList<string> Reglas, IReadOnlyList<string> Descartadas);
