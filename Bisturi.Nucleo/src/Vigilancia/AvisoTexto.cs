namespace Bisturi.Nucleo.Vigilancia;

/// <summary>Un aviso listo para mandar: título, texto y nivel (<c>info</c>, <c>aviso</c> o <c>error</c>).</summary>
public sealed record AvisoTexto(string Titulo, string Texto, string Nivel);
