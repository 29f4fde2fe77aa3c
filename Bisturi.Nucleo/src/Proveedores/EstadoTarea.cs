namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Habilitada is null exactly when Existe is false.
/// </summary>
public sealed record EstadoTarea(
    bool Existe,
    bool? Habilitada, // null = no existe
    string? Estado
);
