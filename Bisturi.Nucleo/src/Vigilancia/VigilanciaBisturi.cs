/*
 * Runs Bisturí's post-update watch. Each check compares the current Windows build with the
 * reference build stored under the watch folder. A different build is handled as an update: audit,
 * drift detection, optional reapplication of official items, and a notice. Otherwise, at most once
 * a day unless forced, it looks for drift without an update. State lives in files under
 * Sesion.Rutas.Vigilancia: the reference build, the last event, an append-only event log, and
 * internal state holding the last check day, drift already warned and the last cleanup. Activar
 * and Desactivar flip the vigilancia.activa config flag, remove a scheduled task left by an
 * earlier setup and, on request, the installed app copy, all under the runs lock.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Vigilancia;

/// <summary>
/// Holds no mutable state of its own beyond the injected collaborators. Everything it remembers
/// between checks goes through the JSON files built from Dir and through the config section
/// "vigilancia".
/// </summary>
public sealed class VigilanciaBisturi
{
    /// <summary>
    /// Folder and name of the scheduled task that LeerTarea reads and QuitarTarea removes.
    /// </summary>
    public const string CarpetaTarea = "\\Bisturi\\";
    public const string NombreTarea = "Vigilancia";

    private readonly ComandosBisturi _cmd;
    private readonly IVigilanciaSistema _sis;
    private readonly ILimpiezaMensual? _limpieza;
    /// <summary>
    /// Injectable clock, used only for the day strings of the daily-check gate and for the 30-day
    /// cleanup interval. Stored timestamps come from Reloj.Ahora() instead.
    /// </summary>
    private readonly Func<DateTime> _reloj;
    private readonly ConfigBisturi _config;

    public VigilanciaBisturi(ComandosBisturi comandos, IVigilanciaSistema sistema, ILimpiezaMensual? limpieza = null, Func<DateTime>? reloj = null)
    {
        _cmd = comandos;
        _sis = sistema;
        _limpieza = limpieza;
        // Without an injected clock the local time is used, so "today" in the daily-check gate is
        // the machine's local calendar day.
        _reloj = reloj ?? (() => DateTime.Now);
        // The config object is built once from the session's paths and log. Every read and write
        // of the "vigilancia" section in this class goes through this instance.
        _config = new ConfigBisturi(comandos.Sesion.Rutas, comandos.Sesion.Log);
    }

    private Sesion Sesion => _cmd.Sesion;
    private Bitacora Log => Sesion.Log;

    public ConfigBisturi Config => _config;

    private string Dir => Sesion.Rutas.Vigilancia;
    private string RutaUltimoBuild => Path.Combine(Dir, "ultimo-build.json");
    private string RutaUltimoEvento => Path.Combine(Dir, "ultimo-evento.json");
    private string RutaEventos => Path.Combine(Dir, "eventos.jsonl");
    private string RutaEstado => Path.Combine(Dir, "estado.json");

    /// <summary>
    /// Returns null in three cases: the file is missing (silently), it cannot be read or parsed
    /// (with a warning), or it parses to something other than a JSON object (silently). Callers
    /// treat all three as "no data yet".
    /// </summary>
    private JsonObject? LeerJson(string ruta)
    {
        if (!File.Exists(ruta))
        {
            return null;
        }

        try
        {
            if (Json.LeerArchivo(ruta) is JsonObject o)
            {
                return o;
            }
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Aviso($"No se pudo leer {ruta}: {e.Message}");
        }

        return null;
    }

    /// <summary>
    /// Missing or unreadable internal state becomes an empty object, so callers can read keys with
    /// defaults and write them back without null checks.
    /// </summary>
    private JsonObject EstadoInterno() => LeerJson(RutaEstado) ?? [];

    private void GuardarEstadoInterno(JsonObject estado) => Json.EscribirArchivo(RutaEstado, estado);

    /// <summary>
    /// The last event is overwritten in ultimo-evento.json, and every event is also appended as one
    /// line to eventos.jsonl, which keeps the full history.
    /// </summary>
    private void GuardarEvento(JsonObject evento)
    {
        Json.EscribirArchivo(RutaUltimoEvento, evento);
        Json.AgregarLinea(RutaEventos, evento);
    }

    private string? IdCorrida => Sesion.Corrida?.Id;

    /// <summary>
    /// Writes the reference build that later checks compare against. Alongside it go the
    /// compilation number, UBR, the time it was seen and the run id. "visto" later becomes the
    /// start of the Windows Update history window.
    /// </summary>
    private JsonObject GuardarUltimoBuild(Contexto c)
    {
        JsonObject o = new()
        {
            ["build"] = c.BuildCompleto,
            ["compilacion"] = c.Build,
            ["ubr"] = c.UBR,
            ["visto"] = Reloj.Ahora(),
            ["corrida"] = IdCorrida,
        };
        Json.EscribirArchivo(RutaUltimoBuild, o);
        return o;
    }

    /// <summary>
    /// Fixed yyyy-MM-dd in the invariant culture, so the stored day compares as plain text
    /// regardless of the user's locale.
    /// </summary>
    private static string DiaTexto(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    //¿Son la misma carpeta? (case-insensitive y ignorando la barra final)
    public static bool MismaRuta(string? a, string? b)
    {
        // Blank input never matches, not even another blank value.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        try
        {
            // GetFullPath resolves relative parts before comparing. For example "C:\App\" and
            // "c:\app" both become "C:\App" or "c:\app", and the ordinal case-insensitive
            // comparison returns true.
            string fa = Path.GetFullPath(a).TrimEnd('\\', '/');
            string fb = Path.GetFullPath(b).TrimEnd('\\', '/');
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that GetFullPath rejects counts as a different folder, not as an error.
            return false;
        }
    }

    private static string FechaCorta(string? valor)
    {
        // When ResumenWu.Fecha cannot parse the value, the raw string is shown unchanged. A null
        // value shows as an empty string.
        DateTimeOffset? f = ResumenWu.Fecha(valor);
        return f?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? valor ?? "";
    }

    /// <summary>
    /// sinUsuario is passed through to Detector.Armar. Estado uses it with true; every other caller
    /// uses the default false.
    /// </summary>
    private Contexto ContextoNuevo(bool sinUsuario = false) => Detector.Armar(Sesion.Sistema, Log, sinUsuario: sinUsuario);
    private bool EsAdmin() => Sesion.Sistema.Equipo.EsAdmin();
    private void PonerActiva(bool activa) => _config.Poner("vigilancia", "activa", JsonValue.Create(activa));

    private EstadoTareaRaw? LeerTarea() => Sesion.Sistema.Tareas.Leer(CarpetaTarea, NombreTarea);

    //Borra la tarea: primero por el COM del Programador de tareas y, si no, por schtasks.exe.
    //Después de cada intento se relee la tarea para verificar que se fue.
    //Devuelve el nombre de la estrategia que dio resultado.
    private string QuitarTarea()
    {
        // Only used in the transaction record and in messages; the actual removal uses
        // CarpetaTarea and NombreTarea.
        const string rutaVieja = "\\Bisturi\\Vigilancia";

        string? ganadora = null;
        List<string> intentos = [];
        (string Nombre, Action<string, string> Borrar)[] estrategias =
        [
            ("COM Schedule.Service", _sis.QuitarTareaCom),
            ("schtasks.exe", _sis.QuitarTareaSchtasks),
        ];
        // Strategies are tried in order. A strategy wins only if the task is gone when reread
        // after its call, so a call that returns without error but leaves the task in place still
        // falls through to the next one.
        foreach ((string nombre, Action<string, string> borrar) in estrategias)
        {
            try
            {
                borrar(CarpetaTarea, NombreTarea);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                intentos.Add($"{nombre}: {e.Message}");
                continue;
            }

            if (LeerTarea() is null)
            {
                ganadora = nombre;
                break;
            }

            intentos.Add($"{nombre}: se quitó pero al releer sigue estando");
        }

        // The transaction is recorded whether or not removal worked. "intentos" keeps one message
        // per failed strategy, in order.
        _cmd.Motor.Almacen.AgregarTransaccion(new JsonObject
        {
            ["corrida"] = IdCorrida,
            ["fase"] = "vigilancia",
            ["paso"] = "quitar-tarea",
            ["tarea"] = rutaVieja,
            ["ok"] = ganadora is not null,
            ["estrategia"] = ganadora,
            ["intentos"] = Informes.Lista(intentos),
        });

        if (ganadora is null)
        {
            // If both strategies fail, the exception message joins every attempt with " | ", and
            // callers catch it to report that the old task remains.
            throw new InvalidOperationException(
                $"No se pudo quitar la tarea {rutaVieja}: " + string.Join(" | ", intentos));
        }

        Log.Ok($"Tarea {rutaVieja} quitada (vía {ganadora}).");
        return ganadora;
    }

    /// <summary>
    /// Returns true only when the app folder existed, was not the folder Bisturí runs from, and is
    /// gone after QuitarCarpetaApp. A missing folder returns false without recording a transaction.
    /// </summary>
    private bool QuitarCopiaAppVieja()
    {
        string app = Sesion.Rutas.App;
        if (!Directory.Exists(app))
        {
            return false;
        }

        // Deleting the folder that holds the running program is refused, and only a warning is
        // logged.
        if (MismaRuta(Sesion.Raiz, app))
        {
            Log.Aviso($"Bisturí está corriendo desde {app} y no se puede borrar a sí mismo: borrala a mano o desactivá desde la carpeta original.");
            return false;
        }

        _sis.QuitarCarpetaApp(app);
        // Success is judged by rereading the disk, not by anything QuitarCarpetaApp returns.
        bool ok = !Directory.Exists(app);
        _cmd.Motor.Almacen.AgregarTransaccion(new JsonObject
        {
            ["corrida"] = IdCorrida,
            ["fase"] = "vigilancia",
            ["paso"] = "quitar-app",
            ["app"] = app,
            ["ok"] = ok,
        });
        if (ok)
        {
            Log.Ok($"Copia de la app borrada: {app}");
        }
        else
        {
            Log.Error($"No se pudo borrar {app}");
        }

        return ok;
    }

    // ============================ migración ============================

    //Saca la tarea vieja aunque la vigilancia esté apagada, conservando en la config si
    //estaba habilitada. Resultado == null: no había nada que sacar (o no se pudo intentar).
    public ResultadoTareaVieja? ActualizarTareaVieja()
    {
        // Returns null when there is no old task, when reading it throws, when not running as
        // administrator, or when another Bisturí holds the lock. A non-null result always means
        // removal was attempted.
        EstadoTareaRaw? tarea;
        try
        {
            tarea = LeerTarea();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Detalle($"No se pudo mirar si quedó la tarea vieja: {e.Message}");
            return null;
        }

        // The checks are short-circuited in this order, so the lock is only taken when a task
        // exists and the process is admin. That makes the finally below the only place the lock is
        // released.
        if (tarea is null || !EsAdmin() || !_cmd.Corridas.EntrarBloqueo())
        {
            return null;
        }

        try
        {
            // The old task's enabled flag is copied into config before the task is removed, so a
            // watch that was on stays on after migration.
            PonerActiva(tarea.Habilitada);
            QuitarTarea();

            try
            {
                // A failure to delete the old app copy is only logged. The task removal still
                // counts as done.
                QuitarCopiaAppVieja();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Log.Aviso($"No se pudo borrar la copia vieja de la app: {e.Message}");
            }

            return new ResultadoTareaVieja(true, null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // QuitarTarea throws when no strategy worked. The message is returned so
            // LeerEstadoParaApp can show it.
            Log.Aviso($"La vigilancia sigue teniendo su tarea vieja: {e.Message}");
            return new ResultadoTareaVieja(false, e.Message);
        }
        finally
        {
            _cmd.Corridas.SalirBloqueo();
        }
    }

    /// <summary>
    /// The caller must already hold the runs lock. Any leftover scheduled task is removed first,
    /// then the flag is set.
    /// </summary>
    private ResultadoActivar Habilitar(Contexto ctx)
    {
        if (LeerTarea() is not null)
        {
            QuitarTarea();
        }

        PonerActiva(true);
        JsonObject? build = LeerJson(RutaUltimoBuild);
        // The stored reference is kept only when it matches the current build. Otherwise it is
        // replaced with the current build, so turning the watch on right after an update does not
        // report that update as a build change on the next check.
        if (build is null || build.Cad("build", "") != ctx.BuildCompleto)
        {
            build = GuardarUltimoBuild(ctx);
        }

        _cmd.Motor.Almacen.AgregarTransaccion(new JsonObject
        {
            ["corrida"] = IdCorrida,
            ["fase"] = "vigilancia",
            ["paso"] = "activar",
            ["ok"] = true,
        });
        Log.Ok("Vigilancia prendida: revisa cada vez que abrís Bisturí. Build de referencia: " + build.Cad("build", ""));
        return new ResultadoActivar(true, build.Cad("build", ""));
    }

    private ResultadoDesactivar Deshabilitar(bool quitarApp)
    {
        // The previous flag is read before PonerActiva(false) overwrites it, so the result can say
        // whether the watch was on.
        bool estabaActiva = ConfigBisturi.Activado(_config.Seccion("vigilancia")["activa"]);
        string? tareaQuitada = null;
        if (LeerTarea() is not null)
        {
            // QuitarTarea throws if removal fails. That aborts before the flag is cleared and
            // before anything is recorded.
            tareaQuitada = QuitarTarea();
        }

        PonerActiva(false);
        _cmd.Motor.Almacen.AgregarTransaccion(new JsonObject
        {
            ["corrida"] = IdCorrida,
            ["fase"] = "vigilancia",
            ["paso"] = "desactivar",
            ["ok"] = true,
        });

        bool appQuitada = false;
        if (quitarApp)
        {
            appQuitada = QuitarCopiaAppVieja();
        }

        return new ResultadoDesactivar(false, estabaActiva, tareaQuitada is not null, tareaQuitada, appQuitada, Sesion.Rutas.App);
    }

    // ============================ activar / desactivar ============================

    public ResultadoActivar? Activar(bool si = false, Func<string, bool>? confirmar = null)
    {
        try
        {
            // The "watch" run starts before the admin check. The outer finally closes it on every
            // exit, including the cancel and exception paths.
            _cmd.Corridas.Iniciar("watch");
            Contexto ctx = ContextoNuevo();
            if (!ctx.Admin)
            {
                throw new InvalidOperationException("Para activar la vigilancia hay que ejecutar Bisturí como administrador.");
            }

            // With si=false and no confirm callback, activation is cancelled. Nothing changes and
            // null is returned.
            if (!si && (confirmar is null || !confirmar("¿Activar la vigilancia? Va a revisar cada vez que abrís Bisturí si una actualización deshizo algo.")))
            {
                Log.Aviso("Cancelado: no se cambió nada.");
                return null;
            }

            // The lock is requested only after confirmation, so a user waiting at the prompt does
            // not block other Bisturí processes.
            if (!_cmd.Corridas.EntrarBloqueo())
            {
                throw new InvalidOperationException("Ya hay otro Bisturí trabajando (¿la vigilancia misma?). Probá de nuevo en un rato.");
            }

            ResultadoActivar r;
            try
            {
                r = Habilitar(ctx);
            }
            finally
            {
                _cmd.Corridas.SalirBloqueo();
            }

            Log.Ok("Vigilancia activada. Para ver cómo va: Bisturí → Vigilancia (o --modo watch --accion estado).");
            return r;
        }
        finally
        {
            _cmd.Corridas.Terminar();
        }
    }

    //Al desactivar no se borra la copia de la app salvo que se pida: se pregunta aparte
    //(sin quien confirme, se conserva).
    public ResultadoDesactivar Desactivar(bool si = false, bool quitarApp = false, Func<string, bool>? confirmar = null)
    {
        try
        {
            _cmd.Corridas.Iniciar("watch");
            if (!ContextoNuevo().Admin)
            {
                throw new InvalidOperationException("Para desactivar la vigilancia hay que ejecutar Bisturí como administrador.");
            }

            // When deletion was not requested, the question is asked only if the app folder exists
            // and si is false. With no confirm callback the answer is false, so the copy is kept.
            string app = Sesion.Rutas.App;
            bool borrarApp = quitarApp;
            if (!borrarApp && !si && Directory.Exists(app))
            {
                borrarApp = confirmar?.Invoke("¿Borrar también la copia instalada en " + app + "?") ?? false;
            }

            // The prompt runs before the lock is taken, for the same reason as in Activar.
            if (!_cmd.Corridas.EntrarBloqueo())
            {
                throw new InvalidOperationException("Ya hay otro Bisturí trabajando (¿la vigilancia misma?). Probá de nuevo en un rato.");
            }

            try
            {
                return Deshabilitar(borrarApp);
            }
            finally
            {
                _cmd.Corridas.SalirBloqueo();
            }
        }
        finally
        {
            _cmd.Corridas.Terminar();
        }
    }

    // ============================ estado ============================

    public static bool RevisarAlAbrir(EstadoVigilancia? estado, bool admin, bool yaRevisada) =>
        admin && !yaRevisada && estado?.Activa == true;

    /// <summary>
    /// Read-only snapshot for display. A failure reading the task is captured in TareaError instead
    /// of thrown, and a failure reading the build leaves BuildActual null.
    /// </summary>
    public EstadoVigilancia Estado()
    {
        EstadoTareaRaw? tarea = null;
        string? errorTarea = null;
        try
        {
            tarea = LeerTarea();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            errorTarea = e.Message;
        }

        string? build = null;
        try
        {
            // sinUsuario: true is the only place this class builds the context that way.
            build = ContextoNuevo(sinUsuario: true).BuildCompleto;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Detalle($"No se pudo leer el build: {e.Message}");
        }

        JsonObject cfg = _config.Seccion("vigilancia");
        JsonObject? interno = LeerJson(RutaEstado);
        // Activa is true if the config flag is on or if a leftover task is enabled. A machine that
        // still runs the old task therefore shows as active even before migration copies the flag.
        return new EstadoVigilancia(
            Activa: ConfigBisturi.Activado(cfg["activa"]) || tarea?.Habilitada == true,
            TareaVieja: tarea is not null,
            TareaError: errorTarea,
            BuildActual: build,
            UltimoBuild: LeerJson(RutaUltimoBuild),
            UltimoEvento: LeerJson(RutaUltimoEvento),
            UltimoChequeo: interno?.Cad("ultimoChequeoTs", "") is { Length: > 0 } t ? t : null,
            ReaplicarOficiales: ConfigBisturi.Activado(cfg["reaplicar_oficiales"]),
            Ntfy: cfg["ntfy"].Cad("url", "").Trim().Length > 0,
            LimpiezaMensual: ConfigBisturi.Activado(cfg["limpieza_mensual"]),
            UltimaLimpieza: interno?.Cad("ultimaLimpieza", "") is { Length: > 0 } l ? l : null);
    }

    //Resumen de una línea de un evento guardado.
    public static string EventoCorto(JsonObject ev)
    {
        // Null array entries are skipped. Entries without "id" contribute an empty string but
        // still count toward the drift total.
        List<string> drift = [.. ev.Lista("drift")
            .Where(x => x is not null)
            .Select(x => x!.Cad("id", ""))];
        // Update events show both builds, the Windows Update state, the drift count and the level.
        // Any other event type is described as drift without an update, listing the ids through
        // AvisosVigilancia.ListaCorta with 4 passed as the limit.
        if (ev.Cad("tipo", "") == "actualizacion")
        {
            string wu = ev.Nodo("windowsUpdate").Cad("estado", "?");
            return $"actualización {ev.Cad("buildAnterior", "")} → {ev.Cad("buildNuevo", "")} · Windows Update: {wu} · {drift.Count} con drift · nivel: {ev.Cad("nivel", "")}";
        }

        return "drift sin actualización: " + AvisosVigilancia.ListaCorta(drift, 4);
    }

    /// <summary>
    /// Logs the same snapshot Estado returns, in human-readable lines, and returns it so callers
    /// can reuse the values.
    /// </summary>
    public EstadoVigilancia MostrarEstado()
    {
        EstadoVigilancia e = Estado();
        Log.Paso("Vigilancia post-actualización");
        if (e.Activa)
        {
            Log.Ok("Prendida: revisa cada vez que abrís Bisturí.");
        }
        else
        {
            Log.Aviso("Apagada: nadie revisa si una actualización deshace algo.");
        }

        if (e.TareaVieja)
        {
            Log.Aviso("Quedó la tarea \\Bisturi\\Vigilancia de una versión anterior: se quita la próxima vez que abras Bisturí.");
        }
        else if (e.TareaError is not null)
        {
            Log.Aviso("No se pudo mirar si quedó una tarea de una versión anterior: " + e.TareaError);
        }

        // Example: a reference {"build":"X","visto":<timestamp>} prints as "X (desde yyyy-MM-dd
        // HH:mm)" in local time. No reference prints "ninguno todavía".
        string build = e.UltimoBuild is { } ub ? $"{ub.Cad("build", "")} (desde {FechaCorta(ub.Cad("visto", ""))})" : "ninguno todavía";
        Log.Info("Build actual: " + e.BuildActual + " · último visto por la vigilancia: " + build);
        Log.Info(e.UltimoEvento is { } ue
            ? $"Último evento: {FechaCorta(ue.Cad("fecha", ""))} · {EventoCorto(ue)}"
            : "Último evento: ninguno todavía.");
        Log.Info("Última revisión: " + (e.UltimoChequeo is null ? "todavía no" : FechaCorta(e.UltimoChequeo)));
        Log.Info("Reaplicar oficiales solo: " + (e.ReaplicarOficiales ? "SÍ" : "no (sólo avisa)") + " · aviso por ntfy: " + (e.Ntfy ? "sí" : "apagado"));
        return e;
    }

    /// <summary>
    /// Para la app: saca la tarea vieja antes de leer el estado.
    /// </summary>
    public LecturaEstadoApp LeerEstadoParaApp()
    {
        ResultadoTareaVieja? t = ActualizarTareaVieja();
        // The removal error is passed on only when an attempt was made and failed. A null result
        // (nothing to do) and a successful removal both give null.
        return new LecturaEstadoApp(Estado(), t is { Quitada: false } ? t.Error : null);
    }

    public RevisionApp Revisar(string? dirCatalogo = null)
    {
        // The app path never forces a check, so a second call on the same day with the build
        // unchanged returns "omitido". No report copy target is passed.
        ResultadoVigilancia r = Ahora(dirCatalogo, null, forzar: false);
        // Collects the ids whose final plan state is "aplicado". With no reapplication data the
        // list is empty.
        List<string> ids = [.. r.Reaplicacion?.Lista("items")
            .Where(i => i is not null && i.Cad("estado", "") == "aplicado")
            .Select(i => i!.Cad("id", "")) ?? []];
        return new RevisionApp(r.Resultado, r.Aviso, ids, Estado());
    }

    // ============================ ejecución ============================

    private Catalogo.CatalogoCargado CargarCatalogo(string? dir) =>
        new Catalogo.Cargador(Sesion.Guardas, Sesion.Proveedores) { AbrirCifrado = _cmd.Dependencias.Licencia.AbrirCifrado }
            .Cargar(dir ?? Path.Combine(Sesion.Raiz, "catalog"));

    /// <summary>
    /// Returns a JSON summary whose "estado" is one of "desactivada", "nada", "omitida", "hecha",
    /// "parcial" or "error". Each early return sets a "motivo" explaining why nothing was applied.
    /// </summary>
    private JsonObject Reaplicar(
        Contexto ctx, List<JsonObject> drift, JsonObject cfg,
        IReadOnlyList<JsonObject> saludAntes, string? dirCatalogo, string? copiarA)
    {
        JsonObject o = new()
        {
            ["estado"] = "desactivada",
            ["motivo"] = null,
            ["items"] = new JsonArray(),
            ["reporte"] = null,
            ["respaldo"] = null,
            ["regresiones"] = new JsonArray(),
        };
        if (!ConfigBisturi.Activado(cfg["reaplicar_oficiales"]))
        {
            o["motivo"] = "config.json: vigilancia.reaplicar_oficiales no está en true (sólo avisa)";
            return o;
        }

        // Only drift entries whose recorded level is "official" are candidates. Community and
        // userguide items are only reported.
        List<JsonObject> aReaplicar = [.. drift.Where(d => d.Cad("nivel", "") == "official")];
        if (aReaplicar.Count == 0)
        {
            o["estado"] = "nada";
            o["motivo"] = drift.Count > 0 ? "ningún ítem con drift es oficial (community/userguide nunca se reaplican solos)" : "no hay drift";
            return o;
        }

        if (!ctx.Admin)
        {
            o["estado"] = "omitida";
            o["motivo"] = "la vigilancia no corre como administrador";
            return o;
        }

        // Reapplying while a reboot is pending is skipped, and the motive lists the pending
        // reasons.
        if (ctx.ReinicioPendiente.Hay)
        {
            o["estado"] = "omitida";
            o["motivo"] = "hay un reinicio pendiente (" + string.Join(", ", ctx.ReinicioPendiente.Motivos) + "); reiniciá y reponelo con Bisturí → Aplicar";
            return o;
        }

        Catalogo.CatalogoCargado cargado = CargarCatalogo(dirCatalogo);
        // Any catalog load error blocks all reapplication, even for items that loaded without
        // problems.
        if (cargado.Errores.Count > 0)
        {
            o["estado"] = "omitida";
            o["motivo"] = "el catálogo tiene errores: no se aplica nada hasta corregirlos";
            return o;
        }

        List<string> ids = [.. aReaplicar.Select(x => x.Cad("id", ""))];
        // Catalog items are matched case-insensitively by id, and their level is checked again in
        // the catalog itself. An item downgraded from "official" since it was applied is not
        // reapplied.
        List<Catalogo.Item> items = [.. cargado.Items
            .Where(i => ids.Contains(i.Id, StringComparer.OrdinalIgnoreCase) && i.Nivel == "official")];
        if (items.Count == 0)
        {
            o["estado"] = "nada";
            o["motivo"] = "los ítems con drift ya no están en el catálogo";
            return o;
        }

        Log.Paso($"Reaplicando {items.Count} ítem(s) oficial(es) con drift: {string.Join(", ", items.Select(i => i.Id))}");
        MotorBisturi motor = _cmd.Motor;
        List<PlanItem> plan = motor.Plan(items, ctx, null);
        // The snapshot with the system report and the planned actions is written to a fresh backup
        // folder before any item is applied.
        string respaldo = _cmd.Corridas.NuevoDirRespaldo();
        Json.EscribirArchivo(Path.Combine(respaldo, "snapshot.json"), new JsonObject
        {
            ["fecha"] = Reloj.Ahora(),
            ["origen"] = "vigilancia",
            ["sistema"] = _cmd.Corridas.SistemaInforme(ctx),
            ["plan"] = System.Text.Json.JsonSerializer.SerializeToNode(plan, Json.Lindo),
        });
        o["respaldo"] = respaldo;

        // Originals and the applied-items file are loaded once and shared by every AplicarItem
        // call in the loop below.
        OriginalesArchivo originales = motor.Almacen.LeerOriginales();
        AplicadosArchivo aplicadosArchivo = motor.Almacen.LeerAplicados();
        Dictionary<string, Catalogo.Item> byId = items.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);
        List<ResultadoItem> resultadosOrden = [];
        foreach (PlanItem pl in plan)
        {
            // Plan rows that are not "pendiente", such as already in place or not applicable, are
            // logged and left untouched.
            if (pl.Estado != "pendiente")
            {
                Log.Detalle(pl.Id + ": " + pl.Estado + ", no se toca");
                continue;
            }

            Log.Paso(pl.Id + " — " + pl.Titulo);
            ResultadoItem r;
            try
            {
                r = motor.AplicarItem(byId[pl.Id], pl, ctx, originales, aplicadosArchivo, IdCorrida ?? "");
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // An exception from one item becomes an "error" result for that item, so the
                // remaining items are still applied.
                r = new ResultadoItem(pl.Id, pl.Titulo, "error", [new ResultadoAccion(null, "error", e.Message)], false, "ninguno");
            }

            foreach (ResultadoAccion x in r.Resultados)
            {
                NivelLog nivel = x.Resultado switch
                {
                    "ok" => NivelLog.Ok,
                    "ya-estaba" or "na" => NivelLog.Detalle,
                    "error" or "bloqueado" => NivelLog.Error,
                    _ => NivelLog.Info,
                };
                Log.Escribir(nivel, $"{x.Resultado}: {x.Detalle}");
            }

            resultadosOrden.Add(r);
        }

        // After all items, GpUpdatePendiente is called, then the plan is rebuilt from the live
        // system. The report and row states reflect what actually stuck, not what AplicarItem
        // claimed.
        _cmd.Corridas.GpUpdatePendiente();
        List<PlanItem> fin = motor.Plan(items, ctx, null);
        ComandosBisturi.MarcarPlan(fin, items, motor.Almacen.LeerAplicados());

        IReadOnlyList<JsonObject> saludDespues = [];
        IReadOnlyList<string> regresiones = [];
        // Health is compared only when the audit returned health data from before. With no
        // baseline there are no regressions to report.
        if (saludAntes.Count > 0)
        {
            saludDespues = _cmd.Dependencias.Salud.Leer(ctx);
            regresiones = _cmd.Dependencias.Salud.Comparar(saludAntes, saludDespues);
        }

        JsonObject informe = _cmd.Corridas.NuevoInforme(
            ctx,
            Informes.ItemsInforme(fin, items, resultadosOrden),
            Informes.ResumenPlan(fin),
            Informes.SaludInforme(saludAntes, saludDespues, regresiones),
            respaldos: new JsonObject
            {
                ["carpeta"] = respaldo,
                ["puntoRestauracion"] = new JsonObject { ["estado"] = "omitido", ["detalle"] = "vigilancia: reaplicación automática, sin punto de restauración" },
            });
        _cmd.Corridas.AgregarHistorial(informe);
        o["reporte"] = _cmd.Corridas.Guardar(informe, copiarA);
        o["regresiones"] = Informes.Lista(regresiones);

        JsonArray filas = [];
        foreach (PlanItem pl in fin)
        {
            // Items that were not pending have no result and show "sin-cambios".
            ResultadoItem? r = resultadosOrden.FirstOrDefault(y => y.Id == pl.Id);
            filas.Add(new JsonObject { ["id"] = pl.Id, ["titulo"] = pl.Titulo, ["estado"] = pl.Estado, ["resultado"] = r?.Estado ?? "sin-cambios" });
        }

        o["items"] = filas;
        int hechas = filas.Count(f => f.Cad("estado", "") == "aplicado");
        // Example: 3 rows with 2 "aplicado" gives "parcial", 0 gives "error", 3 gives "hecha".
        // With no rows, 0 == 0 gives "hecha".
        o["estado"] = hechas == filas.Count ? "hecha" : hechas > 0 ? "parcial" : "error";
        if (regresiones.Count > 0)
        {
            Log.Error("⛔ La salud EMPEORÓ después de reaplicar: " + string.Join(", ", regresiones));
        }

        Log.Escribir(o.Cad("estado", "") == "hecha" ? NivelLog.Ok : NivelLog.Aviso, $"Reaplicación: {hechas} de {filas.Count} quedaron bien. Reporte: {o.Cad("reporte", "")}");
        return o;
    }

    /// <summary>
    /// Fills defaults so every result carries a non-null drift list, even when the caller passes
    /// none.
    /// </summary>
    private static ResultadoVigilancia Resultado(
        string resultado, string? anterior = null, string? actual = null, bool auditoria = false,
        IReadOnlyList<string>? drift = null, JsonObject? wu = null, JsonObject? reap = null, JsonObject? aviso = null, JsonObject? evento = null) =>
        new(resultado, anterior, actual, auditoria, drift ?? [], wu, reap, aviso, evento);

    private JsonObject? Avisar(string titulo, string texto, string nivel, JsonObject cfg) =>
        AvisosVigilancia.Enviar(Sesion.Sistema.Avisos, Log, titulo, texto, nivel, cfg);

    //El build cambió: corrió Windows Update. Auditá, mirá si algo volvió atrás y, según
    //la config, reaplicá los ítems oficiales con drift.
    private ResultadoVigilancia Actualizacion(Contexto ctx, JsonObject previo, JsonObject estado, JsonObject cfg, string? dirCatalogo, string? copiarA)
    {
        // "visto" of the old reference marks when that build was first seen. Windows Update
        // history is read from then until now.
        string anterior = previo.Cad("build", "");
        DateTimeOffset? desde = ResumenWu.Fecha(previo.Cad("visto", ""));
        Log.Paso($"Windows cambió de build: {anterior} → {ctx.BuildCompleto}");

        JsonObject ev = new()
        {
            ["fecha"] = Reloj.Ahora(),
            ["corrida"] = IdCorrida,
            ["tipo"] = "actualizacion",
            ["nivel"] = "info",
            ["buildAnterior"] = anterior,
            ["buildNuevo"] = ctx.BuildCompleto,
            ["buildAnteriorDesde"] = desde?.ToString("o", CultureInfo.InvariantCulture),
            ["windowsUpdate"] = null,
            ["reinicioPendiente"] = new JsonObject { ["hay"] = ctx.ReinicioPendiente.Hay, ["motivos"] = Informes.Lista(ctx.ReinicioPendiente.Motivos) },
            ["auditoria"] = null,
            ["salud"] = new JsonObject { ["fallas"] = new JsonArray(), ["regresiones"] = new JsonArray() },
            ["drift"] = new JsonArray(),
            ["reaplicacion"] = null,
            ["aviso"] = null,
        };

        JsonObject wu = ResumenWu.Leer(_sis, desde, DateTimeOffset.Now);
        ev["windowsUpdate"] = wu;
        // Maps the Windows Update summary state to a log level. Unknown states are logged as info.
        NivelLog nivelWu = wu.Cad("estado", "") switch
        {
            "ok" => NivelLog.Ok,
            "con-errores" or "error" => NivelLog.Aviso,
            "fallo" => NivelLog.Error,
            _ => NivelLog.Info,
        };
        string errorWu = wu.Cad("error", "");
        Log.Escribir(nivelWu, $"Windows Update desde {FechaCorta(wu.Cad("desde", ""))}: {wu.Cad("estado", "")} ({wu.Cad("ok", "")} ok, {wu.Cad("conErrores", "")} con errores, {wu.Cad("fallidas", "")} fallidas, {wu.Cad("abortadas", "")} abortadas){(errorWu.Length > 0 ? " — " + errorWu : "")}");
        if (ctx.ReinicioPendiente.Hay)
        {
            Log.Aviso("Reinicio pendiente: " + string.Join(", ", ctx.ReinicioPendiente.Motivos));
        }

        // The run and log file from before are captured here. The finally below puts them back
        // even if Auditar throws, so the event and the rest of this check stay under the watch
        // run.
        CorridaActual? corridaPrev = Sesion.Corrida;
        string? logPrev = Log.ArchivoCorrida;
        JsonObject? reporte = null;
        string? errAuditoria = null;
        try
        {
            reporte = _cmd.Auditar(new OpcionesAuditoria { DirCatalogo = dirCatalogo, CopiarA = copiarA });
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            errAuditoria = e.Message;
        }
        finally
        {
            Sesion.Corrida = corridaPrev;
            Log.ArchivoCorrida = logPrev;
        }

        string titulo = $"Bisturí: Windows se actualizó ({anterior} → {ctx.BuildCompleto})";
        // On audit failure the event is saved and a notice sent, but neither the reference build
        // nor the check state is updated. The next check still sees the build change and retries.
        if (reporte is null)
        {
            Log.Error("La auditoría falló: " + errAuditoria);
            ev["auditoria"] = new JsonObject { ["ok"] = false, ["reporte"] = null, ["error"] = errAuditoria };
            ev["nivel"] = "error";
            ev["aviso"] = Avisar(titulo, "No se pudo auditar después de la actualización: " + errAuditoria + ". Se reintenta en la próxima corrida.", "error", cfg);
            GuardarEvento(ev);
            return Resultado("error", anterior, ctx.BuildCompleto, drift: [], wu: wu, aviso: (JsonObject?)ev["aviso"], evento: ev);
        }

        // The report folder path is rebuilt as Reportes/<corrida>-<modo> from the audit report's
        // own "bisturi" header.
        JsonObject nuevaCorrida = reporte.Nodo("bisturi")!.AsObject();
        string carpeta = Path.Combine(Sesion.Rutas.Reportes, nuevaCorrida.Cad("corrida", "") + "-" + nuevaCorrida.Cad("modo", ""));
        ev["auditoria"] = new JsonObject
        {
            ["ok"] = true,
            ["reporte"] = carpeta,
            ["corrida"] = nuevaCorrida.Cad("corrida", ""),
            ["resumen"] = reporte["resumen"]?.DeepClone(),
        };

        // Only health checks that failed and are marked critical are copied into the event. The
        // full list is kept as the baseline for Reaplicar.
        List<JsonObject> saludAntes = [.. reporte.Nodo("salud").Lista("antes").OfType<JsonObject>()];
        JsonArray fallasSalud = (JsonArray)ev.Nodo("salud")["fallas"]!;
        foreach (JsonObject c in saludAntes.Where(c => c.Cad("estado", "") == "falla" && c.Bool("critico", false)))
        {
            fallasSalud.Add(new JsonObject
            {
                ["id"] = c.Cad("id", ""),
                ["titulo"] = c.Cad("titulo", ""),
                ["valor"] = c.Cad("valor", ""),
            });
        }

        List<JsonObject> conDrift = ResumenWu.DriftDelInforme(reporte);
        if (conDrift.Count > 0)
        {
            Log.Aviso($"Volvieron atrás {conDrift.Count}: {string.Join(", ", conDrift.Select(d => d.Cad("id", "")))}");
        }
        else
        {
            Log.Ok("Sin drift: todo lo que aplicó Bisturí sigue en su lugar.");
        }

        JsonObject reap = Reaplicar(ctx, conDrift, cfg, saludAntes, dirCatalogo, copiarA);
        ev["reaplicacion"] = reap;
        ((JsonObject)ev["salud"]!)["regresiones"] = reap["regresiones"]!.DeepClone();

        List<string> reaplicados = [.. reap.Lista("items")
            .Where(i => i is not null && i.Cad("estado", "") == "aplicado")
            .Select(i => i!.Cad("id", ""))];
        JsonArray filasDrift = [];
        foreach (JsonObject d in conDrift)
        {
            filasDrift.Add(new JsonObject
            {
                ["id"] = d.Cad("id", ""),
                ["titulo"] = d.Cad("titulo", ""),
                ["nivel"] = d.Cad("nivel", ""),
                ["categoria"] = d.Cad("categoria", ""),
                ["reaplicado"] = reaplicados.Contains(d.Cad("id", "")),
            });
        }

        ev["drift"] = filasDrift;
        // Only drift that was not reapplied is stored as already warned. An item fixed now and
        // drifting again later produces a new warning.
        List<string> sinReaplicar = [.. filasDrift.Where(d => !d.Bool("reaplicado", false)).Select(d => d.Cad("id", ""))];

        // The notice's level becomes the event level, replacing the initial "info".
        AvisoTexto av = AvisosVigilancia.Actualizacion(ev);
        ev["nivel"] = av.Nivel;
        ev["aviso"] = Avisar(av.Titulo, av.Texto, av.Nivel, cfg);
        // Order matters: the event is saved before the reference build moves to the new build. If
        // the process stops between the two, the next check repeats the update handling rather
        // than losing it.
        GuardarEvento(ev);
        GuardarUltimoBuild(ctx);
        MarcarChequeo(estado, ctx, sinReaplicar);
        Log.Ok($"Vigilancia: evento guardado ({ev.Cad("nivel", "")}). Auditoría: {carpeta}");
        return Resultado("actualizacion", anterior, ctx.BuildCompleto, auditoria: true, drift: [.. conDrift.Select(d => d.Cad("id", ""))], wu: wu, reap: reap, aviso: (JsonObject?)ev["aviso"], evento: ev);
    }

    /// <summary>
    /// "ultimoChequeo" is the day string that gates the once-a-day check, "ultimoChequeoTs" the
    /// full timestamp shown to users. The warned-drift list is replaced, not merged.
    /// </summary>
    private void MarcarChequeo(JsonObject estado, Contexto ctx, IEnumerable<string> driftAvisado)
    {
        estado["ultimoChequeo"] = DiaTexto(_reloj());
        estado["ultimoChequeoTs"] = Reloj.Ahora();
        estado["build"] = ctx.BuildCompleto;
        estado["driftAvisado"] = Informes.Lista(driftAvisado);
        GuardarEstadoInterno(estado);
    }

    //Sin actualización: ¿algún ítem aplicado volvió atrás solo? Arma el plan de los ítems
    //aplicados, compara contra lo ya avisado y avisa sólo de los nuevos (con drift
    //permanente se avisa una sola vez).
    private ResultadoVigilancia Chequeo(Contexto ctx, JsonObject estado, JsonObject cfg, string? dirCatalogo)
    {
        MotorBisturi motor = _cmd.Motor;
        AplicadosArchivo aplicados = motor.Almacen.LeerAplicados();
        // Only ids in the applied-items file are checked. With none, no catalog is loaded and the
        // result is "no drift".
        List<string> ids = [.. aplicados.Items.Keys];
        List<PlanItem> pendientes = [];
        if (ids.Count > 0)
        {
            List<Catalogo.Item> items = [.. CargarCatalogo(dirCatalogo).Items.Where(i => ids.Contains(i.Id, StringComparer.OrdinalIgnoreCase))];
            List<PlanItem> plan = motor.Plan(items, ctx, null);
            // An empty list is passed as the catalog subset and the applied file as the reference,
            // so MarcarPlan can flag Drift on rows that were applied but are no longer in place.
            ComandosBisturi.MarcarPlan(plan, [], aplicados);
            pendientes = [.. plan.Where(p => p.Drift)];
        }

        List<string> driftIds = [.. pendientes.Select(p => p.Id)];
        List<string> avisados = [.. estado.ListaCad("driftAvisado").Where(x => x.Length > 0)];
        // Plain string comparison against the stored list. Example: warned [a,b], current drift
        // [b,c] gives nuevos [c]. The event lists b and c with "nuevo" true only for c, and the
        // stored list becomes [b,c].
        List<string> nuevos = [.. driftIds.Where(i => !avisados.Contains(i))];

        JsonObject? aviso = null;
        JsonObject? evento = null;
        if (nuevos.Count > 0)
        {
            Log.Aviso("Drift sin actualización de por medio: " + string.Join(", ", nuevos));
            AvisoTexto texto = AvisosVigilancia.Drift(driftIds, nuevos, ctx.BuildCompleto);
            aviso = Avisar(texto.Titulo, texto.Texto, texto.Nivel, cfg);
            evento = new JsonObject
            {
                ["fecha"] = Reloj.Ahora(),
                ["corrida"] = IdCorrida,
                ["tipo"] = "drift",
                ["nivel"] = "aviso",
                ["build"] = ctx.BuildCompleto,
                ["drift"] = new JsonArray(pendientes.Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id,
                    ["titulo"] = p.Titulo,
                    ["nivel"] = p.Nivel,
                    ["categoria"] = p.Categoria,
                    ["nuevo"] = nuevos.Contains(p.Id),
                }).ToArray()),
                ["aviso"] = aviso,
            };
            GuardarEvento(evento);
        }
        else if (driftIds.Count > 0)
        {
            Log.Detalle("Sigue el drift ya avisado: " + string.Join(", ", driftIds));
        }
        else
        {
            Log.Ok($"Build {ctx.BuildCompleto} sin cambios y {ids.Count} ítem(s) aplicados en su lugar.");
        }

        // The check is marked even when nothing changed, which stops further checks the same day.
        MarcarChequeo(estado, ctx, driftIds);
        return Resultado("chequeo", ctx.BuildCompleto, ctx.BuildCompleto, drift: driftIds, aviso: aviso, evento: evento);
    }

    /// <summary>
    /// Ids handed to the injected cleanup in this order.
    /// </summary>
    private static readonly string[] LimpiezaMensualIds = ["temp-usuario", "temp-windows", "errores-windows", "optimizacion-distribucion"];

    /// <summary>
    /// Divides by 1024 until under 1024 or at TB. Example: 1536 gives "1.5 KB" (separator from the
    /// current culture), 500 gives "500 bytes", negative gives "".
    /// </summary>
    private static string Tamano(long bytes)
    {
        if (bytes < 0)
        {
            return "";
        }

        string[] u = ["bytes", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int i = 0;
        for (; v >= 1024 && i < u.Length - 1; v /= 1024, i++)
        {
        }

        return i == 0 ? $"{(long)v} {u[0]}" : v.ToString("N1", CultureInfo.CurrentCulture) + " " + u[i];
    }

    /// <summary>
    /// Returns the bytes freed, or null when cleanup is off, ran less than 30 days ago, has no
    /// implementation, or threw.
    /// </summary>
    private long? LimpiezaMensual(JsonObject cfg)
    {
        if (!ConfigBisturi.Activado(cfg["limpieza_mensual"]))
        {
            return null;
        }

        JsonObject estado = EstadoInterno();
        string ultima = estado.Cad("ultimaLimpieza", "");
        DateTime ahora = _reloj();
        // The interval is measured from midnight of the stored day. Example: last cleanup 29 days
        // ago skips, 30 runs. An unparsable stored day does not block cleanup.
        if (ultima.Length > 0 && DateTime.TryParseExact(ultima, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime prev) && (ahora - prev).TotalDays < 30)
        {
            return null;
        }

        if (_limpieza is null)
        {
            Log.Detalle("Limpieza del mes: esta instalación no sabe limpiar.");
            return null;
        }

        long bytes;
        try
        {
            bytes = _limpieza.Limpiar(LimpiezaMensualIds);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Aviso($"Limpieza del mes: {e.Message}");
            return null;
        }

        // The date is written only after a successful cleanup. A failure leaves the old date, so
        // the next check tries again.
        estado["ultimaLimpieza"] = DiaTexto(ahora);
        GuardarEstadoInterno(estado);
        Log.Ok($"Limpieza del mes: se liberaron {Tamano(bytes)}.");
        // The notice is sent only at 500 MiB (524,288,000 bytes) or more; smaller amounts are only
        // logged.
        if (bytes >= 500L * 1024 * 1024)
        {
            Avisar("Bisturí liberó espacio", $"Limpieza del mes: se liberaron {Tamano(bytes)} de archivos temporales.", NivelLog.Info.ToString().ToLowerInvariant(), cfg);
        }

        return bytes;
    }

    //Una revisión de la vigilancia; al terminar, siempre cierra la corrida.
    public ResultadoVigilancia Ahora(string? dirCatalogo = null, string? copiarA = null, bool forzar = false)
    {
        try
        {
            // Terminar runs on every exit, including the "bloqueado" and "omitido" paths where no
            // run was started here.
            return AhoraNucleo(dirCatalogo, copiarA, forzar);
        }
        finally
        {
            _cmd.Corridas.Terminar();
        }
    }

    private ResultadoVigilancia AhoraNucleo(string? dirCatalogo, string? copiarA, bool forzar)
    {
        // Runs before any state file under the watch folder is read or written.
        Sesion.Rutas.Crear();

        //Si una versión anterior dejó su tarea programada, se saca.
        ActualizarTareaVieja();

        if (!_cmd.Corridas.EntrarBloqueo())
        {
            Log.Info("Hay otro Bisturí trabajando: esta vez la vigilancia no hace nada (vuelve a mirar la próxima vez que abras Bisturí).");
            return Resultado("bloqueado");
        }

        try
        {
            Contexto ctx = ContextoNuevo();
            JsonObject? build = LeerJson(RutaUltimoBuild);
            JsonObject estado = EstadoInterno();
            JsonObject cfg = _config.Seccion("vigilancia");

            // A missing reference file or a missing "build" key both give an empty string, which
            // selects the first-run path below.
            string guardado = build?.Cad("build", "") is { } b ? b : "";
            ResultadoVigilancia resultado;
            // A stored non-empty build that differs from the current one is an update, whatever
            // forzar says. forzar only bypasses the once-a-day gate of the next branch.
            if (build is not null && guardado.Length > 0 && guardado != ctx.BuildCompleto)
            {
                _cmd.Corridas.Iniciar("watch");
                resultado = Actualizacion(ctx, build, estado, cfg, dirCatalogo, copiarA);
            }
            else if (guardado.Length > 0 && !forzar && estado.Cad("ultimoChequeo", "") == DiaTexto(_reloj()))
            {
                Log.Detalle($"Build {ctx.BuildCompleto} sin cambios y el chequeo de hoy ya se hizo.");
                resultado = Resultado("omitido", guardado, ctx.BuildCompleto);
            }
            else
            {
                _cmd.Corridas.Iniciar("watch");
                // First run: the current build becomes the reference, then the drift check runs
                // normally.
                if (guardado.Length == 0)
                {
                    GuardarUltimoBuild(ctx);
                    Log.Info($"Primera corrida de la vigilancia: build {ctx.BuildCompleto} guardado como referencia.");
                }

                resultado = Chequeo(ctx, estado, cfg, dirCatalogo);
            }

            try
            {
                // The monthly cleanup runs after whichever branch was taken, including "omitido".
                // Its failures are only logged and never change the result.
                LimpiezaMensual(cfg);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Log.Aviso($"Limpieza del mes: {e.Message}");
            }

            return resultado;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Error("La vigilancia falló: " + e.Message);
            throw;
        }
        finally
        {
            _cmd.Corridas.SalirBloqueo();
        }
    }
}
