namespace Bisturi.Nucleo.Soporte;

/// <summary>Entrada de desinstalable.</summary>
public sealed record EntradaDesinstalacion(string Clave, string Nombre, string Editor, string Version);
