// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// El DNS de cada placa de red del archivo de estado: una familia sin servidores puestos a mano usa
// los del DHCP. La API y netsh terminan en lo mismo. No sale a la red: no mide servidores.
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class DnsSimulado : IDnsSistema
{
    private readonly ArchivoEstado _archivo;

    internal DnsSimulado(ArchivoEstado archivo) => _archivo = archivo;

    /// <summary>Las placas conectadas, físicas o no, como las lista Windows.</summary>
    public IReadOnlyList<AdaptadorDnsRaw> Adaptadores() => _archivo.Leer(e => (IReadOnlyList<AdaptadorDnsRaw>)e.Placas
        .Where(p => p.Value.Conectada)
        .Select(p => new AdaptadorDnsRaw(p.Key, p.Value.Indice, p.Value.Guid.ToLowerInvariant(), p.Value.Descripcion,
            p.Value.Fisica, p.Value.Enlaces.GetValueOrDefault("ms_tcpip6"), p.Value.Dns4.Count == 0, p.Value.Dns6.Count == 0,
            [.. p.Value.Dns4.Count > 0 ? p.Value.Dns4 : p.Value.DnsDhcp4],
            [.. p.Value.Dns6.Count > 0 ? p.Value.Dns6 : p.Value.DnsDhcp6]))
        .ToList());

    /// <summary>Como Set-DnsClientServerAddress: una familia sin direcciones en la lista queda como está.</summary>
    public void FijarConApi(int indice, IReadOnlyList<string> servidores) => _archivo.Cambiar(e =>
    {
        var p = PorIndice(e, indice);
        var v4 = servidores.Where(s => !s.Contains(':')).ToList();
        var v6 = servidores.Where(s => s.Contains(':')).ToList();
        if (v4.Count > 0) p.Dns4 = v4;
        if (v6.Count > 0) p.Dns6 = v6;
    });

    public void ReiniciarConApi(int indice) => _archivo.Cambiar(e =>
    {
        var p = PorIndice(e, indice);
        p.Dns4 = [];
        p.Dns6 = [];
    });

    /// <summary>Sin servidores, la familia vuelve al DHCP.</summary>
    public void FijarConNetsh(string alias, string familia, IReadOnlyList<string> servidores) => _archivo.Cambiar(e =>
    {
        if (!e.Placas.TryGetValue(alias, out var p))
            throw new InvalidOperationException($"netsh no encuentra la placa {alias}");
        var lista = servidores.Where(s => s.Length > 0).ToList();
        if (familia == "v4") p.Dns4 = lista;
        else p.Dns6 = lista;
    });

    /// <summary>El equipo simulado no guarda respuestas de DNS: no hay caché que vaciar.</summary>
    public void VaciarCacheCliente() { }

    public IReadOnlyDictionary<string, double[]> Medir(IReadOnlyList<string> servidores,
        IReadOnlyList<string> dominios, int intentos, int tiempoSeg) =>
        throw new NotSupportedException("El equipo simulado no mide servidores DNS: no sale a la red.");

    private static Placa PorIndice(Estado e, int indice) => e.Placas.Values.FirstOrDefault(p => p.Indice == indice)
        ?? throw new InvalidOperationException($"la placa {indice} no tiene configuración de DNS");
}
