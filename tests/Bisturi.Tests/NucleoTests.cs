using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Tests;

/// <summary>Las reglas del núcleo sobre las que corren los modos: JSON, ediciones, Windows leído y operaciones de SYSTEM.</summary>
public sealed class NucleoTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary directory and
    /// simulated machine, and Dispose removes them.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-nucleo-").FullName;
    private readonly SistemaWindows _sistema;

    public NucleoTests() => _sistema = EquipoSimulado.EquipoSimulado.Crear(
        Path.Combine(_dir, "equipo.json"), AppContext.BaseDirectory, new Bitacora(_dir),
        ["dotnet", Path.Combine(AppContext.BaseDirectory, "BisturiMotor.dll")]);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Json_ConservaLosTiposYLeeLoQueFalta()
    {
        Assert.Equal(4294967295L, Json.AClr(Json.Parsear("4294967295")));
        // This value is above long.MaxValue, so it must come back as ulong.
        Assert.Equal(18446744073709551615UL, Json.AClr(Json.Parsear("18446744073709551615")));
        Assert.Equal(2.5, Json.AClr(Json.Parsear("2.5")));
        // Bytes become uppercase hex text, two digits per byte.
        Assert.Equal("0A1B", Json.DesdeClr(new byte[] { 10, 27 })!.ComoTexto());
        Assert.Equal(new List<object?> { 1L, "a", true }, Json.AClr(Json.DesdeClr(new object[] { 1, "a", true })));

        var o = Json.Parsear("""{"n": 5, "t": "7", "b": "true", "l": "uno", "x": null}""");
        // The readers convert leniently between types, and a null or missing key yields the
        // default.
        Assert.Equal("5", o.Cad("n"));
        Assert.Equal(7, o.Entero("t"));
        Assert.True(o.Bool("b"));
        Assert.Equal(["uno"], o.ListaCad("l"));
        Assert.Equal("def", o.Cad("x", "def"));
        Assert.Empty(o.Lista("falta"));
        Assert.Null(o.Nodo("falta").Entero("n"));
    }

    [Fact]
    public void Json_LineasYEscrituraAtomica()
    {
        var ruta = Path.Combine(_dir, "h", "historial.jsonl");
        Json.AgregarLinea(ruta, new JsonObject { ["a"] = 1 });
        // A cut-off line between records must be skipped when reading.
        File.AppendAllText(ruta, "{\"cortada\": \n");
        Json.AgregarLinea(ruta, new JsonObject { ["a"] = 2 });
        Assert.Equal([1L, 2L], Json.LeerLineas(ruta).Select(x => x.Entero("a")));

        var archivo = Path.Combine(_dir, "c.json");
        Json.EscribirArchivo(archivo, new JsonObject { ["idioma"] = "español" });
        Assert.Equal("español", Json.LeerArchivo(archivo).Cad("idioma"));
        // No leftover .tmp file may remain after the write.
        Assert.False(File.Exists(archivo + ".tmp"));
    }

    [Fact]
    public void Ediciones_FamiliaYPertenencia()
    {
        Assert.Equal("pro", Ediciones.Familia("Professional"));
        Assert.Equal("home", Ediciones.Familia("CoreSingleLanguage"));
        Assert.Equal("ltsc", Ediciones.Familia("IoTEnterpriseS"));
        Assert.Equal("enterprise", Ediciones.Familia("EnterpriseEval"));
        Assert.Equal("server", Ediciones.Familia("ServerDatacenter"));

        var pro = Detector.Armar(_sistema, new Bitacora(_dir));
        Assert.Equal("pro", pro.Familia);
        Assert.True(Ediciones.Esta(["home", "pro"], pro));
        Assert.True(Ediciones.Esta(["Professional"], pro));
        Assert.True(Ediciones.Esta(["todas"], pro));
        Assert.False(Ediciones.Esta(["enterprise", "ltsc"], pro));
    }

    [Fact]
    public void Detector_LeeWindowsDelRegistro()
    {
        var info = Detector.InfoSo(_sistema.Registro);
        Assert.Equal(22631, info.Build);
        // Windows 11 sigue diciendo "Windows 10" en el registro.
        Assert.Equal("Windows 10 Pro", info.ProductNameRegistro);
        Assert.Equal("Windows 11 Pro", info.ProductName);
        Assert.False(Detector.Armar(_sistema, new Bitacora(_dir), consultarMaquinas: true).ReinicioPendiente.Hay);

        // An empty default value under this key is enough to report a pending reboot.
        _sistema.Registro.Escribir("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", "", "String", "");
        var r = Detector.Armar(_sistema, new Bitacora(_dir)).ReinicioPendiente;
        Assert.True(r.Hay);
        Assert.Equal(["servicing (CBS)"], r.Motivos);
    }

    [Fact]
    public void OperacionesSistema_NormalizaYRechaza()
    {
        var guardas = Guardas.Cargar(AppContext.BaseDirectory, _sistema.Registro);
        var ok = OperacionesSistema.Normalizar(
            new OperacionSistema("reg-set", "hklm", @"\SOFTWARE\Policies\X\", "V", "DWord", 1), guardas, false);
        // The hive is uppercased and the surrounding backslashes are trimmed.
        Assert.Equal(("HKLM", @"SOFTWARE\Policies\X"), (ok.Hive, ok.Ruta));

        Assert.Throws<InvalidOperationException>(() => OperacionesSistema.Normalizar(
            new OperacionSistema("reg-set", "HKCU", @"SOFTWARE\X", "V", "DWord", 1), guardas, false));
        Assert.Throws<InvalidDataException>(() => OperacionesSistema.Normalizar(new OperacionSistema("formatear"), guardas, false));
        Assert.Throws<InvalidDataException>(() => OperacionesSistema.Normalizar(
            new OperacionSistema("tarea", null, @"\Microsoft\Windows\", "Defrag"), guardas, false));
        Assert.Throws<InvalidDataException>(() => OperacionesSistema.Normalizar(
            new OperacionSistema("servicio", null, null, "DiagTrack", null, null, null, "Deshabilitado"), guardas, false));
        var bloqueada = Assert.Throws<InvalidOperationException>(() => OperacionesSistema.Normalizar(
            new OperacionSistema("servicio", null, null, "WinDefend", null, null, null, "Disabled"), guardas, false));
        Assert.StartsWith("BLOQUEADO por guarda", bloqueada.Message);
    }

    [Fact]
    public void TamanoVentana_EscalaRedondeaHaciaArribaYNoPasaDelArea()
    {
        // 500×1.5 = 750 and 450×1.5 = 675 both fit inside 1920×1040.
        Assert.Equal((750, 675), TamanoVentana.MinimoFisico(500, 450, 1.5, 1920, 1040));
        // The height is capped at the 600 available, while the width stays scaled.
        Assert.Equal((750, 600), TamanoVentana.MinimoFisico(500, 450, 1.5, 1280, 600));
        // An area of 0 means no cap, and 1.1 must give 550 and 495, so floating-point noise above
        // the exact product is not rounded up.
        Assert.Equal((550, 495), TamanoVentana.MinimoFisico(500, 450, 1.1, 0, 0));
        // 500.5 and 450.45 round up to 501 and 451.
        Assert.Equal((501, 451), TamanoVentana.MinimoFisico(500, 450, 1.001, 4000, 4000));
        // A NaN scale falls back to the unscaled size.
        Assert.Equal((500, 450), TamanoVentana.MinimoFisico(500, 450, double.NaN, 4000, 4000));
    }

    [Fact]
    public void ResumenInicio_CuentaSoloLoQueAplica()
    {
        JsonObject C(string estado) => new() { ["estado"] = estado };
        var s = ResumenInicio.Salud([C("ok"), C("ok"), C("falla"), C("aviso"), C("na"), C("error")]);
        // "na" is left out of the total, so 2 ok out of 5 gives 40; two of the three non-ok states
        // end up in Fallas.
        Assert.Equal((2, 5, 40), (s.Ok, s.Total, s.Porcentaje));
        Assert.Equal(2, s.Fallas.Count);
        // With nothing applicable, the total is zero and the result is 100 rather than a division
        // by zero.
        Assert.Equal(100, ResumenInicio.Salud([C("na")]).Porcentaje);
    }
}
