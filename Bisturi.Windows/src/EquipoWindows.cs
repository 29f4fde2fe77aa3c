using System.Runtime.InteropServices;
using System.Security.Principal;
using Bisturi.Nucleo.Sistema;
using Microsoft.Win32;

namespace Bisturi.Windows;

/// <summary>El equipo y las cuentas: quién corre el proceso y quién está sentado frente a la pantalla.</summary>
public sealed class EquipoWindows : IEquipo
{
    public bool EsAdmin()
    {
        using var yo = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(yo).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public UsuarioSistema UsuarioProceso()
    {
        using var yo = WindowsIdentity.GetCurrent();
        return new UsuarioSistema(yo.Name, yo.User?.Value ?? "");
    }

    /// <summary>El usuario de la sesión de consola activa; lanza si nadie inició sesión.</summary>
    public UsuarioSistema UsuarioInteractivo()
    {
        uint sesion = WTSGetActiveConsoleSessionId();
        if (sesion == 0xFFFFFFFF) throw new InvalidOperationException("no hay una sesión de consola activa");
        string usuario = Dato(sesion, 5), dominio = Dato(sesion, 7); // WTSUserName, WTSDomainName
        if (usuario.Length == 0) throw new InvalidOperationException("nadie inició sesión en la consola");
        string nombre = dominio.Length > 0 ? dominio + "\\" + usuario : usuario;
        var sid = (SecurityIdentifier)new NTAccount(nombre).Translate(typeof(SecurityIdentifier));
        return new UsuarioSistema(nombre, sid.Value);
    }

    private static string Dato(uint sesion, int clase)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sesion, clase, out IntPtr buf, out _)) return "";
        try { return Marshal.PtrToStringUni(buf) ?? ""; }
        finally { WTSFreeMemory(buf); }
    }

    public bool HiveUsuarioCargado(string sid)
    {
        using var k = Registry.Users.OpenSubKey(sid);
        return k != null;
    }

    public bool ExisteRuta(string ruta) => File.Exists(ruta) || Directory.Exists(ruta);

    public string ExpandirVariables(string texto) => Environment.ExpandEnvironmentVariables(texto);

    public string NombreEquipo() => Environment.MachineName;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQuerySessionInformation(IntPtr servidor, uint sesion, int clase, out IntPtr buffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memoria);
}
