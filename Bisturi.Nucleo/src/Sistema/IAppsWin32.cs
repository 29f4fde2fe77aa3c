/*
 * Reads, uninstalls and installs two applications; each install returns a bool and each uninstall
 * returns nothing.
 */
namespace Bisturi.Nucleo.Sistema
{
    public interface IAppsWin32
    {
        OneDriveRaw LeerOneDrive();
        void DesinstalarOneDrive();
        bool InstalarOneDrive(bool todosLosUsuarios);
        EdgeRaw LeerEdge();
        void DesinstalarEdge();
        bool InstalarEdge();
    }
}
