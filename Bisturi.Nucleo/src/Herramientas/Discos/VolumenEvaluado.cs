/*
 * Immutable record pairing a VolumenRaw with its EvaluacionVolumen, compared by value.
 */
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Discos;

public sealed record VolumenEvaluado(
    VolumenRaw Volumen,
    EvaluacionVolumen Eval
);
