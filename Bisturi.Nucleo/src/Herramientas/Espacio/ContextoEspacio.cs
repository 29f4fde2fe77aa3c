namespace Bisturi.Nucleo.Herramientas.Espacio;

/// <summary>
/// El contexto real de un equipo: las rutas de sistema y de perfiles que usa el
/// limpiador, y si los datos son de la misma cuenta.
/// </summary>
/// <param name="OneDrive">Carpetas de usuario de OneDrive; puede no haber ninguna.</param>
/// <param name="Fijas">Rutas ya resueltas de las entradas fijas de la clase.</param>
public sealed record ContextoEspacio(string Sistema, string WinDir, string Perfil, string Perfiles,
    IReadOnlyList<string> OneDrive, IReadOnlyList<string> Fijas, bool MismaCuenta);
