using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Sistema;

public static class InicioServicio
{
    /// <summary>
    /// Codes outside 0–4 give null.
    /// </summary>
    public static string? PorCodigo(int codigo) => codigo switch
    {
        0 => "Boot",
        1 => "Sistema",
        2 => "Automatico",
        3 => "Manual",
        4 => "Deshabilitado",
        _ => null
    };

    // "AutomaticoDiferido" comparte el código de "Automatico".
    public static int? Codigo(string inicio) => inicio switch
    {
        "Boot" => 0,
        "Sistema" => 1,
        "Automatico" or "AutomaticoDiferido" => 2,
        "Manual" => 3,
        "Deshabilitado" => 4,
        _ => null
    };

    // Traduce al vocablo que espera sc para el tipo de inicio.
    public static string? ParaSc(string inicio) => inicio switch
    {
        "Boot" => "boot",
        "Sistema" => "system",
        "Deshabilitado" => "disabled",
        "Manual" => "demand",
        "Automatico" => "auto",
        "AutomaticoDiferido" => "delayed-auto",
        _ => null
    };
}


/// <summary>
/// Estado de una tarea programada tal y como lo reporta el Programador de
/// tareas, antes de ser interpretado.
/// </summary>
public sealed record EstadoTareaRaw(string Ruta, string Nombre, string Estado, bool Habilitada);

/// <summary>
/// Ficha compacta de una tarea programada tal y como la reporta el
/// Programador (schtasks /FO LIST). Insumo de informe — ni un comando ni un
/// interruptor de estado terminal.
/// </summary>
public sealed record TareaProgramadaInfo(string Ruta, string Nombre, bool Habilitada,
    string Accion, string Autor, string Disparador);

/// <summary>
/// Operaciones sobre tareas programadas. Solo expone acciones revertibles o
/// idempotentes: habilitar / deshabilitar, exportar XML y leer el SDDL.
/// </summary>
public interface ITareas
{
    /// <summary>
    /// Resuelve el estado actual de una tarea. Devuelve
    /// <see langword="null"/> si la tarea no existe.
    /// </summary>
    EstadoTareaRaw? Leer(string ruta, string nombre);

    /// <summary>
    /// (Des)habilita la tarea mediante la API COM del programador.
    /// </summary>
    void HabilitarCom(string ruta, string nombre, bool habilitada);

    /// <summary>
    /// (Des)habilita la tarea con schtasks como alternativa.
    /// </summary>
    void HabilitarSchtasks(string ruta, string nombre, bool habilitada);

    /// <summary>
    /// Exporta el XML de la tarea a la ruta indicada.
    /// </summary>
    bool ExportarXml(string ruta, string nombre, string destino);

    /// <summary>
    /// Lee el SDDL de la tarea, o cadena vacía si no se pudo.
    /// </summary>
    string Sddl(string ruta, string nombre);

    /// <summary>
    /// Fichas de las tareas de terceros, solo para informe. Por defecto
    /// vacía.
    /// </summary>
    public IReadOnlyList<TareaProgramadaInfo> ListarTerceros() => Array.Empty<TareaProgramadaInfo>();
}

/// <summary>
/// Rutas de tareas programadas y heurísticas de seguridad sobre su ACL.
/// </summary>
public static partial class RutasTarea
{
    /// <summary>
    /// Mask of rights treated as write or control. A hex access mask sharing any bit with it makes
    /// the check fail.
    /// </summary>
    private const long DerechosPeligrosos = 0x500C0002;

    /// <summary>
    /// Parte una ruta completa de tarea en (carpeta, nombre).
    /// </summary>
    public static (string Carpeta, string Nombre) Dividir(string completa)
    {
        // Trimmed and forced to start with a backslash, so a bare name like "Tarea" yields ("\",
        // "Tarea") and LastIndexOf always finds at least index 0.
        var p = completa.Trim();
        if (!p.StartsWith('\\')) p = "\\" + p;
        var i = p.LastIndexOf('\\');
        // The folder keeps its trailing backslash: "\Microsoft\Windows\X" gives
        // ("\Microsoft\Windows\", "X"). A path ending in a backslash yields an empty name.
        return (p[..(i + 1)], p[(i + 1)..]);
    }

