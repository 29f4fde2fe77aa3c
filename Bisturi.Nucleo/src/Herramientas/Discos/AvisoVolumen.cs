/*
 * Immutable record of six strings (Estado, Tono, Accion, Letra, Texto, Que), compared by value.
 */
namespace Bisturi.Nucleo.Herramientas.Discos;

public sealed record AvisoVolumen(
    string Estado,
    string Tono,
    string Accion,
    string Letra,
    string Texto,
    string Que
);
