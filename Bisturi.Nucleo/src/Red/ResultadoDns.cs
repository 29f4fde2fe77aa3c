/*
 * Outcome of changing or reverting DNS: success flag, provider if any, engine state, adapters
 * afterwards, joined detail.
 */
namespace Bisturi.Nucleo.Red;

using System.Collections.Generic;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Sistema;

using System.Text.Json.Nodes;

public sealed record ResultadoDns(bool Ok, ProveedorDnsInfo? Proveedor, string? Estado,
    IReadOnlyList<AdaptadorDns> Adaptadores, string? Detalle);
