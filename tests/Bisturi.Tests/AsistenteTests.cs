using Bisturi.Motor;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Herramientas.Limpieza;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Interfaz.Asistente;

namespace Bisturi.Tests;

/// <summary>
/// El asistente de Inicio sobre los datos que se entregan, armado como lo arma la página: el estado
/// de la app, su sesión del asistente (DatosAsistente + MotorDePlan) y un equipo simulado nuevo.
/// </summary>
[Collection("Motor")]
public sealed class AsistenteTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-asistente-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Asistente_ContestaLasPreguntasYArmaUnPlanConAjustesDnsProgramasYLimpieza()
    {
        var raiz = AppContext.BaseDirectory;
        var estado = new EstadoApp(Program.Armar(raiz, new Rutas(Path.Combine(_dir, "datos")), new Bitacora(_dir)), Path.Combine(raiz, "App"));
        await estado.CargarAsync();
        Assert.Empty(estado.Datos.Errores);
        var elegir = new Dictionary<string, string[]>
        {
            ["para-que"] = ["trabajo", "juegos"], ["anticheat"] = ["no"], ["prioridad"] = ["rapida", "privada", "liviana"], ["quienes"] = ["solo"], ["nivel"] = ["afondo"],
            ["extensiones"] = ["si"], ["juegos"] = ["si"], ["hags"] = ["si"], ["busqueda-web"] = ["si"], ["rutas-largas"] = ["si"], ["onedrive"] = ["no"], ["edge"] = ["si"], ["dns"] = ["sin-bloqueo"],
            ["programas"] = ["7zip", "vlc"], ["limpiar"] = ["temporales", "windows-anterior", "componentes"],
        };
        var s = estado.Asistente;
        void Contestar()
        {
            // Como los botones de la página: cada pregunta que muestra el flujo, y «Siguiente».
            while (s.Fase == FaseAsistente.Preguntas)
            {
                var q = s.PreguntaActual()!;
                var id = q.Cad("id");
                foreach (var o in elegir[id])
                    if (!s.Respuestas.TryGetValue(id, out var r) || !r.Contains(o)) s.Elegir(id, o, q.Cad("tipo", "una") == "varias");
                s.Siguiente();
            }
        }
        s.Empezar();
        Contestar();
        s.ResponderTodo();
        Contestar();

        var plan = s.Plan!;
        Assert.Contains("telemetria.servicio-diagtrack", plan.Ids);
        // Velocidad: entra lo medido o lo documentado y seguro; lo documentado opcional, no.
        Assert.Equal("base", plan.Origen["juegos.grabacion-game-dvr-apagada"]);
        Assert.Equal("base", plan.Origen["juegos.modo-juego-activo"]);
        Assert.DoesNotContain("energia.hibernacion-off", plan.Ids);
        Assert.Equal("uso", plan.Origen["explorador.mostrar-extensiones"]);
        Assert.Contains("otros.rutas-largas", plan.Ids);
        Assert.Equal("apps", plan.Origen["apps.onedrive"]);
        Assert.Equal("activada", plan.Opciones["juegos.hags"]);
        Assert.DoesNotContain("busqueda.sugerencias-web", plan.Ids);
        Assert.Equal("sin-bloqueo", plan.Dns);
        Assert.Equal(new[] { "7zip", "vlc" }, plan.Programas);
        // Sólo entran las categorías que están en limpieza.json: las de los métodos propios de ServicioLimpieza también.
        var metodos = CategoriaLimpieza.Cargar(raiz).Where(c => plan.Limpiar.Contains(c.Id)).Select(c => c.Metodo).ToHashSet();
        Assert.Superset(new HashSet<string> { "carpeta", "optimizacion-distribucion", "componentes-windows", "windows-anterior" }, metodos);
    }

    [Fact]
    public void Novedades_TraeLaEntradaDeLaVersionQueCorre()
    {
        var version = typeof(Program).Assembly.GetName().Version!.ToString(3);
        var entradas = Novedades.Todas(Novedades.CargarDoc(AppContext.BaseDirectory), version, "en");
        Assert.Equal(version, entradas[0].Version);
        Assert.NotEmpty(entradas[0].Puntos);
    }
}
