/*
 * Immutable record holding DiscoRaw and VolumenRaw lists with an Ok flag, a nullable Error and a
 * Fecha timestamp.
 */
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Discos;

public sealed record EstadoDiscos(
    bool Ok,
    string? Error,
    IReadOnlyList<DiscoRaw> Discos,
    IReadOnlyList<VolumenRaw> Volumenes,
    DateTime Fecha
);
