/*
 * Three priorities with explicit values; the declaration order differs from the numeric order.
 */
namespace Bisturi.Nucleo.Herramientas.Juegos;

public enum PrioridadJuego
{
    Normal = 0,
    ArribaDeNormal = 6,
    Alta = 3,
}
