/*
 * Power-plan state values: existence, plan name, AC and DC values, hibernation.
 */
namespace Bisturi.Nucleo.Proveedores;

public sealed record EstadoEnergia(
    bool Existe,
    string? Plan,
    long? AC,
    long? DC,
    bool? Hibernacion);
