/*
 * Immutable record for one named entry: folder flag, attributes, tag, size and UTC date.
 */
namespace Bisturi.Nucleo.Sistema;

public sealed record EntradaEspacio(
    string Nombre,
    bool EsCarpeta,
    uint Atributos,
    uint Etiqueta,
    long Tamano,
    long FechaUtc);
