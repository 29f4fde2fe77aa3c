/*
 * Three notice levels; the zero default is Informacion.
 */
namespace Bisturi.Nucleo.Interfaz;

public enum NivelAviso { Informacion, Advertencia, Error }
