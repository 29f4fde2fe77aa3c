using Bisturi.Motor;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Corridas;

namespace Bisturi.Tests;

/// <summary>
/// Los tipos de acción de componentes y programas (appx, capability, feature, onedrive, edge) por el
/// motor, sobre un equipo simulado nuevo: aplicar los cambia en la plataforma y revertir los devuelve.
/// </summary>
[Collection("Motor")]
public sealed class TiposComponentesTests : IDisposable
{
    private const string Ids = "apps.solitario,componentes.grabador-pasos,componentes.powershell-v2,apps.onedrive,edge.desinstalar";
    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-tipos-").FullName;
    private readonly ComandosBisturi _cmd;

    public TiposComponentesTests()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, Path.Combine(_dir, "equipo.json"));
        var rutas = new Rutas(Path.Combine(_dir, "datos"));
        _cmd = Program.Armar(AppContext.BaseDirectory, rutas, new Bitacora(rutas.Log));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, null);
        Directory.Delete(_dir, recursive: true);
    }

    private int Correr(params string[] args) =>
        ModosBisturi.Ejecutar(args[0], new ArgumentosCli(args[1..]), _cmd, new StringWriter(), _ => false);

    private (bool, string?, string?, bool, bool) Plataforma()
    {
        var s = _cmd.Sesion.Sistema;
        return (s.Componentes.LeerAppx("Microsoft.MicrosoftSolitaireCollection").Count > 0,
            s.Componentes.LeerCapacidad("App.StepsRecorder~~~~0.0.1.0")?.Estado,
            s.Componentes.LeerCaracteristica("MicrosoftWindowsPowerShellV2Root")?.Estado,
            s.AppsWin32.LeerOneDrive().Instalado, s.AppsWin32.LeerEdge().Instalado);
    }

    [Fact]
    public void Apply_QuitaAppCapacidadCaracteristicaOneDriveYEdge_YRevertLosDevuelve()
    {
        Assert.Equal((true, "Installed", "Enabled", true, true), Plataforma());
        Assert.Equal(0, Correr("apply", "--ids", Ids, "--si"));
        Assert.Equal((false, "NotPresent", "Disabled", false, false), Plataforma());
        Assert.Equal(0, Correr("revert", "--todo", "--si"));
        Assert.Equal((true, "Installed", "Enabled", true, true), Plataforma());
    }
}
