using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas;

/// <summary>
/// Dónde está el perfil del usuario que usa el equipo ahora y, con ello, dónde toca escribir cuando el retoque se aplica a <i>la sesión</i> y no al usuario con el que corre Bisturi.
/// Windows guarda los ajustes de cada persona en su perfil; el inicio de Bisturi corre como el usuario de empresa y, sin mirar, retocaría el suyo y no el de quien trabaja.
/// Todos los caminos salen ya resueltos y todas las aperturas miran antes <see cref="Ok"/>, porque un perfil que no se ha podido abrir no se escribe a ciegas.
/// </summary>
/// <param name="Ok">Si se ha podido ir hasta el perfil de la sesión. Cuando vale <c>false</c>, <see cref="Error"/> explica por qué.</param>
/// <param name="Sid">El usuario de la sesión.</param>
/// <param name="Mismo">Si es el mismo que corre el proceso; entonces basta con <c>HKCU</c> y los caminos de este perfil.</param>
/// <param name="Hkcu">El hive del usuario, listo para añadir la subclave: <c>HKCU</c> o <c>HKU\SID</c>.</param>
/// <param name="Clases">El hive de las claves de clase (por ejemplo el índice de aplicaciones): <c>HKCU</c> o <c>HKU\SID_Classes</c>.</param>
/// <param name="Local">La carpeta de datos del usuario (<c>AppData\Local</c> de su perfil), ya expandida.</param>
/// <param name="Perfil">La carpeta del perfil del usuario.</param>
/// <param name="Error">Por qué no se ha podido; vacío mientras <see cref="Ok"/> sea <c>true</c>.</param>
public sealed record PerfilSesion(bool Ok, string Sid, bool Mismo,
                                  string Hkcu, string Clases, string Local, string Perfil,
                                  string Error)
{
    /// <summary>
    /// La decisión pura: que el proceso de inicio y la sesión coincidan cuando se ejecuta a mano en un equipo de empresa;
    /// con un <i>hive</i> cargado se escribe en el suyo; y, si el registro no lo tiene a la vista, no se escribe.
    /// Aparte por lo mismo que las demás decisiones puras: es el caso que importa y que no hay cómo cambiar de sesión en una prueba.
    /// </summary>
    /// <param name="sid">El usuario de la sesión, o <c>null</c> si no se ha podido leer.</param>
    /// <param name="sidProceso">El usuario que corre el proceso.</param>
    /// <param name="hiveCargado">Si el <i>hive</i> de la sesión está cargado y se puede abrir.</param>
    /// <param name="perfil">La carpeta del perfil del usuario de la sesión, si se ha podido saber.</param>
    /// <param name="local">La carpeta de datos del usuario de la sesión (<c>AppData\Local</c>), ya expandida.</param>
    public static PerfilSesion Resolver(string? sid, string? sidProceso, bool hiveCargado,
                                        string? perfil, string? local)
    {
        if (string.IsNullOrEmpty(sid) || sid == sidProceso)
        {
            // An unreadable session user falls back to the process user, so the writes land in
            // HKCU and the process's own LOCALAPPDATA. Here Sid can be null when the process user
            // could not be read either.
            return new PerfilSesion(true, sidProceso, true, "HKCU", @"HKCU\Software\Classes", local, perfil, null);
        }

        if (!hiveCargado)
        {
            // When the hive is not loaded, every path stays null. Callers must check Ok before
            // opening any of them.
            return new PerfilSesion(false, sid, false, null, null, null, null,
                "No se pudo abrir el perfil del usuario de esta sesión (no está cargado en el registro).");
        }

        // TrimEnd avoids a doubled backslash. For example, "C:\Users\ana\" becomes
        // "C:\Users\ana\AppData\Local". The process's LOCALAPPDATA is ignored in this branch
        // because it belongs to the other account.
        string? localSesion = string.IsNullOrEmpty(perfil) ? null : perfil.TrimEnd('\\') + @"\AppData\Local";
        return new PerfilSesion(true, sid, false,
            @"HKU\" + sid, @"HKU\" + sid + "_Classes", localSesion, perfil, null);
    }

    /// <summary>
    /// Resuelve la sesión real y su perfil.
    /// El perfil sólo se mira cuando la sesión es de otro usuario y con él basta: así el equipo de empresa, que corre como el usuario de la sesión, no toca el registro de más y la decisión de arriba queda pura.
    /// </summary>
    public static PerfilSesion Obtener(IEquipo equipo, IRegistro registro, Bitacora log)
    {
        string? sidProceso = null;
        string? sidSesion = null;
        string? carpeta = null;
        bool hiveCargado = false;

        // Each read is wrapped separately, so one failure leaves its value null and the rest still
        // run. OutOfMemoryException is left to propagate.
        try
        {
            sidProceso = equipo.UsuarioProceso()?.Sid;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Detalle("No se pudo leer el usuario del proceso: " + ex.Message);
        }

        try
        {
            sidSesion = equipo.UsuarioInteractivo()?.Sid;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Detalle("No se pudo leer el usuario de la sesión: " + ex.Message);
        }

        // The hive and ProfileList are only queried for a different, known session user, so the
        // same-user case never reads the registry.
        if (!string.IsNullOrEmpty(sidSesion) && sidSesion != sidProceso)
        {
            try
            {
                hiveCargado = equipo.HiveUsuarioCargado(sidSesion);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                log.Detalle("No se pudo mirar el perfil de la sesión: " + ex.Message);
            }

            try
            {
                // ProfileImagePath can contain environment variables, so it is expanded before
                // use.
                LecturaRegistro ruta = registro.Leer("HKLM",
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sidSesion, "ProfileImagePath");
                if (ruta.ExisteValor)
                {
                    carpeta = equipo.ExpandirVariables(Valores.ATexto(ruta.Valor));
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                log.Detalle("No se pudo leer la carpeta del perfil de la sesión: " + ex.Message);
            }

            // A hive reported as loaded but with no profile folder counts as not loaded, so
            // Resolver returns a failure instead of a result whose Local would be null.
            if (hiveCargado && string.IsNullOrEmpty(carpeta))
            {
                hiveCargado = false;
            }
        }

        // This is always expanded for the process account. It is only used when the session user
        // turns out to be the same one.
        string local = equipo.ExpandirVariables("%LOCALAPPDATA%");
        return Resolver(sidSesion, sidProceso, hiveCargado, carpeta, local);
    }
}
