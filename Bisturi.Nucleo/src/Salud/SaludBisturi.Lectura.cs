/*
 * Runs a fixed list of read-only system health checks and turns each result into a JSON record
 * built by Chk. Every record carries an id, a title, a group, a state (ok, aviso, falla, error or
 * na), the value found, the expected value, a detail text and three flags. Leer walks the list in
 * order and pairs each entry by index with a display name from Nombres. When a phase is given it
 * emits a progress event per entry, and it turns any exception from a check, except out-of-memory,
 * into an error record, so one broken check does not stop the others. The checks read the machine
 * through Sis and the session's registry, service and task readers, and the optional deep pass
 * runs DISM and sfc as external processes.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Salud;

public sealed partial class SaludBisturi : ISaludMotor
{
    /// <summary>
    /// Display names are matched to the entries of secuencia in Leer by position, so both lists
    /// must keep the same order and length. Both currently hold 25 entries. A check added without a
    /// name here makes Nombres[i] throw IndexOutOfRangeException, and that read sits outside the
    /// try.
    /// </summary>
    private static readonly string[] Nombres =
    [
        "Arranque seguro", "TPM", "Aislamiento del núcleo", "Defender",
        "Servicios de Windows Update", "Directivas de Windows Update", "Historial de Windows Update",
        "Reinicio pendiente", "Anti-cheats", "Hora", "Activación de Windows", "BitLocker",
        "DNS e internet", "Micrófono",
        "Servicios del sistema", "Integridad de código", "Protección DMA", "DEP", "Mitigaciones",
        "Lista de bloqueo de drivers", "Certificados raíz", "Tareas críticas", "Parches recientes",
        "Arranque medido", "Partición de arranque"
    ];

    /// <summary>
    /// Returns records in sequence order, with the deep checks appended last. There can be more
    /// records than entries, because VbsHvci and Microfono each yield two. For example, the 25
    /// entries produce 27 records, and with profundo set, Profundo adds one DISM record and one sfc
    /// record. The lambdas delay each check until the loop calls it, so its exceptions land inside
    /// that entry's try.
    /// </summary>
    public IReadOnlyList<JsonObject> Leer(Contexto contexto, string? fase = null, bool profundo = false)
    {
        (string id, Func<IEnumerable<JsonObject>> f)[] secuencia =
        [
            ("SecureBoot", () => [SecureBoot()]),
            ("Tpm", () => [Tpm()]),
            ("VbsHvci", VbsHvci),
            ("Defender", () => [Defender()]),
            ("ServiciosWU", () => [ServiciosWUChk()]),
            ("PoliticasWU", () => [PoliticasWU()]),
            ("HistorialWU", () => [HistorialWUChk()]),
            ("Reinicio", () => [Reinicio(contexto)]),
            ("AntiCheats", () => [AntiCheats()]),
            ("Hora", () => [Hora()]),
            ("Activacion", () => [Activacion()]),
            ("BitLocker", () => [BitLocker()]),
            ("Red", () => [Red()]),
            ("Microfono", Microfono),
            ("Scm", () => [Scm()]),
            ("CodeIntegrity", () => [CodeIntegrity()]),
            ("DmaKernel", () => [DmaKernel()]),
            ("Dep", () => [Dep()]),
            ("Mitigaciones", () => [Mitigaciones()]),
            ("BlocklistDrivers", () => [BlocklistDrivers()]),
            ("CertificadosRaiz", () => [CertificadosRaiz()]),
            ("TareasCriticas", () => [TareasCriticas()]),
            ("ParchesRecientes", () => [ParchesRecientes()]),
            ("MeasuredBoot", () => [MeasuredBoot()]),
            ("Esp", () => [Esp()])
        ];

        var salida = new List<JsonObject>();
        for (int i = 0; i < secuencia.Length; i++)
        {
            string nombre = Nombres[i];
            // Progress is counted from 1, so the third entry reports 3 of 25. A null fase skips
            // the event entirely, and the check still runs.
            if (fase is not null) Ses.Emitir(new EventoProgreso(fase, i + 1, secuencia.Length, nombre, nombre));
            // The stopwatch also covers the catch branch, so a check that fails slowly is still
            // logged as slow.
            var cron = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Single-record checks are wrapped in one-element collections so that every entry
                // has the same IEnumerable shape.
                salida.AddRange(secuencia[i].f());
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The error record gets the id "interno." plus the entry id, for example
                // "interno.Tpm", and its title is that raw id. Comparar matches records by id, so
                // this record is not paired with an earlier "arranque.tpm" record.
                salida.Add(Chk("interno." + secuencia[i].id, secuencia[i].id, "sistema", "error", "excepción", "", ex.Message, false, false, true));
            }
            // Any check taking 5 seconds or more is logged as a warning. The N0 format rounds the
            // figure, so 5.4 s shows as 5.
            if (cron.Elapsed.TotalSeconds >= 5) Ses.Log.Aviso($"El chequeo «{nombre}» tardó {cron.Elapsed.TotalSeconds:N0} s");
        }
        // Deep checks run only after the whole sequence and emit no progress events of their own.
        if (profundo) salida.AddRange(Profundo());
        return salida;
    }

    /// <summary>
    /// Single builder for every record. Comparar reads the keys id, estado, valor and comparaValor.
    /// A null detalle is stored as an empty string, so callers can pass an Error property straight
    /// through. requiereAdmin defaults to true, so a check that omits it is marked as needing
    /// administrator rights.
    /// </summary>
    internal static JsonObject Chk(string id, string titulo, string grupo, string estado, string valor, string esperado, string detalle,
                                   bool critico = false, bool comparaValor = false, bool requiereAdmin = true) =>
        new()
        {
            ["id"] = id, ["titulo"] = titulo, ["grupo"] = grupo, ["estado"] = estado,
            ["valor"] = valor, ["esperado"] = esperado, ["detalle"] = detalle ?? "",
            ["critico"] = critico, ["comparaValor"] = comparaValor, ["requiereAdmin"] = requiereAdmin
        };

    /// <summary>
    /// Null becomes an empty string rather than "False", so an unknown reading looks different from
    /// a negative one. For example, Presente true with Listo null gives "presente=True listo=".
    /// </summary>
    static string TextoTri(bool? b) => b is null ? "" : (b.Value ? "True" : "False");

    /// <summary>
    /// Returns null when the value is missing or cannot be converted. Callers compare the result
    /// with literals such as == 1, and a lifted comparison with null is false, so a missing or
    /// unreadable value is treated as not set.
    /// </summary>
    static long? Num(LecturaRegistro l)
    {
        if (!l.ExisteValor || l.Valor is null) return null;
        try { return (long?)Valores.AUInt64(l.Valor); }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException) { return null; }
    }

    long? NumHklm(string ruta, string nombre) => Num(Reg.Leer("HKLM", ruta, nombre));

    private IRegistro Reg => Ses.Sistema.Registro;

    /// <summary>
    /// Only Activo == true passes. If the read succeeds but Activo is false or null, the result is
    /// falla.
    /// </summary>
    private JsonObject SecureBoot()
    {
        var r = Sis.SecureBoot();
        if (!r.Ok) return Chk("arranque.secureboot", "Secure Boot activo", "arranque", "error", "no se pudo leer", "activo", r.Error, critico: true, requiereAdmin: true);
        return r.Activo == true
            ? Chk("arranque.secureboot", "Secure Boot activo", "arranque", "ok", "activo", "activo", "FACEIT y Vanguard lo exigen", critico: true)
            : Chk("arranque.secureboot", "Secure Boot activo", "arranque", "falla", "apagado", "activo",
                "FACEIT y Vanguard lo exigen: se prende en el BIOS (Bisturí nunca lo toca)", critico: true);
    }

    private JsonObject Tpm()
    {
        var r = Sis.Tpm();
        // The error record on a failed read keeps the same id as the normal result, so Comparar
        // can still pair it with the previous run.
        if (!r.Ok) return Chk("arranque.tpm", "TPM 2.0 listo", "arranque", "error", "no se pudo leer", "listo", r.Error, critico: true, requiereAdmin: true);
        // Each flag is shown through TextoTri, so an unknown flag shows up as an empty field
        // rather than as False.
        string valor = "presente=" + TextoTri(r.Presente) + " listo=" + TextoTri(r.Listo);
        // Both flags must be exactly true. An unknown flag counts as falla, the same as false.
        return r.Presente == true && r.Listo == true
            ? Chk("arranque.tpm", "TPM 2.0 listo", "arranque", "ok", valor, "presente y listo", "BitLocker, FACEIT y Vanguard lo usan", critico: true)
            : Chk("arranque.tpm", "TPM 2.0 listo", "arranque", "falla", valor, "presente y listo",
                "Sin TPM listo: BitLocker pide recuperación y los anti-cheats no arrancan", critico: true);
    }

    /// <summary>
    /// Yields two records with fixed ids, even when DeviceGuard cannot be read, so Comparar always
    /// finds both.
    /// </summary>
    private IEnumerable<JsonObject> VbsHvci()
    {
        var dg = Sis.DeviceGuard();
        if (!dg.Ok) return
        [
            Chk("seguridad.vbs", "VBS corriendo", "seguridad", "error", "no se pudo leer", "corriendo", dg.Error, critico: true, requiereAdmin: true),
            Chk("seguridad.hvci", "Integridad de memoria (HVCI)", "seguridad", "error", "no se pudo leer", "corriendo", dg.Error, critico: true, requiereAdmin: true)
        ];
        // VbsEstado values outside 0 to 2 give an empty value text and fall through to falla on
        // the next line.
        string valVbs = dg.VbsEstado switch { 0 => "apagado", 1 => "habilitado, no corre", 2 => "corriendo", _ => "" };
        // Both records set comparaValor. A change from "corriendo" to "habilitado, no corre"
        // therefore counts as worse, even though the state only moves from ok to aviso, which
        // Comparar would not flag on its own.
        string estVbs = dg.VbsEstado == 2 ? "ok" : (dg.VbsEstado == 1 ? "aviso" : "falla");
        // HVCI counts as running only when the running-services list contains 2. The list is also
        // echoed in the detail text.
        bool hvci = dg.Corriendo.Contains(2);
        string estHvci = hvci ? "ok" : "falla";
        string detHvci = "Servicios corriendo: " + string.Join(',', dg.Corriendo);
        // The applied-settings store is consulted only when HVCI is not running. In that case a
        // matching entry lowers falla to aviso and replaces the detail text.
        if (!hvci && ApagadaPorBisturi())
        {
            estHvci = "aviso";
            detHvci = "La apagaste con Bisturí (Avanzado: «Apagar Integridad de memoria (HVCI)»). Para volver a prenderla, deshacé ese ajuste.";
        }
        return
        [
            Chk("seguridad.vbs", "VBS corriendo", "seguridad", estVbs, valVbs, "corriendo", "FACEIT exige VBS", critico: true, comparaValor: true),
            Chk("seguridad.hvci", "Integridad de memoria (HVCI)", "seguridad", estHvci, hvci ? "corriendo" : "no corre", "corriendo", detHvci,
                critico: true, comparaValor: true)
        ];
    }

    /// <summary>Si el ajuste «seguridad.hvci-off» figura entre los aplicados, quien apagó HVCI fue Bisturí.
    /// Si no se puede leer, devuelve false: mejor decir «no corre» a secas que culpar a Bisturí sin certeza.</summary>
    private bool ApagadaPorBisturi()
    {
        try
        {
            // Builds a fresh Motor.Almacen on every call, and only the presence of the key
            // matters, not its stored content.
            return new Motor.Almacen(Ses).LeerAplicados().Items.ContainsKey("seguridad.hvci-off");
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException
                                       or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only the four listed exception types are swallowed here. Any other exception
            // propagates to Leer and becomes an "interno.VbsHvci" error record.
            Ses.Log.Detalle("No se pudo ver si HVCI lo apagó Bisturí: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The branches are tried in order. First, antivirus, real-time and service all true gives ok,
    /// or aviso when Tamper is explicitly false (a null Tamper still counts as ok). Next, any named
    /// third-party antivirus gives ok. Anything else is falla.
    /// </summary>
    private JsonObject Defender()
    {
        var d = Sis.Defender();
        if (!d.Ok) return Chk("seguridad.defender", "Defender: antivirus y tiempo real", "seguridad", "error", "no se pudo leer", "activo", d.Error, critico: true);
        // The Servicio flag decides the first branch but is not shown in the value text.
        string valor = $"AV={TextoTri(d.Antivirus)} tiempo real={TextoTri(d.TiempoReal)} tamper={TextoTri(d.Tamper)} modo={d.Modo}";
        if (d.Antivirus == true && d.TiempoReal == true && d.Servicio == true)
            return d.Tamper == false
                ? Chk("seguridad.defender", "Defender: antivirus y tiempo real", "seguridad", "aviso", valor,
                      "activo + Tamper Protection", "Tamper Protection apagada (se prende en Seguridad de Windows)", critico: true, comparaValor: true)
                : Chk("seguridad.defender", "Defender: antivirus y tiempo real", "seguridad", "ok", valor, "activo + Tamper Protection", "", critico: true, comparaValor: true);
        // A null Otros list is treated as empty, and blank names are dropped, so a list holding
        // only empty strings still ends in falla.
        var otros = (d.Otros ?? System.Array.Empty<string>()).Where(x => x.Length > 0).ToList();
        if (otros.Count > 0)
            return Chk("seguridad.defender", "Defender: antivirus y tiempo real", "seguridad", "ok",
                "otro antivirus: " + string.Join(", ", otros), "activo", "Otro antivirus protege la PC y Defender queda en modo pasivo (normal).",
                critico: true, comparaValor: true);
        return Chk("seguridad.defender", "Defender: antivirus y tiempo real", "seguridad", "falla", valor, "activo",
            "Defender no está protegiendo en tiempo real", critico: true, comparaValor: true);
    }

    static readonly string[] ServiciosWU = ["wuauserv", "UsoSvc", "BITS", "TrustedInstaller", "WaaSMedicSvc", "CryptSvc"];

    /// <summary>
    /// Every service in ServiciosWU is checked. A service that does not exist counts as a problem
    /// and is shown as "=?". A service counts as disabled only when its Inicio text equals
    /// "Deshabilitado" exactly. For example, a disabled BITS yields the detail "BITS deshabilitado
    /// — ...".
    /// </summary>
    private JsonObject ServiciosWUChk()
    {
        var estados = new List<string>();
        var mal = new List<string>();
        foreach (var servicio in ServiciosWU)
        {
            var r = Ses.Sistema.Servicios.Leer(servicio);
            if (r is null) { mal.Add(servicio + " no existe"); estados.Add(servicio + "=?"); continue; }
            estados.Add(servicio + "=" + r.Inicio);
            if (r.Inicio == "Deshabilitado") mal.Add(servicio + " deshabilitado");
        }
        string valor = string.Join(" · ", estados);
        return mal.Count > 0
            ? Chk("actualizaciones.servicios", "Servicios de Windows Update habilitados", "actualizaciones", "falla", valor,
                  "ninguno deshabilitado", string.Join("; ", mal) + " — algo (¿un tweak previo?) rompió Windows Update", critico: true)
            : Chk("actualizaciones.servicios", "Servicios de Windows Update habilitados", "actualizaciones", "ok", valor, "ninguno deshabilitado", "", critico: true);
    }

    /// <summary>
    /// Each policy counts only when its value reads exactly 1. Missing or unconvertible values are
    /// ignored through Num.
    /// </summary>
    private JsonObject PoliticasWU()
    {
        var problemas = new List<string>();
        if (NumHklm(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate") == 1)
            problemas.Add("actualizaciones automáticas deshabilitadas (NoAutoUpdate=1)");
        if (NumHklm(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "DisableWindowsUpdateAccess") == 1)
            problemas.Add("acceso a Windows Update bloqueado (DisableWindowsUpdateAccess=1)");

        // The server redirect counts only when WUServer exists and UseWUServer reads 1. The server
        // text becomes part of the value, so with comparaValor a change of server alone is also
        // reported by Comparar.
        var wu = Reg.Leer("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "WUServer");
        if (wu.ExisteValor && NumHklm(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "UseWUServer") == 1)
            problemas.Add("apunta a un servidor WSUS: \"" + Valores.ATexto(wu.Valor) + "\"");
        if (NumHklm(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "DoNotConnectToWindowsUpdateInternetLocations") == 1)
            problemas.Add("no se conecta a Windows Update por internet");

        return problemas.Count > 0
            ? Chk("actualizaciones.politicas", "Windows Update no bloqueado por directiva", "actualizaciones", "falla", string.Join("; ", problemas),
                  "sin bloqueos", "Típico de debloaters: deja la PC sin parches de seguridad", critico: true, comparaValor: true)
            : Chk("actualizaciones.politicas", "Windows Update no bloqueado por directiva", "actualizaciones", "ok", "sin bloqueos", "sin bloqueos", "", critico: true, comparaValor: true);
    }

    private JsonObject HistorialWUChk()
    {
        // Asks for up to 15 history entries and keeps only those with Operacion 1.
        var hist = Sis.HistorialWU(15).Where(x => x.Operacion == 1).ToList();
        if (hist.Count == 0) return Chk("actualizaciones.historial", "Última actualización instalada bien", "actualizaciones", "na", "sin historial", "éxito", "No hay historial de Windows Update legible");
        // Picks the newest entry by Fecha, so the order in which Sis returns entries does not
        // matter.
        var ult = hist.OrderByDescending(x => x.Fecha).First();
        string s = ult.Resultado switch { 1 => "en curso", 2 => "bien", 3 => "bien con errores", 4 => "falló", 5 => "abortada", _ => "" };
        // Only Resultado 2 is ok and 3 is aviso. Everything else is falla, including 1 ("en
        // curso") and unknown codes, which also get an empty label.
        string est = ult.Resultado == 2 ? "ok" : (ult.Resultado == 3 ? "aviso" : "falla");
        return Chk("actualizaciones.historial", "Última actualización instalada bien", "actualizaciones", est,
            s + " (" + Bisturi.Nucleo.Interfaz.FechasVisibles.Dia(ult.Fecha) + ")", "bien", ult.Titulo);
    }

    /// <summary>
    /// Static and reads no system state: it reuses the pending-restart data already gathered in the
    /// Contexto. It never returns falla, so Comparar can only flag it through a value change, and
    /// comparaValor is off.
    /// </summary>
    private static JsonObject Reinicio(Contexto ctx)
    {
        var r = ctx.ReinicioPendiente;
        return r.Hay
            ? Chk("actualizaciones.reinicio", "Sin reinicio pendiente", "actualizaciones", "aviso", string.Join(", ", r.Motivos),
                  "ninguno", "Conviene reiniciar cuando puedas (los cambios de componentes de Windows esperan a ese reinicio; el resto se aplica igual)",
                  critico: false, comparaValor: false, requiereAdmin: false)
            : Chk("actualizaciones.reinicio", "Sin reinicio pendiente", "actualizaciones", "ok", "ninguno", "ninguno", "", critico: false, comparaValor: false, requiereAdmin: false);
    }

    internal static readonly string[] ServiciosAC = ["vgk", "vgc", "FACEIT", "FACEITService", "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "BEDaisy"];

    /// <summary>
    /// Collects "name=Inicio" entries: the fixed list first, then the discovered services. A
    /// discovered service is added only when no entry already starts with its name plus "=",
    /// compared case-insensitively.
    /// </summary>
    private JsonObject AntiCheats()
    {
        var est = new List<string>();
        foreach (var s in ServiciosAC)
        {
            var r = Ses.Sistema.Servicios.Leer(s);
            if (r is not null) est.Add(s + "=" + r.Inicio);
        }
        // Además de la lista fija se suman los que descubre el sistema; los ya listados no se repiten.
        foreach (var d in Sis.ServiciosAntiCheatDescubiertos())
            if (!est.Any(x => x.StartsWith(d.Nombre + "=", StringComparison.OrdinalIgnoreCase)))
                est.Add(d.Nombre + "=" + d.Inicio);
        // When neither source finds a service, the result is na rather than falla.
        if (est.Count == 0) return Chk("anticheat.servicios", "Servicios de anti-cheat intactos", "anticheat", "na", "ninguno instalado", "sin cambios", "No se encontró Vanguard, FACEIT, EAC ni BattlEye", critico: false, comparaValor: true);
        // An entry counts as disabled by its suffix, ignoring case. For example,
        // "vgk=Deshabilitado" makes the check falla and appears in the detail text.
        var apagados = est.Where(x => x.EndsWith("=Deshabilitado", StringComparison.OrdinalIgnoreCase)).ToList();
        return Chk("anticheat.servicios", "Servicios de anti-cheat intactos", "anticheat",
                   apagados.Count > 0 ? "falla" : "ok",
                   string.Join(" · ", est), "presentes y sin cambios",
                   apagados.Count > 0 ? "Deshabilitado: " + string.Join(", ", apagados) : "Bisturí nunca los toca; si el valor cambia entre antes y después, es regresión",
                   critico: true, comparaValor: true);
    }

    private JsonObject Hora()
    {
        var svc = Ses.Sistema.Servicios.Leer("W32Time");
        // The Type value is read before the service null check, and a missing value shows "?",
        // which is not treated as NoSync.
        var r = Reg.Leer("HKLM", @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "Type");
        string t = r.ExisteValor ? Valores.ATexto(r.Valor) : "?";
        // A missing W32Time service is falla, not na.
        if (svc is null) return Chk("sistema.hora", "Sincronización de hora", "sistema", "falla", "W32Time no existe", "activa", "Los anti-cheats y la atestación necesitan la hora correcta", critico: true, comparaValor: true);
        string valor = "W32Time=" + svc.Inicio + " · Type=" + t;
        // Either a disabled service or Type equal to "NoSync" is enough for falla.
        return (svc.Inicio == "Deshabilitado" || t == "NoSync")
            ? Chk("sistema.hora", "Sincronización de hora", "sistema", "falla", valor, "activa", "La hora no se sincroniza", critico: true, comparaValor: true)
            : Chk("sistema.hora", "Sincronización de hora", "sistema", "ok", valor, "activa", "", critico: true, comparaValor: true);
    }

    private JsonObject Activacion()
    {
        var r = Sis.Activacion();
        // A null Estado is handled as an unreadable result, the same as a failed read.
        if (!r.Ok || r.Estado is null) return Chk("sistema.activacion", "Windows activado", "sistema", "error", "no se pudo leer", "activado", r.Error, comparaValor: true);
        string s = r.Estado switch { 0 => "sin licencia", 1 => "activado", 2 => "período de gracia (OOB)", 3 => "gracia (OOT)", 4 => "no genuino", 5 => "notificación", 6 => "gracia extendida", _ => "" };
        // Only Estado 1 is ok and every other state is aviso, so this check never fails. With
        // comparaValor set, a change of the state label is still reported.
        return Chk("sistema.activacion", "Windows activado", "sistema", r.Estado == 1 ? "ok" : "aviso", s, "activado", r.Nombre, critico: false, comparaValor: true);
    }

    private JsonObject BitLocker()
    {
        var r = Sis.BitLocker();
        // An unreadable BitLocker state is na, not error.
        if (!r.Ok) return Chk("sistema.bitlocker", "BitLocker sin cambios", "sistema", "na", "no se pudo leer", "sin cambios", r.Error, comparaValor: true);
        // Protectors are joined with '+', so adding or removing a protector changes the value
        // text.
        string valor = "protección=" + r.Proteccion + " · protectores=" + string.Join('+', r.Protectores);
        // Bisturí nunca prende ni cambia BitLocker: si esto cambia sin que el usuario lo toque, es regresión de un ajuste.
        return Chk("sistema.bitlocker", "BitLocker sin cambios", "sistema", "ok", valor, "sin cambios",
                   "Bisturí no toca nada del arranque: si esto cambia, es regresión", critico: true, comparaValor: true);
    }

    private JsonObject Red()
    {
        // Dns is a plain bool, while Internet may be unknown.
        var r = Sis.Conectividad();
        string valor = "DNS=" + TextoTri(r.Dns) + " · internet=" + TextoTri(r.Internet);
        // DNS must work and internet must not be explicitly false, so an unknown internet result
        // still counts as ok. comparaValor is off, so a change here is not reported by Comparar.
        return (r.Dns && r.Internet != false) ? Chk("red.conectividad", "DNS e internet", "red", "ok", valor, "ok", "", critico: true, comparaValor: false, requiereAdmin: false)
            : Chk("red.conectividad", "DNS e internet", "red", "falla", valor, "ok", r.Error, critico: true, comparaValor: false, requiereAdmin: false);
    }

    private IEnumerable<JsonObject> Microfono()
    {
        // Counts the capture subkeys whose DeviceState reads 1. Subkeys with a missing or
        // unconvertible value are not counted.
        int capturas = Reg.Subclaves("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture")
            .Count(g => NumHklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture\" + g, "DeviceState") == 1);

        var sistema = Reg.Leer("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone", "Value");
        var usuario = Reg.Leer("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone", "Value");
        var directiva = Reg.Leer("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsAccessMicrophone");

        string[] partes =
        [
            "sistema=" + (sistema.ExisteValor ? Valores.ATexto(sistema.Valor) : "predeterminado"),
            "usuario=" + (usuario.ExisteValor ? Valores.ATexto(usuario.Valor) : "predeterminado"),
            "directiva=" + (directiva.ExisteValor ? Valores.ATexto(directiva.Valor) : "sin configurar")
        ];
        // Consent is denied when either consent value is the text "Deny" or the policy value reads
        // 2. A missing value never denies.
        bool negado = (sistema.ExisteValor && Valores.ATexto(sistema.Valor) == "Deny") ||
                      (usuario.ExisteValor && Valores.ATexto(usuario.Valor) == "Deny") ||
                      Num(directiva) == 2;

        // Two records: device presence, which is aviso at worst, and app permission, which is
        // falla when denied.
        return
        [
            Chk("audio.microfono", "Micrófono detectado", "audio", capturas > 0 ? "ok" : "aviso",
                $"{capturas} dispositivo(s) de captura activo(s)", "1 o más", "Tu micrófono tiene que aparecer acá", critico: true, comparaValor: true, requiereAdmin: false),
            Chk("audio.permiso-microfono", "Permiso de micrófono para apps", "audio", negado ? "falla" : "ok", string.Join(" · ", partes),
                "permitido", "Discord / CS2 / Valorant necesitan el micrófono", critico: true, comparaValor: true, requiereAdmin: false)
        ];
    }

    private JsonObject Scm()
    {
        // Only service-control events since the last boot are considered.
        var fallos = Sis.EventosScm(Sis.UltimoArranque());
        if (fallos.Count == 0)
            return Chk("sistema.scm", "Servicios que fallan al iniciar", "sistema", "ok", "0 errores desde el arranque", "0", "", requiereAdmin: true);
        // Events with an empty service name still count toward the total but are dropped from the
        // names, which are de-duplicated and sorted case-insensitively. For example, events for
        // "A", "a" and "B" give "3 errores" and "Servicios: A, B".
        var nombres = fallos.Select(e => e.Servicio).Where(s => !string.IsNullOrEmpty(s))
                            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        // Failing services give aviso at most, never falla.
        return Chk("sistema.scm", "Servicios que fallan al iniciar", "sistema", "aviso",
                   fallos.Count == 1 ? "1 error desde el arranque" : $"{fallos.Count} errores desde el arranque", "0",
                   "Servicios: " + string.Join(", ", nombres), requiereAdmin: true);
    }

    private JsonObject CodeIntegrity()
    {
        var ci = Sis.CodeIntegrity();
        // The unreadable case is marked as needing admin, while the readable results below are
        // not.
        if (!ci.Ok) return Chk("seguridad.integridad-codigo", "Integridad de código: sin test signing ni depurador", "seguridad", "na", "no se pudo leer", "ok", ci.Error, requiereAdmin: true);
        // Bits 0x02 and 0x80 of Opciones are read as test signing and debug mode. Bit 0x400 is
        // only shown in the value text and never becomes a problem.
        bool testSign = (ci.Opciones & 0x02) != 0, crashDebug = (ci.Opciones & 0x80) != 0, kmci = (ci.Opciones & 0x400) != 0;
        var problemas = new List<string>();
        if (testSign) problemas.Add("test signing ACTIVO (FACEIT/Vanguard/BattlEye no arrancan)");
        if (crashDebug) problemas.Add("modo debug de integridad de código");
        // Only an explicit true counts here. An unknown KernelDebugger state shows as an empty kd
        // field.
        if (ci.KernelDebugger == true) problemas.Add("depurador de kernel habilitado (BattlEye/Vanguard lo rechazan)");
        // Opciones is printed in hex inside the value, so with comparaValor any bit change is
        // reported, including bits not checked above.
        string valor = $"CI=0x{ci.Opciones:X} testsign={TextoTri(testSign)} debug={TextoTri(crashDebug)} kd={TextoTri(ci.KernelDebugger)} hvci-kmci={TextoTri(kmci)}";
        return problemas.Count > 0
            ? Chk("seguridad.integridad-codigo", "Integridad de código: sin test signing ni depurador", "seguridad", "falla", valor,
                  "sin test signing / sin depurador", string.Join("; ", problemas), critico: true, comparaValor: true, requiereAdmin: false)
            : Chk("seguridad.integridad-codigo", "Integridad de código: sin test signing ni depurador", "seguridad", "ok", valor,
                  "sin test signing / sin depurador", "", critico: true, comparaValor: true, requiereAdmin: false);
    }

    private JsonObject DmaKernel()
    {
        // Calls Sis.CodeIntegrity again on its own, independent of the CodeIntegrity check earlier
        // in the sequence.
        var ci = Sis.CodeIntegrity();
        if (!ci.Ok || ci.DmaGuard is null)
            return Chk("seguridad.dma", "Kernel DMA Protection (IOMMU)", "seguridad", "na", "no se pudo leer", "activa", "Lectura por NtQuerySystemInformation(202), clase no documentada", comparaValor: true, requiereAdmin: false);
        // An inactive DMA protection is only aviso, so Comparar flags it only through a change in
        // the value text.
        return Chk("seguridad.dma", "Kernel DMA Protection (IOMMU)", "seguridad", ci.DmaGuard.Value ? "ok" : "aviso",
                   ci.DmaGuard.Value ? "activa" : "inactiva", "activa", "FACEIT y los torneos de Fortnite exigen IOMMU (se activa en el BIOS)", comparaValor: true, requiereAdmin: false);
    }

    private JsonObject Dep()
    {
        var d = Sis.Dep();
        if (!d.Ok) return Chk("seguridad.dep", "DEP / NX activo", "seguridad", "error", "no se pudo leer", "OptIn", d.Error, critico: true, requiereAdmin: false);
        string politica = d.Politica switch { 0 => "AlwaysOff", 1 => "AlwaysOn", 2 => "OptIn", 3 => "OptOut", _ => "" };
        string valor = "disponible=" + TextoTri(d.Disponible) + " política=" + politica;
        // Only the exact combination of Disponible true and Politica 0 fails. Any other policy,
        // including an unknown one shown as an empty label, counts as ok.
        return (d.Disponible == true && d.Politica == 0)
            ? Chk("seguridad.dep", "DEP / NX activo", "seguridad", "falla", valor, "OptIn (fábrica)",
                  "FACEIT: \"You need to enable DEP\"; Vanguard VAN 9002", critico: true, comparaValor: true, requiereAdmin: false)
            : Chk("seguridad.dep", "DEP / NX activo", "seguridad", "ok", valor, "OptIn (fábrica)", "", critico: true, comparaValor: true, requiereAdmin: false);
    }

    /// <summary>
    /// Only the presence of each value counts, not its content. Each hit adds one line, and the
    /// value reports the number of hits.
    /// </summary>
    private JsonObject Mitigaciones()
    {
        var desvios = new List<string>();
        foreach (var nombre in new[] { "MitigationOptions", "MitigationAuditOptions", "DisableExceptionChainValidation" })
            if (Reg.Leer("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", nombre).ExisteValor)
                desvios.Add($"override de sistema: {nombre} (¿CFG apagado? Vanguard VAN 9002)");
        // Per-program overrides are looked up under the Image File Execution Options subkey named
        // after each executable.
        foreach (var exe in new[] { "vgc.exe", "vgtray.exe", "VALORANT.exe", "VALORANT-Win64-Shipping.exe", "RiotClientServices.exe" })
            if (Reg.Leer("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + exe, "MitigationOptions").ExisteValor)
                desvios.Add($"override por programa: {exe} (Riot pide borrarlo)");
        foreach (var nombre in new[] { "FeatureSettingsOverride", "FeatureSettingsOverrideMask" })
            if (Reg.Leer("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", nombre).ExisteValor)
                desvios.Add($"mitigaciones de CPU tocadas: {nombre}");
        return desvios.Count > 0
            ? Chk("seguridad.mitigaciones", "Mitigaciones de exploits en \"Usar predeterminado\"", "seguridad", "aviso",
                  $"{desvios.Count} desvío(s)", "sin overrides", string.Join("; ", desvios), comparaValor: true, requiereAdmin: false)
            : Chk("seguridad.mitigaciones", "Mitigaciones de exploits en \"Usar predeterminado\"", "seguridad", "ok", "sin overrides", "sin overrides", "", comparaValor: true, requiereAdmin: false);
    }

    private JsonObject BlocklistDrivers()
    {
        var r = Reg.Leer("HKLM", @"SYSTEM\CurrentControlSet\Control\CI\Config", "VulnerableDriverBlocklistEnable");
        // Only an explicit 0 fails. A missing value is ok and shown as "predeterminada
        // (encendida)". An existing but unconvertible value gives a null from Num, is also ok, and
        // is shown as "encendida".
        return Num(r) == 0
            ? Chk("seguridad.blocklist-drivers", "Lista de bloqueo de drivers vulnerables", "seguridad", "falla", "apagada",
                  "encendida (fábrica)", "Apagada a mano o por un debloater (hay juegos con Easy Anti-Cheat que dejan de abrir)", comparaValor: true, requiereAdmin: false)
            : Chk("seguridad.blocklist-drivers", "Lista de bloqueo de drivers vulnerables", "seguridad", "ok",
                  r.ExisteValor ? "encendida" : "predeterminada (encendida)", "encendida (fábrica)", "", comparaValor: true, requiereAdmin: false);
    }

    private JsonObject CertificadosRaiz()
    {
        var r = NumHklm(@"SOFTWARE\Policies\Microsoft\SystemCertificates\AuthRoot", "DisableRootAutoUpdate");
        // Only a value of exactly 1 fails. A missing or unreadable value is reported as enabled.
        return r == 1
            ? Chk("seguridad.certificados-raiz", "Actualización automática de certificados raíz", "seguridad", "falla", "deshabilitada",
                  "habilitada", "FACEIT falla con certificados raíz viejos; la RTLFB lo apaga (regla 4.1)", critico: true, comparaValor: true, requiereAdmin: false)
            : Chk("seguridad.certificados-raiz", "Actualización automática de certificados raíz", "seguridad", "ok", "habilitada", "habilitada", "", critico: true, comparaValor: true, requiereAdmin: false);
    }

    private JsonObject TareasCriticas()
    {
        var fallos = new List<string>();
        int visibles = 0;
        // Tasks that cannot be found are skipped and do not count as failures.
        foreach (var (carpeta, nombre) in new[]
        {
            (@"\Microsoft\Windows\PI\", "Secure-Boot-Update"),
            (@"\Microsoft\Windows\TPM\", "Tpm-Maintenance"),
            (@"\Microsoft\Windows\Time Synchronization\", "SynchronizeTime")
        })
        {
            var t = Ses.Sistema.Tareas.Leer(carpeta, nombre);
            // A task that is not found does not raise the visible count, so the "{visibles}
            // habilitadas" text shows only the tasks found. For example, with two of three found
            // and enabled, it reads "2 habilitadas".
            if (t is null) continue;
            visibles++;
            if (!t.Habilitada) fallos.Add(carpeta + nombre);
        }
        // When none of the tasks is found, the result is na instead of falla.
        if (visibles == 0) return Chk("arranque.tareas-criticas", "Tareas de Secure Boot, TPM y hora habilitadas", "arranque", "na", "no encontradas", "habilitadas", "", comparaValor: true, requiereAdmin: false);
        return fallos.Count > 0
            ? Chk("arranque.tareas-criticas", "Tareas de Secure Boot, TPM y hora habilitadas", "arranque", "falla", "deshabilitadas: " + string.Join(", ", fallos),
                  "habilitadas", "Secure-Boot-Update instala los certificados 2023 (los de 2011 vencen en 2026)", critico: true, comparaValor: true, requiereAdmin: false)
            : Chk("arranque.tareas-criticas", "Tareas de Secure Boot, TPM y hora habilitadas", "arranque", "ok", $"{visibles} habilitadas", "habilitadas", "", critico: true, comparaValor: true, requiereAdmin: false);
    }

    private JsonObject ParchesRecientes()
    {
        var hf = Sis.HotfixRecientes();
        if (hf.Count == 0) return Chk("actualizaciones.parches-recientes", "Parches de seguridad al día", "actualizaciones", "na", "sin datos", "≤ 45 días", "", requiereAdmin: false);
        // Takes the first entry as the latest patch, with no sorting here, and truncates the
        // elapsed days. For example, 45.9 days gives 45, which is ok, and 46 gives aviso.
        int dias = (int)(DateTime.Now - hf[0].Fecha).TotalDays;
        string valor = $"último: {hf[0].Id} hace {dias} días";
        return dias > 45
            ? Chk("actualizaciones.parches-recientes", "Parches de seguridad al día", "actualizaciones", "aviso", valor, "≤ 45 días",
                  "FACEIT corta con \"missing important Windows security updates\" (umbral propio, FACEIT no publica uno)", requiereAdmin: false)
            : Chk("actualizaciones.parches-recientes", "Parches de seguridad al día", "actualizaciones", "ok", valor, "≤ 45 días", "", requiereAdmin: false);
    }

    private JsonObject MeasuredBoot()
    {
        var logs = Sis.LogsMeasuredBoot();
        // A null list means the logs could not be read and gives na. An empty list means none were
        // found and gives aviso, so the two cases must stay distinct.
        if (logs is null) return Chk("arranque.measuredboot", "Logs de Measured Boot presentes", "arranque", "na", "no se pudo leer", "presentes", "Hace falta administrador", requiereAdmin: true);
        if (logs.Count == 0) return Chk("arranque.measuredboot", "Logs de Measured Boot presentes", "arranque", "aviso", "no hay", "presentes", "EAC (torneos de Fortnite): \"Measured bootlog not found\". No borrar C:\\Windows\\Logs\\MeasuredBoot", requiereAdmin: true);
        // The first entry is shown as the newest log.
        return Chk("arranque.measuredboot", "Logs de Measured Boot presentes", "arranque", "ok", $"{logs.Count} (último {Bisturi.Nucleo.Interfaz.FechasVisibles.DiaHora(logs[0].Fecha)})", "presentes", "", requiereAdmin: true);
    }

    private JsonObject Esp()
    {
        var esp = Sis.Esp();
        if (!esp.Ok || esp.Particiones.Count == 0) return Chk("arranque.esp", "Espacio libre en la partición EFI", "arranque", "na", "no se pudo leer", "≥ 20 MB libres", esp.Error, requiereAdmin: true);
        // The partition with the least free space decides the state. For example, partitions with
        // 19 MB and 80 MB free give aviso.
        var menor = esp.Particiones.OrderBy(p => p.LibreMB).First();
        // The value lists every partition, so a change on any disk is reported by Comparar.
        string valor = string.Join(" · ", esp.Particiones.Select(p => $"disco {p.Disco}: {p.LibreMB} MB libres de {p.TamMB}"));
        return menor.LibreMB < 20
            ? Chk("arranque.esp", "Espacio libre en la partición EFI", "arranque", "aviso", valor, "≥ 20 MB libres",
                  "Una acumulativa de 2026 falló con 0x800f0922 por falta de espacio en la ESP (con dual boot la comparten todos los sistemas)", requiereAdmin: true)
            : Chk("arranque.esp", "Espacio libre en la partición EFI", "arranque", "ok", valor, "≥ 20 MB libres", "", requiereAdmin: true);
    }

    /// <summary>
    /// Each of the two steps adds exactly one record, from either its result or one of its handled
    /// exceptions. Other exception types leave this method and are not caught in Leer either.
    /// </summary>
    private List<JsonObject> Profundo()
    {
        var salida = new List<JsonObject>();
        Ses.Log.Info("Chequeo profundo: DISM /ScanHealth (puede tardar varios minutos)...");
        try
        {
            // The /English switch keeps the output in English so the phrase matching below works.
            // The same 1800 limit is passed to both runs.
            var r = Ses.Sistema.Procesos.Ejecutar(RutaSistema("dism.exe"), ["/Online", "/Cleanup-Image", "/ScanHealth", "/English"], 1800);
            // The phrases are tested in order and the first match wins. Output matching none of
            // them is "desconocido".
            string res = r.Salida.Contains("No component store corruption detected", StringComparison.Ordinal) ? "sano"
                : r.Salida.Contains("component store is repairable", StringComparison.Ordinal) ? "reparable"
                : r.Salida.Contains("not repairable", StringComparison.Ordinal) ? "irreparable" : "desconocido";
            // "sano" is ok, "desconocido" is aviso, and both repairable and irreparable are falla.
            // The exit code only appears in the detail text.
            salida.Add(Chk("integridad.dism", "Almacén de componentes sano (DISM)", "integridad", res == "sano" ? "ok" : (res == "desconocido" ? "aviso" : "falla"), res, "sano", $"código {r.ExitCode}", critico: true, comparaValor: true));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.IOException) { salida.Add(Chk("integridad.dism", "Almacén de componentes sano (DISM)", "integridad", "error", "excepción", "sano", ex.Message, critico: true)); }
        Ses.Log.Info("Chequeo profundo: sfc /verifyonly...");
        try
        {
            // The sfc output is not parsed. Its exit code alone decides between ok for 0 and aviso
            // for anything else.
            var r = Ses.Sistema.Procesos.Ejecutar(RutaSistema("sfc.exe"), ["/verifyonly"], 1800);
            salida.Add(Chk("integridad.sfc", "Archivos del sistema (sfc /verifyonly)", "integridad", r.ExitCode == 0 ? "ok" : "aviso", $"código {r.ExitCode}", "código 0", "Detalle en %windir%\\Logs\\CBS\\CBS.log", comparaValor: true));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.IOException) { salida.Add(Chk("integridad.sfc", "Archivos del sistema (sfc /verifyonly)", "integridad", "error", "excepción", "código 0", ex.Message)); }
        return salida;
    }

    /// <summary>
    /// Falls back to C:\Windows when SystemRoot is unset and builds the path by plain concatenation
    /// under System32.
    /// </summary>
    static string RutaSistema(string exe) => (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows") + @"\System32\" + exe;
}
