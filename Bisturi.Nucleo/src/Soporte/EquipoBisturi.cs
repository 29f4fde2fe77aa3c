using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Salud;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Soporte;

/// <summary>
/// Lee los hechos del equipo para el formulario de soporte: chasis y batería, gráficas, impresoras,
/// periféricos PnP, anti-cheats, programas instalados, navegador, OneDrive, carpetas compartidas,
/// escritorio remoto, VPN, disco del sistema y memoria. Lo crudo se lee por el sondeo de salud y por
/// el registro; `Convertir` lo pasa a hechos sin tocar el sistema.
/// </summary>
/// <remarks>
/// Los programas instalados se reconocen con <see cref="DetectarProgramas"/>; sin ella quedan vacíos.
/// El DNS elegido lo da <see cref="DnsElegido"/>; sin ella queda nulo.
/// </remarks>
public sealed partial class EquipoBisturi
{
    private readonly Sesion sesion;

    private readonly ISaludSistema salud;
    public EquipoBisturi(Sesion sesion, ISaludSistema salud)
    {
        this.sesion = sesion;
        this.salud = salud;
    }

    /// <summary>
    /// De una lista de programas a los `prog.` de los que hay constancia.
    /// </summary>
    public Func<IReadOnlyList<EntradaDesinstalacion>, IReadOnlyList<ProgramaDetectado>>? DetectarProgramas { get; init; }

    /// <summary>
    /// La IP del DNS elegido, si la hay.
    /// </summary>
    public Func<string?>? DnsElegido { get; init; }

    /// <summary>
    /// El registro del sistema de la sesión.
    /// </summary>
    private IRegistro Reg => sesion.Sistema.Registro;

