/*
 * Nine startup steps declared from Leyendo through AlDia; the zero default is Leyendo.
 */
namespace Bisturi.Nucleo.Interfaz;

public enum PasoInicio { Leyendo, Retirados, Drift, Novedad, Discos, Privacidad, Salud, ProgramasViejos, AlDia }
