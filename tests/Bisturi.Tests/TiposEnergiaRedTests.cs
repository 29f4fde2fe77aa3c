using Bisturi.Motor;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Corridas;

namespace Bisturi.Tests;

/// <summary>
/// Un ítem de cada tipo de energía, red y memoria, aplicado y revertido por el motor sobre un equipo
/// simulado nuevo: la plataforma cambia y vuelve a como estaba.
/// </summary>
[Collection("Motor")]
public sealed class TiposEnergiaRedTests : IDisposable
{
    private static readonly string[] Ids =
    [
        "energia.hibernacion-off", "planes.bisturi-rendimiento", "memoria.compresion-off", "red.dns-quad9",
        "red.nic-ahorro-avanzado", "red.placa-windows-no-la-apaga", "red.sin-protocolos-descubrimiento",
    ];

    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-tipos-").FullName;
    private readonly List<string> _log = [];
    private readonly ComandosBisturi _cmd;

    public TiposEnergiaRedTests()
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

    /// <summary>Lo que toca cada ítem, leído de la plataforma en la placa conectada.</summary>
    private object[] Plataforma()
    {
        var s = _cmd.Sesion.Sistema;
        var placa = s.Adaptadores.PlacasFisicas().First(p => p.Conectada).Nombre;
        return
        [
            s.Energia.Hibernacion()!, s.Energia.PlanActivo()!, s.Memoria.Leer()["MemoryCompression"],
            s.Dns.Adaptadores().First(a => a.Alias == placa).Dhcp4, s.Adaptadores.PropiedadesAvanzadas(placa)["*EEE"],
            s.Adaptadores.Energia(placa)["AllowComputerToTurnOffDevice"], s.Adaptadores.Enlace(placa, "ms_lltdio")!,
        ];
    }

    [Fact]
    public void Apply_CambiaCadaTipo_YRevertLoDejaComoEstaba()
    {
        var antes = Plataforma();
        Assert.Equal(0, Correr("apply", "--ids", string.Join(',', Ids), "--si"));
        var aplicado = Plataforma();
        Assert.All(Enumerable.Range(0, antes.Length), i => Assert.NotEqual(antes[i], aplicado[i]));

        Assert.Equal(0, Correr("verify"));
        Assert.Contains(_log, l => l.StartsWith($"Verificación OK: {Ids.Length} aplicados"));

        Assert.Equal(0, Correr("revert", "--todo", "--si"));
        Assert.Equal(antes, Plataforma());
        Assert.False(_cmd.Sesion.Sistema.Energia.PlanExiste("b157c0de-0001-4b1a-8d00-000000000001"));
    }
}
