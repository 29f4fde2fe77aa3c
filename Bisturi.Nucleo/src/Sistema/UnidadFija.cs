namespace Bisturi.Nucleo.Sistema;

/// <summary>Datos de una unidad fija.</summary>
public sealed record UnidadFija(string Letra, string Etiqueta, long Tamano, long Libre, string Formato, bool Sistema);
