using System.Collections.Generic;


namespace Bisturi.Nucleo;

/// <summary>
/// Estado de reinicio con causas AISLADAS. El registro conserva claves de causas
/// distintas con significado opuesto; reportarlas agrupadas haría que aplicar el
/// modo foto advirtiera del reinicio del sistema para renombrar COMPUTERNAME.
/// </summary>
public sealed record ReinicioPendiente(
    bool Hay, IReadOnlyList<string> Motivos, bool RenombresPendientes);
