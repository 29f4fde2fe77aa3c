using System.Diagnostics;
using System.Text.Json.Nodes;
using Bisturi.Motor;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Corridas;

namespace Bisturi.Tests;

/// <summary>
/// Los modos del programa de consola, armados como los arma BisturiMotor, sobre un equipo simulado
/// nuevo por prueba. Van en serie: el archivo del equipo se elige con una variable de entorno.
/// </summary>
[Collection("Motor")]
public sealed class MotorTests : IDisposable
{
    private const string Servicio = "telemetria.servicio-diagtrack";
    private const string Tarea = "telemetria.tarea-ceip-consolidator";
    // Un ítem de cada tipo de acción, en este orden: registro, politica, servicio, tarea, appx,
    // capability, feature, onedrive, edge, energia, plan, memoria, dns, adaptador, adaptador-energia
    // y adaptador-enlace.
    private static readonly string[] Ids =
    [
        "explorador.mostrar-extensiones", "busqueda.sugerencias-web", "telemetria.servicio-diagtrack",
        "telemetria.tarea-ceip-consolidator", "apps.solitario", "componentes.grabador-pasos",
        "componentes.powershell-v2", "apps.onedrive", "edge.desinstalar", "energia.hibernacion-off",
        "planes.bisturi-rendimiento", "memoria.compresion-off", "red.dns-quad9", "red.nic-ahorro-avanzado",
        "red.placa-windows-no-la-apaga", "red.sin-protocolos-descubrimiento",
    ];

    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-motor-").FullName;
    private readonly List<string> _log = [];
    private readonly ComandosBisturi _cmd;

    public MotorTests()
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

    private (int Codigo, string Salida) Correr(params string[] args)
    {
        var salida = new StringWriter();
        var codigo = ModosBisturi.Ejecutar(args[0], new ArgumentosCli(args[1..]), _cmd, salida, _ => false);
        return (codigo, salida.ToString());
    }

