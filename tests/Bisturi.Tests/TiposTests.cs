using Bisturi.Motor;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Corridas;

namespace Bisturi.Tests;

/// <summary>
/// Un ítem de cada tipo de acción del catálogo, aplicado y revertido por el motor sobre un equipo
/// simulado nuevo: la plataforma cambia y vuelve a como estaba.
/// </summary>
[Collection("Motor")]
public sealed class TiposTests : IDisposable
{
    // registro, politica, servicio, tarea, appx, capability, feature, onedrive, edge, energia, plan,
    // memoria, dns, adaptador, adaptador-energia, adaptador-enlace: en ese orden.
    private static readonly string[] Ids =
    [
        "explorador.mostrar-extensiones", "busqueda.sugerencias-web", "telemetria.servicio-diagtrack",
        "telemetria.tarea-ceip-consolidator", "apps.solitario", "componentes.grabador-pasos",
        "componentes.powershell-v2", "apps.onedrive", "edge.desinstalar", "energia.hibernacion-off",
        "planes.bisturi-rendimiento", "memoria.compresion-off", "red.dns-quad9", "red.nic-ahorro-avanzado",
        "red.placa-windows-no-la-apaga", "red.sin-protocolos-descubrimiento",
    ];

    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-tipos-").FullName;
    private readonly List<string> _log = [];
    private readonly ComandosBisturi _cmd;

    public TiposTests()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, Path.Combine(_dir, "equipo.json"));
        var rutas = new Rutas(Path.Combine(_dir, "datos"));
        var log = new Bitacora(rutas.Log);
        log.AlEscribir += (_, mensaje, _) => _log.Add(mensaje);
        _cmd = Program.Armar(AppContext.BaseDirectory, rutas, log);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, null);
        Directory.Delete(_dir, recursive: true);
    }

    private int Correr(params string[] args) =>
        ModosBisturi.Ejecutar(args[0], new ArgumentosCli(args[1..]), _cmd, new StringWriter(), _ => false);

    /// <summary>Lo que toca cada ítem, leído de la plataforma (las placas, en la conectada).</summary>
    private object?[] Plataforma()
    {
        var s = _cmd.Sesion.Sistema;
        var placa = s.Adaptadores.PlacasFisicas().First(p => p.Conectada).Nombre;
        return
        [
            s.Registro.Leer("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "HideFileExt").Valor,
            s.Registro.Leer("HKCU", @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions").Valor,
            s.Servicios.Leer("DiagTrack").Inicio,
            s.Tareas.Leer(@"\Microsoft\Windows\Customer Experience Improvement Program\", "Consolidator")!.Habilitada,
            s.Componentes.LeerAppx("Microsoft.MicrosoftSolitaireCollection").Count > 0,
            s.Componentes.LeerCapacidad("App.StepsRecorder~~~~0.0.1.0")?.Estado,
            s.Componentes.LeerCaracteristica("MicrosoftWindowsPowerShellV2Root")?.Estado,
            s.AppsWin32.LeerOneDrive().Instalado, s.AppsWin32.LeerEdge().Instalado,
            s.Energia.Hibernacion(), s.Energia.PlanActivo(), s.Memoria.Leer()["MemoryCompression"],
            s.Dns.Adaptadores().First(a => a.Alias == placa).Dhcp4, s.Adaptadores.PropiedadesAvanzadas(placa)["*EEE"],
            s.Adaptadores.Energia(placa)["AllowComputerToTurnOffDevice"], s.Adaptadores.Enlace(placa, "ms_lltdio"),
        ];
    }

    [Fact]
    public void Apply_CambiaCadaTipo_YRevertLoDejaComoEstaba()
    {
        var antes = Plataforma();
        Assert.Equal(0, Correr("apply", "--ids", string.Join(',', Ids), "--si"));
        var aplicado = Plataforma();
        Assert.All(Enumerable.Range(0, Ids.Length), i => Assert.True(!Equals(antes[i], aplicado[i]), Ids[i] + " no cambió"));

        Assert.Equal(0, Correr("verify"));
        Assert.Contains(_log, l => l.StartsWith($"Verificación OK: {Ids.Length} aplicados"));

        Assert.Equal(0, Correr("revert", "--todo", "--si"));
        Assert.Equal(antes, Plataforma());
        Assert.False(_cmd.Sesion.Sistema.Energia.PlanExiste("b157c0de-0001-4b1a-8d00-000000000001"));
    }
}
