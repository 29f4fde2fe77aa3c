using Microsoft.Win32;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Interfaz.AntesDespues;

/// <summary>
/// Las carpetas del usuario de la SESIÓN, no las de la cuenta con la que se elevó el proceso.
///
/// Si el proceso se elevó con la contraseña de otra cuenta, <c>SpecialFolder</c> devuelve las carpetas de esa otra
/// cuenta y no las del usuario que inició sesión. Mirar los Shell Folders del HKCU del usuario de la sesión
/// arregla ese caso y no cambia nada en el resto.
/// </summary>
public static class CarpetasDeSesion
{
    private const string ShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

    /// <summary>La carpeta de imágenes del usuario de la sesión, o null si no se puede saber (y entonces
    /// <see cref="AntesDespuesApp.CarpetasCandidatas"/> usa la del usuario actual).</summary>
    public static string Imagenes(Contexto contexto, IRegistro registro, Bitacora log = null)
        => Leer(contexto, registro, "My Pictures", log);

    public static string Escritorio(Contexto contexto, IRegistro registro, Bitacora log = null)
        => Leer(contexto, registro, "Desktop", log);

    private static string Leer(Contexto contexto, IRegistro registro, string valor, Bitacora log)
    {
        // Without elevation under another account, SpecialFolder already points to the session
        // user's folders, so null keeps the default.
        if (!contexto.ElevadoConOtraCuenta || !contexto.HkcuDisponible)
            return null;
        try
        {
            LecturaRegistro l = registro.Leer("HKCU", ShellFolders, valor);
            //Los shell folders del usuario suelen ser REG_EXPAND_SZ, así que el valor se convierte con ATexto en vez de leerlo con “as string”
            string ruta = l.ExisteValor ? Bisturi.Nucleo.Valores.ATexto(l.Valor) : "";
            // A path that does not exist on disk is treated as unknown, so the caller falls back
            // to the current user's folder.
            if (ruta.Length > 0 && Directory.Exists(ruta))
                return ruta;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log?.Detalle($"No se pudo leer {valor} del usuario de la sesión: {e.Message}");
        }
        return null;
    }
}
