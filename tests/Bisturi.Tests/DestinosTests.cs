using Bisturi.Motor;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Interfaz;

namespace Bisturi.Tests;

/// <summary>
/// Los botones de la app llevan a donde dicen: cada destino contra las páginas (App/) y el catálogo
/// que se entregan, armados como los arma el estado de la app.
/// </summary>
[Collection("Motor")]
public sealed class DestinosTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-destinos-").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, null);
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void CadaBoton_LlevaAUnaPaginaYUnAjusteQueExisten()
    {
        Environment.SetEnvironmentVariable(Program.VariableEquipo, Path.Combine(_dir, "equipo.json"));
        var rutas = new Rutas(Path.Combine(_dir, "datos"));
        var cmd = Program.Armar(AppContext.BaseDirectory, rutas, new Bitacora(rutas.Log));
        var estado = new EstadoApp(cmd, Path.Combine(AppContext.BaseDirectory, "App"));
        estado.CargarCatalogo();
        var items = estado.Orden.Select(v => v.Item).ToList();

        var problemas = Destinos.PorBoton.SelectMany(b =>
            Destinos.Problemas(b.Value, estado.Navegacion, estado.Paginas, items).Select(p => b.Key + ": " + p));
        Assert.Empty(problemas);
    }
}
