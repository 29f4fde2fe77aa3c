/*
 * Four outcomes of a move request; the zero default is Preparado.
 */
namespace Bisturi.Nucleo.Interfaz;

public enum ResultadoMover { Preparado, SinCambio, NecesitaConfirmar, OfertaPro }
