namespace Bisturi.Nucleo.Sistema;

/// <summary>Un archivo dentro de la carpeta Startup, con su ruta.</summary>
public sealed record ArchivoInicio(string Nombre, string Ruta);
