using Bisturi.Nucleo.Actualizaciones;
using Bisturi.Nucleo.Actualizaciones.Aplicacion;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Herramientas;
using Bisturi.Nucleo.Herramientas.Arranque;
using Bisturi.Nucleo.Herramientas.Arreglos;
using Bisturi.Nucleo.Herramientas.Debloat;
using Bisturi.Nucleo.Herramientas.Discos;
using Bisturi.Nucleo.Herramientas.Drivers;
using Bisturi.Nucleo.Herramientas.Espacio;
using Bisturi.Nucleo.Herramientas.Juegos;
using Bisturi.Nucleo.Herramientas.Limpieza;
using Bisturi.Nucleo.Herramientas.Programas;
using Bisturi.Nucleo.Licencia;
using Bisturi.Nucleo.Red;
using Bisturi.Nucleo.Salud;
using Bisturi.Nucleo.Soporte;
using Bisturi.Nucleo.Vigilancia;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Los servicios de una app ya armados (<see cref="ArmadoApp.Armar"/>): las páginas los toman de
/// acá, todos sobre la misma sesión.
/// </summary>
public sealed class ServiciosApp
{
    public required Sesion Sesion { get; init; }
    public required ComandosBisturi Comandos { get; init; }
    /// <summary>El estado de la vista: ajustes, cambios preparados, textos y asistente.</summary>
    public required EstadoApp Estado { get; init; }
    public required LicenciaMotor Licencia { get; init; }
    public required SaludBisturi Salud { get; init; }
    public required PreviosBisturi Previos { get; init; }
    public required EquipoBisturi Equipo { get; init; }
    /// <summary>El reporte de soporte.</summary>
    public required ReporteSoporte Soporte { get; init; }
    public required VigilanciaBisturi Vigilancia { get; init; }
    public required ActualizacionesBisturi WindowsUpdate { get; init; }
    public required RedBisturi Red { get; init; }
    public required DnsBisturi Dns { get; init; }
    public required ServicioLimpieza Limpieza { get; init; }
    public required ServicioEspacio Espacio { get; init; }
    /// <summary>Lo que arranca con Windows desde el Registro y la carpeta Inicio.</summary>
    public required ServicioArranque Arranque { get; init; }
    /// <summary>Las tareas programadas de terceros que arrancan con Windows.</summary>
    public required ServicioTareasUsuario TareasUsuario { get; init; }
    public required ServicioDiscos Discos { get; init; }
    public required ServicioDrivers Drivers { get; init; }
    public required ServicioJuegos Juegos { get; init; }
    public required ServicioProgramas Programas { get; init; }
    public required ActualizacionProgramas ProgramasActualizar { get; init; }
    public required DebloatNiveles Debloat { get; init; }
    public required ServicioArreglos Arreglos { get; init; }
    /// <summary>Las actualizaciones del propio Bisturí.</summary>
    public required ActualizacionesApp ActualizacionesDeBisturi { get; init; }
    /// <summary>El traductor de los servicios: sigue al idioma de <see cref="EstadoApp.Textos"/>.</summary>
    public required Traductor Traductor { get; init; }
}
