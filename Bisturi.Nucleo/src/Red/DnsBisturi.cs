/*
 * Reads the DNS servers set on physical network adapters, loads a provider catalogue from
 * data/dns.json, measures how fast each server resolves a fixed set of domains, and sets or undoes
 * a chosen provider through MotorBisturi. Each server's samples are reduced to a rounded median, a
 * minimum and a failure count. Changing or reverting builds a one-off catalogue item, opens a run
 * that holds an exclusive lock file, and lets the engine plan, apply or revert the item against
 * its stored originals and applied records. Once a run is opened, the session's current run is
 * reset to null when the operation ends, even on failure.
 */
namespace Bisturi.Nucleo.Red;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Sistema;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// DNS: leer los DNS activos, listar proveedores, medir latencia (mediana de N),
/// cambiar el DNS (con respaldo) y volver al DNS de antes.
/// </summary>
public sealed partial class DnsBisturi(Sesion sesion)
{
    /// <summary>
    /// Id of the item built by NuevoItem, and the key that Elegido and VolverAutomatico look up in
    /// the engine's applied records.
    /// </summary>
    public const string IdItemDns = "red.dns-elegido";

    /// <summary>
    /// Host names that every server is asked to resolve, whether one server is measured or the
    /// whole comparison is run.
    /// </summary>
    public static readonly string[] DominiosPrueba =
    [
        "www.google.com", "www.youtube.com", "www.wikipedia.org", "www.microsoft.com",
        "www.amazon.com", "www.netflix.com", "www.reddit.com", "www.instagram.com",
        "www.github.com", "www.whatsapp.com"
    ];

    private IDnsSistema D => sesion.Sistema.Dns;
    /// <summary>
    /// Filled by the first successful Proveedores call, so later calls reuse it and do not see
    /// changes to the file.
    /// </summary>
    private IReadOnlyList<ProveedorDnsInfo>? _proveedores;

    public IReadOnlyList<ProveedorDnsInfo> Proveedores()
    {
        if (_proveedores != null) return _proveedores;
        // The path is relative to the session root; entries in the list that are not JSON objects
        // are skipped by OfType.
        var nodo = Json.LeerArchivo(Path.Combine(sesion.Raiz, "data", "dns.json"));
        _proveedores = nodo.Lista("proveedores").OfType<JsonObject>().Select(p => new ProveedorDnsInfo(
            p.Cad("id"), p.Cad("nombre"), p.ListaCad("ipv4"), p.ListaCad("ipv6"),
            p.Cad("doh"), p.Cad("perfil"), p.Nodo("descripcion"), p.Cad("fuente"),
            p.Bool("verificar"))).ToList();
        return _proveedores;
    }

    /// <summary>
    /// The lookup ignores case, so "ABC" and "abc" find the same provider; an unknown id throws
    /// instead of returning null.
    /// </summary>
    public ProveedorDnsInfo Proveedor(string id)
        => Proveedores().FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
           ?? throw new InvalidOperationException($"No conozco el proveedor de DNS '{id}'.");

    /// <summary>Solo adaptadores FÍSICOS: con hardware=true (tarjeta/placa)
    /// y descripción/alias que no parecen VPN/virtual. Si no, se ignora.</summary>
    public static bool EsAdaptadorFisico(AdaptadorDnsRaw a)
        => a.Hardware && !ParecePlacaVirtual(a.Descripcion + " " + a.Alias);

    public static bool ParecePlacaVirtual(string texto)
        => AdaptadorVirtual().IsMatch(texto);

    /// <summary>
    /// Only physical adapters are kept, and the GUID is lowercased so comparisons do not depend on
    /// the case the system reports.
    /// </summary>
    public IReadOnlyList<AdaptadorDns> Actual()
        => D.Adaptadores().Where(EsAdaptadorFisico).Select(a => new AdaptadorDns(
                a.Alias, a.Indice, a.Guid.ToLowerInvariant(), a.Dhcp4, a.Dhcp6, a.Tiene6,
                a.Ipv4.ToList(), a.Ipv6.ToList())).ToList();

