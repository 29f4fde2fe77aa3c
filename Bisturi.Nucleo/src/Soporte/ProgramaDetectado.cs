namespace Bisturi.Nucleo.Soporte;

/// <summary>Programa detectado por catálogo o desinstalable.</summary>
public sealed record ProgramaDetectado(string Id, string Nombre);
