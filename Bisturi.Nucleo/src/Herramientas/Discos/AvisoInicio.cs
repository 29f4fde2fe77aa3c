/*
 * Immutable record pairing a Tono string with a Texto string, compared by value.
 */
namespace Bisturi.Nucleo.Herramientas.Discos;

public sealed record AvisoInicio(string Tono, string Texto);
