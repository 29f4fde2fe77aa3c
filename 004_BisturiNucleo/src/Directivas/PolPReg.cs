#pragma warning disable CS8618, CS0067, CA1416

namespace Bisturi.Nucleo.Directivas;

/// <summary>
/// One policy entry: registry key, value name, registry type code and raw data.
/// </summary>
public sealed record EntradaPol(
    string Clave,
    string Valor,
    uint Tipo,
    byte[] Datos);

public sealed record DatosPol(
    uint Tipo,
    byte[] Datos);
