/*
 * Reads the DNS servers of the connected adapters, pins every adapter to the action's IPv4 list
 * and optional IPv6 list, and puts back a saved snapshot on restore. Reads come from
 * _dns.Actual(); writes go through the system DNS interface D, by the API path or by netsh, and
 * the client cache is flushed after each batch of writes. AJson snapshots each adapter with its
 * DHCP flags and resolved servers. Restaurar and EstaRestaurado match that snapshot back to live
 * adapters by GUID first and then by alias. Restaurar tries the API per adapter, falls back to
 * netsh, and gathers failures into one exception.
 */
using System.CodeDom.Compiler;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Red;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>Lo que se lee de Windows: los adaptadores activos y sus servidores.</summary>
public sealed record EstadoDns(IReadOnlyList<AdaptadorDns> Adaptadores);

/// <summary>
/// Servidores DNS de los adaptadores de red.
/// </summary>
public sealed partial class ProveedorDns : ProveedorBase<EstadoDns>
{
    /// <summary>
    /// _sesion gives access to the system DNS interface (D) and the log; _dns is built from it and
    /// supplies the live adapter list.
    /// </summary>
    Sesion _sesion;
    readonly DnsBisturi _dns;

    public ProveedorDns(Sesion sesion)
    {
        _sesion = sesion;
        _dns = new(_sesion);
    }

    IDnsSistema D => _sesion.Sistema.Dns;

    public override string Tipo => "dns";
    public override string Destino(Accion a) => "dns|adaptadores";
    public override string Descripcion(Accion a) => "servidores DNS de los adaptadores de red";

    protected override EstadoDns Leer(Accion a, Contexto c) => new(_dns.Actual());

    /// <summary>
    /// A saved original means this is a restore, so it is never refused; otherwise it is refused
    /// only when _dns.Actual() returns no adapters.
    /// </summary>
    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
        => original != null ? null
            : _dns.Actual().Count == 0 ? "no hay ningún adaptador de red físico conectado (Ethernet o Wi-Fi)"
            : null;

    public static bool MismosServidores(IEnumerable<string> a, IEnumerable<string> b)
        => a.Select(x => x.ToLowerInvariant()).SequenceEqual(b.Select(x => x.ToLowerInvariant()), StringComparer.Ordinal);