    /// <summary>
    /// Indica si ningún ACE que <i>permite</i> (Allow) del DACL concede
    /// derechos de escritura o control a cuentas distintas de SYSTEM,
    /// Local Service, Network Service (<c>S-1-5-18/19/20</c>) o SID de
    /// servicio (<c>S-1-5-80-</c>).
    /// </summary>
    /// <remarks>
    /// Un SDDL vacío devuelve falso. Solo se examina la parte anterior al
    /// SACL (<c>S:</c>).
    /// </remarks>
    public static bool SddlSoloSistema(string sddl)
    {
        // An empty or whitespace-only SDDL gives false because the permissions could not be read.
        if (string.IsNullOrWhiteSpace(sddl)) return false;
        // Los ACE del SACL no conceden acceso: se descartan.
        var dacl = sddl.Split("S:", 2)[0];
        // Only Allow ACEs are matched; deny, audit and object ACEs never reach the checks below.
        foreach (Match m in AceDePermitir().Matches(dacl))
        {
            var derechos = m.Groups[1].Value;
            var sid = m.Groups[2].Value;
            // Built-in system accounts are skipped in both SDDL alias and full SID form, along
            // with every per-service SID.
            if (sid == "SY" || sid == "LS" || sid == "NS"
                || sid == "S-1-5-18" || sid == "S-1-5-19" || sid == "S-1-5-20"
                || sid.StartsWith("S-1-5-80-", StringComparison.Ordinal)) continue;
            // Derechos en forma hexadecimal.
            var hex = Hexa().Match(derechos);
            if (hex.Success)
            {
                // A hex mask with no dangerous bit is harmless, so the next ACE is examined.
                if ((Convert.ToInt64(hex.Groups[1].Value, 16) & DerechosPeligrosos) == 0) continue;
                return false;
            }
            // Derechos como acrónimos (FA/GA/GW/FW/WD/WO, sin distinguir caja).
            if (Mnemonicos().IsMatch(derechos)) return false;
        }
        // Also true when the DACL has no Allow ACE at all.
        return true;
    }

    /// <summary>
    /// Group 1 is the rights field and group 2 the account SID, which is the last field before the
    /// closing parenthesis.
    /// </summary>
    [GeneratedRegex(@"\(A;[^;]*;([^;]*);[^;]*;[^;]*;([^;)]+)\)", RegexOptions.IgnoreCase)]
    private static partial Regex AceDePermitir();

    [GeneratedRegex(@"^0[xX]([0-9a-fA-F]+)$")]
    private static partial Regex Hexa();

    [GeneratedRegex(@"FA|GA|GW|FW|WD|WO", RegexOptions.IgnoreCase)]
    private static partial Regex Mnemonicos();
}

/// <summary>
/// Entrada del historial de Windows Update.
/// </summary>
public sealed record EntradaHistorialWu(
    string Fecha,
    string? Titulo,
    int ResultCode,
    int HResult,
    int Operacion,
    string? UpdateId);

/// <summary>
/// Consulta DNS resuelta por DnsQuery_W.
/// </summary>
public sealed record ConsultaDns(string Dominio, string? Proceso, DateTime? Fecha);

/// <summary>
/// Evento DNS leído del log.
/// </summary>
public sealed record EventoDns(string Dominio, int Pid, DateTime Fecha);

/// <summary>
/// Estado del canal 'DNS Client Events'.
/// </summary>
public sealed record EstadoLogDns(bool Habilitado, long TamMax);

/// <summary>
/// Operación rechazada.
/// </summary>
public sealed class OperacionRechazadaException(string mensaje) : InvalidOperationException(mensaje) { }
