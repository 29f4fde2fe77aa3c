using System.Globalization;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Arranque;

/// <summary>
/// Lo que arranca con Windows desde el Registro (Run) y desde las carpetas Inicio. Apagar una
/// entrada es lo mismo que hacerlo en el Administrador de tareas: se marca en
/// <c>StartupApproved</c>, no se borra nada, y Bisturí recuerda lo que apagó para volver a
/// prenderlo.
/// </summary>
public sealed class ServicioArranque
{
    private const string Aprobados = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>Cuántos arranques se promedian.</summary>
    private const int ArranquesMedidos = 10;

    /// <summary>
    /// De dónde sale una entrada: la colmena, la subclave de StartupApproved que la prende o la
    /// apaga y la clave Run que la lista (null si sale de una carpeta Inicio).
    /// </summary>
    private sealed record Fuente(string Hive, string Aprobado, string? ClaveRun)
    {
        /// <summary>El origen que se muestra y que encabeza el id, p. ej. <c>HKCU\Run</c>.</summary>
        public string Origen => Hive + "\\" + Aprobado;
    }

    private static readonly Fuente[] Fuentes =
    [
        new("HKCU", "Run", Run),
        new("HKLM", "Run", Run),
        new("HKLM", "Run32", Run32),
        new("HKCU", "StartupFolder", null),
        new("HKLM", "StartupFolder", null),
    ];

    // Lo que delata a cada categoría en el nombre, el comando o el editor (en minúsculas).
    private static readonly string[] AntiCheat =
        ["easyanticheat", "battleye", "vanguard", "vgtray", "faceit", "punkbuster", "xigncode", "nprotect", "gameguard", "ricochet", "anticheat", "anti-cheat"];
    private static readonly string[] Seguridad =
        ["securityhealth", "windows defender", "msmpeng", "avast", "avg technologies", "avira", "bitdefender", "eset,", "egui.exe", "kaspersky", "mcafee", "norton", "symantec", "malwarebytes", "sophos", "trend micro", "webroot", "f-secure", "panda security", "antivirus"];
    private static readonly string[] Controlador =
        ["realtek", "synaptics", "elan microelectronics", "etdctrl", "intel corporation", "igfx", "nvidia", "advanced micro devices", "radeon", "dolby", "waves audio", "maxxaudio", "conexant", "cirrus logic", "alps alpine", "alps electric", "broadcom", "qualcomm", "mediatek", "bluetooth", "touchpad"];
    // Programas de Microsoft que se apagan como cualquier otro: no son piezas de Windows.
    private static readonly string[] DeMicrosoftComunes = ["onedrive", "teams", "msedge", "skype"];

    private readonly SistemaWindows _sistema;
    private readonly IArranqueSistema _arranque;
    private readonly Rutas _rutas;
    private readonly Bitacora _log;

    public ServicioArranque(SistemaWindows sistema, IArranqueSistema arranque, Rutas rutas, Bitacora log)
    {
        _sistema = sistema;
        _arranque = arranque;
        _rutas = rutas;
        _log = log;
    }

    /// <summary>Las entradas que Bisturí apagó, para volver a prenderlas.</summary>
    private string RutaPropios => Path.Combine(_rutas.Estado, "arranque.json");

    /// <summary>Todo lo que arranca, el tiempo del último arranque y lo que Bisturí apagó y sigue apagado.</summary>
    public Task<InformeArranque> InformeAsync() => Task.Run(() =>
    {
        var entradas = Leer();
        var apagadas = entradas.Where(e => !e.Prendido).Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only what is still off counts: an entry switched back on by hand leaves the list.
        var propios = LeerPropios().Where(p => apagadas.Contains(p.Id)).ToList();
        return new InformeArranque(entradas, TiempoDeArranque(), propios);
    });

    public Task<CambioArranque> CambiarAsync(string id, bool prender) => Task.Run(() => Cambiar(id, prender));

    /// <summary>Vuelve a prender lo que apagó Bisturí; lo que falla queda anotado para otro intento.</summary>
    public Task<VueltaArranque> VolverAPrenderAsync() => Task.Run(() =>
    {
        var propios = LeerPropios();
        var entradas = Leer().ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
        int prendidos = 0, yaEstaban = 0, fallaron = 0;
        foreach (var p in propios)
        {
            // An entry that is gone or already on counts as unchanged and is not retried.
            if (!entradas.TryGetValue(p.Id, out var e) || e.Prendido)
                yaEstaban++;
            else if (Cambiar(p.Id, prender: true).Ok)
                prendidos++;
            else
                fallaron++;
        }
        // The record is emptied only when nothing failed, so a later run can retry the rest.
        if (fallaron == 0)
            GuardarPropios([]);
        return new VueltaArranque(prendidos, yaEstaban, fallaron, propios.Count);
    });

