using System.Security.AccessControl;
using System.Security.Principal;

namespace Bisturi.Windows;

/// <summary>
/// Una carpeta que solo SYSTEM y los administradores pueden escribir: lo que se corre con
/// privilegios desde ahí no lo puede cambiar otro usuario.
/// </summary>
internal static class CarpetaProtegida
{
    public static string Crear(string ruta)
    {
        // Inherited rights are dropped, so a writable parent (as ProgramData is) does not leak in.
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        var dir = new DirectoryInfo(ruta);
        if (!dir.Exists) dir.Create(acl);
        else dir.SetAccessControl(acl);
        return ruta;
    }

    public static bool EsAdmin()
    {
        using var yo = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(yo).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