    /// <summary>
    /// Sorts a copy and takes the middle value, or the mean of the two middle values: {3,1,2} gives
    /// 2 and {4,1,3,2} gives (2+3)/2 = 2.5. Empty input returns null.
    /// </summary>
    public static double? Mediana(IEnumerable<double> valores)
    {
        var l = valores.Order().ToList();
        if (l.Count == 0) return null;
        int m = l.Count / 2;
        return l.Count % 2 == 1 ? l[m] : (l[m - 1] + l[m]) / 2.0;
    }

    public static ResultadoLatencia AResultadoLatencia(string servidor, IReadOnlyList<double> muestras, int intentos)
    {
        // Negative samples count as failed attempts, so they are dropped before the median and
        // minimum are computed.
        var validas = muestras.Where(x => x >= 0).ToList();
        int fallos = Math.Max(0, intentos - validas.Count);
        // Success needs at least one answer and no more than half the attempts failing. With 5
        // attempts, 3 valid samples leave 2 failures (4 <= 5, ok), while 2 valid samples leave 3
        // failures (6 > 5, not ok).
        bool ok = validas.Count > 0 && fallos * 2 <= intentos;
        return new ResultadoLatencia(servidor,
            validas.Count > 0 ? Math.Round(Mediana(validas)!.Value, 1) : null,
            validas.Count > 0 ? Math.Round(validas.Min(), 1) : null,
            fallos, ok);
    }

    public ResultadoLatencia Latencia(string servidor, int intentos = 5, int tiempoSeg = 15)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(intentos, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(intentos, 20);
        var res = D.Medir([servidor], DominiosPrueba, intentos, tiempoSeg);
        // A server missing from the result gets no samples, so every attempt counts as a failure.
        return AResultadoLatencia(servidor, res.GetValueOrDefault(servidor) ?? [], intentos);
    }

    public IReadOnlyList<FilaPruebaDns> Prueba(int intentos = 5, int tiempoSeg = 15)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(intentos, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(intentos, 20);

        var filas = new List<FilaPruebaDns>();
        var activos = Actual();
        // Only the first IPv4 server of each adapter is used, with empty strings and repeats
        // removed, so two adapters that share a server produce one row.
        var ipsActuales = activos.Where(a => a.Ipv4.Count > 0).Select(a => a.Ipv4[0])
            .Where(x => x.Length > 0).Distinct().ToList();

        // Adds one row per catalogue provider, keyed by its first IPv4 address and marked current
        // when an adapter's primary server equals that address.
        foreach (var p in Proveedores())
            filas.Add(new FilaPruebaDns
            {
                Id = p.Id, Nombre = p.Nombre, Servidor = p.Ipv4[0], Ipv4 = p.Ipv4, Ipv6 = p.Ipv6,
                Descripcion = p.Descripcion, Perfil = p.Perfil,
                EsActual = ipsActuales.Contains(p.Ipv4[0]), EsProveedor = true
            });
        // Current servers that no provider covers get their own row, labelled by whether the first
        // adapter using that address takes its DNS automatically.
        foreach (var ip in ipsActuales)
            if (!filas.Any(f => f.Servidor == ip))
            {
                var a = activos.First(a => a.Ipv4.Count > 0 && a.Ipv4[0] == ip);
                string nombre = a.Dhcp ? "El de tu router (automático)" : "El que tenés puesto hoy";
                filas.Add(new FilaPruebaDns
                {
                    Id = "actual", Nombre = nombre, Servidor = ip, Ipv4 = a.Ipv4, Ipv6 = a.Ipv6,
                    EsActual = true, EsProveedor = false
                });
            }

        // All rows are measured in a single call with duplicates removed, and each row then reads
        // its own server's samples from the shared result.
        var ips = filas.Select(f => f.Servidor).Distinct().ToList();
        var res = D.Medir(ips, DominiosPrueba, intentos, tiempoSeg);

        foreach (var f in filas)
        {
            var r = AResultadoLatencia(f.Servidor, res.GetValueOrDefault(f.Servidor) ?? [], intentos);
            f.MedianaMs = r.MedianaMs; f.MinMs = r.MinMs; f.Fallos = r.Fallos; f.Ok = r.Ok;
        }

        // Successful rows come first, then lower median, with rows that have no median last, then
        // name ignoring case.
        var orden = filas.OrderBy(f => f.Ok ? 0 : 1).ThenBy(f => f.MedianaMs ?? double.MaxValue)
            .ThenBy(f => f.Nombre, StringComparer.InvariantCultureIgnoreCase).ToList();
        // bestOk makes sure that only the first successful provider row in sorted order gets
        // EsMejorProveedor.
        bool bestOk = false; int pos = 0;
        foreach (var f in orden)
        {
            pos++; f.Posicion = pos;
            // Only the top row can be best, and only if it succeeded, so when every row failed no
            // row is marked.
            f.EsMejor = pos == 1 && f.Ok;
            f.EsMejorProveedor = !bestOk && f.Ok && f.EsProveedor;
            if (f.EsMejorProveedor) bestOk = true;
        }
        return orden;
    }