    /// <summary>Los últimos arranques que midió Windows; null si todavía no midió ninguno.</summary>
    public TiempoArranque? TiempoDeArranque()
    {
        var eventos = _arranque.EventosArranque(ArranquesMedidos);
        if (eventos.Count == 0) return null;
        var ultimo = eventos.MaxBy(e => e.Fecha)!;
        return new TiempoArranque((int)ultimo.BootTimeMs, (int)eventos.Average(e => e.BootTimeMs), ultimo.Fecha, eventos.Count);
    }

    /// <summary>Si hay algo que volver a prender con estos permisos: lo de todos los usuarios pide administrador.</summary>
    public static bool PuedeVolver(ApagadoPorBisturi[] propios, bool admin)
        => propios.Any(p => admin || !p.Id.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>12400 → "12,4 s"; 83000 → "1 min 23 s".</summary>
    public static string FormatoDuracion(int ms)
    {
        if (ms < 60_000)
            return (ms / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + " s";
        int segundos = ms / 1000;
        return $"{segundos / 60} min {segundos % 60} s";
    }

    public static string TextoOrigen(string origen, Traductor t) => origen switch
    {
        @"HKCU\Run" => t("arranque.o.run", "Registro, solo tu usuario"),
        @"HKLM\Run" or @"HKLM\Run32" => t("arranque.o.runtodos", "Registro, todos los usuarios"),
        @"HKCU\StartupFolder" => t("arranque.o.carpeta", "Carpeta Inicio de tu usuario"),
        @"HKLM\StartupFolder" => t("arranque.o.carpetatodos", "Carpeta Inicio de todos los usuarios"),
        _ => origen,
    };

    public static string TextoError(string error, Traductor t) => error switch
    {
        "no-existe" => t("arranque.e.noexiste", "Ya no está: la quitó otro programa o se desinstaló."),
        "permiso" => t("arranque.e.permiso", "Hace falta abrir Bisturí como administrador para cambiar esto."),
        "protegida" => t("arranque.e.protegida", "Bisturí no apaga esto: es de la seguridad de tu PC o lo necesita un juego."),
        _ => t("arranque.e.fallo", "No se pudo cambiar. El detalle quedó en el registro de Bisturí."),
    };

    /// <summary>
    /// Qué es lo que arranca: "anticheat", "seguridad", "controlador", "windows" (de Microsoft) o
    /// "comun". Se mira en ese orden, así la seguridad de Windows cuenta como seguridad.
    /// </summary>
    public static string Categoria(string nombre, string accion, string autor)
    {
        var todo = (nombre + " " + accion + " " + autor).ToLowerInvariant();
        if (AntiCheat.Any(todo.Contains)) return "anticheat";
        if (Seguridad.Any(todo.Contains)) return "seguridad";
        if (Controlador.Any(todo.Contains)) return "controlador";
        if (todo.Contains("microsoft") && !DeMicrosoftComunes.Any(todo.Contains)) return "windows";
        return "comun";
    }

    private CambioArranque Cambiar(string id, bool prender)
    {
        var e = Leer().FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (e is null)
            return new CambioArranque(false, id, prender, "no-existe", "La entrada ya no existe.");
        if (!e.Cambiable)
            return new CambioArranque(false, id, prender, "protegida", "Bisturí no cambia esta entrada.");
        try
        {
            _sistema.Registro.Escribir(e.Hive, Aprobados + "\\" + AprobadoDe(e), e.NombreRegistro, "Binary", MarcaAprobado(prender, DateTime.Now));
            var propios = LeerPropios();
            propios.RemoveAll(p => p.Id.Equals(e.Id, StringComparison.OrdinalIgnoreCase));
            if (!prender)
                propios.Add(new ApagadoPorBisturi(e.Id, e.Nombre, Reloj.Ahora()));
            GuardarPropios(propios);
            _log.Info((prender ? "Arranque: se prendió " : "Arranque: se apagó ") + e.Id);
            return new CambioArranque(true, e.Id, prender, "", "");
        }
        catch (UnauthorizedAccessException ex)
        {
            _log.Aviso("Sin permiso para cambiar el arranque de " + e.Id + ": " + ex.Message);
            return new CambioArranque(false, e.Id, prender, "permiso", "Hace falta ejecutar Bisturí como administrador.");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Security.SecurityException)
        {
            _log.Aviso("No se pudo cambiar el arranque de " + e.Id + ": " + ex.Message);
            return new CambioArranque(false, e.Id, prender, "fallo", ex.Message);
        }
    }

    /// <summary>La subclave de StartupApproved de la entrada: lo que va después de la colmena en su origen.</summary>
    private static string AprobadoDe(EntradaArranque e) => e.Origen[(e.Hive.Length + 1)..];

    /// <summary>
    /// El valor de StartupApproved como lo escribe el Administrador de tareas: 02 prendida;
    /// 03 apagada, con la hora del apagado (FILETIME) en los bytes 4 a 11.
    /// </summary>
    private static byte[] MarcaAprobado(bool prender, DateTime ahora)
    {
        var marca = new byte[12];
        marca[0] = prender ? (byte)0x02 : (byte)0x03;
        if (!prender)
            BitConverter.GetBytes(ahora.ToFileTime()).CopyTo(marca, 4);
        return marca;
    }

    private List<EntradaArranque> Leer()
    {
        var entradas = new List<EntradaArranque>();
        var carpetas = _arranque.CarpetasInicio();
        foreach (var f in Fuentes)
        {
            if (f.ClaveRun is not null)
            {
                foreach (var v in _arranque.LeerRun(f.Hive, f.ClaveRun))
                {
                    var exe = Ejecutable(v.Valor);
                    entradas.Add(Entrada(f, v.Nombre, v.Nombre, v.Valor, exe, "run", exe.Length > 0 && _arranque.ExisteArchivo(exe)));
                }
                continue;
            }
            var carpeta = f.Hive == "HKCU" ? carpetas.Usuario : carpetas.Todos;
            foreach (var a in _arranque.ArchivosInicio(carpeta))
            {
                // A shortcut points at its target; one whose target cannot be read is taken as
                // present, since the file itself is there.
                var destino = a.Ruta.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? _arranque.DestinoAcceso(a.Ruta) : a.Ruta;
                entradas.Add(Entrada(f, Path.GetFileNameWithoutExtension(a.Nombre), a.Nombre, destino ?? a.Ruta, destino ?? "",
                    "carpeta", destino is null || _arranque.ExisteArchivo(destino)));
            }
        }
        // Entries that start come first, then by name ignoring case.
        return [.. entradas.OrderByDescending(e => e.Prendido).ThenBy(e => e.Nombre, StringComparer.CurrentCultureIgnoreCase)];
    }

    private EntradaArranque Entrada(Fuente f, string nombre, string nombreRegistro, string comando, string exe, string tipo, bool existe)
    {
        var editor = exe.Length > 0 ? _arranque.EditorArchivo(exe) : "";
        var (prendido, apagadoEl) = Aprobado(f, nombreRegistro);
        var categoria = Categoria(nombre, comando, editor);
        // Security and anti-cheat entries are shown but get no switch.
        bool cambiable = categoria is not ("anticheat" or "seguridad");
        return new EntradaArranque(f.Origen + "\\" + nombreRegistro, nombre, nombreRegistro, comando, exe, editor,
            f.Origen, f.Hive, tipo, prendido, apagadoEl, existe, categoria, cambiable);
    }

    /// <summary>Si la entrada arranca según StartupApproved, y desde cuándo está apagada si se sabe.</summary>
    private (bool Prendido, DateTime? ApagadoEl) Aprobado(Fuente f, string nombreRegistro)
    {
        var l = _sistema.Registro.Leer(f.Hive, Aprobados + "\\" + f.Aprobado, nombreRegistro);
        // No mark means it starts; an even first byte (02, 06) means on, an odd one means off.
        if (!l.ExisteValor || l.Valor is not byte[] { Length: > 0 } marca || (marca[0] & 1) == 0)
            return (true, null);
        long hora = marca.Length >= 12 ? BitConverter.ToInt64(marca, 4) : 0;
        return (false, hora > 0 ? DateTime.FromFileTime(hora) : null);
    }

    /// <summary>
    /// El ejecutable de un comando de Run: lo entre comillas, o hasta el primer ".exe", o la
    /// primera palabra; sin carpeta se busca en las de ejecutables. Vacío si no se encuentra.
    /// </summary>
    private string Ejecutable(string comando)
    {
        var c = comando.Trim();
        string exe;
        if (c.StartsWith('"'))
        {
            int cierre = c.IndexOf('"', 1);
            exe = cierre > 0 ? c[1..cierre] : c[1..];
        }
        else
        {
            int fin = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            exe = fin > 0 ? c[..(fin + 4)] : c.Split(' ', 2)[0];
        }
        exe = Environment.ExpandEnvironmentVariables(exe);
        if (exe.Length == 0 || Path.IsPathRooted(exe)) return exe;
        var nombre = Path.HasExtension(exe) ? exe : exe + ".exe";
        return _arranque.CarpetasDeEjecutables().Select(d => Path.Combine(d, nombre)).FirstOrDefault(_arranque.ExisteArchivo) ?? "";
    }

    private List<ApagadoPorBisturi> LeerPropios()
    {
        // A missing, empty or unreadable file is an empty list rather than an error.
        try
        {
            if (!File.Exists(RutaPropios)) return [];
            return [.. (Json.LeerArchivo(RutaPropios) as JsonArray ?? [])
                .Where(n => n.Cad("id").Length > 0)
                .Select(n => new ApagadoPorBisturi(n.Cad("id"), n.Cad("nombre"), n.Cad("fecha")))];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _log.Detalle("arranque.json ilegible: " + ex.Message);
            return [];
        }
    }

    private void GuardarPropios(IEnumerable<ApagadoPorBisturi> propios)
    {
        try
        {
            var lista = new JsonArray();
            foreach (var p in propios)
                lista.Add(new JsonObject { ["id"] = p.Id, ["nombre"] = p.Nombre, ["fecha"] = p.Fecha });
            Json.EscribirArchivo(RutaPropios, lista);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Detalle("No se pudo guardar arranque.json: " + ex.Message);
        }
    }
}
