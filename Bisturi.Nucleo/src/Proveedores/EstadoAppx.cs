namespace Bisturi.Nucleo.Proveedores;

/// <summary>Estado observado sobre la aplicación AppX del catálogo.</summary>
public sealed record EstadoAppx(
    bool Presente,
    bool Instalado,
    bool Provisionado,
    IReadOnlyList<string> Ubicaciones,
    IReadOnlyList<string> Nombres);
