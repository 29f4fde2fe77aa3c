/*
 * Three change kinds: Activar, Desactivar and Fabrica; Activar is the zero default.
 */
namespace Bisturi.Nucleo.Interfaz;

public enum TipoCambio { Activar, Desactivar, Fabrica }
