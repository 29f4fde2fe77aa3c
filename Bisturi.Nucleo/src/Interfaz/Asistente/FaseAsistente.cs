/*
 * Three phases declared as Intro, Preguntas, Plan; the zero default is Intro.
 */
namespace Bisturi.Nucleo.Interfaz.Asistente;

public enum FaseAsistente { Intro, Preguntas, Plan }
