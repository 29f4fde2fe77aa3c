/*
 * Immutable record bundling an Estado string, a LibrePct double and an AvisoVolumen.
 */
namespace Bisturi.Nucleo.Herramientas.Discos;

public sealed record EvaluacionVolumen(
    string Estado,
    double LibrePct,
    AvisoVolumen Aviso
);