    /// <summary>
    /// De la lectura en crudo a los hechos del formulario (la función pura: sin tocar el sistema, para
    /// testearla). `programas`, si lo hay, detecta los programas instalados.
    /// </summary>
    public static HechosEquipo Convertir(
        EquipoRaw raw,
        Contexto? contexto = null,
        Func<IReadOnlyList<EntradaDesinstalacion>, IReadOnlyList<ProgramaDetectado>>? programas = null)
    {
        // Portátil si tiene batería o un chasis de portátil; sin ninguno de los dos datos, no se pronuncia.
        var bateria = raw.Baterias is { } b ? b > 0 : (bool?)null;
        bool? portatil = null;
        // Null is kept only when both sources are missing; a battery count of zero plus an unknown
        // chassis still yields false.
        if (raw.Baterias != null || raw.Chasis != null)
        {
            // Battery wins over chassis: any battery makes it a laptop even if no chassis type
            // matches, and with battery data but no chassis data the empty array keeps the answer
            // false rather than null.
            portatil = bateria == true || (raw.Chasis ?? Array.Empty<int>()).Any(c => ChasisPortatil.Contains(c));
        }
        var gpu = new List<string>();
        foreach (var nombre in raw.Video ?? Array.Empty<string>())
        {
            // A single adapter name can add more than one vendor; the Contains checks keep each
            // vendor at most once, in order of first appearance.
            if (Nvidia().IsMatch(nombre) && !gpu.Contains("nvidia"))
            {
                gpu.Add("nvidia");
            }
            if (Amd().IsMatch(nombre) && !gpu.Contains("amd"))
            {
                gpu.Add("amd");
            }
            if (Intel().IsMatch(nombre) && !gpu.Contains("intel"))
            {
                gpu.Add("intel");
            }
        }
        bool? impresora = raw.Impresoras == null
            ? null
            : raw.Impresoras.Any(i => !ImpresoraVirtual().IsMatch(i.Puerto) && !ImpresoraVirtual().IsMatch(i.Nombre)
                && !ImpresoraVirtual().IsMatch(i.Driver));

        // Each PnP fact is null when the PnP list could not be read and false when it was read but
        // has no device of that class; the class name must match exactly.
        bool? Clase(string c) => raw.Pnp == null ? null : raw.Pnp.Any(p => p.Clase == c);

        var antiCheats = raw.AntiCheats != null ? NombresAntiCheat(raw.AntiCheats) : Array.Empty<string>();
        bool? juegos = null;
        var lanzadores = new List<string>();
        var instalados = new List<string>();
        // Both the raw list and the detector are needed; without either, Juegos stays null and
        // Instalados and Lanzadores stay empty rather than claiming no programs.
        if (raw.Desinstalables != null && programas != null)
        {
            foreach (var p in programas(raw.Desinstalables))
            {
                instalados.Add(p.Id);
                if (LanzadoresJuegos.Contains(p.Id))
                {
                    lanzadores.Add(p.Nombre);
                }
            }
            // Juegos is true only when at least one detected id is in LanzadoresJuegos; Lanzadores
            // keeps the display names, which may repeat if the detector returns duplicates.
            juegos = lanzadores.Count > 0;
        }

        string? navegador = null;
        if (!string.IsNullOrEmpty(raw.NavegadorProgId))
        {
            // A ProgId that matches no known pattern reports "otro"; an empty or missing ProgId
            // leaves the browser null. Patterns are tried in order and the first match wins.
            navegador = "otro";
            foreach (var (patron, nombre) in Navegadores)
            {
                if (Regex.IsMatch(raw.NavegadorProgId, patron, RegexOptions.IgnoreCase))
                {
                    navegador = nombre;
                    break;
                }
            }
        }

        // Only media types 3 and 4 are mapped, to HDD and SSD; anything else, including an
        // unspecified type, leaves Ssd null.
        var ssd = raw.MedioSistema switch
        {
            3 => false,
            4 => true,
            _ => (bool?)null,
        };
        // RAM is rounded to the nearest whole GiB (1 << 30 bytes), so 17,045,651,456 bytes (15.875
        // GiB) gives 16 and a 0 or missing value gives null rather than 0; the cast to int is
        // taken on the rounded double.
        int? ramGB = raw.RamBytes is > 0 ? (int)Math.Round(raw.RamBytes.Value / (double)(1 << 30)) : null;
        // Diferir lo da la familia (Pro da, Home no); sin familia, se deduce del EditionID (Core es Home).
        // Una familia desconocida no se pronuncia.
        bool? diferir = null;
        if (contexto != null)
        {
            var familia = contexto.Familia;
            if (string.IsNullOrEmpty(familia) && !string.IsNullOrEmpty(contexto.EditionID))
            {
                // An EditionID starting with "Core" counts as Home; any other non-empty EditionID
                // is taken as Pro, so an unrecognised edition allows deferring.
                familia = contexto.EditionID.StartsWith("Core", StringComparison.OrdinalIgnoreCase) ? "home" : "pro";
            }
            // A family read as "desconocida" leaves Diferir null instead of guessing; the
            // comparison with "home" is case-sensitive.
            if (!string.IsNullOrEmpty(familia) && familia != "desconocida")
            {
                diferir = familia != "home";
            }
        }

        return new HechosEquipo
        {
            Portatil = portatil,
            Bateria = bateria,
            Bluetooth = Clase("Bluetooth"),
            Impresora = impresora,
            Biometria = Clase("Biometric"),
            Npu = Clase("ComputeAccelerator"),
            Gpu = gpu,
            Anticheat = raw.AntiCheats != null ? raw.AntiCheats.Count > 0 : null,
            AntiCheats = antiCheats,
            Juegos = juegos,
            Lanzadores = lanzadores,
            Instalados = instalados,
            Navegador = navegador,
            OnedriveCuenta = raw.OneDriveCuentas is { } o ? o > 0 : null,
            Compartidas = raw.Compartidas?.Any(c => !string.IsNullOrEmpty(c)),
            EscritorioRemoto = raw.DenegarRemoto is { } dr ? dr == 0 : null,
            Vpn = raw.Placas?.Any(p => Vpn().IsMatch(p)),

            VariasCuentas = raw.Perfiles is { } p1 ? p1 > 1 : null,
            Ssd = ssd,
            RamGB = ramGB,
            Diferir = diferir,
        };
    }

    /// <summary>
    /// Reemplaza los nombres internos de los anti-cheats conocidos por el nombre con el que
    /// aparecen en los juegos, y quita los repetidos (dos servicios de Vanguard siguen siendo uno
    /// solo). Los desconocidos siguen por su nombre de servicio.
    /// </summary>
    public static IReadOnlyList<string> NombresAntiCheat(IEnumerable<string> servicios)
    {
        // Se prueba en orden; gana el primer patrón que casa.
        (string patron, string nombre)[] conocidos =
        [
            ("^(vgk|vgc)$", "Vanguard (Riot)"),
            ("^FACEIT", "FACEIT"),
            ("^EasyAntiCheat", "Easy Anti-Cheat"),
            ("^(BEService|BEDaisy)$", "BattlEye"),
        ];
        var nombres = new List<string>();
        foreach (var servicio in servicios)
        {
            var nombre = servicio;
            foreach (var (patron, publico) in conocidos)
            {
                // Each pattern is matched case-insensitively against the service name before it is
                // replaced, so a name never matches twice.
                if (Regex.IsMatch(nombre, patron, RegexOptions.IgnoreCase))
                {
                    nombre = publico;
                    break;
                }
            }
            // Known services collapse to one public name, so vgk and vgc give a single "Vanguard
            // (Riot)"; unknown names are also deduplicated ignoring case.
            if (!nombres.Contains(nombre, StringComparer.OrdinalIgnoreCase))
            {
                nombres.Add(nombre);
            }
        }
        return nombres;
    }

