namespace Bisturi.Nucleo.Corridas;

/// <summary>Identidad del sistema y estado puntual.</summary>
/// <param name="Version">Versión base propia del sistema.</param>
/// <param name="Edicion">Nombre de la edición del producto.</param>
/// <param name="DisplayVersion">Versión visible de Windows; null si falta.</param>
/// <param name="Build">Número de compilación.</param>
/// <param name="EsLtsc">Si la edición es distribución LTSC.</param>
/// <param name="Admin">Si el proceso corre con privilegios de administrador.</param>
/// <param name="ReinicioPendiente">Si hay reinicio pendiente.</param>
public sealed record InfoBisturi(string Version, string Edicion, string? DisplayVersion, string Build,
    bool EsLtsc, bool Admin, bool ReinicioPendiente);
