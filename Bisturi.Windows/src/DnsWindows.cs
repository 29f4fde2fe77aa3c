/*
 * Reads and changes the DNS client setup of Windows network adapters through CIM queries, the
 * registry, and the netsh and ipconfig tools, reached through the Sesiones context or the Cim
 * helper. Adaptadores walks each adapter that is up and gathers its IPv4 and IPv6 server lists,
 * whether its interface registry keys hold a NameServer value, and whether IPv6 is bound. Servers
 * can be written through CIM rows (FijarConApi and ReiniciarConApi, both via PonerServidores) or
 * through netsh (FijarConNetsh). Each CIM result list is handed to Cim.Liberar in a finally block.
 */
using System.Globalization;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Red;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

public sealed class DnsWindows : IDnsSistema
{
    private readonly Sesiones _contexto;
    public DnsWindows(Sesiones contexto) { _contexto = contexto; }
    public Sesiones Contexto => _contexto;

    public IReadOnlyList<AdaptadorDnsRaw> Adaptadores()
    {
        var salida = new List<AdaptadorDnsRaw>();
        // Adapters that are down are skipped, so the result may be empty; the query list is
        // released even if building an entry throws.
        var adaptadores = Cim.Consultar("SELECT * FROM MSFT_NetAdapter");
        try
        {
            foreach (var n in adaptadores)
            {
                if (!EstaArriba(n))
                {
                    continue;
                }
                var alias = Cim.Cad(n, "Name");
                var guid = Cim.Cad(n, "InterfaceGuid").ToLowerInvariant();
                var indice = Convert.ToInt32(Cim.Prop(n, "InterfaceIndex") ?? 0, CultureInfo.InvariantCulture);
                var v4 = Servidores(indice, FamiliaIpv4, "el DNS IPv4");
                var v6 = Servidores(indice, FamiliaIpv6, "el DNS IPv6");
                // The lowercased GUID loses its braces here and regains them in the key path, so
                // "{AB-12}" becomes "ab-12" and then ...\Interfaces\{ab-12}.
                var nombre = guid.Trim('{', '}');
                // Each of these two flags passed to AdaptadorDnsRaw is true when the interface key
                // has no NameServer value, or only whitespace in it.
                var dhcpRaiz = NameServer($@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{{{nombre}}}");
                var dhcp6Raiz = NameServer($@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\{{{nombre}}}");
                var tieneIpv6 = false;
                // A failed binding query is logged and leaves IPv6 reported as false, so the
                // adapter is still listed.
                try
                {
                    tieneIpv6 = TieneIpv6(alias);
                }
                catch (System.Management.ManagementException e)
                {
                    _contexto.Log.Detalle("No se pudo ver si la placa tiene IPv6: " + e.Message);
                }
                salida.Add(new AdaptadorDnsRaw(alias, indice, guid,
                    Cim.Cad(n, "InterfaceDescription"),
                    Convert.ToBoolean(Cim.Prop(n, "HardwareInterface") ?? false, CultureInfo.InvariantCulture),
                    tieneIpv6, string.IsNullOrWhiteSpace(dhcpRaiz), string.IsNullOrWhiteSpace(dhcp6Raiz), v4, v6));
            }
        }
        finally
        {
            Cim.Liberar(adaptadores);
        }
        return salida;
    }

    private static bool EstaArriba(System.Management.ManagementBaseObject n)
    {
        // Uses the numeric operational status when present, where 1 counts as up; without it,
        // falls back to the Status text, compared case-insensitively with "Up".
        var valor = Cim.Prop(n, "InterfaceOperationalStatus");
        if (valor is null)
        {
            return string.Equals(Cim.Cad(n, "Status"), "Up", StringComparison.OrdinalIgnoreCase);
        }
        return Convert.ToInt32(valor, CultureInfo.InvariantCulture) == 1;
    }

    private string NameServer(string ruta)
    {
        var lectura = _contexto.Registro.Leer("HKLM", ruta, "NameServer");
        // A missing value reads as an empty string.
        return lectura.ExisteValor ? Valores.ATexto(lectura.Valor) : "";
    }

    /// Lista de servidores que Windows ha anotado en la placa para una familia (2 = IPv4, 23 = IPv6).
    private List<string> Servidores(int indice, int familia, string que)
    {
        try
        {
            var objetos = Cim.Consultar($"SELECT * FROM MSFT_DNSClientServerAddress WHERE InterfaceIndex = {indice} AND AddressFamily = {familia}");
            try
            {
                // Server arrays from all matching rows are concatenated, and a row whose
                // ServerAddresses is not a string array adds nothing; a CIM error is logged and
                // yields an empty list.
                return objetos.SelectMany(o => Cim.Prop(o, "ServerAddresses") as string[] ?? []).ToList();
            }
            finally
            {
                Cim.Liberar(objetos);
            }
        }
        catch (System.Management.ManagementException e)
        {
            _contexto.Log.Detalle("No se pudo leer " + que + " de la placa: " + e.Message);
            return [];
        }
    }

    private static bool TieneIpv6(string alias)
    {
        // The alias goes through Cim.Texto before being quoted into the query; no binding row, or
        // a missing Enabled property, means false.
        var objetos = Cim.Consultar("SELECT * FROM MSFT_NetAdapterBindingSettingData WHERE Name = '" + Cim.Texto(alias) + "' AND ComponentID = 'ms_tcpip6'");
        try
        {
            return objetos.Count > 0 && Convert.ToBoolean(Cim.Prop(objetos[0], "Enabled") ?? false, CultureInfo.InvariantCulture);
        }
        finally
        {
            Cim.Liberar(objetos);
        }
    }

    private static void PonerServidores(int indice, int familia, string[] servidores)
    {
        var objetos = Cim.Consultar($"SELECT * FROM MSFT_DNSClientServerAddress WHERE InterfaceIndex = {indice} AND AddressFamily = {familia}");
        try
        {
            // Only the first matching row is changed and written back with Put, and having no row
            // at all throws.
            if (objetos.Count == 0)
            {
                throw new InvalidOperationException($"la placa {indice} no tiene configuración de DNS {(familia == FamiliaIpv4 ? "IPv4" : "IPv6")}");
            }
            objetos[0]["ServerAddresses"] = servidores;
            objetos[0].Put();
        }
        finally
        {
            Cim.Liberar(objetos);
        }
    }

    /// Pone la lista de servidores por CIM, separando las direcciones IPv4 de las IPv6.
    public void FijarConApi(int indice, IReadOnlyList<string> servidores)
    {
        var v4 = servidores.Where(s => !s.Contains(':', StringComparison.Ordinal)).ToArray();
        var v6 = servidores.Where(s => s.Contains(':', StringComparison.Ordinal)).ToArray();
        if (v4.Length > 0)
        {
            PonerServidores(indice, FamiliaIpv4, v4);
        }
        if (v6.Length > 0)
        {
            PonerServidores(indice, FamiliaIpv6, v6);
        }
    }

    /// Vacía las listas de servidores IPv4 e IPv6 anotadas en la placa.
    public void ReiniciarConApi(int indice)
    {
        // IPv4 is cleared first, so if the IPv6 row is missing and throws, the IPv4 list is
        // already empty.
        PonerServidores(indice, FamiliaIpv4, []);
        PonerServidores(indice, FamiliaIpv6, []);
    }

    /// Fija el DNS con netsh: el primer servidor con `static`, los demás con `add`; sin servidores, vuelve a DHCP.
    public void FijarConNetsh(string alias, string familia, IReadOnlyList<string> servidores)
    {
        // Any value other than "v4" selects IPv6.
        var palabra = familia == "v4" ? "ip" : "ipv6";
        // Empty entries are dropped, and if none remain the adapter goes back to DHCP.
        var lista = servidores.Where(s => s.Length > 0).ToList();
        var netsh = System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe");
        if (lista.Count == 0)
        {
            var r = _contexto.Procesos.Ejecutar(netsh, ["interface", palabra, "set", "dns", "name=" + alias, "source=dhcp"], 30, false, 5000);
            if (r.ExitCode != 0)
            {
                throw new InvalidOperationException("netsh no pudo volver a DHCP en " + alias + ": " + r.Salida);
            }
            return;
        }
        var primero = _contexto.Procesos.Ejecutar(netsh, ["interface", palabra, "set", "dns", "name=" + alias, "static", lista[0], "validate=no"], 30, false, 5000);
        if (primero.ExitCode != 0)
        {
            throw new InvalidOperationException("netsh no pudo fijar el DNS en " + alias + ": " + primero.Salida);
        }
        for (var i = 1; i < lista.Count; i++)
        {
            // netsh indexes from 1, so for [a, b, c], a is set static, b is added with index=2 and
            // c with index=3. A failed add throws with the earlier servers already in place.
            var extra = _contexto.Procesos.Ejecutar(netsh, ["interface", palabra, "add", "dns", "name=" + alias, "addr=" + lista[i], "index=" + (i + 1), "validate=no"], 30, false, 5000);
            if (extra.ExitCode != 0)
            {
                throw new InvalidOperationException($"netsh no pudo agregar el DNS {lista[i]} en {alias}: {extra.Salida}");
            }
        }
    }

    public void VaciarCacheCliente()
    {
        // Any non-zero exit code throws, reporting the code.
        var r = _contexto.Procesos.Ejecutar(System.IO.Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), ["/flushdns"], 15, false, 5000);
        if (r.ExitCode != 0)
        {
            throw new InvalidOperationException($"ipconfig /flushdns devolvió {r.ExitCode}");
        }
    }

    // Medición con el motor multiplataforma, por el puerto 53.
    public IReadOnlyDictionary<string, double[]> Medir(IReadOnlyList<string> servidores, IReadOnlyList<string> dominios, int intentos, int tiempoSeg) =>
        MedidorDns.Medir(servidores, dominios, intentos, tiempoSeg, 53, 1500);

    /// <summary>
    /// Familias de dirección (AddressFamily) de las filas de DNS de una placa.
    /// </summary>
    private const int FamiliaIpv4 = 2;
    private const int FamiliaIpv6 = 23;
}