    /// <summary>
    /// Lee el equipo, lo convierte y añade el DNS elegido si lo hay.
    /// </summary>
    public HechosEquipo Leer(Contexto? contexto = null)
    {
        // Conversion runs first so that a failing DNS lookup only loses the DNS field, not the
        // other facts.
        var hechos = Convertir(LeerCrudo(), contexto, DetectarProgramas);
        try
        {
            var dns = DnsElegido?.Invoke();
            if (!string.IsNullOrEmpty(dns))
            {
                hechos = hechos with { DnsElegido = dns };
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or JsonException)
        {
            sesion.Log.Detalle("No se pudo leer el DNS elegido: " + e.Message);
        }
        return hechos;
    }

    /// <summary>
    /// Lee en crudo lo que se dice de este equipo: lo del sondeo de salud, los anti-cheats, los
    /// programas desinstalables, el navegador, OneDrive y el escritorio remoto. Lo que no se puede
    /// leer queda nulo.
    /// </summary>
    public EquipoRaw LeerCrudo()
    {
        // Starts with every field null so that a failed health read leaves all those facts unknown
        // instead of aborting the whole read.
        var s = new EquipoCrudo(null, null, null, null, null, null, null, null, null, null);
        try
        {
            s = salud.LeerEquipo();
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or IOException)
        {
            sesion.Log.Detalle("No se pudo leer el equipo por CIM: " + e.Message);
        }

        IReadOnlyList<string>? anticheats = null;
        try
        {
            // Los servicios conocidos y los que descubre el sondeo, sin repetirse.
            var encontrados = new List<string>();
            foreach (var n in SaludBisturi.ServiciosAC)
            {
                if (sesion.Sistema.Servicios.Leer(n) != null)
                {
                    encontrados.Add(n);
                }
            }
            foreach (var servicio in salud.ServiciosAntiCheatDescubiertos())
            {
                // Discovered names are compared case-sensitively here; case differences are merged
                // later by NombresAntiCheat.
                if (!encontrados.Contains(servicio.Nombre))
                {
                    encontrados.Add(servicio.Nombre);
                }
            }
            // Assigned only after both loops finish, so a failure partway leaves the list null
            // rather than partial.
            anticheats = encontrados;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or IOException)
        {
            sesion.Log.Detalle("No se pudieron buscar anti-cheats: " + e.Message);
        }

        IReadOnlyList<EntradaDesinstalacion>? programas = null;
        try { programas = Desinstalables(); }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            sesion.Log.Detalle("No se pudieron leer los programas desinstalables: " + e.Message);
        }

        string? navegador = null;
        try
        {
            var l = Reg.Leer("HKCU", "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\https\\UserChoice", "ProgId");
            if (l.ExisteValor)
            {
                navegador = Valores.ATexto(l.Valor);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            sesion.Log.Detalle("No se pudo leer el navegador predeterminado: " + e.Message);
        }

        int? onedrive = null;
        try
        {
            // Solo cuentan las cuentas con `UserEmail` poblado.
            onedrive = Reg.Subclaves("HKCU", "Software\\Microsoft\\OneDrive\\Accounts").Count(k =>
            {
                var e = Reg.Leer("HKCU", "Software\\Microsoft\\OneDrive\\Accounts\\" + k, "UserEmail");
                // Only accounts with a non-empty UserEmail are counted; a failure while reading
                // any account discards the whole count.
                return e.ExisteValor && Valores.ATexto(e.Valor).Length > 0;
            });
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            sesion.Log.Detalle("No se pudo contar las cuentas de OneDrive: " + e.Message);
        }

        int? remoto = null;
        try
        {
            var l = Reg.Leer("HKLM", "SYSTEM\\CurrentControlSet\\Control\\Terminal Server", "fDenyTSConnections");
            if (l.ExisteValor)
            {
                var v = Valores.AUInt32(l.Valor);
                // A value present but not convertible to UInt32 becomes 0, which later reads as
                // remote desktop allowed; values above int.MaxValue wrap to negative through the
                // unchecked cast.
                remoto = (int)v.GetValueOrDefault();
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or OverflowException or FormatException)
        {
            sesion.Log.Detalle("No se pudo leer si el escritorio remoto está permitido: " + e.Message);
        }

        return new EquipoRaw
        {
            Baterias = s.Baterias,
            Chasis = s.Chasis,
            Video = s.Video,
            Impresoras = s.Impresoras,
            Pnp = s.Pnp,
            AntiCheats = anticheats,
            Desinstalables = programas,
            NavegadorProgId = navegador,
            OneDriveCuentas = onedrive,
            Perfiles = s.Perfiles,
            Compartidas = s.Compartidas,
            DenegarRemoto = remoto,
            Placas = s.Placas,
            MedioSistema = s.MedioSistema,
            RamBytes = s.RamBytes,
        };
    }

    /// <summary>
    /// Suma las entradas de desinstalación de las tres ramas del registro (la del equipo, la de 32 bits
    /// sobre 64 y la del usuario) en una lista plana de programas, sin indicar de cuál vienen.
    /// </summary>
    public IReadOnlyList<EntradaDesinstalacion> Desinstalables()
    {
        var todos = new List<EntradaDesinstalacion>();
        (string hive, string ruta)[] donde =
        [
            ("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            ("HKLM", "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            ("HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
        ];
        foreach (var (hive, ruta) in donde)
        {
            // Each hive is read on its own, so an unreadable branch is logged and skipped while
            // the other branches are still returned.
            try
            {
                foreach (var clave in Reg.Subclaves(hive, ruta))
                {
                    // Missing values become empty strings; an entry with no DisplayName is still
                    // added.
                    todos.Add(new EntradaDesinstalacion(clave, Valor("DisplayName"), Valor("Publisher"), Valor("DisplayVersion")));

                    string Valor(string v)
                    {
                        var l = Reg.Leer(hive, ruta + "\\" + clave, v);
                        return l.ExisteValor ? Valores.ATexto(l.Valor) : "";
                    }
                }
            }
            catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                sesion.Log.Detalle("No se pudo leer una lista de programas instalados: " + e.Message);
            }
        }
        return todos;
    }

    /// <summary>
    /// Ids are compared exactly against the detector's output, including the "prog." prefix.
    /// </summary>
    private static readonly string[] LanzadoresJuegos = ["prog.steam", "prog.epicgames", "prog.eaapp",
        "prog.battlenet", "prog.ubisoft", "prog.gog", "prog.roblox", "prog.itch", "prog.heroiclauncher",
        "prog.playnite", "prog.prismlauncher", "prog.modrinth"];

    private static readonly (string patron, string familia)[] Navegadores = [
        ("^MSEdge", "edge"), ("^ChromeHTML", "chrome"), ("^Firefox", "firefox"), ("^Brave", "brave"),
        ("^Opera", "opera"), ("^Vivaldi", "vivaldi")];

    /// <summary>
    /// Mide el equipo por el sondeo de salud.
    /// </summary>
    public MedicionRaw Medir()
        => salud.Medir();

    /// <summary>
    /// Los tipos de chasis que se tienen por portátil.
    /// </summary>
    private static readonly int[] ChasisPortatil = [8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32];

    // Las expresiones se compilan con el generador de regex fuente.
    [System.Text.RegularExpressions.GeneratedRegex("nvidia", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]private static partial System.Text.RegularExpressions.Regex Nvidia();
    [System.Text.RegularExpressions.GeneratedRegex("\\bAMD\\b|Radeon|Advanced Micro Devices", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]private static partial System.Text.RegularExpressions.Regex Amd();
    [System.Text.RegularExpressions.GeneratedRegex("\\bIntel\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]private static partial System.Text.RegularExpressions.Regex Intel();
    [System.Text.RegularExpressions.GeneratedRegex("^(PORTPROMPT:|nul:|SHRFAX:|FILE:|XPSPort:|PDF|OneNote)|Microsoft Print to PDF|Microsoft XPS|OneNote|\\bFax\\b|Imprimir en PDF", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]private static partial System.Text.RegularExpressions.Regex ImpresoraVirtual();
    /// <summary>
    /// Los adaptadores de red de una VPN, por su nombre.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("WireGuard|Wintun|TAP-Windows|OpenVPN|Tailscale|ZeroTier|NordLynx|ProtonVPN|Mullvad|Cisco AnyConnect|Cisco Secure Client|Fortinet|PANGP|GlobalProtect|Juniper|SonicWall|WARP|Surfshark|ExpressVPN|Windscribe|Hamachi|Radmin VPN", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]private static partial System.Text.RegularExpressions.Regex Vpn();
}

/// <summary>
/// Los datos que el programa cablea para el bloque de soporte.
/// </summary>
public sealed class DatosSoporte
{
    /// <summary>
    /// El contexto del equipo y del cliente que cablea el programa. Sin él (los tests), queda nulo.
    /// </summary>
    public Func<Contexto>? Contexto { get; init; }

    /// <summary>
    /// La línea de la licencia para el bloque de soporte. Sin ella, el bloque queda sin la línea.
    /// </summary>
    public Func<string?>? LineaLicencia { get; init; }

    /// <summary>
    /// El resumen del catálogo de programas que cablea el programa. Sin él, el bloque queda sin resumen.
    /// </summary>
    public Func<IReadOnlyList<string>>? ResumenCatalogo { get; init; }
}
