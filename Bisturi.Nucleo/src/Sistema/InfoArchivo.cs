namespace Bisturi.Nucleo.Sistema;

/// <summary>Datos basicos de un archivo: atributos de Windows y longitud.</summary>
public sealed record InfoArchivo(uint Atributos, long Longitud);
