// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// OneDrive y Edge en el archivo de estado: desinstalar los saca, volver a instalar los pone con la
// versión guardada (OneDrive desde el instalador que trae Windows; Edge sólo con winget).
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class AppsWin32Simuladas : IAppsWin32
{
    private readonly ArchivoEstado _archivo;

    internal AppsWin32Simuladas(ArchivoEstado archivo) => _archivo = archivo;

    // --- OneDrive ---

    public OneDriveRaw LeerOneDrive() => _archivo.Leer(e =>
    {
        var o = e.OneDrive;
        if (!o.Instalado) return new OneDriveRaw(false, "", "", false, o.Cuenta);
        var carpeta = o.TodosLosUsuarios
            ? e.Equipo.Variables.GetValueOrDefault("ProgramFiles", @"C:\Program Files") + @"\Microsoft OneDrive"
            : e.Equipo.Variables.GetValueOrDefault("LOCALAPPDATA", "") + @"\Microsoft\OneDrive";
        return new OneDriveRaw(true, o.Version, $"{carpeta}\\{o.Version}\\OneDriveSetup.exe /uninstall", o.TodosLosUsuarios, o.Cuenta);
    });

    /// <summary>Desinstalar desvincula la cuenta; para todos los usuarios pide ser administrador.</summary>
    public void DesinstalarOneDrive() => _archivo.Cambiar(e =>
    {
        if (!e.OneDrive.Instalado) return;
        if (e.OneDrive.TodosLosUsuarios) ComponentesSimulados.ExigirAdmin(e, "desinstalar OneDrive para todos los usuarios");
        e.OneDrive.Instalado = false;
        e.OneDrive.Cuenta = "";
    });

    public bool InstalarOneDrive(bool todosLosUsuarios) => _archivo.Cambiar(e =>
    {
        if (todosLosUsuarios) ComponentesSimulados.ExigirAdmin(e, "instalar OneDrive para todos los usuarios");
        e.OneDrive.Instalado = true;
        e.OneDrive.TodosLosUsuarios = todosLosUsuarios;
        return true;
    });

    // --- Edge ---

    public EdgeRaw LeerEdge() => _archivo.Leer(e =>
    {
        var b = e.Edge;
        var setup = e.Equipo.Variables.GetValueOrDefault("ProgramFiles(x86)", @"C:\Program Files (x86)")
            + $@"\Microsoft\Edge\Application\{b.Version}\Installer\setup.exe";
        return new EdgeRaw(b.Instalado, b.Instalado ? b.Version : "",
            b.Instalado ? $"\"{setup}\" --uninstall --msedge --channel=stable --system-level --verbose-logging" : "",
            b.WebView2, [.. e.Navegadores]);
    });

    public void DesinstalarEdge() => _archivo.Cambiar(e =>
    {
        if (!e.Edge.Instalado) return;
        if (!e.Edge.WebView2) throw new InvalidOperationException("WebView2 no está instalado: no se toca Edge (muchas apps de Windows lo necesitan)");
        ComponentesSimulados.ExigirAdmin(e, "desinstalar Edge");
        e.Edge.Instalado = false;
    });

    /// <summary>Sin winget no hay cómo bajarlo (falso), como en Windows.</summary>
    public bool InstalarEdge() => _archivo.Cambiar(e =>
    {
        if (ComponentesSimulados.Winget(e) is null) return false;
        ComponentesSimulados.ExigirAdmin(e, "instalar Edge");
        e.Edge.Instalado = true;
        return true;
    });
}
