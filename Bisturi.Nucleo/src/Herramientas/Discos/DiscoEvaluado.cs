/*
 * Immutable record joining a DiscoRaw with its Tipo, EvaluacionDisco, VolumenEvaluado list and
 * Estado string.
 */
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Discos;

public sealed record DiscoEvaluado(
    DiscoRaw Disco,
    string Tipo,
    EvaluacionDisco Eval,
    IReadOnlyList<VolumenEvaluado> Volumenes,
    string Estado
);
