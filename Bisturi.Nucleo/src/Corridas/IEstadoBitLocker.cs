namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Source of the system drive's encryption status.
/// </summary>
public interface IEstadoBitLocker
{
    /// <summary>Cómo está el cifrado de la unidad del sistema; solo lectura, nada más.</summary>
    string Leer();
}
