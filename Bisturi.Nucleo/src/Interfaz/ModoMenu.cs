/*
 * Three menu modes; the zero default is Minimo.
 */
namespace Bisturi.Nucleo.Interfaz;

public enum ModoMenu { Minimo, Compacto, Expandido }
