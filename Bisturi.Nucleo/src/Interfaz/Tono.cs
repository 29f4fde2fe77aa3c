/*
 * Four tones; the zero default is Suave.
 */
namespace Bisturi.Nucleo.Interfaz;

public enum Tono { Suave, Ok, Aviso, Error }
