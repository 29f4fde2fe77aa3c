using Bisturi.Nucleo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Sistema;
using Bisturi.Windows.Herramientas;
using Microsoft.Win32;

namespace Bisturi.Windows;

/// <summary>
/// Arma Bisturí sobre el Windows de verdad: la plataforma (<see cref="SistemaWindows"/>) para la
/// app y para el motor de consola, y los servicios completos de la app.
/// </summary>
public static class Composicion
{
    /// <summary>
    /// La plataforma de Windows. <paramref name="raiz"/> es la carpeta del programa (donde están
    /// <c>catalog/</c> y <c>data/</c>); <paramref name="rutaMotor"/>, el BisturiMotor.exe que corre
    /// como SYSTEM (por defecto, el que está junto al programa).
    /// </summary>
    public static SistemaWindows Sistema(string raiz, Rutas rutas, Bitacora log, string? rutaMotor = null)
    {
        var procesos = new ProcesosWindows();
        var c = new Sesiones(log, procesos, new RegistroWindows(procesos));
        return new SistemaWindows
        {
            Registro = c.Registro,
            Servicios = new ServiciosWindows(procesos),
            Tareas = new TareasWindows(procesos),
            Procesos = procesos,
            Equipo = new EquipoWindows(),
            Componentes = new ComponentesWindows(c),
            Adaptadores = new AdaptadoresWindows(),
            Energia = new EnergiaWindows(c),
            Directivas = new DirectivasWindows(),
            Dns = new DnsWindows(c),
            Memoria = new MemoriaWindows(procesos),
            Avisos = new AvisosWindows(c),
            AppsWin32 = new AppsWin32Windows(c),
            ComoSistema = new ComoSistemaWindows(c, raiz, rutaMotor),
        };
    }

    /// <summary>
    /// Los servicios de la app: abre la sesión sobre Windows (datos en <see cref="Rutas.PorDefecto"/>)
    /// y la arma con los puentes de Windows. <paramref name="carpetaBase"/> es la carpeta del programa.
    /// </summary>
    public static ServiciosApp Crear(string carpetaBase)
    {
        var rutas = Rutas.PorDefecto();
        rutas.Crear();
        var log = new Bitacora(rutas.Log);
        var sistema = Sistema(carpetaBase, rutas, log);
        var sesion = new Sesion(carpetaBase, sistema, log, rutas);
        var c = new Sesiones(log, sistema.Procesos, sistema.Registro);
        var comoSistema = (ComoSistemaWindows)sistema.ComoSistema;
        var puentes = new PuentesApp(
            new SaludWindows(c),
            new VigilanciaWindows(c),
            new HerramientasSistema(new LimpiezaWindows(c), new EspacioWindows(c), new ArranqueWindows(c),
                new DiscosWindows(c), new ProgramasWindows(c), new ArreglosWindows(c)),
            new PuntoRestauracionWindows(log),
            BarrerRestos: comoSistema.BarrerRestos,
            LectorHuella: Huella,
            Produccion: true);
        return ArmadoApp.Armar(sesion, puentes, Path.Combine(sesion.Raiz, "App"));
    }

    /// <summary>
    /// La huella de esta PC: los identificadores del hardware (SMBIOS y placa madre), que no cambian
    /// al reinstalar Windows; sin ellos, el de la instalación.
    /// </summary>
    private static string[] Huella()
    {
        var datos = new List<string>();
        void Sumar(string clase, string propiedad)
        {
            try
            {
                datos.AddRange(Cim.Leer(Cim.EspacioCimv2, $"SELECT {propiedad} FROM {clase}", o => Cim.Cad(o, propiedad).Trim())
                    // Placeholder values some makers leave in the firmware identify nothing.
                    .Where(v => v.Length > 0 && !v.Trim('0', 'F', '-').Equals("", StringComparison.Ordinal)
                                && !v.Contains("To be filled", StringComparison.OrdinalIgnoreCase)));
            }
            catch (System.Management.ManagementException) { }
        }
        Sumar("Win32_ComputerSystemProduct", "UUID");
        Sumar("Win32_BaseBoard", "SerialNumber");
        if (datos.Count == 0
            && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) is string id)
            datos.Add(id);
        datos.Add(Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return [.. datos];
    }
}
