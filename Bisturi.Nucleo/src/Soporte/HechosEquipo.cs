/*
 * Immutable record of facts about one machine, where every scalar fact is nullable and stays null
 * until set, and every list starts empty. Hecho looks a fact up by a text name, so callers can
 * read any field without naming the property.
 */
using System;
using System.Collections.Generic;

namespace Bisturi.Nucleo.Soporte;

public sealed record HechosEquipo
{
    public bool? Portatil { get; init; }
    public bool? Bateria { get; init; }
    public bool? Bluetooth { get; init; }
    public bool? Impresora { get; init; }
    public bool? Biometria { get; init; }
    public bool? Npu { get; init; }
    /// <summary>
    /// Lists default to an empty array, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Gpu { get; init; } = Array.Empty<string>();
    public bool? Anticheat { get; init; }
    public IReadOnlyList<string> AntiCheats { get; init; } = Array.Empty<string>();
    public bool? Juegos { get; init; }
    public IReadOnlyList<string> Lanzadores { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Instalados { get; init; } = Array.Empty<string>();
    public string? Navegador { get; init; }
    public bool? OnedriveCuenta { get; init; }
    public bool? Compartidas { get; init; }
    public bool? EscritorioRemoto { get; init; }
    public bool? Vpn { get; init; }
    public bool? VariasCuentas { get; init; }
    public bool? Ssd { get; init; }
    public int? RamGB { get; init; }
    public bool? Diferir { get; init; }
    public string? DnsElegido { get; init; }

    /// <summary>
    /// The value comes back boxed, and an unset nullable boxes to null, so null means either an
    /// unset fact or an unknown name.
    /// </summary>
    public object? Hecho(string hecho)
    {
        // The prefix check is case-sensitive but the match below is not: "eq.RamGB" gives RamGB,
        // while "EQ.ramgb" keeps its prefix, becomes "eq.ramgb" and returns null.
        var nombre = hecho.StartsWith("eq.", StringComparison.Ordinal) ? hecho[3..] : hecho;
        return nombre.ToLowerInvariant() switch
        {
            "portatil" => Portatil,
            "bateria" => Bateria,
            "bluetooth" => Bluetooth,
            "impresora" => Impresora,
            "biometria" => Biometria,
            "npu" => Npu,
            "gpu" => Gpu,
            "anticheat" => Anticheat,
            "anticheats" => AntiCheats,
            "juegos" => Juegos,
            "lanzadores" => Lanzadores,
            "instalados" => Instalados,
            "navegador" => Navegador,
            "onedrivecuenta" => OnedriveCuenta,
            "compartidas" => Compartidas,
            "escritorioremoto" => EscritorioRemoto,
            "vpn" => Vpn,
            "variascuentas" => VariasCuentas,
            "ssd" => Ssd,
            "ramgb" => RamGB,
            "diferir" => Diferir,
            "dnselegido" => DnsElegido,
            _ => null,
        };
    }
}
