/*
 * Data shapes for DNS work: provider descriptions, network adapter settings, latency results, rows
 * of a DNS test table, and the provider that was chosen and applied. Test rows pair fixed identity
 * fields with result fields that are filled in later.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Red;

public sealed record ProveedorDnsInfo(
    string Id,
    string Nombre,
    IReadOnlyList<string> Ipv4,
    IReadOnlyList<string> Ipv6,
    string Doh,
    string Perfil,
    JsonNode Descripcion,
    string Fuente,
    bool Verificar);

public sealed record AdaptadorDns(
    string Alias,
    int Indice,
    string Guid,
    bool Dhcp4,
    bool Dhcp6,
    bool Tiene6,
    IReadOnlyList<string> Ipv4,
    IReadOnlyList<string> Ipv6)
{
    /// <summary>
    /// Reflects only the IPv4 DHCP flag; Dhcp6 is not consulted.
    /// </summary>
    public bool Dhcp => Dhcp4;
}

public sealed record ResultadoLatencia(
    string Servidor,
    double? MedianaMs,
    double? MinMs,
    int Fallos,
    bool Ok);

public sealed class FilaPruebaDns
{
    public required string Id { get; init; }
    public required string Nombre { get; init; }
    public required string Servidor { get; init; }
    public required IReadOnlyList<string> Ipv4 { get; init; }
    public required IReadOnlyList<string> Ipv6 { get; init; }
    /// <summary>
    /// Not required, so these stay null unless an initializer sets them.
    /// </summary>
    public JsonNode Descripcion { get; init; } = null!;
    public string Perfil { get; init; } = null!;
    public bool EsActual { get; init; }
    public bool EsProveedor { get; init; }

    /// <summary>
    /// Settable, unlike the init-only fields above, so results and ranking can be written after the
    /// row is built.
    /// </summary>
    public double? MedianaMs { get; set; }
    public double? MinMs { get; set; }
    public int Fallos { get; set; }
    public bool Ok { get; set; }
    public bool EsMejor { get; set; }
    public bool EsMejorProveedor { get; set; }
    public int Posicion { get; set; }
}

public sealed record DnsElegidoInfo(
    string Id,
    ProveedorDnsInfo Proveedor,
    string Aplicado);
