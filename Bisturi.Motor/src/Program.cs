using System.Text;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Actualizaciones.Aplicacion;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Licencia;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Motor;

/// <summary>
/// BisturiMotor: los modos del catálogo desde la consola (<c>list</c>, <c>audit</c>, <c>plan</c>,
/// <c>apply</c>, <c>verify</c>, <c>revert</c>, <c>factory</c>) y, con un archivo
/// <c>*.trabajo.json</c>, el lote que la app le pasa a SYSTEM; además, la actualización de Bisturí
/// (<c>--actualizacion buscar|instalar</c>, y <c>--modo instalar-actualizacion</c>, el ayudante que
/// la app lanza desde una copia fuera de la carpeta del programa). En Windows trabaja sobre los
/// adaptadores de Bisturi.Windows; fuera de Windows, sobre el equipo simulado.
/// </summary>
public static class Program
{
    /// <summary>La variable de entorno con el archivo de estado del equipo simulado.</summary>
    public const string VariableEquipo = "BISTURI_EQUIPO";

    public static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        var raiz = AppContext.BaseDirectory;
        var rutas = Rutas.PorDefecto();
        var log = new Bitacora(rutas.Log);

        if (args.Length == 1 && args[0].EndsWith(".trabajo.json", StringComparison.OrdinalIgnoreCase))
            return CorrerTrabajo(args[0], raiz, rutas, log);
        if (args.Length > 0 && args[0] is "--modo" or "--actualizacion")
            return Actualizar(args, rutas, log);

        var modo = args.Length > 0 ? args[0] : "";
        if (!ModosBisturi.Conoce(modo))
        {
            Console.Error.WriteLine($"Modo desconocido: '{modo}'. Modos: {string.Join(", ", ModosBisturi.Modos)}.");
            Console.Error.WriteLine("Uso: BisturiMotor <modo> [opciones] | BisturiMotor <archivo>.trabajo.json");
            return 64;
        }
        // Lo que pasa en la corrida se ve en la consola; el detalle queda sólo en el log.
        log.AlEscribir += (nivel, mensaje, _) => { if (nivel != NivelLog.Detalle) Console.Error.WriteLine($"[{nivel}] {mensaje}"); };
        try
        {
            return ModosBisturi.Ejecutar(modo, new ArgumentosCli(args[1..]), Armar(raiz, rutas, log), Console.Out, Confirmar);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log.Error(e.Message);
            return 1;
        }
    }

    /// <summary>La sesión sobre la plataforma de este equipo y los comandos de los modos.</summary>
    public static ComandosBisturi Armar(string raiz, Rutas rutas, Bitacora log)
    {
        var sesion = new Sesion(raiz, Plataforma(raiz, rutas, log), log, rutas);
        return new ComandosBisturi(sesion, new DependenciasCorrida
        {
            Licencia = LicenciaMotor.Produccion(rutas, new ReglasPro(raiz), sesion.Version, log: log),
            Directivas = new DirectivasCorridaReales(sesion),
        });
    }

    /// <summary>La actualización de Bisturí: buscar o instalar desde el canal, o correr el instalador ya bajado.</summary>
    private static int Actualizar(string[] args, Rutas rutas, Bitacora log)
    {
        var a = new ArgumentosCli(args);
        if (!a.Tiene("--silencioso")) log.AlEscribir += (_, mensaje, _) => Console.Error.WriteLine(mensaje);
        try
        {
            if (args[0] == "--modo")
            {
                if (a.Valor("--modo") != "instalar-actualizacion") throw new ArgumentException($"Modo desconocido: '{a.Valor("--modo")}'.");
                var codigo = new InstalacionActualizacion(new EjecutorActualizacion()).Correr(OpcionesInstalacion.Desde(a));
                return codigo == "0" ? 0 : 1;
            }
            var version = Sesion.VersionDelPrograma();
            new ComandosActualizacion(new ActualizacionesApp(rutas, version), new EjecutorActualizacion(), log, version)
                .Ejecutar(a.Valor("--actualizacion") ?? "buscar", a.Valor("--canal") ?? "estable");
            return 0;
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 64;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log.Error(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// El lote de SYSTEM: lee el trabajo, pasa cada operación por las guardas, la hace sobre el
    /// registro, los servicios o las tareas, y deja la respuesta donde dice el trabajo.
    /// </summary>
    private static int CorrerTrabajo(string archivo, string raiz, Rutas rutas, Bitacora log)
    {
        TrabajoSistemaLeido trabajo;
        try { trabajo = TrabajoSistema.Leer(File.ReadAllText(archivo, Encoding.UTF8)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            log.Error("No se pudo leer el trabajo de SYSTEM " + archivo + ": " + e.Message);
            return 1;
        }
        EquipoSimulado.EquipoSimulado.EsSistema = !OperatingSystem.IsWindows();
        var sistema = Plataforma(raiz, rutas, log);
        var respuesta = TrabajoSistema.Procesar(trabajo, Guardas.Cargar(raiz, sistema.Registro), op => Hacer(sistema, op));
        // Por un temporal y de una vez: quien espera nunca lee una respuesta a medias.
        File.WriteAllText(trabajo.Salida + ".tmp", respuesta, new UTF8Encoding(false));
        File.Move(trabajo.Salida + ".tmp", trabajo.Salida, overwrite: true);
        return 0;
    }

    private static void Hacer(SistemaWindows s, OperacionSistema op)
    {
        switch (op.Op)
        {
            case "reg-set": s.Registro.Escribir(op.Hive!, op.Ruta!, op.Nombre!, op.Tipo!, op.Valor); break;
            case "reg-del": s.Registro.Borrar(op.Hive!, op.Ruta!, op.Nombre!); break;
            case "tarea": s.Tareas.HabilitarCom(op.Ruta!, op.Nombre!, op.Habilitada!.Value); break;
            // El trabajo lleva el inicio como lo nombra Windows; los servicios, como el catálogo.
            case "servicio":
                s.Servicios.InicioRegistro(op.Nombre!, op.Inicio switch
                {
                    "System" => "Sistema", "Automatic" => "Automatico", "AutomaticDelayed" => "AutomaticoDiferido",
                    "Disabled" => "Deshabilitado", var x => x!,
                });
                break;
        }
    }

    /// <summary>En Windows, los adaptadores reales; fuera de Windows, el equipo simulado.</summary>
    private static SistemaWindows Plataforma(string raiz, Rutas rutas, Bitacora log)
    {
        if (OperatingSystem.IsWindows())
            return Bisturi.Windows.Composicion.Sistema(raiz, rutas, log);
        var estado = Environment.GetEnvironmentVariable(VariableEquipo);
        return EquipoSimulado.EquipoSimulado.Crear(
            string.IsNullOrWhiteSpace(estado) ? Path.Combine(rutas.Base, "equipo-simulado.json") : estado,
            raiz, log, ComandoPropio());
    }

    /// <summary>Cómo se vuelve a correr este mismo programa (con <c>dotnet</c> delante si no hay ejecutable propio).</summary>
    private static IReadOnlyList<string> ComandoPropio()
    {
        var proceso = Environment.ProcessPath!;
        return Path.GetFileNameWithoutExtension(proceso).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            ? [proceso, typeof(Program).Assembly.Location]
            : [proceso];
    }

    private static bool Confirmar(string pregunta)
    {
        Console.Write(pregunta + " [s/N] ");
        return Console.ReadLine()?.Trim().ToLowerInvariant() is "s" or "si" or "sí";
    }
}
