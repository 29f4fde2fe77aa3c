/*
 * Reads and changes Windows gaming settings through a registry wrapper, powercfg and the file
 * system, and keeps a list of per-game profiles in a JSON file. The global flip-model switch and
 * the per-exe GPU preference share one format: semicolon-separated "key=value;" strings under the
 * DirectX user GPU preferences key. ParsearPares reads these strings, and MezclarPar edits one key
 * while keeping the other pairs. Listar merges saved profiles from juegos.json with games found in
 * Steam library manifests, Epic manifests and fixed Riot paths, then reads each exe's current GPU,
 * Power Throttling and IFEO CPU priority state. GuardarPerfil applies all three settings and then
 * records the exe, and QuitarPerfil calls it with defaults before removing the entry. Diagnosticar
 * builds separate checks from registry values, the active power plan, free space on the system
 * drive and process memory, and tags each one "ok", "aviso" or "falla".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Juegos;

/// <summary>
/// Servicio de "Gamer Lab": ventana optimizada global para juegos en ventana sin bordes
/// (DX10/DX11 flip-model, requerido para VRR/Auto HDR), GPU preferida y apagado de
/// Power Throttling por juego, prioridad de CPU por Image File Execution Options,
/// catálogo de juegos instalados detectados en Steam/Epic/Riot y diagnóstico
/// del sistema para sacarle jugo.
/// </summary>
public sealed partial class ServicioJuegos
{
    /// <summary>
    /// Registry, process and power-plan access all go through _sistema; _rutas supplies the state
    /// folder and _log receives warnings and details.
    /// </summary>
    private readonly SistemaWindows _sistema;
    private readonly Rutas _rutas;
    private readonly Bitacora _log;

    // Ruta de registro de la ventana optimizada global.
    public const string RutaDirectX = @"Software\Microsoft\DirectX\UserGpuPreferences";

    // Valor global de preferencias de gráficas (REG_SZ) donde DirectX lee los pares "clave=valor;".
    public const string ValorGlobalDirectX = "DirectXUserGlobalSettings";

    // Modo de Juego de Windows (desde Win 10 2004): HKCU\Software\Microsoft\GameBar\AutoGameModeEnabled.
    public const string RutaGameBar = @"Software\Microsoft\GameBar";

    // Game DVR (grabación en segundo plano): opt-out del usuario y de la política de sistema.
    public const string RutaGameDvr = @"System\GameConfigStore";
    public const string RutaPoliticaDvr = @"SOFTWARE\Policies\Microsoft\Windows\GameDVR";

    // Programación de GPU acelerada (HAGS): DWORD HwSchMode bajo GraphicsDrivers.
    public const string RutaHags = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    // Image File Execution Options: prioridad de CPU por ejecutable
    // (HKLM\...\Image File Execution Options\<exe>\PerfOptions\CpuPriorityClass).
    public const string RutaIfeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    public ServicioJuegos(SistemaWindows sistema, Rutas rutas, Bitacora log)
    {
        _sistema = sistema; _rutas = rutas; _log = log;
    }

    /// <summary>
    /// juegos.json maps each saved exe path to its display label.
    /// </summary>
    private string RutaEstado => Path.Combine(_rutas.Estado, "juegos.json");
    /// <summary>
    /// powercfg is run by its full path in the system directory.
    /// </summary>
    private static string Powercfg => Path.Combine(Environment.SystemDirectory, "powercfg.exe");

    // ---------------- Ventana optimizada (HKCU\...\DirectX\UserGpuPreferences) ----------------

    // Control global: par SwapEffectUpgradeEnable=1 dentro de "DirectXUserGlobalSettings".
    public bool LeerVentanaOptimizada()
    {
        // A missing value means the switch was never set, and it is reported as off.
        var lectura = _sistema.Registro.Leer("HKCU", RutaDirectX, ValorGlobalDirectX);
        if (!lectura.ExisteValor)
        {
            return false;
        }
        var pares = ParsearPares(lectura.Valor?.ToString() ?? "");
        // The key lookup ignores case because ParsearPares builds an OrdinalIgnoreCase dictionary,
        // but the trimmed value must be exactly "1"; a value such as "01" or "true" reads as off.
        return pares.TryGetValue("SwapEffectUpgradeEnable", out var valor) && valor == "1";
    }

    public void FijarVentanaOptimizada(bool activar)
    {
        // The current string is read first so MezclarPar can replace only SwapEffectUpgradeEnable
        // and keep any other pairs stored in the same value.
        var lectura = _sistema.Registro.Leer("HKCU", RutaDirectX, ValorGlobalDirectX);
        var actual = lectura.ExisteValor ? (lectura.Valor?.ToString() ?? "") : "";
        // Disabling writes the pair as "=0" rather than removing it.
        var texto = MezclarPar(actual, "SwapEffectUpgradeEnable", activar ? "1" : "0");
        // The value is always rewritten as REG_SZ, even when the pair already holds the requested
        // state.
        _sistema.Registro.Escribir("HKCU", RutaDirectX, ValorGlobalDirectX, "String", texto);
    }

    /// <summary>
    /// Splits on ';' with empty entries dropped and pieces trimmed, then on the first '='. Pieces
    /// without '=' or starting with '=' are ignored, and later duplicates overwrite earlier ones:
    /// "A=1; =x;B=2;C;a=3" yields A→3 and B→2.
    /// </summary>
    public static Dictionary<string, string> ParsearPares(string texto)
    {
        var pares = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parte in texto.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var signo = parte.IndexOf('=');
            if (signo > 0)
            {
                // Only the first '=' splits, so a value may contain '=' itself: "K=a=b" gives
                // K→"a=b".
                pares[parte[..signo].Trim()] = parte[(signo + 1)..].Trim();
            }
        }
        return pares;
    }

    /// <summary>Reescribe un par "clave=valor" en una cadena; si valor es null lo borra; conserva el resto y agrega el par si falta.</summary>
    public static string MezclarPar(string textoActual, string clave, string? valor)
    {
        // Pairs keep their original order, so rewriting one key does not reorder the rest of the
        // value.
        var lista = new List<(string clave, string valor)>();
        var encontrado = false;
        foreach (var parte in textoActual.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var signo = parte.IndexOf('=');
            if (signo > 0)
            {
                var claveParte = parte[..signo].Trim();
                var valorParte = parte[(signo + 1)..].Trim();
                // The key match ignores case, and the replacement is stored with the caller's
                // spelling of the key: editing "gpupreference=1;" with "GpuPreference" and "2"
                // gives "GpuPreference=2;".
                if (claveParte.Equals(clave, StringComparison.OrdinalIgnoreCase))
                {
                    encontrado = true;
                    // Each occurrence of the key is replaced in place, or dropped when valor is
                    // null, so a key that is listed twice stays listed twice with the new value.
                    if (valor != null)
                    {
                        lista.Add((clave, valor));
                    }
                    continue;
                }
                lista.Add((claveParte, valorParte));
            }
        }
        // The pair is appended at the end only when the key was absent; with a null value and an
        // absent key, the text only loses malformed pieces and extra spaces.
        if (!encontrado && valor != null)
        {
            lista.Add((clave, valor));
        }
        // The string is rebuilt with a trailing ';'. An empty result returns "" so callers can
        // tell that nothing is left. Example: ("A=1;B=2", "A", null) gives "B=2;".
        return lista.Count == 0 ? "" : string.Join(';', lista.Select(x => x.clave + "=" + x.valor)) + ";";
    }

    // ---------------- Juegos: perfiles guardados + detección de instalaciones ----------------

    public IReadOnlyList<PerfilJuego> Listar()
    {
        // powercfg is queried once for the whole list, and each game is then checked against the
        // returned set instead of running powercfg for every exe.
        var sinThrottling = LeerSinPowerThrottling();
        var guardados = LeerGuardados();

        // 1) Lo que ya tiene optimizaciones guardadas (visible aunque se haya movido el juego).
        var mapa = new Dictionary<string, (string Nombre, string Origen, bool Guardado)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (exe, nombre) in guardados)
        {
            // Saved entries go in first, so a game that is both saved and detected keeps the
            // origin "manual", its saved label and Guardado=true.
            mapa[exe] = (nombre, "manual", true);
        }

        // 2) Lo instalado en Steam/Epic/Riot que todavía no tiene perfil.
        foreach (var instalado in DetectarJuegosInstalados())
        {
            // Keys compare without case, so a detected path that differs from a saved one only in
            // case does not create a second entry.
            if (!mapa.ContainsKey(instalado.Exe))
            {
                mapa[instalado.Exe] = (instalado.Nombre, instalado.Origen, false);
            }
        }

        var lista = new List<PerfilJuego>(mapa.Count);
        foreach (var (exe, met) in mapa)
        {
            // State is read live from the registry for every entry, so the list also reflects
            // changes made outside this service.
            var gpuAlta = LeerGpuAlta(exe);
            var throttlingApagado = sinThrottling.Contains(exe);
            // IFEO is keyed by file name only, so two games with the same exe name in different
            // folders show the same CPU priority.
            var prioridad = LeerPrioridadCpu(NombreArchivo(exe));
            lista.Add(new PerfilJuego(met.Nombre, exe, met.Origen, gpuAlta, throttlingApagado, prioridad, met.Guardado));
        }

        // Entries whose TieneOptimizaciones is true sort first, then by name using the current
        // culture and ignoring case.
        return lista
            .OrderByDescending(x => x.TieneOptimizaciones)
            .ThenBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Aplica y guarda el perfil de un juego: GPU alta, Power Throttling off y prioridad de CPU.</summary>
    public void GuardarPerfil(string nombre, string rutaExe, bool gpuAlta, bool sinPowerThrottling, PrioridadJuego prioridadCpu)
    {
        // A blank path is rejected before anything touches the registry or powercfg.
        if (string.IsNullOrWhiteSpace(rutaExe))
        {
            throw new ArgumentException("Falta la ruta del ejecutable.", nameof(rutaExe));
        }
        // Surrounding spaces and quotes are stripped, so a path pasted inside quotes is stored
        // under the same key that the registry and juegos.json use.
        var ruta = rutaExe.Trim().Trim('"');
        // A blank name falls back to the file name without extension: "C:\Games\Foo.exe" gives
        // "Foo".
        var etiqueta = string.IsNullOrWhiteSpace(nombre) ? Path.GetFileNameWithoutExtension(ruta) : nombre.Trim();

        // GPU preferida: par "GpuPreference=2" (alta) sobre la ruta del exe en DirectXUserGpuPreferences.
        var lectura = _sistema.Registro.Leer("HKCU", RutaDirectX, ruta);
        var actual = lectura.ExisteValor ? (lectura.Valor?.ToString() ?? "") : "";
        // Passing null when gpuAlta is false removes GpuPreference but keeps any other pairs in
        // that exe's value.
        var texto = MezclarPar(actual, "GpuPreference", gpuAlta ? "2" : null);
        // An empty result means no pairs remain. The value is deleted if it existed, and nothing
        // is written if it never did, so turning the GPU option off for an unknown exe leaves no
        // empty value behind.
        if (texto.Length > 0)
        {
            _sistema.Registro.Escribir("HKCU", RutaDirectX, ruta, "String", texto);
        }
        else if (lectura.ExisteValor)
        {
            _sistema.Registro.Borrar("HKCU", RutaDirectX, ruta);
        }

        // Power Throttling por juego: powercfg /powerthrottling disable|reset /path "<exe>".
        try
        {
            // Unchecking uses reset instead of writing an explicit setting for the exe.
            var accion = sinPowerThrottling ? "disable" : "reset";
            var r = _sistema.Procesos.Ejecutar(Powercfg, new[] { "/powerthrottling", accion, "/path", ruta }, 20, false, 5000);
            // A non-zero exit, or a failure to start powercfg, is only logged; the GPU change
            // already written and the CPU priority and save steps that follow still run.
            if (r.ExitCode != 0)
            {
                _log.Aviso($"powercfg /powerthrottling {accion} devolvió {r.ExitCode} para {ruta}");
            }
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException)
        {
            _log.Aviso("No se pudo ejecutar powercfg /powerthrottling: " + ex.Message);
        }

        // Prioridad de CPU por IFEO (CpuPriorityClass): Normal(2)/Alta(3)/Arriba de lo normal(6).
        var nombreExe = NombreArchivo(ruta);
        // The IFEO key uses only the file name, so the priority applies to every exe with that
        // name, wherever it is.
        var ifeo = $@"{RutaIfeo}\{nombreExe}\PerfOptions";
        if (prioridadCpu == PrioridadJuego.Alta || prioridadCpu == PrioridadJuego.ArribaDeNormal)
        {
            // The enum's integer is written straight as the DWORD, so it must match the codes
            // LeerPrioridadCpu maps back: 3 for Alta and 6 for ArribaDeNormal.
            _sistema.Registro.Escribir("HKLM", ifeo, "CpuPriorityClass", "DWord", (uint)(int)prioridadCpu);
        }
        else
        {
            // Normal is stored as the absence of the value, not as a written 2; reading first
            // avoids deleting a value that does not exist.
            if (_sistema.Registro.Leer("HKLM", ifeo, "CpuPriorityClass").ExisteValor)
            {
                _sistema.Registro.Borrar("HKLM", ifeo, "CpuPriorityClass");
            }
            // PerfOptions and then the exe's key are removed only when empty, child before parent,
            // so other IFEO settings under the same exe are kept.
            _sistema.Registro.BorrarClaveSiVacia("HKLM", ifeo);
            _sistema.Registro.BorrarClaveSiVacia("HKLM", $@"{RutaIfeo}\{nombreExe}");
        }

        // The profile is recorded only after all settings are applied; an exception from an
        // earlier registry step leaves juegos.json unchanged.
        var guardados = LeerGuardados();
        guardados[ruta] = etiqueta;
        GuardarLista(guardados);
    }

    /// <summary>Quita el perfil de un juego: GPU vuelve a predeterminada, Power Throttling a recomendado y prioridad a Normal.</summary>
    public void QuitarPerfil(string rutaExe)
    {
        // Blank input is ignored here, while GuardarPerfil throws on it.
        if (string.IsNullOrWhiteSpace(rutaExe))
        {
            return;
        }
        var ruta = rutaExe.Trim().Trim('"');
        // Resetting through GuardarPerfil adds the entry back to juegos.json, so the removal below
        // must come after this call.
        GuardarPerfil("", ruta, false, false, PrioridadJuego.Normal);

        var guardados = LeerGuardados();
        // The file is rewritten only if the key was present.
        if (guardados.Remove(ruta))
        {
            GuardarLista(guardados);
        }
    }

    // ---------------- Diagnóstico ----------------

    public DiagnosticoGamer Diagnosticar()
    {
        // Each check adds one point with an id, title, value text, explanation, state and optional
        // action key; the disk check is the only one that can be left out.
        var puntos = new List<PuntoDiagnosticoGamer>();

        // Modo de juego de Windows (AutoGameModeEnabled: ausente = activado por defecto; 0 = apagado).
        var gameMode = _sistema.Registro.Leer("HKCU", RutaGameBar, "AutoGameModeEnabled");
        // A missing AutoGameModeEnabled counts as on, any non-zero value is also on, and only 0
        // turns it off.
        var gameModeOn = !gameMode.ExisteValor || Valores.AUInt32(gameMode.Valor) != 0u;
        puntos.Add(new PuntoDiagnosticoGamer("gamemode", "Modo de Juego de Windows", gameModeOn ? "Activado" : "Apagado",
            gameModeOn ? "Prioriza el juego y pausa avisos de Windows Update." : "Conviene encenderlo para estabilizar los tiempos de cuadro.",
            gameModeOn ? "ok" : "aviso", gameModeOn ? null : "juegos.modo-juego-activo"));

        // Ventana optimizada (flip-model) para juegos en ventana sin bordes.
        var ventanaOn = LeerVentanaOptimizada();
        puntos.Add(new PuntoDiagnosticoGamer("ventana", "Optimizaciones para juegos en ventana", ventanaOn ? "Activado (flip-model)" : "Sin activar",
            ventanaOn ? "Menor latencia en modo ventana sin bordes (DX10/DX11) con VRR/Auto HDR." : "Activalo para bajar latencia en juegos en ventana sin bordes.",
            ventanaOn ? "ok" : "aviso", ventanaOn ? null : "accion:ventana"));

        // Game DVR / grabación en segundo plano: apagado si la política o el opt-in del usuario están en 0.
        var politica = _sistema.Registro.Leer("HKLM", RutaPoliticaDvr, "AllowGameDVR");
        var optIn = _sistema.Registro.Leer("HKCU", RutaGameDvr, "GameDVR_Enabled");
        // Either the HKLM policy or the HKCU per-user value set to 0 is enough to report DVR as
        // off; missing values mean recording may be on.
        var dvrApagado = (politica.ExisteValor && Valores.AUInt32(politica.Valor) == 0u)
            || (optIn.ExisteValor && Valores.AUInt32(optIn.Valor) == 0u);
        puntos.Add(new PuntoDiagnosticoGamer("gamedvr", "Grabación en segundo plano (Game DVR)", dvrApagado ? "Apagada" : "Puede grabar de fondo",
            dvrApagado ? "No consume GPU ni genera tirones grabando en segundo plano." : "Apagar Game DVR evita uso extra de GPU y VRAM mientras jugás.",
            dvrApagado ? "ok" : "aviso", dvrApagado ? null : "juegos.grabacion-game-dvr-apagada"));

        // Plan de energía activo (plan de ahorro recorta frecuencia de CPU).
        var planActual = LeerPlanActivo();
        // The plan is judged only by its display name, using Spanish and English fragments; a plan
        // whose name contains none of them is treated as fine.
        var ahorro = planActual.Contains("ahorro", StringComparison.OrdinalIgnoreCase)
            || planActual.Contains("economiz", StringComparison.OrdinalIgnoreCase)
            || planActual.Contains("power saver", StringComparison.OrdinalIgnoreCase);
        // An empty name, from no active plan or a failed lookup, is shown as "Estándar" and never
        // triggers the saver warning.
        puntos.Add(new PuntoDiagnosticoGamer("plan", "Plan de energía activo", planActual.Length > 0 ? planActual : "Estándar",
            ahorro ? "El plan de ahorro limita frecuencias de CPU y causa tirones en juegos." : "Buen plan para jugar (sin recorte de ahorro agresivo).",
            ahorro ? "falla" : "ok", ahorro ? "pagina:rendimiento" : null));

        // Programación de GPU acelerada (HAGS): HwSchMode = 2 (hardware).
        var hags = _sistema.Registro.Leer("HKLM", RutaHags, "HwSchMode");
        // Only the exact value 2 counts as on; a missing value or any other number shows as
        // disabled or default.
        var hagsOn = hags.ExisteValor && Valores.AUInt32(hags.Valor) == 2u;
        puntos.Add(new PuntoDiagnosticoGamer("hags", "Programación de GPU acelerada (HAGS)", hagsOn ? "Activada" : "Desactivada / predeterminada",
            hagsOn ? "Necesaria para DLSS/FSR Frame Generation en GPUs modernas." : "En GPUs modernas (RTX 30/40/50, RX 6000/7000+) conviene probarla encendida.",
            hagsOn ? "ok" : "aviso", hagsOn ? null : "juegos.hags"));

        // Espacio libre del disco del sistema (la caché de shaders sufre si falta).
        var (librePct, libreBytes, totalBytes) = EspacioSistema();
        // EspacioSistema reports TotalBytes 0 when the drive cannot be read, and the disk point is
        // then left out entirely.
        if (totalBytes > 0)
        {
            // Either limit triggers the failure: under 15 % free, or under 20 GiB (20×1024³ bytes)
            // free. A drive with 10 % free fails even with 100 GiB free, and one with 18 % free
            // fails if that is under 20 GiB.
            var pocoEspacio = librePct < 15 || libreBytes < 20L * 1024 * 1024 * 1024;
            puntos.Add(new PuntoDiagnosticoGamer("disco", "Espacio libre en el disco del sistema (C:)", $"{Tamanos.Formato(libreBytes)} libres ({librePct} %)",
                pocoEspacio ? "Un SSD con menos de 15 % libre pierde rendimiento y puede dar micro-tirones. Limpiá basura o drivers viejos." : "Espacio suficiente para que el SSD y la caché de shaders rindan bien.",
                pocoEspacio ? "falla" : "ok", pocoEspacio ? "pagina:limpieza" : null));
        }

        // Procesos pesados abiertos ahora (alerta si alguno supera 1,5 GB).
        var pesados = TopProcesosPesados();
        // Shows up to three apps, which TopProcesosPesados has already limited to 512 MiB or more.
        var resumenPesados = pesados.Count > 0 ? string.Join(" · ", pesados.Select(x => $"{x.Item1} ({Tamanos.Formato(x.Item2)})")) : "Sin procesos pesados detectados";
        // The warning needs at least 1.5 GiB (1536×1024² bytes) in one app's summed working set;
        // apps between 512 MiB and that limit are listed but keep the state "ok".
        var cargado = pesados.Any(x => x.Item2 >= 1536L * 1024 * 1024);
        puntos.Add(new PuntoDiagnosticoGamer("procesos", "Apps pesadas abiertas ahora", resumenPesados,
            cargado ? "Hay apps usando más de 1,5 GB de RAM ahora mismo; cerrarlas antes de jugar ayuda a evitar tirones." : "Carga de fondo razonable.",
            cargado ? "aviso" : "ok", null));

        var ok = puntos.Count(p => p.Estado == "ok");
        // Anything that is not "ok" counts here, so "falla" points are included with the warnings.
        var aviso = puntos.Count(p => p.Estado != "ok");
        return new DiagnosticoGamer(puntos, ok, aviso, ventanaOn);
    }

    // ---------------- Registro / power ayudantes ----------------

    private bool LeerGpuAlta(string rutaExe)
    {
        // Mirrors LeerVentanaOptimizada for a per-exe value: only GpuPreference exactly "2" reads
        // as high performance, and any other value or a missing pair reads as false.
        var lectura = _sistema.Registro.Leer("HKCU", RutaDirectX, rutaExe);
        if (!lectura.ExisteValor)
        {
            return false;
        }
        var pares = ParsearPares(lectura.Valor?.ToString() ?? "");
        return pares.TryGetValue("GpuPreference", out var valor) && valor == "2";
    }

    private PrioridadJuego LeerPrioridadCpu(string nombreExe)
    {
        var lectura = _sistema.Registro.Leer("HKLM", $@"{RutaIfeo}\{nombreExe}\PerfOptions", "CpuPriorityClass");
        if (!lectura.ExisteValor)
        {
            return PrioridadJuego.Normal;
        }
        // Codes other than 3 and 6, including an explicit 2, are all reported as Normal.
        return Valores.AUInt32(lectura.Valor) switch
        {
            3u => PrioridadJuego.Alta,
            6u => PrioridadJuego.ArribaDeNormal,
            _ => PrioridadJuego.Normal,
        };
    }

    /// <summary>Ejecutables con Power Throttling apagado ("Never On"), según powercfg /powerthrottling list.</summary>
    private HashSet<string> LeerSinPowerThrottling()
    {
        try
        {
            // A failure to run powercfg, a non-zero exit or empty output gives an empty set; every
            // game then shows Power Throttling as on, and the listing does not fail.
            var r = _sistema.Procesos.Ejecutar(Powercfg, new[] { "/powerthrottling", "list" }, 15, false, 5000);
            if (r.ExitCode != 0 || string.IsNullOrWhiteSpace(r.Salida))
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            return ParsearSinPowerThrottling(r.Salida);
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException)
        {
            _log.Detalle("powercfg /powerthrottling list no disponible: " + ex.Message);
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Parser de la salida de powercfg /powerthrottling list (Windows 24H2, español e inglés).</summary>
    public static HashSet<string> ParsearSinPowerThrottling(string salida)
    {
        // Returns a case-insensitive set of exe paths. Two layouts are accepted: a header line
        // that opens a block in which every following path is off, or a path line followed by its
        // own state line.
        var sinThrottling = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(salida))
        {
            return sinThrottling;
        }

        var bloqueEstado = false; // true si el bloque actual es "Power Throttling deshabilitado".
        string? exePendiente = null; // ejecutable cuyo estado aparece en la línea siguiente.

        // CRLF is turned into LF before splitting so no '\r' ends up in a path.
        foreach (var lineaCruda in salida.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var lin = lineaCruda.Trim();
            if (lin.Length == 0)
            {
                // A blank line drops any pending path, so a state line must come directly after
                // its path.
                exePendiente = null;
                continue;
            }

            // Path lines are recognized before anything else, so a path containing "ON" or "OFF"
            // is never taken for a header.
            var path = ExtraerRutaExe(lin);
            if (path != null)
            {
                // Inside an off block the path is added at once; otherwise it waits for the next
                // line to give its state.
                if (bloqueEstado)
                {
                    sinThrottling.Add(path);
                }
                else
                {
                    exePendiente = path;
                }
                continue;
            }

            // A pending path takes the next non-path line as its state, even if that line also
            // looks like a header. Example: "C:\g\a.exe" then "Never On" adds the path, while
            // "C:\g\a.exe" then "Auto" does not.
            if (exePendiente != null)
            {
                // El estado del ejecutable anterior.
                if (EsEstadoSinThrottling(lin))
                {
                    sinThrottling.Add(exePendiente);
                }
                exePendiente = null;
                continue;
            }

            // Any other line containing OFF or DESACTIVAD opens an off block, which lasts until a
            // line that contains ON and ends with ':'.
            if (lin.Contains("OFF", StringComparison.OrdinalIgnoreCase) || lin.Contains("DESACTIVAD", StringComparison.OrdinalIgnoreCase))
            {
                bloqueEstado = true;
                continue;
            }

            if (lin.Contains("ON", StringComparison.OrdinalIgnoreCase) && lin.EndsWith(':'))
            {
                bloqueEstado = false;
                continue;
            }
        }

        return sinThrottling;
    }

    /// <summary>Extrae la ruta de un ejecutable de una línea ("EXE Path: C:\...\juego.exe"), o null.</summary>
    private static string? ExtraerRutaExe(string linea)
    {
        // Finds the first ":\" and requires a letter before it, so "EXE Path: C:\Games\a.exe"
        // yields "C:\Games\a.exe", starting at the drive letter, while UNC paths and bare names
        // return null.
        var i = linea.IndexOf(@":\", StringComparison.Ordinal);
        if (i < 1)
        {
            return null;
        }
        var inicio = i - 1;
        if (!char.IsLetter(linea[inicio]))
        {
            return null;
        }
        var ruta = linea[inicio..].Trim().Trim('"');
        // Only paths that end in .exe after trimming and quote removal are accepted.
        return ruta.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? ruta : null;
    }

    /// <summary>
    /// The bare "OFF" case must be the whole line, while the other words may appear anywhere in it.
    /// </summary>
    private static bool EsEstadoSinThrottling(string linea) =>
        linea.Contains("Never On", StringComparison.OrdinalIgnoreCase)
        || linea.Contains("Nunca", StringComparison.OrdinalIgnoreCase)
        || linea.Contains("Disable", StringComparison.OrdinalIgnoreCase)
        || linea.Contains("Desactivad", StringComparison.OrdinalIgnoreCase)
        || linea.Equals("OFF", StringComparison.OrdinalIgnoreCase);

    private static string NombreArchivo(string ruta)
    {
        // Both separators are accepted, and with neither the whole string is returned:
        // "C:/x/y.exe" gives "y.exe".
        var i = ruta.LastIndexOfAny(new[] { '\\', '/' });
        return i < 0 ? ruta : ruta[(i + 1)..];
    }

    // ---------------- Persistencia de la lista de juegos (juegos.json en la carpeta de estado) ----------------

    private Dictionary<string, string> LeerGuardados()
    {
        // Errors are logged, and any entries read before the failure are still returned; a missing
        // file or a null root gives an empty map.
        var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(RutaEstado))
            {
                return mapa;
            }
            var raiz = Json.LeerArchivo(RutaEstado)?.AsObject();
            if (raiz == null)
            {
                return mapa;
            }
            foreach (var kv in raiz)
            {
                var exe = kv.Key;
                var nombre = kv.Value.ComoTexto();
                if (exe.Length > 0)
                {
                    // Empty keys are skipped, and an empty label falls back to the file name
                    // without extension, as GuardarPerfil does.
                    mapa[exe] = nombre.Length > 0 ? nombre : Path.GetFileNameWithoutExtension(exe);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException)
        {
            _log.Detalle("juegos.json ilegible: " + ex.Message);
        }
        return mapa;
    }

    private void GuardarLista(Dictionary<string, string> mapa)
    {
        try
        {
            var raiz = new JsonObject();
            // Keys are written in case-insensitive order for a stable file layout; the whole file
            // is replaced with the map passed in, so callers read, change and write back the full
            // set.
            foreach (var kv in mapa.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                raiz[kv.Key] = kv.Value;
            }
            Json.EscribirArchivo(RutaEstado, raiz);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _log.Detalle("No se pudo guardar juegos.json: " + ex.Message);
        }
    }

    // ---------------- Diagnóstico: energía y disco ----------------

    private string LeerPlanActivo()
    {
        try
        {
            // The active plan GUID is matched without case against the listed plans to get its
            // display name; no GUID, no match or any of the caught errors gives "".
            var guid = _sistema.Energia.PlanActivo();
            if (string.IsNullOrEmpty(guid))
            {
                return "";
            }
            return _sistema.Energia.ListaPlanes().FirstOrDefault(
                p => p.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase))?.Nombre ?? "";
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is NotImplementedException || ex is IOException)
        {
            return "";
        }
    }

    private static (int LibrePorciento, long LibreBytes, long TotalBytes) EspacioSistema()
    {
        try
        {
            // Uses the root of the Windows system directory rather than a fixed drive letter.
            var raiz = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(raiz))
            {
                // A failure returns TotalBytes 0, which Diagnosticar uses to skip the disk point,
                // so the 100 here is not shown.
                return (100, 0, 0);
            }
            var info = new DriveInfo(raiz);
            if (!info.IsReady || info.TotalSize <= 0)
            {
                return (100, 0, 0);
            }
            // Rounds half away from zero: 50 GiB free of 200 GiB gives 25, and 0.5 % gives 1.
            var pct = (int)Math.Round(100.0 * info.AvailableFreeSpace / info.TotalSize, MidpointRounding.AwayFromZero);
            return (pct, info.AvailableFreeSpace, info.TotalSize);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return (100, 0, 0);
        }
    }

    // Procesos del sistema que no son apps: no se cuentan como pesados.
    private static readonly HashSet<string> NoSonApps = new(StringComparer.OrdinalIgnoreCase) { "Idle", "System", "Registry", "Memory Compression" };

    /// <summary>
    /// Las tres apps que más memoria usan ahora, si pasan de 512 MB: cada app suma todos sus
    /// procesos (un navegador abre decenas).
    /// </summary>
    private static List<(string Nombre, long Bytes)> TopProcesosPesados()
    {
        // Working sets are summed by process name, so many processes of one app form one entry:
        // three processes of 300, 200 and 100 MiB make 600 MiB and pass the 512 MiB cut.
        var porNombre = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    // System processes listed in NoSonApps are skipped by name before summing.
                    if (!NoSonApps.Contains(p.ProcessName))
                        porNombre[p.ProcessName] = porNombre.GetValueOrDefault(p.ProcessName) + p.WorkingSet64;
                }
                // A process that ended while being read is skipped.
                catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { }
            }
        }
        // Keeps entries at or above 512 MiB, largest first, at most three.
        return porNombre.Where(x => x.Value >= 512L * 1024 * 1024)
            .OrderByDescending(x => x.Value).Take(3).Select(x => (x.Key, x.Value)).ToList();
    }

    // ---------------- Detección de juegos instalados (Steam/Epic/Riot) ----------------

    private List<(string Nombre, string Exe, string Origen)> DetectarJuegosInstalados()
    {
        // Scans Steam, then Epic, then Riot; an exe path found twice is handled by Listar, where
        // the first entry seen is kept.
        var encontrados = new List<(string Nombre, string Exe, string Origen)>();
        DetectarSteam(encontrados);
        DetectarEpic(encontrados);
        DetectarRiot(encontrados);
        return encontrados;
    }

    private void DetectarSteam(List<(string, string, string)> salida)
    {
        // HKCU SteamPath is tried first, and the HKLM InstallPath is read only when the first read
        // gives null.
        var steam = _sistema.Registro.Leer(@"HKCU", @"Software\Valve\Steam", "SteamPath").Valor?.ToString()
                    ?? _sistema.Registro.Leer(@"HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath").Valor?.ToString();
        if (string.IsNullOrWhiteSpace(steam))
        {
            return;
        }
        // Forward slashes become backslashes so the path joins and compares consistently with the
        // vdf entries.
        steam = steam.Replace('/', '\\');

        // The main folder is always a library, and the set drops a vdf entry that equals it apart
        // from case.
        var biblioteca = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        try
        {
            if (File.Exists(vdf))
            {
                // Every "path" entry in libraryfolders.vdf adds a library folder; a read failure
                // keeps only the main one.
                foreach (Match m in SteamPathVdf().Matches(File.ReadAllText(vdf)))
                {
                    // Doubled backslashes in the file text are collapsed to one: "D:\\Games"
                    // becomes "D:\Games".
                    biblioteca.Add(m.Groups[1].Value.Replace(@"\\", "\\", StringComparison.Ordinal));
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // libraryfolders.vdf ilegible: seguimos con la carpeta principal.
        }

        foreach (var raiz in biblioteca)
        {
            var steamapps = Path.Combine(raiz, "steamapps");
            if (!Directory.Exists(steamapps))
            {
                continue;
            }
            // An error in one library skips the rest of that library, including manifests after
            // the failing one, but the other libraries are still scanned.
            try
            {
                // Each appmanifest gives a name and an installdir, and the game folder is
                // steamapps\common\<installdir>.
                foreach (var acf in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
                {
                    var contenido = File.ReadAllText(acf);
                    var nombre = AcfCampo().Match(contenido);
                    var installDir = AcfInstallDir().Match(contenido);
                    // Manifests that lack either field are skipped.
                    if (!nombre.Success || !installDir.Success)
                    {
                        continue;
                    }
                    var n = nombre.Groups[1].Value.Trim();
                    // Filtrar runtimes/SDKs (Steamworks Redistributables, etc.): no son juegos jugables.
                    if (n.Contains("Redistributables", StringComparison.OrdinalIgnoreCase)
                        || n.Contains("Steamworks", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var carpeta = Path.Combine(steamapps, "common", installDir.Groups[1].Value.Trim());
                    // The exe is taken as the largest non-ignored .exe under the folder; a game
                    // with none is left out.
                    var exe = BuscarExePrincipal(carpeta);
                    if (exe != null)
                    {
                        salida.Add((n, exe, "Steam"));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Carpeta de Steam inaccesible (antivirus/permiso): saltamos esta biblioteca.
            }
        }
    }

    private static void DetectarEpic(List<(string, string, string)> salida)
    {
        // Manifests are read from the common application data folder, and each .item file is JSON
        // with the display name, install folder and launch exe.
        var manifiestos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifiestos))
        {
            return;
        }
        // A read or parse error stops the whole Epic scan, but games already added stay in the
        // list.
        try
        {
            foreach (var archivo in Directory.EnumerateFiles(manifiestos, "*.item"))
            {
                var json = Json.LeerArchivo(archivo);
                var nombre = json.Cad("DisplayName");
                var ruta = json.Cad("InstallLocation");
                var lanzador = json.Cad("LaunchExecutable");
                // All three fields must be non-empty.
                if (nombre.Length == 0 || ruta.Length == 0 || lanzador.Length == 0)
                {
                    continue;
                }
                // LaunchExecutable is joined to InstallLocation after turning forward slashes into
                // backslashes, and the combined path must exist on disk.
                var exe = Path.Combine(ruta, lanzador.Replace('/', '\\'));
                if (File.Exists(exe))
                {
                    salida.Add((nombre, exe, "Epic"));
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException)
        {
            // Manifiestos de Epic ilegibles: siguen sin detectarse.
        }
    }

    private static void DetectarRiot(List<(string, string, string)> salida)
    {
        // Riot games are looked for under "Riot Games" at the system drive root, with C:\ used
        // when no root can be taken.
        var raiz = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Riot Games");
        if (!Directory.Exists(raiz))
        {
            return;
        }
        // Only these two fixed relative paths are checked, and an entry is added only if its exe
        // exists.
        foreach (var juego in new (string Nombre, string Ruta)[]
        {
            ("VALORANT", @"VALORANT\live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe"),
            ("League of Legends", @"League of Legends\Game\League of Legends.exe"),
        })
        {
            var exe = Path.Combine(raiz, juego.Ruta);
            if (File.Exists(exe))
            {
                salida.Add((juego.Nombre, exe, "Riot"));
            }
        }
    }

    private static string? BuscarExePrincipal(string carpeta)
    {
        if (!Directory.Exists(carpeta))
        {
            return null;
        }
        try
        {
            // Searches all subfolders, skips names that match ExeIgnorado and picks the largest
            // file; a size read that throws IOException counts as 0.
            var mejor = Directory.EnumerateFiles(carpeta, "*.exe", SearchOption.AllDirectories)
                .Where(f => !ExeIgnorado().IsMatch(Path.GetFileName(f)))
                .Select(f =>
                {
                    try
                    {
                        return (Ruta: f, Tam: new FileInfo(f).Length);
                    }
                    catch (IOException)
                    {
                        return (Ruta: f, Tam: 0L);
                    }
                })
                .OrderByDescending(x => x.Tam)
                .FirstOrDefault();
            // An empty search gives the default tuple with size 0, so both that case and a folder
            // holding only empty files return null.
            return mejor.Tam > 0 ? mejor.Ruta : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // The enumeration is lazy, so an error while walking the folders discards the whole
            // folder, not just one file.
            return null;
        }
    }

    // Regex sobre texto VDF/ACF y nombres de ejecutables, sin distinguir mayúsculas.
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex SteamPathVdf();

    /// <summary>
    /// Each pattern captures the quoted value after a quoted key; AcfCampo and AcfInstallDir are
    /// used with Match, so only the first occurrence in a manifest counts.
    /// </summary>
    [GeneratedRegex("\"name\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex AcfCampo();

    [GeneratedRegex("\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex AcfInstallDir();

    /// <summary>
    /// Anchored at the start of the file name and case-insensitive: "unins000.exe" and
    /// "UnityCrashHandler64.exe" are skipped, and so is any name that merely starts with one of
    /// these words, such as "setup_game.exe".
    /// </summary>
    [GeneratedRegex(@"^(unins|crash|unitycrash|vc_redist|dxsetup|setup|install|easyanticheat|beservice|battleye|ue4prereq|ueprereq|dotnet|physx|report)", RegexOptions.IgnoreCase)]
    private static partial Regex ExeIgnorado();
}