    /// <summary>
    /// Builds an in-memory item with a single dns action that carries the provider's IPv4 and IPv6
    /// lists; every provider shares the id IdItemDns.
    /// </summary>
    public static Item NuevoItem(ProveedorDnsInfo p)
    {
        var objeto = new JsonObject
        {
            ["id"] = IdItemDns, ["titulo"] = $"DNS: {p.Nombre}",
            ["categoria"] = "red", ["nivel"] = "community", ["veredicto"] = "opcional",
            ["riesgo"] = "bajo", ["reinicio"] = "ninguno", ["persistencia"] = "permanente",
            ["por_defecto"] = false,
        };
        objeto["fuentes"] = new JsonArray(new JsonObject
        {
            ["nombre"] = "Documentación oficial de " + p.Nombre,
            ["url"] = p.Fuente, ["consultado"] = "2026-10-06"
        });
        objeto["acciones"] = new JsonArray(new JsonObject
        {
            ["tipo"] = "dns",
            ["ipv4"] = new JsonArray(p.Ipv4.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
            ["ipv6"] = new JsonArray(p.Ipv6.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
        });
        return new Item(objeto);
    }

    public DnsElegidoInfo? Elegido()
    {
        var reg = new MotorBisturi(sesion).Almacen.LeerAplicados().Items.GetValueOrDefault(IdItemDns);
        if (reg == null) return null;
        var adaptadores = Actual();
        foreach (var p in Proveedores())
        {
            // A provider is reported only when the first IPv4 server on every physical adapter
            // equals its first address. With no adapters, or a mix of servers, the result keeps
            // the applied record's value but has no provider.
            int n = adaptadores.Count(a => a.Ipv4.Count >= 1 && a.Ipv4[0] == p.Ipv4[0]);
            if (adaptadores.Count > 0 && n == adaptadores.Count) return new DnsElegidoInfo(p.Id, p, reg.Aplicado);
        }
        return new DnsElegidoInfo(null, null, reg.Aplicado);
    }

    public ResultadoDns Elegir(string proveedor)
    {
        var prov = Proveedor(proveedor);
        var motor = new MotorBisturi(sesion);
        var ctx = Detector.Armar(sesion.Sistema, sesion.Log, false, false);
        // Rights are checked before the run is opened, so a refusal leaves no run and no lock
        // behind.
        if (!ctx.Admin) throw new InvalidOperationException("Para cambiar el DNS hay que ejecutar como administrador.");
        using var abierto = EntrarCorrida();
        try
        {
            var originales = motor.Almacen.LeerOriginales();
            var aplicados = motor.Almacen.LeerAplicados();
            var item = NuevoItem(prov);
            // Each change gets a new backup folder named after the run id, which is set on the run
            // before the engine plans the item.
            sesion.Corrida!.DirRespaldo = NuevoDirRespaldo();
            var plan = motor.PlanDeItem(item, ctx, originales);
            // An "na" plan means the item cannot be applied on this machine, and the plan's reason
            // is passed on in the exception.
            if (plan.Estado == "na") throw new InvalidOperationException("No se puede cambiar el DNS: " + plan.Motivo);
            var res = motor.AplicarItem(item, plan, ctx, originales, aplicados, sesion.Corrida.Id);
            string detalle = string.Join(" | ", res.Resultados.Select(r => r.Detalle));
            if (res.Estado != "aplicado") throw new InvalidOperationException("No se pudo cambiar el DNS: " + detalle);
            // The adapters are read again after applying, so the result shows the servers actually
            // in place.
            var ahora = Actual();
            sesion.Log.Ok($"DNS {prov.Nombre} en {ahora.Count} adaptador(es): {string.Join(", ", ahora.Select(a => a.Alias))}");
            return new ResultadoDns(true, prov, res.Estado, ahora, detalle);
        }
        finally { sesion.Corrida = null; }
    }

    public ResultadoDns VolverAutomatico()
    {
        var motor = new MotorBisturi(sesion);
        var ctx = Detector.Armar(sesion.Sistema, sesion.Log, false, false);
        if (!ctx.Admin) throw new InvalidOperationException("Para cambiar el DNS hay que ejecutar como administrador.");
        using var _ = EntrarCorrida();
        try
        {
            var originales = motor.Almacen.LeerOriginales();
            var aplicados = motor.Almacen.LeerAplicados();
            // When there is nothing to undo, the call reports success with state "sin-cambios" and
            // leaves the system unchanged.
            if (!aplicados.Items.ContainsKey(IdItemDns))
            {
                sesion.Log.Ok("No hay ningún DNS elegido por Bisturí: no hay nada que deshacer.");
                return new ResultadoDns(true, null, "sin-cambios", Actual(), "no había nada elegido");
            }
            var rev = motor.RevertirItem(IdItemDns, originales, aplicados, ctx, sesion.Corrida!.Id, null);
            string detalle = string.Join(" | ", rev.Resultados.Select(r => r.Detalle));
            // Only the "revertido" state counts as success; the message joins every action's
            // detail with " | ".
            if (rev.Estado != "revertido") throw new InvalidOperationException("No se pudo volver al DNS de antes: " + detalle);
            sesion.Log.Ok("DNS como estaba antes de elegir uno.");
            return new ResultadoDns(true, null, rev.Estado, Actual(), detalle);
        }
        finally { sesion.Corrida = null; }
    }

    /// <summary>
    /// Starts a run whose id is a timestamp and opens the lock file with no sharing. The returned
    /// stream is the lock, and disposing it releases the lock. If another process holds the file,
    /// the run is cleared before the call throws.
    /// </summary>
    private IDisposable EntrarCorrida()
    {
        sesion.Rutas.Crear();
        sesion.Corrida = new CorridaActual(Reloj.Sello(), "dns", null);
        sesion.Log.Paso("Bisturí " + sesion.Version + " · modo dns · corrida " + sesion.Corrida.Id);
        try { return new FileStream(sesion.Rutas.Bloqueo, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { sesion.Corrida = null; throw new InvalidOperationException("Ya hay otro Bisturí trabajando."); }
    }

    private string NuevoDirRespaldo()
    {
        var d = Path.Combine(sesion.Rutas.Respaldos, sesion.Corrida!.Id);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Matched, ignoring case, against the description and alias joined together, so a single
    /// substring hit marks the adapter as virtual.
    /// </summary>
    [GeneratedRegex(@"Virtual|Hyper-V|VMware|VirtualBox|TAP-|TAP |Tailscale|WireGuard|WARP|OpenVPN|NordLynx|Wintun|VPN|Loopback|Bluetooth|Teredo|ISATAP|6to4|vEthernet|Npcap|ZeroTier|Fortinet|Cisco AnyConnect|PANGP", RegexOptions.IgnoreCase)]
    private static partial Regex AdaptadorVirtual();
}