    /// <summary>
    /// Every adapter must be static on IPv4 with exactly the action's list. IPv6 is checked only
    /// when the action lists IPv6 servers and the adapter has IPv6, so an adapter without IPv6
    /// passes on IPv4 alone.
    /// </summary>
    protected override bool EstaEnDeseado(Accion a, EstadoDns e)
    {
        if (e.Adaptadores.Count == 0) return false;    // sin adaptador no hay nada fijado, no puede estar en lo deseado
        var v4 = a.Lista("ipv4");
        var v6 = a.Lista("ipv6");
        foreach (var x in e.Adaptadores)
        {
            if (x.Dhcp4) return false;
            if (!MismosServidores(x.Ipv4, v4)) return false;
            if (v6.Count > 0 && x.Tiene6)
            {
                if (x.Dhcp6) return false;
                if (!MismosServidores(x.Ipv6, v6)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only the IPv4 side of each adapter is shown; adapters are joined with " · ".
    /// </summary>
    protected override string Formato(EstadoDns e)
        => e.Adaptadores.Count == 0 ? "(sin adaptadores conectados)"
         : string.Join(" · ", e.Adaptadores.Select(x =>
             $"{x.Alias}: {(x.Dhcp4 ? "automático" : "fijo")} {(x.Ipv4.Count > 0 ? string.Join(", ", x.Ipv4) : "(vacío)")}"));

    public override string FormatoDeseado(Accion a)
        => "DNS fijo " + string.Join(", ", a.Lista("ipv4"));

    // Se guardan todos ya resueltos, DHCP o no: al restaurar no hace falta adivinar qué había.
    protected override JsonObject AJson(EstadoDns e) => new()
    {
        ["Adaptadores"] = new JsonArray([.. e.Adaptadores.Select(x => (JsonNode)new JsonObject
        {
            ["Alias"]   = x.Alias,
            ["Guid"]    = x.Guid,
            ["Dhcp4"]   = x.Dhcp4,
            ["Dhcp6"]   = x.Dhcp6,
            ["Tiene6"]  = x.Tiene6,
            ["Ipv4"]    = new JsonArray([.. x.Ipv4.Select(i => (JsonNode)JsonValue.Create(i)!)]),
            ["Ipv6"]    = new JsonArray([.. x.Ipv6.Select(i => (JsonNode)JsonValue.Create(i)!)]),
        })]),
    };

    /// <summary>
    /// auto4 and auto6 mean "return that family to automatic". Traces: auto4=false, auto6=true,
    /// Tiene6=true resets first to clear the old IPv6 servers, then sets only the IPv4 list. With
    /// both false there is no reset, and one set call gets the IPv4 and IPv6 servers together. With
    /// auto4=true and Tiene6=false, auto6Real is true, so only the reset runs.
    /// </summary>
    void FijarAdaptadorConApi(AdaptadorDns adaptador, bool auto4, IReadOnlyList<string> ipv4, bool auto6, IReadOnlyList<string> ipv6)
    {
        bool auto6Real = auto6 || !adaptador.Tiene6;   // un adaptador sin IPv6 ligado no admite set explícito
        if (auto4 && auto6Real) { D.ReiniciarConApi(adaptador.Indice); return; }    // todo automático: el reset ya es el estado
        if (auto4 || (adaptador.Tiene6 && auto6))
            D.ReiniciarConApi(adaptador.Indice);    // limpiar antes de fijar; si se fija ambas, no hay paso intermedio
        var todos = new List<string>();
        if (!auto4) todos.AddRange(ipv4);
        if (adaptador.Tiene6 && !auto6) todos.AddRange(ipv6);
        if (todos.Count > 0) D.FijarConApi(adaptador.Indice, todos);
    }

    /// <summary>
    /// An empty list is passed for a family that should go automatic.
    /// </summary>
    void FijarAdaptadorConNetsh(AdaptadorDns adaptador, bool auto4, IReadOnlyList<string> ipv4, bool auto6, IReadOnlyList<string> ipv6)
    {
        // netsh v6 sobre una consola sin IPv6 deja fuera toda la escritura (no solo IPv6): se saltea sin ese soporte.
        D.FijarConNetsh(adaptador.Alias, "v4", auto4 ? [] : ipv4);
        if (adaptador.Tiene6) D.FijarConNetsh(adaptador.Alias, "v6", auto6 ? [] : ipv6);
    }

    /// <summary>
    /// IPv4 is always forced to static. IPv6 goes automatic when the action lists no IPv6 servers.
    /// The cache is flushed once, after all adapters are written.
    /// </summary>
    void FijarTodos(Accion a, bool conApi)
    {
        var v4 = a.Lista("ipv4");
        var v6 = a.Lista("ipv6");
        foreach (var x in _dns.Actual())
            if (conApi) FijarAdaptadorConApi(x, false, v4, v6.Count == 0, v6);
            else        FijarAdaptadorConNetsh(x, false, v4, v6.Count == 0, v6);
        VaciarCache();
    }

    /// <summary>
    /// A failed flush is only logged and not rethrown, so it never turns an applied or restored
    /// change into a failure; OutOfMemoryException still propagates.
    /// </summary>
    void VaciarCache()
    {
        try { D.VaciarCacheCliente(); }
        catch (Exception x) when (x is not OutOfMemoryException) { _sesion.Log.Detalle($"No se pudo vaciar la caché DNS: {x.Message}"); }
    }

    /// <summary>
    /// Both strategies write the full target to every current adapter and return null. They differ
    /// only in the write path: the API or netsh.
    /// </summary>
    public override IReadOnlyList<Estrategia> Estrategias(Accion a) =>
    [
        new("Set-DnsClientServerAddress (módulo DnsClient)", (x, _) => { FijarTodos(x, true); return null; }),
        new("netsh interface ip/ipv6 set dns",               (x, _) => { FijarTodos(x, false); return null; }),
    ];

    /// <summary>
    /// The GUID match is tried first, with the saved GUID lowercased and compared exactly. The
    /// alias match, used as a fallback, ignores case.
    /// </summary>
    static AdaptadorDns? Buscar(IEnumerable<AdaptadorDns> lista, JsonObject o)
    {
        string guid = o.Cad("Guid", "").ToLowerInvariant();
        string alias = o.Cad("Alias", "");
        var l = lista.ToList();
        return l.FirstOrDefault(x => x.Guid == guid)
            ?? l.FirstOrDefault(x => x.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Snapshot adapters that are no longer present are skipped. Missing DHCP flags default to
    /// true, meaning automatic. If one adapter fails on both paths, it is recorded and the loop
    /// goes on to the rest. The cache is flushed before the combined exception is thrown.
    /// </summary>
    public override void Restaurar(Accion a, JsonObject? original, Contexto c)
    {
        var vivos = _dns.Actual();
        var fallos = new List<string>();
        foreach (var x in original.Lista("Adaptadores").OfType<JsonObject>())
        {
            var o = Buscar(vivos, x);
            if (o is null) continue; // ya no está ahí, nada que tocar
            bool d4 = x.Bool("Dhcp4", true);
            var ipv4 = x.ListaCad("Ipv4");
            bool d6 = x.Bool("Dhcp6", true);
            var ipv6 = x.ListaCad("Ipv6");
            try { FijarAdaptadorConApi(o, d4, ipv4, d6, ipv6); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                try { FijarAdaptadorConNetsh(o, d4, ipv4, d6, ipv6); }
                catch (Exception e2) when (e2 is not OutOfMemoryException) { fallos.Add($"{x.Cad("Alias", "")}: {e2.Message}"); }
            }
        }
        VaciarCache();
        if (fallos.Count > 0) throw new InvalidOperationException($"no se pudo restaurar el DNS en: {string.Join(" | ", fallos)}");
    }

    /// <summary>
    /// Mirrors Restaurar. A family saved as DHCP must be DHCP now; a family saved as static must be
    /// static with the same servers in the same order. IPv6 is checked only when both the snapshot
    /// and the live adapter have it. Adapters that are missing count as restored.
    /// </summary>
    protected override bool EstaRestaurado(Accion a, JsonObject? original, EstadoDns e)
    {
        foreach (var x in original.Lista("Adaptadores").OfType<JsonObject>())
        {
            var o = Buscar(e.Adaptadores, x);
            if (o is null) continue;
            if (x.Bool("Dhcp4", true) ? !o.Dhcp4 : (o.Dhcp4 || !MismosServidores(o.Ipv4, x.ListaCad("Ipv4")))) return false;
            if (o.Tiene6 && x.Bool("Tiene6", false))
            {
                if (x.Bool("Dhcp6", true) ? !o.Dhcp6 : (o.Dhcp6 || !MismosServidores(o.Ipv6, x.ListaCad("Ipv6")))) return false;
            }
        }
        return true;
    }

    [GeneratedRegex(@"^\d{1,3}(\.\d{1,3}){3}$")]
    private static partial Regex Ipv4Forma();

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var errores = new List<string>();
        var ipv4 = a.Lista("ipv4");
        var ipv6 = a.Lista("ipv6");
        if (ipv4.Count == 0) errores.Add("dns: falta ipv4");
        foreach (var d in ipv4)
            if (!Ipv4Forma().IsMatch(d) || !IPAddress.TryParse(d, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                errores.Add($"dns: IPv4 inválida '{d}'");
        foreach (var d in ipv6)
            if (!IPAddress.TryParse(d, out var ip) || ip.AddressFamily != AddressFamily.InterNetworkV6)
                errores.Add($"dns: IPv6 inválida '{d}'");
        return errores;
    }
}