    private string? InicioDiagTrack() => _cmd.Sesion.Sistema.Servicios.Leer("DiagTrack").Inicio;
    private bool ConsolidatorHabilitada() =>
        _cmd.Sesion.Sistema.Tareas.Leer(@"\Microsoft\Windows\Customer Experience Improvement Program\", "Consolidator")!.Habilitada;

    [Fact]
    public void List_MuestraCadaItemConEstadoYVeredicto()
    {
        var (codigo, salida) = Correr("list");
        Assert.Equal(0, codigo);
        var lineas = salida.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(_cmd.Catalogo().Count, lineas.Length);
        Assert.Contains(lineas, l => l.StartsWith(Servicio) && l.Contains("pendiente") && l.Contains("seguro"));
    }

    [Fact]
    public void Plan_MuestraLasLineasSinCambiarNada()
    {
        var (codigo, salida) = Correr("plan", "--todo");
        Assert.Equal(0, codigo);
        Assert.Contains($"[->] {Servicio}", salida);
        Assert.Equal("Automatico", InicioDiagTrack());
    }

    [Fact]
    public void Apply_SinSiNoCambiaNada_ConSiCambiaYVerifyLoDaPorAplicado()
    {
        Correr("apply", "--ids", $"{Servicio},{Tarea}");
        Assert.Equal("Automatico", InicioDiagTrack());
        Assert.True(ConsolidatorHabilitada());

        // La tarea sólo la puede tocar SYSTEM: pasa por el lote que corre el motor aparte.
        Assert.Equal(0, Correr("apply", "--ids", $"{Servicio},{Tarea}", "--si").Codigo);
        Assert.Equal("Deshabilitado", InicioDiagTrack());
        Assert.False(ConsolidatorHabilitada());

        Assert.Equal(0, Correr("verify").Codigo);
        Assert.Contains(_log, l => l.StartsWith("Verificación OK: 2 aplicados"));
    }

    [Fact]
    public void Revert_DevuelveLoAplicado()
    {
        Correr("apply", "--ids", $"{Servicio},{Tarea}", "--si");
        Assert.Equal(0, Correr("revert", "--todo", "--si").Codigo);
        Assert.Equal("Automatico", InicioDiagTrack());
        Assert.True(ConsolidatorHabilitada());
    }

    [Fact]
    public void Factory_DejaLosValoresDeFabrica()
    {
        // Un cambio hecho por fuera de Bisturí: fábrica lo vuelve a como viene Windows.
        _cmd.Sesion.Sistema.Servicios.InicioRegistro("DiagTrack", "Deshabilitado");
        Assert.Equal(0, Correr("factory", "--si").Codigo);
        Assert.Equal("Automatico", InicioDiagTrack());

        // Deshacer por su corrida la vuelta a fábrica de un ítem pregunta antes: sin un sí no toca nada.
        _cmd.Sesion.Sistema.Servicios.InicioRegistro("DiagTrack", "Deshabilitado");
        Assert.Equal(0, Correr("factory", "--ids", Servicio, "--si").Codigo);
        var corrida = Path.GetFileName(Path.GetDirectoryName(
            Directory.GetFiles(_cmd.Sesion.Rutas.Respaldos, "fabrica.json", SearchOption.AllDirectories).Single()))!;
        Assert.Equal(0, Correr("revert", "--corrida", corrida).Codigo);
        Assert.Equal("Automatico", InicioDiagTrack());
        Assert.Equal(0, Correr("revert", "--corrida", corrida, "--si").Codigo);
        Assert.Equal("Deshabilitado", InicioDiagTrack());
    }

    [Fact]
    public void Audit_EscribeElReporte()
    {
        var destino = Path.Combine(_dir, "salida");
        Assert.Equal(0, Correr("audit", "--salida", destino).Codigo);
        var reporte = Directory.GetFiles(destino, "reporte.json", SearchOption.AllDirectories).Single();
        Assert.Equal("audit", JsonNode.Parse(File.ReadAllText(reporte)).Nodo("bisturi").Cad("modo"));
    }

    [Fact]
    public void Apply_ConUnIdQueNoExiste_NoCambiaNada()
    {
        Assert.Equal(0, Correr("apply", "--ids", "telemetria.no-existe", "--si").Codigo);
        Assert.Contains("No queda nada para aplicar con lo que elegiste.", _log);
        Assert.Equal("Automatico", InicioDiagTrack());
    }

    [Fact]
    public void ArchivoDeTrabajo_ElMotorHaceCadaOperacionYDejaLasRespuestas()
    {
        var trabajo = Path.Combine(_dir, "x.trabajo.json");
        var respuesta = Path.Combine(_dir, "x.json");
        File.WriteAllText(trabajo, $$"""
            {"salida": {{JsonValue.Create(respuesta).ToJsonString()}}, "experto": false, "ops": [
              {"op": "reg-set", "hive": "HKLM", "ruta": "SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection", "nombre": "AllowTelemetry", "tipo": "DWord", "valor": 1},
              {"op": "servicio", "nombre": "WinDefend", "inicio": "Disabled"},
              {"op": "tarea", "ruta": "\\Microsoft\\Windows\\Customer Experience Improvement Program\\", "nombre": "Consolidator", "habilitada": false}]}
            """);
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "BisturiMotor.dll"), trabajo } };
        psi.Environment[Program.VariableEquipo] = Path.Combine(_dir, "equipo.json");
        psi.Environment[Rutas.VariableBase] = Path.Combine(_dir, "datos");
        using (var p = Process.Start(psi)!) { Assert.True(p.WaitForExit(60_000)); Assert.Equal(0, p.ExitCode); }

        var r = JsonNode.Parse(File.ReadAllText(respuesta))!.AsArray();
        Assert.Equal([true, false, true], r.Select(x => x.Bool("ok")));
        Assert.Contains("BLOQUEADO por guarda", r[1].Cad("detalle"));
        Assert.Equal(1, _cmd.Sesion.Sistema.Registro.Leer("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry").Valor);
        Assert.False(ConsolidatorHabilitada());
    }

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
    public void ApplyYRevert_UnItemDeCadaTipoDeAccion()
    {
        var antes = Plataforma();
        // Un gpt.ini que ya tiene otra herramienta en el grupo del CSE de Registry: la del ámbito entra en orden.
        var gptIni = Path.Combine(_dir, "equipo.GroupPolicy", "gpt.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(gptIni)!);
        File.WriteAllText(gptIni, "[General]\r\ngPCUserExtensionNames=[{35378EAC-683F-11D2-A89A-00C04FBBCFA2}{D02B1F73-3407-48AE-BA88-E8213C6761F1}]\r\n");
        Assert.Equal(0, Correr("apply", "--ids", string.Join(',', Ids), "--si").Codigo);
        Assert.Contains("=[{35378EAC-683F-11D2-A89A-00C04FBBCFA2}{0F6B957E-509E-11D1-A7CC-0000F87571E3}{D02B1F73-3407-48AE-BA88-E8213C6761F1}]",
            File.ReadAllText(gptIni));
        var aplicado = Plataforma();
        Assert.All(Enumerable.Range(0, Ids.Length), i => Assert.True(!Equals(antes[i], aplicado[i]), Ids[i] + " no cambió"));

        Assert.Equal(0, Correr("verify").Codigo);
        Assert.Contains(_log, l => l.StartsWith($"Verificación OK: {Ids.Length} aplicados"));

        Assert.Equal(0, Correr("revert", "--todo", "--si").Codigo);
        Assert.Equal(antes, Plataforma());
        Assert.False(_cmd.Sesion.Sistema.Energia.PlanExiste("b157c0de-0001-4b1a-8d00-000000000001"));
    }
}
