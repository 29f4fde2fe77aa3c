/*
 * Decides whether a catalog action may be applied, returning a block reason or null, using the
 * rule document read from data/protegidos.json. The constructor pre-normalizes only the two
 * registry rule lists. Every other section is read from the JSON on each check. Revisar caches
 * results per action key under a lock, and skips results that start with "no se pudo comprobar" so
 * failed registry reads are retried later. In expert mode the experto_permitido list is checked
 * first and overrides every block. Service checks also read the service's ImagePath through
 * IRegistro.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Catalogo;

public sealed partial class Guardas
{
    /// <summary>
    /// Raw rule document; the servicios, tareas, appx, features, capabilities and experto_permitido
    /// sections are read from it on every call.
    /// </summary>
    private readonly JsonNode _protegidos;
    private readonly IRegistro _registro;
    private readonly List<ReglaPermitida> _permitido;
    private readonly List<ReglaProtegida> _protegido;
    /// <summary>
    /// Cache shared by all callers and guarded by lock; a null value means the action was allowed,
    /// and that result is cached too.
    /// </summary>
    private readonly Dictionary<string, string?> _memo = [];

    public Guardas(JsonNode protegidos, IRegistro registro)
    {
        _protegidos = protegidos;
        _registro = registro;
        // Hive is uppercased, the path normalized and value names lowercased, so RevisarRegistro
        // can compare them with plain ordinal equality.
        _permitido = protegidos.Lista("registro_permitido")
            .Select(x => new ReglaPermitida(x.Cad("hive").ToUpperInvariant(),
                RutaNormal(x.Cad("ruta")), x.ListaCad("valores").Select(v => v.ToLowerInvariant()).ToHashSet()))
            .ToList();
        // Normalized like the allow rules; an empty valores set means every value under the prefix
        // is protected.
        _protegido = protegidos.Lista("registro")
            .Select(g => new ReglaProtegida(g.Cad("hive").ToUpperInvariant(), RutaNormal(g.Cad("prefijo")),
                g.ListaCad("valores").Select(v => v.ToLowerInvariant()).ToHashSet(),
                g.Cad("regla"), g.Cad("motivo")))
            .ToList();
    }

    /// <summary>
    /// Throws if the file parses to null.
    /// </summary>
    public static Guardas Cargar(string raiz, IRegistro registro) =>
        new(Json.LeerArchivo(Path.Combine(raiz, "data", "protegidos.json"))
            ?? throw new InvalidDataException("data/protegidos.json está vacío."), registro);

    /// <summary>Forma canónica de una ruta para compararla sin dejarse colar con barras
    /// repetidas, ControlSet001 o cambios de mayúsculas.</summary>
    public static string RutaNormal(string ruta)
    {
        // Repeated slashes are collapsed before the ControlSet rewrite so doubled slashes cannot
        // dodge it, e.g. "\\SYSTEM\\ControlSet002\Services\Foo\" becomes
        // "system\currentcontrolset\services\foo".
        string r = BarrasRepetidas().Replace(ruta, @"\").Trim('\\');
        // Only a three-digit set at the very start, followed by a backslash, is rewritten; the
        // match ignores case.
        r = ControlSet().Replace(r, @"SYSTEM\CurrentControlSet\");
        return r.ToLowerInvariant();
    }

    /// <summary>
    /// Returns true at the first matching entry; an entry's type must equal the action's, except
    /// that registro entries also cover politica actions.
    /// </summary>
    public bool ExpertoPermitido(Accion a)
    {
        string t = a.Tipo;
        foreach (JsonNode n in _protegidos.Lista("experto_permitido"))
        {
            string tipo = n.Cad("tipo");
            if (tipo != t && !(tipo == "registro" && t == "politica")) continue;
            switch (t)
            {
                case "appx":
                    if (!Patron.Coincide(a.Cad("paquete"), n.Cad("patron"))) continue;
                    return true;
                case "servicio":
                    if (!n.Cad("nombre").Equals(a.Cad("nombre"), StringComparison.OrdinalIgnoreCase)) continue;
                    return true;
                case "registro":
                case "politica":
                    // Registry entries need the same hive, the same normalized path and the value
                    // name in the entry's list; an entry with no valores never matches.
                    if (!n.Cad("hive").Equals(a.Cad("hive"), StringComparison.OrdinalIgnoreCase)) continue;
                    if (RutaNormal(a.Cad("ruta")) != RutaNormal(n.Cad("ruta"))) continue;
                    if (n.ListaCad("valores").Any(v => v.Equals(a.Cad("nombre"), StringComparison.OrdinalIgnoreCase)))
                        return true;
                    continue;
                // Unlisted types match on name alone, ignoring case.
                default:
                    if (!n.Cad("nombre").Equals(a.Cad("nombre"), StringComparison.OrdinalIgnoreCase)) continue;
                    return true;
            }
        }
        return false;
    }

    /// <summary>Devuelve el motivo de bloqueo, o null si la acción puede aplicarse.</summary>
    public string? Revisar(Accion a, bool experto = false)
    {
        // The key includes the expert flag because the expert whitelist can change the answer for
        // the same action.
        string memo = string.Join('|', a.Tipo, a.Cad("hive"), a.Cad("ruta"), a.Cad("nombre"),
            a.Cad("paquete"), a.Cad("prefijo"), experto);
        // The lock covers only dictionary access; RevisarSinMemo runs unlocked, so concurrent
        // calls may compute the same key and the last write wins.
        lock (_memo)
            if (_memo.TryGetValue(memo, out string? ya)) return ya;
        string? m = RevisarSinMemo(a, experto);
        // Only the unreadable-ImagePath reason starts with this text; not caching it lets a later
        // call retry the registry read.
        if (m?.StartsWith("no se pudo comprobar", StringComparison.Ordinal) != true)
            lock (_memo) _memo[memo] = m;
        return m;
    }

    private string? RevisarSinMemo(Accion a, bool experto)
    {
        // Expert whitelisting bypasses every check below, including the image-path check.
        if (experto && ExpertoPermitido(a)) return null;
        switch (a.Tipo)
        {
            case "servicio":
                return RevisarServicio(a.Cad("nombre"));
            case "tarea":
            {
                // Trailing backslashes are trimmed before joining, e.g. ruta "\A\B\" and nombre
                // "C" give "\A\B\C", which is then matched against each prefix followed by "*".
                string ruta = a.Cad("ruta").TrimEnd('\\') + "\\" + a.Cad("nombre");
                foreach (JsonNode n in _protegidos.Lista("tareas"))
                    if (Patron.Coincide(ruta, n.Cad("prefijo") + "*"))
                        return $"regla {n.Cad("regla")}: la tarea {ruta} está protegida ({n.Cad("motivo")})";
                return null;
            }
            case "registro":
            case "politica":
                return RevisarRegistro(a);
            case "appx":
            {
                string paq = a.Cad("paquete");
                // Allow patterns are checked first, so they override any appx protection rule.
                if (_protegidos.Lista("appx_permitido").Any(ok => Patron.Coincide(paq, ok.Cad("patron")))) return null;
                foreach (JsonNode n in _protegidos.Lista("appx"))
                    if (Patron.Coincide(paq, n.Cad("patron")))
                        return $"regla {n.Cad("regla")}: el paquete {paq} está protegido ({n.Cad("motivo")})";
                return null;
            }
            case "feature":
                foreach (JsonNode n in _protegidos.Lista("features"))
                    if (Patron.Coincide(a.Cad("nombre"), n.Cad("patron")))
                        return $"regla {n.Cad("regla")}: la característica {a.Cad("nombre")} está protegida ({n.Cad("motivo")})";
                return null;
            case "capability":
                foreach (JsonNode n in _protegidos.Lista("capabilities"))
                    if (Patron.Coincide(a.Cad("nombre"), n.Cad("patron")))
                        return $"regla {n.Cad("regla")}: la capacidad {a.Cad("nombre")} está protegida ({n.Cad("motivo")})";
                return null;
            // Unknown action types are never blocked.
            default:
                return null;
        }
    }

    private string? RevisarServicio(string servicio)
    {
        foreach (JsonNode x in _protegidos.Lista("servicios"))
            if (Patron.Coincide(servicio, x.Cad("nombre")))
                return $"regla {x.Cad("regla")}: el servicio {servicio} está protegido ({x.Cad("motivo")})";
        // Without this section only the name patterns above apply.
        JsonNode? rutasImagen = _protegidos.Nodo("rutas_imagen_protegidas");
        if (rutasImagen is null) return null;
        string? ruta = null;
        try
        {
            // A missing ImagePath leaves ruta null and the service allowed. A read that throws
            // blocks it with a reason that Revisar does not cache.
            LecturaRegistro l = _registro.Leer("HKLM", @"SYSTEM\CurrentControlSet\Services\" + servicio, "ImagePath");
            if (l.ExisteValor) ruta = Valores.ATexto(l.Valor);
        }
        catch (Exception ex) { return $"no se pudo comprobar si el servicio es de un juego/anti-cheat: no se leyó la ruta de {servicio} ({ex.Message}); por precaución no se toca"; }
        // The pattern comes from the JSON and is applied ignoring case.
        if (ruta is not null && Regex.IsMatch(ruta, rutasImagen.Cad("regex"), RegexOptions.IgnoreCase))
            return $"regla {rutasImagen.Cad("regla")}: {servicio} vive en una carpeta de anti-cheat/juego ({ruta})";
        return null;
    }

    private string? RevisarRegistro(Accion a)
    {
        string hive = a.Cad("hive").ToUpperInvariant();
        if (hive is "DEFAULT" or "HKU_DEFAULT") hive = "HKCU"; // DEFAULT es el perfil base de HKCU
        string ruta = RutaNormal(a.Cad("ruta"));
        string nombre = a.Cad("nombre").ToLowerInvariant();
        // Allow rules win over protection; they need an exact hive and path match plus a listed
        // value name.
        foreach (ReglaPermitida ok in _permitido)
            if (hive == ok.Hive && ruta == ok.Ruta && ok.Valores.Contains(nombre)) return null;
        foreach (ReglaProtegida g in _protegido)
        {
            // A "*" hive matches any hive.
            if (g.Hive != "*" && g.Hive != hive) continue;
            // Prefixes match whole segments: "a\b" covers "a\b" and "a\b\c" but not "a\bc".
            if (ruta != g.Prefijo && !ruta.StartsWith(g.Prefijo + "\\", StringComparison.Ordinal)) continue;
            if (g.Valores.Count > 0 && !g.Valores.Contains(nombre)) continue;
            // The message shows the path as given, not normalized.
            return $"regla {g.Regla}: {hive}\\{a.Cad("ruta")} está protegido ({g.Motivo})";
        }
        // Writes under a service key are blocked when the service name matches a servicios
        // pattern, even if no registry rule matched;
        // "system\currentcontrolset\services\foo\parameters" yields "foo".
        var srv = ClaveServicio().Match(ruta);
        if (srv.Success)
        {
            string s = srv.Groups[1].Value;
            foreach (JsonNode x in _protegidos.Lista("servicios"))
                if (Patron.Coincide(s, x.Cad("nombre")))
                    return $"regla {x.Cad("regla")}: la clave del servicio {s} está protegida";
        }
        return null;
    }

    [GeneratedRegex(@"\\+")]
    private static partial Regex BarrasRepetidas();
    [GeneratedRegex(@"^SYSTEM\\ControlSet\d{3}\\", RegexOptions.IgnoreCase)]
    private static partial Regex ControlSet();
    /// <summary>
    /// Lowercase and case-sensitive, so it only works on RutaNormal output.
    /// </summary>
    [GeneratedRegex(@"^system\\currentcontrolset\\services\\([^\\]+)")]
    private static partial Regex ClaveServicio();

    private sealed record ReglaPermitida(string Hive, string Ruta, HashSet<string> Valores);
    private sealed record ReglaProtegida(string Hive, string Prefijo, HashSet<string> Valores,
        string Regla, string Motivo);
}
