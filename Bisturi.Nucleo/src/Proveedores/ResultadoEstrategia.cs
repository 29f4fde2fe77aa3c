namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Resultado de aplicar una estrategia: qué cambió y si se necesita reiniciar.
/// </summary>
public sealed record ResultadoEstrategia(IReadOnlyList<string>? ClavesCreadas = null, bool RequiereReinicio = false, bool SinDirectiva = false);
