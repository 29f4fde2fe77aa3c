/*
 * Detects which catalog programs are installed and runs winget to install, upgrade or uninstall
 * them. Registry uninstall entries and MSIX packages are gathered once, then every catalog program
 * is tested against them through Detectar. EjecutarAsync walks the requested ids, calls Winget for
 * each, logs and reports progress, and ends with a fresh scan so the report shows the state after
 * the changes. Winget exit codes become user-facing text through the code table and
 * ExplicarCodigo.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Programas;

/// <summary>Qué tiene instalado el equipo.</summary>
/// <param name="Instalado">Si el programa está.</param>
/// <param name="Version">Versión instalada; null si no se sabe.</param>
/// <param name="Via">"msix", "clave", "portable" o "nombre"; null si no está.</param>
public sealed record DeteccionPrograma(bool Instalado, string? Version, string? Via);

/// <summary>Resultado de instalar, actualizar o desinstalar un programa.</summary>
public sealed record ResultadoPrograma(string Id, string Nombre, bool Ok, string Texto);

/// <summary>Resultados de cada programa, ruta de winget y estado de instalación después de la operación.</summary>
public sealed record InformeProgramas(
    IReadOnlyList<ResultadoPrograma> Resultados,
    string? Winget,
    IReadOnlyDictionary<string, DeteccionPrograma> Estado);

public sealed partial class ServicioProgramas(
    SistemaWindows sistema, IProgramasSistema herramientas, CatalogoProgramas catalogo, Bitacora log)
{
    private Bisturi.Nucleo.Sistema.SistemaWindows Sistema { get; } = sistema;
    private Bisturi.Nucleo.Sistema.IProgramasSistema Herramientas { get; } = herramientas;
    private Bitacora Log { get; } = log;
    public CatalogoProgramas Catalogo { get; } = catalogo;

    // códigos conocidos de winget (AppInstallerCommonErrors)
    public const int WingetSinPaquetes    = unchecked((int)0x8A150014);
    public const int WingetYaAlDia        = unchecked((int)0x8A15002B);
    public const int WingetYaInstalado    = unchecked((int)0x8A150061);
    public const int WingetReinicio       = unchecked((int)0x8A150109);

    /// <summary>
    /// User-facing message for each known exit code; ExplicarCodigo returns these verbatim and
    /// ignores winget's output for them.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> WingetCodigos = new System.Collections.Generic.Dictionary<int, string>
    {
        [0]                                          = "ok",
        [WingetSinPaquetes]                          = "no se encontró el paquete",
        [WingetYaAlDia]                              = "ya estaba al día (no hay una versión más nueva)",
        [WingetYaInstalado]                          = "ya estaba instalado (otra versión)",
        [WingetReinicio]                             = "instalado, hace falta reiniciar la PC",
        [unchecked((int)0x8A150011)]                 = "el instalador descargado no coincide con el esperado (hash): probá más tarde",
        [unchecked((int)0x8A150010)]                 = "no hay un instalador de este programa para esta PC (versión de Windows o procesador)",
        [unchecked((int)0x8A150056)]                 = "este programa no se deja instalar desde una app con permisos de administrador: instalalo desde su página",
        [unchecked((int)0x8A150103)]                 = "un archivo está en uso: cerrá el programa y probá de nuevo",
        [unchecked((int)0x8A150102)]                 = "hay otra instalación en curso: esperá a que termine y probá de nuevo",
        [unchecked((int)0x8A150105)]                 = "no hay lugar en el disco",
        [unchecked((int)0x8A150107)]                 = "no hay conexión a internet",
        [unchecked((int)0x8A15010C)]                 = "cancelado (se cerró el pedido de permisos o se canceló la instalación)",
        [unchecked((int)0x8A15010F)]                 = "tu organización lo bloquea con una directiva",
    };

    /// <summary>
    /// Besides 0, already-up-to-date, already-installed and needs-reboot count as success, so for
    /// example upgrading a program that is already current is reported as Ok.
    /// </summary>
    public static bool WingetOk(int codigo) =>
        codigo is 0 or WingetYaAlDia or WingetYaInstalado or WingetReinicio;

    public static string ExplicarCodigo(int codigo, string salida)
    {
        if (WingetCodigos.TryGetValue(codigo, out var conocido)) return conocido;
        // Unknown codes show decimal and hex with invariant digits; a code of -1 gives "código -1
        // (0xFFFFFFFF)" because X8 prints the two's-complement bits.
        var texto = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"código {codigo} (0x{codigo:X8})");
        // Only unknown codes get the output's last line and, when PareceAbierto says so, the hint
        // to close the program.
        var ultima = ActualizacionProgramas.UltimaLinea(salida);
        if (ultima.Length > 0) texto += ": " + ultima;
        if (ActualizacionProgramas.PareceAbierto(salida))
            texto += " (parece estar abierto: cerralo y probá de nuevo)";
        return texto;
    }

    private const string RutaUninstall   = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// On 64-bit Windows, 32-bit programs register under WOW6432Node, so HKLM is read twice; HKCU
    /// holds per-user installs.
    /// </summary>
    private const string RutaUninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Lee las entradas de desinstalación de HKLM (64 y 32 bits) y de HKCU.</summary>
    public IReadOnlyList<EntradaDesinstalacion> LeerEntradasDesinstalacion()
    {
        var entradas = new List<EntradaDesinstalacion>();
        (string hive, string ruta)[] raices =
        [
            ("HKLM", RutaUninstall), ("HKLM", RutaUninstall32), ("HKCU", RutaUninstall)
        ];
        // Each root is read on its own: an exception on one is logged and the remaining roots are
        // still read, while entries already added from the failing root are kept.
        foreach (var (hive, ruta) in raices)
        {
            try
            {
                foreach (var clave in Sistema.Registro.Subclaves(hive, ruta))
                {
                    var r = ruta + @"\" + clave;
                    entradas.Add(new EntradaDesinstalacion(
                        clave, Texto(hive, r, "DisplayName"), Texto(hive, r, "Publisher"), Texto(hive, r, "DisplayVersion")));
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Detalle($"No se pudo leer una lista de programas instalados ({hive}): {ex.Message}");
            }
        }
        return entradas;
    }

    private string Texto(string hive, string ruta, string nombre)
    {
        var lec = Sistema.Registro.Leer(hive, ruta, nombre);
        // Absent values become empty strings rather than null.
        return lec.ExisteValor ? Valores.ATexto(lec.Valor) : "";
    }

    /// <summary>Usa el bloque "deteccion" del catálogo; prioridad: msix, clave, winget_portable, nombre.</summary>
    public static DeteccionPrograma Detectar(
        ProgramaCatalogo programa,
        IReadOnlyList<EntradaDesinstalacion> entradas,
        IReadOnlyList<PaqueteAppx> appx)
    {
        // Checks run in a fixed order and the first hit wins, so a program found as MSIX never
        // reaches the registry checks, and Via tells which rule matched.
        var det = programa.Deteccion;

        foreach (var pfn in det.ListaCad("appx_pfn"))
        {
            // Strips the trailing underscore segment so the family name can also match a plain
            // package name, e.g. "Ejemplo.App_abc123" becomes "Ejemplo.App".
            var sinFirma = FirmaFinal().Replace(pfn, "");
            var paquete = appx.FirstOrDefault(a =>
                a.Familia.Equals(pfn, StringComparison.OrdinalIgnoreCase)
                || a.Nombre.Equals(sinFirma, StringComparison.OrdinalIgnoreCase));
            if (paquete is not null) return new DeteccionPrograma(true, paquete.Version, Via: "msix");
        }
        foreach (var claveUni in det.ListaCad("uninstall_claves"))
        {
            var ent = entradas.FirstOrDefault(e => e.Clave.Equals(claveUni, StringComparison.OrdinalIgnoreCase));
            if (ent is not null) return new DeteccionPrograma(true, ent.Version, Via: "clave");
        }
        var portable = det.Nodo("winget_portable");
        if (portable is not null)
        {
            // winget_portable may be an object holding uninstall_clave or just the key text
            // itself.
            var claveUni = portable is JsonObject o ? o.Cad("uninstall_clave") : portable.ComoTexto();
            var ent = entradas.FirstOrDefault(e => e.Clave.Equals(claveUni, StringComparison.OrdinalIgnoreCase));
            if (ent is not null) return new DeteccionPrograma(true, ent.Version, Via: "portable");
        }
        var regex = det.Cad("displayname_regex");
        if (regex.Length > 0)
        {
            var editor = det.Cad("publisher");
            foreach (var e in entradas)
            {
                if (e.Nombre.Length == 0) continue;
                bool machea;
                // An invalid pattern counts as no match, so with a broken regex every entry is
                // skipped and the name rule never detects anything.
                try { machea = Regex.IsMatch(e.Nombre, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
                catch (ArgumentException) { machea = false; }
                if (!machea) continue;
                // el editor se compara solo por el comienzo (el regex del nombre ya filtró mucho)
                if (editor.Length == 0 || e.Editor.Length == 0
                    || e.Editor.StartsWith(editor[..Math.Min(6, editor.Length)], StringComparison.OrdinalIgnoreCase))
                    return new DeteccionPrograma(true, e.Version, Via: "nombre");
            }
        }
        return new DeteccionPrograma(false, null, null);
    }

    /// <summary>Estado de instalación de todos los programas, por id.</summary>
    public IReadOnlyDictionary<string, DeteccionPrograma> EstadoProgramas()
    {
        var ent = LeerEntradasDesinstalacion();
        IReadOnlyList<PaqueteAppx> apx;
        // If the package list can't be read, detection goes on with an empty one, so only the
        // registry rules can find programs.
        try { apx = Herramientas.LeerPaquetesAppx(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Detalle($"No se pudo leer la lista de paquetes MSIX: {ex.Message}");
            apx = [];
        }
        // ToDictionary throws if two catalog programs share an id.
        return Catalogo.Programas.ToDictionary(p => p.Id, p => Detectar(p, ent, apx));
    }

    /// <summary>
    /// The token only keeps the scan from starting; once running it is not checked. Resultados is
    /// empty because nothing was executed.
    /// </summary>
    public Task<InformeProgramas> EscanearAsync(CancellationToken cancelar = default) =>
        Task.Run<InformeProgramas>(() => new InformeProgramas([], Herramientas.RutaWinget(), EstadoProgramas()), cancelar);

    /// <summary>Instala, actualiza o desinstala un programa por su id de winget.</summary>
    public ResultadoWinget Winget(string accion, string id, string fuente = "winget", int tiempoSeg = 1800)
    {
        // Only these three verbs are accepted; they are passed to winget as its first argument.
        if (accion is not ("install" or "upgrade" or "uninstall"))
            throw new ArgumentException("Acción de winget desconocida: " + accion, nameof(accion));
        if (Herramientas.RutaWinget() is null)
            throw new InvalidOperationException("winget no está instalado.");
        // --exact makes winget match the id literally, and silent, non-interactive mode with
        // accepted source agreements keeps it from waiting for input.
        var args = new System.Collections.Generic.List<string> { accion, "--id", id, "--exact",
            "--silent", "--disable-interactivity", "--accept-source-agreements" };
        // Uninstall gets neither package agreements nor a source; install and upgrade use the
        // catalog's source, winget by default.
        if (accion != "uninstall")
            args.AddRange(["--accept-package-agreements", "--source", fuente]);
        var res = Herramientas.EjecutarWinget(args, tiempoSeg, 5000);
        // A timeout is reported with code -1 and not as success, since the install may still have
        // happened.
        if (res.TiempoAgotado)
            return new ResultadoWinget(false, -1, "tardó demasiado y se cortó. Revisá si quedó instalado antes de probar de nuevo");
        // Standard output and error are joined so ExplicarCodigo can look at both.
        var texto = ExplicarCodigo(res.ExitCode, $"{res.Salida}\n{res.Error}");
        return new ResultadoWinget(WingetOk(res.ExitCode), res.ExitCode, texto);
    }

    public Task<InformeProgramas> EjecutarAsync(string accion, IReadOnlyList<string> ids,
        IProgress<EventoProgreso>? avance = null, CancellationToken cancelar = default) =>
        Task.Run<InformeProgramas>(() =>
        {
            var resultados = new List<ResultadoPrograma>();
            var paso = 0;
            // Any action other than install or upgrade is labelled as uninstall here; Winget still
            // rejects unknown actions, which then end up as failed results.
            var verbo = accion switch { "install" => "Instalando", "upgrade" => "Actualizando", _ => "Desinstalando" };
            foreach (var id in ids)
            {
                // Cancellation is checked before each program, so a program already running in
                // winget finishes first.
                cancelar.ThrowIfCancellationRequested();
                // The step counts every id, including ids skipped below for not being in the
                // catalog, so progress matches the position in ids.
                paso++;
                var prog = Catalogo.Programas.FirstOrDefault(x => x.Id == id);
                // Unknown ids are skipped silently and produce no result.
                if (prog is null) continue;
                Log.Paso($"{paso}/{ids.Count} · {verbo} {prog.Nombre}");
                avance?.Report(new EventoProgreso("programas", paso, ids.Count, id, prog.Nombre));
                try
                {
                    var r = Winget(accion, prog.WingetId, prog.WingetFuente);
                    var msg = $"{prog.Nombre}: {r.Texto}";
                    if (r.Ok) Log.Ok(msg); else Log.Error(msg);
                    resultados.Add(new ResultadoPrograma(id, prog.Nombre, r.Ok, r.Texto));
                }
                catch (Exception ex) when (ex is not OutOfMemoryException && ex is not OperationCanceledException)
                {
                    Log.Error($"{prog.Nombre}: {ex.Message}");
                    resultados.Add(new ResultadoPrograma(id, prog.Nombre, false, ex.Message));
                }
            }
            // Rescans after all actions so Estado reflects what winget actually changed.
            return new InformeProgramas(resultados, Herramientas.RutaWinget(), EstadoProgramas());
        }, cancelar);

    public Task<string> InstalarWingetAsync(IProgress<string>? avance = null, CancellationToken cancelar = default)
        => Herramientas.InstalarWingetAsync(avance, cancelar);

    /// <summary>
    /// Matches the last underscore and everything after it, which Detectar drops from a package
    /// family name.
    /// </summary>
    [GeneratedRegex("_[^_]+$")]
    private static partial Regex FirmaFinal();
}
