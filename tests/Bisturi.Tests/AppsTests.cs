using Bisturi.Motor;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Herramientas.Debloat;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Proveedores;

namespace Bisturi.Tests;

/// <summary>
/// Los niveles de Quita Bloatware de data/debloat.json, leídos con DebloatNiveles como los lee la
/// página de apps, contra el catálogo que carga el motor.
/// </summary>
[Collection("Motor")]
public sealed class AppsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-apps-").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, null);
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void Debloat_CadaNivelIncluyeAlAnterior_YElFuerteSoloLosGruposElegidos()
    {
        var d = DebloatNiveles.Cargar(AppContext.BaseDirectory);
        var seguro = d.Ids("seguro");
        var recomendado = d.Ids("recomendado");
        Assert.NotEmpty(seguro);
        Assert.Equal(seguro, recomendado.Take(seguro.Count));
        Assert.True(recomendado.Count > seguro.Count);
        // Sin grupos tildados, el fuerte es lo del recomendado; con uno, eso y sólo lo de ese grupo.
        Assert.Equal(recomendado, d.Ids("fuerte", []));
        var grupos = d.Grupos().Where(g => g.Nivel == "fuerte").ToList();
        Assert.True(grupos.Count > 1 && grupos.All(g => g.Rompe is not null));
        Assert.Equal([.. recomendado, .. grupos[0].Items], d.Ids("fuerte", [grupos[0].Id]));

        Environment.SetEnvironmentVariable(Program.VariableEquipo, Path.Combine(_dir, "equipo.json"));
        var rutas = new Rutas(Path.Combine(_dir, "datos"));
        var ids = Program.Armar(AppContext.BaseDirectory, rutas, new Bitacora(rutas.Log)).Catalogo().Select(i => i.Id).ToHashSet();
        Assert.All(d.Ids("fuerte"), id => Assert.Contains(id, ids));
    }

    [Fact]
    public async Task CadaPaqueteQuitadoTieneDeDondeVolver_YLaGrabacionLlevaAQuitarGameBar()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, Path.Combine(_dir, "equipo.json"));
        var raiz = AppContext.BaseDirectory;
        var rutas = new Rutas(Path.Combine(_dir, "datos"));
        var log = new Bitacora(rutas.Log);
        var estado = new EstadoApp(Program.Armar(raiz, rutas, log), Path.Combine(raiz, "App"));
        await estado.CargarAsync();
        var reinstalar = new ReinstalarApps(raiz, log);
        var paquetes = estado.Orden.SelectMany(v => v.Item.Acciones).Where(a => a.Tipo == "appx").Select(a => a.Cad("paquete")).ToList();
        Assert.NotEmpty(paquetes);
        Assert.All(paquetes, p => Assert.True(reinstalar.Buscar(p)?.Cad("store").Length > 0, p));
        Assert.Equal("apps.xbox-game-bar", estado.DesinstalarDelTodo("juegos.grabacion-game-dvr-apagada"));
        Assert.Null(estado.DesinstalarDelTodo("juegos.hags"));
    }
}
