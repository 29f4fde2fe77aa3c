/*
 * Immutable network adapter record; only Guid and Nombre have no default.
 */
namespace Bisturi.Nucleo.Sistema;

public sealed record PlacaRed(
    string Guid,
    string Nombre,
    string Descripcion = "",
    bool Conectada = false,
    string Velocidad = "",
    string Driver = "");
