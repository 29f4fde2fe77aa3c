namespace Bisturi.Nucleo.Sistema;

// Entrada en bruto de una clave de desinstalación del registro.
public sealed record EntradaDesinstalacion(
    string Clave,
    string? Nombre,
    string? Editor,
    string? Version
);

// Paquete AppX o MSIX en bruto, sin filtrar.
public sealed record PaqueteAppx(
    string? Nombre,
    string? Familia,
    string? Version
);
