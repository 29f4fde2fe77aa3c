using Bisturi.Nucleo;

namespace Bisturi.Windows;

/// <summary>
/// La construcción de la vigilancia sobre el sistema vivo.
/// </summary>
public static class VigilanciaReal
{
    /// <summary>
    /// Devuelve la vigilancia sobre las sesiones del equipo, con el log, los procesos
    /// y el registro de <paramref name="sesion"/>.
    /// </summary>
    public static VigilanciaWindows Crear(Sesion sesion) =>
        new VigilanciaWindows(new Sesiones(
            sesion.Log, sesion.Sistema.Procesos, sesion.Sistema.Registro));
}
