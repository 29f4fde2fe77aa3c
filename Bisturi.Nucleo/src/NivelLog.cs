/*
 * Six log levels; Info is zero, and Paso and Detalle come after Error.
 */
namespace Bisturi.Nucleo;

public enum NivelLog { Info, Ok, Aviso, Error, Paso, Detalle }
