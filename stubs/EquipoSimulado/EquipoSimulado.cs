// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// Windows no se reconstruye: esto implementa las interfaces de plataforma del núcleo que usan los
// trabajos del motor, sobre un solo archivo JSON de estado.
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Directivas;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public static class EquipoSimulado
{
    /// <summary>
    /// La variable de entorno con la que el programador simulado le dice al proceso hijo (el que
    /// hace de SYSTEM) cuál es el archivo de estado. El motor puede leerla también.
    /// </summary>
    public const string VariableEstado = "BISTURI_EQUIPO";

    /// <summary>El estado con el que arranca un equipo nuevo, al lado de este ensamblado.</summary>
    public const string ArchivoInicial = "equipo-inicial.json";

    /// <summary>En true mientras el motor hace un archivo de trabajo de SYSTEM.</summary>
    public static bool EsSistema { get; set; }

    /// <param name="archivoEstado">El archivo de estado; si no existe, se crea a partir del estado inicial.</param>
    /// <param name="raiz">La raíz del programa (para <c>Guardas.Cargar(raiz, registro)</c>).</param>
    /// <param name="log">El log de la sesión.</param>
    /// <param name="comandoMotor">
    /// La línea que corre este programa de consola (p. ej. <c>[BisturiMotor]</c> o
    /// <c>["dotnet", "BisturiMotor.dll"]</c>); el programador simulado le agrega el archivo de trabajo.
    /// </param>
    public static SistemaWindows Crear(string archivoEstado, string raiz, Bitacora log, IReadOnlyList<string> comandoMotor)
    {
        var archivo = new ArchivoEstado(Path.GetFullPath(archivoEstado));
        archivo.CrearSiFalta(RutaInicial());
        // Lo que el estado guarda en disco aparte va al lado del archivo: equipo.json da equipo.GroupPolicy/ y equipo.sistema/.
        var junto = Path.Combine(Path.GetDirectoryName(archivo.Ruta)!, Path.GetFileNameWithoutExtension(archivo.Ruta));
        var registro = new RegistroSimulado(archivo);
        var programador = new ProgramadorSimulado(archivo, junto + ".sistema", comandoMotor, log);
        Guardas? guardas = null;
        return new SistemaWindows
        {
            Registro = registro,
            Servicios = new ServiciosSimulados(archivo),
            Tareas = new TareasSimuladas(archivo),
            Procesos = new ProcesosLocales(),
            Equipo = new EquipoLocal(archivo),
            Directivas = new DirectivasEnDisco(junto + ".GroupPolicy"),
            ComoSistema = new EjecutorSistema(programador, () => guardas ??= Guardas.Cargar(raiz, registro), log),
            Componentes = new ComponentesSimulados(archivo),
            AppsWin32 = new AppsWin32Simuladas(archivo),
        };
    }

    private static string RutaInicial()
    {
        var carpeta = Path.GetDirectoryName(typeof(EquipoSimulado).Assembly.Location);
        return Path.Combine(string.IsNullOrEmpty(carpeta) ? AppContext.BaseDirectory : carpeta, ArchivoInicial);
    }
}
