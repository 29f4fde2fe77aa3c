/*
 * Builds a JSON report of the Windows Update state and applies or lifts the quality-update pause
 * through the tweak engine. Estado reads registry policy and Settings values, service start types
 * and the update history, and turns them into a pause object and a list of warnings. ItemPausa
 * turns a day count into a catalog item whose actions write the pause policy. Pausar and Reanudar
 * open an "updates" run, take the shared lock, apply or revert that item, mark gpupdate as pending
 * and release the lock and the run in their finally blocks. Mostrar prints what Estado returns.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Actualizaciones;

/// <summary>La pausa oficial de actualizaciones de calidad (la misma que arma
/// Windows Update) y el detalle del estado.</summary>
public sealed class ActualizacionesBisturi
{
    /// <summary>
    /// HKLM policy key where the pause and deferral values are read by Estado and written by the
    /// item from ItemPausa.
    /// </summary>
    public const string RutaWu = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    /// <summary>
    /// Length of the official pause window. Estado takes the end as start + MaxPausa, and ItemPausa
    /// and Pausar reject any day count outside 1..MaxPausa.
    /// </summary>
    public const int MaxPausa = 35;
    /// <summary>
    /// Catalog id under which the engine records the applied pause, so Pausar can replace it and
    /// Reanudar can find and revert it.
    /// </summary>
    public const string IdPausa = "actualizaciones.pausa";

    /// <summary>
    /// Services whose start type goes into the report; any reported as "Deshabilitado" adds a
    /// warning.
    /// </summary>
    private static readonly string[] ServiciosWu =
        ["wuauserv", "UsoSvc", "BITS", "TrustedInstaller", "WaaSMedicSvc", "CryptSvc"];

    /// <summary>
    /// Labels for PausedQualityStatus; a value not listed yields null through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<int, string> EstadosWindows = new()
    {
        [0] = "no pausada", [1] = "pausada", [2] = "se reanudó sola (venció)",
    };

    /// <summary>
    /// Labels for AUOptions; an unlisted value leaves the install mode null.
    /// </summary>
    private static readonly Dictionary<int, string> ModosAu = new()
    {
        [2] = "avisa antes de descargar", [3] = "descarga sola y avisa para instalar",
        [4] = "descarga e instala en horario", [5] = "lo decide el usuario local",
        [7] = "descarga, avisa, instala con reinicio avisado",
    };

    /// <summary>
    /// Labels for the history ResultCode; an unlisted code gives a null result.
    /// </summary>
    private static readonly Dictionary<int, string> ResultadosWu = new()
    {
        [1] = "en curso", [2] = "bien", [3] = "bien con errores",
        [4] = "falló", [5] = "abortada",
    };

    private readonly ComandosBisturi _comandos;
    private readonly IVigilanciaSistema _sistema;
    /// <summary>
    /// Injectable clock that defaults to local time; every date calculation here goes through it.
    /// </summary>
    private readonly Func<DateTime> _reloj;

    public ActualizacionesBisturi(ComandosBisturi comandos, IVigilanciaSistema sistema,
        Func<DateTime>? reloj = null)
    {
        _comandos = comandos;
        _sistema = sistema;
        _reloj = reloj ?? (() => DateTime.Now);
    }

    private Sesion Sesion => _comandos.Sesion;
    private Bitacora Log => Sesion.Log;

    /// <summary>
    /// Reads an HKLM value and returns null when the value does not exist, so callers cannot tell a
    /// missing value from a null one.
    /// </summary>
    private object? Reg(string ruta, string nombre)
    {
        var r = Sesion.Sistema.Registro.Leer("HKLM", ruta, nombre);
        return r.ExisteValor ? r.Valor : null;
    }

    /// <summary>
    /// Null or unconvertible input becomes 0, so a missing DWord counts as 0. For example, with no
    /// NoAutoUpdate value the mode is not reported as disabled.
    /// </summary>
    private static long Num(object? v) => v != null ? (long)(Valores.AUInt64(v) ?? 0) : 0L;

    /// <summary>
    /// Invariant day format, the same one that is written to PauseQualityUpdatesStartTime and
    /// parsed back in Estado.
    /// </summary>
    private static string Dia(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>"Se detecta primero": la pausa actual (Bisturí, Configuración),
    /// el estado de WU y a qué atarse.</summary>
    public JsonObject Estado()
    {
        // The clock is read once, so every comparison below uses the same instant.
        var ahora = _reloj();
        // Starts as an inactive pause; each source below can only switch it on.
        var pausa = new JsonObject
        {
            ["activa"] = false, ["fuente"] = null, ["inicio"] = null,
            ["fin"] = null, ["diasRestantes"] = 0,
        };
        // 1) política (la que pusimos nosotros o gpedit)
        if (Reg(RutaWu, "PauseQualityUpdatesStartTime") is { } st
            && Valores.ATexto(st) is { Length: > 0 } stTxt
            && DateTime.TryParseExact(stTxt[..Math.Min(10, stTxt.Length)], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var inicio))
        {
            // Only the first 10 characters are parsed, so a start value with a time part still
            // parses. The end is start + 35 days.
            var fin = inicio.AddDays(MaxPausa);
            if (fin > ahora)
            {
                pausa["activa"] = true;
                pausa["fuente"] = "directiva (Bisturí o gpedit)";
                pausa["inicio"] = Dia(inicio);
                pausa["fin"] = Dia(fin);
                // Ceiling counts a partial day as a whole day: 6.2 days remaining gives 7.
                pausa["diasRestantes"] = (int)Math.Ceiling((fin - ahora).TotalDays);
            }
        }
        // 2) Configuración de Windows (el "pausar actualizaciones" de la app)
        if (!pausa.Bool("activa"))
        {
            // Only checked when the policy pause is not active. The expiry is parsed as UTC and
            // compared with the current time in UTC.
            if (Reg(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime") is
                    { } exp
                && Valores.ATexto(exp) is { Length: > 0 } expTxt
                && DateTime.TryParse(expTxt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var expFin)
                && expFin > ahora.ToUniversalTime())
            {
                pausa["activa"] = true;
                pausa["fuente"] = "Configuración de Windows";
                // The end is shown as a local date. No start date is known for this source, so
                // inicio stays null.
                pausa["fin"] = Dia(expFin.ToLocalTime());
                pausa["diasRestantes"] = (int)Math.Ceiling((expFin - ahora.ToUniversalTime()).TotalDays);
                // una fecha de años es de un debloater, no de la app
                if (pausa.Entero("diasRestantes") > 400)
                {
                    // The pause is still reported as active; only the source label changes.
                    pausa["fuente"] = "Configuración (fecha fuera de lo que permite Windows: ¿un debloater?)";
                }
            }
        }
        // A missing PausedQualityStatus gives "desconocido"; a present but unlisted value gives
        // null.
        var estado = Reg(
            @"SOFTWARE\Microsoft\WindowsUpdate\UpdatePolicy\Settings", "PausedQualityStatus");
        pausa["estadoWindows"] = estado == null
            ? "desconocido"
            : EstadosWindows.GetValueOrDefault((int)Num(estado));
        // The deferral days are reported only when DeferQualityUpdates is 1. A missing period
        // value then reads as 0.
        var diferir = Num(Reg(RutaWu, "DeferQualityUpdates")) == 1
            ? (int?)Num(Reg(RutaWu, "DeferQualityUpdatesPeriodInDays")) : null;
        var noAuto = Reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate");
        var auOpc = Reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "AUOptions");
        // NoAutoUpdate=1 takes priority over AUOptions. With neither value set, the Windows
        // default label is used.
        var modo = Num(noAuto) == 1
            ? "DESHABILITADAS (NoAutoUpdate=1)"
            : auOpc != null
                ? ModosAu.GetValueOrDefault((int)Num(auOpc))
                : "predeterminado de Windows (automático)";
        var excluirDr = Reg(RutaWu, "ExcludeWUDriversInQualityUpdate");
        var doMode = Reg(
            @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode");
        // la última actualización instalada, del historial de Windows Update
        JsonObject? ultima = null;
        try
        {
            // Asks for 20 history entries and keeps those with Operacion 1 and a date. The dates
            // are parsed round-trip, and the list is sorted newest first.
            var hist = _sistema.HistorialWu(20).Where(h => h.Operacion == 1 && h.Fecha != null)
                .Select(h => (h, fecha: DateTime.Parse(h.Fecha!, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind)))
                .OrderByDescending(x => x.fecha).ToList();
            if (hist.Count > 0)
            {
                // The newest entry wins, and its date is cut to a day string.
                var (h, fecha) = hist[0];
                ultima = new JsonObject
                {
                    ["titulo"] = h.Titulo, ["fecha"] = Dia(fecha),
                    ["resultado"] = ResultadosWu.GetValueOrDefault(h.ResultCode),
                };
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure, including a date that does not parse, only leaves ultima null.
            // Out-of-memory is rethrown.
            Log.Detalle($"No se pudo leer el historial de Windows Update: {ex.Message}");
        }
        var servicios = new JsonObject();
        foreach (var s in ServiciosWu)
        {
            // A service that Leer does not return is reported as "no existe".
            servicios[s] = Sesion.Sistema.Servicios.Leer(s)?.Inicio ?? "no existe";
        }
        // The detector context provides the build, the display version and the pending-restart
        // data.
        var ctx = Detector.Armar(Sesion.Sistema, Log);
        var avisos = new JsonArray();
        if (Num(noAuto) == 1)
        {
            avisos.Add("Windows Update está DESHABILITADO por directiva: la PC no recibe parches de " +
                       "seguridad (FACEIT lo detecta).");
        }
        // The same 21-day threshold that Pausar uses for its log warning.
        if (pausa.Bool("activa") && pausa.Entero("diasRestantes") > 21)
        {
            avisos.Add("Pausa larga: FACEIT/Vanguard pueden bloquear si faltan parches de seguridad recientes.");
        }
        // The age is measured from the day string, so it counts from that day's midnight. An age
        // of 50.3 days gives the message "50 días".
        if (ultima != null
            && (ahora - DateTime.ParseExact(ultima.Cad("fecha"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture)).TotalDays > 45)
        {
            avisos.Add("La última actualización instalada es de hace " +
                       $"{(int)(ahora - DateTime.ParseExact(ultima.Cad("fecha"), "yyyy-MM-dd", CultureInfo.InvariantCulture)).TotalDays} días.");
        }
        foreach (var (nombre, arranque) in servicios)
        {
            // Only the exact text "Deshabilitado" triggers the warning.
            if (arranque.ComoTexto() == "Deshabilitado")
            {
                avisos.Add($"El servicio {nombre} está deshabilitado (tweak previo): Windows Update no funciona bien.");
            }
        }
        // Mostrar and Pausar read the "pausa" node of this object, so its keys must keep these
        // names.
        return new JsonObject
        {
            ["build"] = ctx.BuildCompleto,
            ["version"] = ctx.Edicion.DisplayVersion,
            ["pausa"] = pausa,
            ["diferirCalidadDias"] = diferir,
            ["excluirDrivers"] = Num(excluirDr) == 1,
            ["modoInstalacion"] = modo,
            ["deliveryOptimization"] = doMode != null
                ? Json.DesdeClr(doMode is uint dm ? (object)(long)dm : doMode) : null,
            ["ultimaActualizacion"] = ultima,
            ["reinicioPendiente"] = ctx.ReinicioPendiente.Hay,
            ["motivosReinicio"] = Informes.Lista(ctx.ReinicioPendiente.Motivos),
            ["servicios"] = servicios,
            ["avisos"] = avisos,
        };
    }

    /// <summary>La pausa como ítem del catálogo.</summary>
    public Item ItemPausa(int dias)
    {
        // Thrown before any registry read, for values such as 0 or 36.
        if (dias is < 1 or > MaxPausa)
            throw new ArgumentOutOfRangeException(nameof(dias),
                $"La pausa oficial va de 1 a {MaxPausa} días (Windows no permite más).");
        // Moves the start back so that start + MaxPausa lands dias days after today's midnight.
        // For dias = 7 the start is 28 days ago; Estado then finds a little under 7 days left and
        // rounds it up to 7.
        var inicio = _reloj().Date.AddDays(-(MaxPausa - dias));
        // Builds one HKLM policy write under RutaWu with the given value type.
        JsonObject Politica(string nombre, string tipo, JsonNode? valor) => new()
        {
            ["tipo"] = "politica", ["hive"] = "HKLM", ["ruta"] = RutaWu,
            ["nombre"] = nombre, ["tipo_valor"] = tipo, ["valor"] = valor,
        };
        // The deferral flag and the backdated start are always written; the period is added only
        // when it is missing.
        var acciones = new JsonArray
        {
            Politica("DeferQualityUpdates", "DWord", 1),
            Politica("PauseQualityUpdatesStartTime", "String", Dia(inicio)),
        };
        // Si el diferimiento no venía de la directiva, crearlo también a 0.
        if (Reg(RutaWu, "DeferQualityUpdatesPeriodInDays") == null)
        {
            acciones.Add(Politica("DeferQualityUpdatesPeriodInDays", "DWord", 0));
        }
        // The id IdPausa is how the engine's store tracks this item for a later revert.
        return new Item(new JsonObject
        {
            ["id"] = IdPausa,
            ["titulo"] = $"Pausar actualizaciones de calidad {dias} días",
            ["categoria"] = "actualizaciones",
            ["nivel"] = "official",
            ["veredicto"] = "opcional",
            ["riesgo"] = "bajo",
            ["reinicio"] = "ninguno",
            ["persistencia"] = "permanente",
            ["por_defecto"] = false,
            ["fuentes"] = new JsonArray(new JsonObject
            {
                ["nombre"] = "ms-policy-csp-update",
                ["url"] = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-update",
                ["consultado"] = "2026-09-30",
            }),
            ["acciones"] = acciones,
        });
    }

    /// <summary>Pausa de verdad (gpupdate queda pendiente).
    /// Devuelve el estado resultante.</summary>
    public JsonObject Pausar(int dias = 7)
    {
        // Checked before the admin test and before any run is started, so a bad count leaves no
        // run behind.
        if (dias is < 1 or > MaxPausa)
            throw new InvalidOperationException($"La pausa oficial va de 1 a {MaxPausa} días (Windows no permite más).");
        // Needs admin rights. The context is built without the machine query and is later passed
        // to the engine.
        var ctx = Detector.Armar(Sesion.Sistema, Log, consultarMaquinas: false);
        if (!ctx.Admin) throw new InvalidOperationException("Para pausar hay que ejecutar como administrador.");
        // Iniciar sits outside the try, so Terminar runs only for a run that has started, even
        // when taking the lock fails.
        _comandos.Corridas.Iniciar("updates");
        try
        {
            // SalirBloqueo is in the inner finally, so it only runs after the lock was actually
            // taken.
            if (!_comandos.Corridas.EntrarBloqueo())
                throw new InvalidOperationException("Ya hay otro Bisturí trabajando.");
            try
            {
                var motor = _comandos.Motor;
                var originales = motor.Almacen.LeerOriginales();
                var aplicados = motor.Almacen.LeerAplicados();
                // A pause recorded earlier is reverted first, using the same originales and
                // aplicados objects, before the new item is planned and applied.
                if (aplicados.Items.ContainsKey(IdPausa))
                    motor.RevertirItem(IdPausa, originales, aplicados, ctx, _comandos.Corridas.Actual.Id);
                var item = ItemPausa(dias);
                // A fresh backup directory is opened before the plan and apply steps for this
                // item.
                _comandos.Corridas.NuevoDirRespaldo();
                var plan = motor.PlanDeItem(item, ctx, originales);
                var r = motor.AplicarItem(item, plan, ctx, originales, aplicados, _comandos.Corridas.Actual.Id);
                // Marked pending before the result is checked, so a failed apply still flags
                // gpupdate.
                _comandos.Corridas.GpUpdatePendiente();
                if (r.Estado != "aplicado")
                    throw new InvalidOperationException(
                        "No se pudo pausar: " + string.Join(" | ", r.Resultados.Select(x => x.Detalle)));
                // The returned state is read back from the registry, and the log uses its fin and
                // diasRestantes.
                var est = Estado();
                var pa = est.Nodo("pausa")!;
                Log.Ok($"Actualizaciones de calidad en pausa hasta el {pa.Cad("fin")} " +
                       $"({pa.Cad("diasRestantes")} días). Se reanudan solas; 'reanudar' las destraba antes.");
                if (dias > 21) Log.Aviso("Ojo: FACEIT y Vanguard pueden pedir parches de seguridad recientes.");
                return est;
            }
            finally { _comandos.Corridas.SalirBloqueo(); }
        }
        finally { _comandos.Corridas.Terminar(); }
    }

    /// <summary>
    /// Reverts only the pause recorded under IdPausa; a pause from any other source is reported and
    /// left in place.
    /// </summary>
    public JsonObject Reanudar()
    {
        var ctx = Detector.Armar(Sesion.Sistema, Log, consultarMaquinas: false);
        if (!ctx.Admin) throw new InvalidOperationException("Para reanudar hay que ejecutar como administrador.");
        _comandos.Corridas.Iniciar("updates");
        try
        {
            if (!_comandos.Corridas.EntrarBloqueo())
                throw new InvalidOperationException("Ya hay otro Bisturí trabajando.");
            try
            {
                var motor = _comandos.Motor;
                var originales = motor.Almacen.LeerOriginales();
                var aplicados = motor.Almacen.LeerAplicados();
                // Nothing is written here: it returns the current state and logs whether another
                // source's pause is active.
                if (!aplicados.Items.ContainsKey(IdPausa))
                {
                    var est = Estado();
                    var pa = est.Nodo("pausa")!;
                    if (pa.Bool("activa"))
                    {
                        Log.Aviso($"La pausa activa no la puso Bisturí " +
                                  $"(fuente: {pa.Cad("fuente")}); se levanta desde Configuración > Windows Update.");
                    }
                    else Log.Ok("No hay ninguna pausa activa.");
                    return est;
                }
                // The revert restores the recorded originals; gpupdate is marked pending before
                // the result is checked.
                var r = motor.RevertirItem(IdPausa, originales, aplicados, ctx, _comandos.Corridas.Actual.Id);
                _comandos.Corridas.GpUpdatePendiente();
                // Any state other than "revertido" throws; the finally blocks still release the
                // lock and end the run.
                if (r.Estado != "revertido") throw new InvalidOperationException("No se pudo reanudar del todo: revisá el log.");
                Log.Ok("Actualizaciones reanudadas (la directiva quedó como estaba antes de la pausa).");
                return Estado();
            }
            finally { _comandos.Corridas.SalirBloqueo(); }
        }
        finally { _comandos.Corridas.Terminar(); }
    }

    /// <summary>Muestra el estado en la consola.</summary>
    public void Mostrar(JsonObject e)
    {
        // Expects an object from Estado, whose "pausa" node is always present.
        var pa = e.Nodo("pausa")!;
        Log.Paso($"Windows Update · build {e.Cad("build")} ({e.Cad("version")})");
        if (pa.Bool("activa"))
            Log.Aviso($"En pausa hasta el {pa.Cad("fin")} ({pa.Cad("diasRestantes")} días) — {pa.Cad("fuente")}");
        else Log.Ok("Sin pausa");
        Log.Info("Instalación: " + e.Cad("modoInstalacion"));
        // Shown only when a deferral period is set, which Estado does only when
        // DeferQualityUpdates is 1.
        if (e.Nodo("diferirCalidadDias") != null)
            Log.Info("Diferir actualizaciones de calidad: " + e.Cad("diferirCalidadDias") + " días");
        Log.Info("Drivers por Windows Update: " + (e.Bool("excluirDrivers") ? "excluidos" : "incluidos"));
        var ult = e.Nodo("ultimaActualizacion");
        if (ult != null) Log.Info($"Última: {ult.Cad("fecha")} · {ult.Cad("resultado")} · {ult.Cad("titulo")}");
        if (e.Bool("reinicioPendiente"))
            Log.Aviso("Reinicio pendiente: " + string.Join(", ", e.ListaCad("motivosReinicio")));
        // Warnings from Estado are printed last, one line each.
        foreach (var av in e.ListaCad("avisos")) Log.Aviso(av);
    }
}

/// <summary>
/// Gives the run code access to the update state; each Leer runs a fresh Estado.
/// </summary>
public sealed class EstadoActualizacionesMotor(ActualizacionesBisturi actualizaciones)
    : Corridas.IEstadoActualizaciones
{
    public JsonNode? Leer() => actualizaciones.Estado();
}
