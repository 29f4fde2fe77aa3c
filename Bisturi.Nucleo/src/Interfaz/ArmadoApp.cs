/*
 * Builds an app's complete service set from an open session and the platform bridges, and returns
 * it as one ServiciosApp. Armar creates the license engine first, then the domain services and the
 * run dependencies, and last the view state. Two values are assigned late: the translator reads a
 * `textos` variable that is filled only once EstadoApp exists, and the updates state reads a
 * `windowsUpdate` variable that is filled only after ComandosBisturi is built. The helpers convert
 * equipment facts, detect installed catalog programs, and format the support report's license line
 * and catalog summary.
 */
using System.Globalization;
using Bisturi.Nucleo.Catalogo;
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
using Bisturi.Nucleo.Interfaz.AntesDespues;
using Bisturi.Nucleo.Interfaz.Asistente;
using Bisturi.Nucleo.Interfaz.Reporte;
using Bisturi.Nucleo.Licencia;
using Bisturi.Nucleo.Red;
using Bisturi.Nucleo.Salud;
using Bisturi.Nucleo.Soporte;
using Bisturi.Nucleo.Sistema;
using Bisturi.Nucleo.Vigilancia;

using Bisturi.Nucleo.Actualizaciones;
namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Arma los servicios de una app a partir de la librería compartida: la app elige sus puentes de
/// plataforma —<see cref="PuentesApp"/>— y usa esto para la composición de servicios, de
/// decisiones y del reporte HTML.
/// </summary>
public static class ArmadoApp
{
    /// <summary>La composición completa de una app: sesión + servicios + decisiones + estado de la vista.</summary>
    /// <param name="sesion">Sesión ya abierta (raíz, log, módulos).</param>
    /// <param name="puentes">Lo que cada plataforma aporta.</param>
    /// <param name="dirApp">Carpeta de datos de la app.</param>
    /// <param name="idioma">"es"/"en"; si es null se toma de la configuración.</param>
    /// <param name="copiarAPorDefecto">Carpeta destino del reporte; si es null se toma de la variable <c>BISTURI_SALIDA</c>.</param>
    public static ServiciosApp Armar(
        Sesion sesion, PuentesApp puentes, string dirApp, string? idioma = null, string? copiarAPorDefecto = null)
    {
        var raiz = sesion.Raiz;
        // An explicit idioma wins; otherwise the configured value is used, with "auto" as the
        // default, and IdiomaElegido maps anything that is not "es" or "en" to the system
        // language.
        var idiomaElegido = IdiomaElegido(idioma ?? ConfigApp.Cargar(sesion.Rutas, sesion.Log).Cad("idioma", "auto"));

        var licencia = new ReglasPro(raiz, dirApp);
        // puentes.Produccion chooses between the Produccion factory and the plain constructor;
        // both get the same paths, rules, version, fingerprint reader and log.
        var motorLicencia = puentes.Produccion
            ? LicenciaMotor.Produccion(sesion.Rutas, licencia, sesion.Version, puentes.LectorHuella, sesion.Log)
            : new LicenciaMotor(sesion.Rutas, licencia, sesion.Version, puentes.LectorHuella, sesion.Log);

        // Stays null until the last step of the build, so the translator must not assume it is
        // set.
        Textos? textos = null;
        // The lambda reads `textos` on each call. Before `textos` is assigned it falls back to the
        // Spanish text; afterwards it uses the app's language. Services that receive it here, such
        // as espacio and discos, therefore pick up the language without being rebuilt.
        var traductor = new Herramientas.Traductor((clave, es, args) =>
            textos is not null ? textos.T(clave, es, args) : Herramientas.Textos.Espanol(clave, es, args));

        var herramientas = puentes.Herramientas;
        // The Pro check is a delegate, so each use sees the engine's current license rather than
        // its value at build time.
        var limpieza = new ServicioLimpieza(sesion.Sistema, herramientas.Limpieza, sesion.Log, CategoriaLimpieza.Cargar(raiz), () => motorLicencia.EsPro);
        var espacio = new ServicioEspacio(sesion.Sistema, herramientas.Espacio, sesion.Log, traductor);
        var arranque = new ServicioArranque(sesion.Sistema, herramientas.Arranque, sesion.Rutas, sesion.Log);
        var tareasUsuario = new ServicioTareasUsuario(sesion.Sistema, sesion.Rutas, sesion.Log);
        var discos = new ServicioDiscos(herramientas.Discos, traductor);
        var drivers = new ServicioDrivers(sesion.Sistema, sesion.Log);
        var juegos = new ServicioJuegos(sesion.Sistema, sesion.Rutas, sesion.Log);
        var catalogoProgramas = CatalogoProgramas.Cargar(raiz);
        var programas = new ServicioProgramas(sesion.Sistema, herramientas.Programas, catalogoProgramas, sesion.Log);
        var actualizProgramas = new ActualizacionProgramas(herramientas.Programas, programas, sesion.Log);
        var debloat = DebloatNiveles.Cargar(raiz);
        var arreglos = new ServicioArreglos(sesion.Sistema, herramientas.Arreglos, sesion.Rutas, sesion.Log);

        var salud = new SaludBisturi(sesion, puentes.Salud);
        var previos = new PreviosBisturi(sesion, puentes.Salud);
        var dns = new DnsBisturi(sesion);
        // The detection hook reuses the catalog loaded above, and the DNS hook returns the Id of
        // the chosen DNS or null when none is chosen.
        var equipo = new EquipoBisturi(sesion, puentes.Salud)
        {
            DetectarProgramas = entradas => ProgramasDetectados(catalogoProgramas, entradas),
            DnsElegido = () => dns.Elegido()?.Id,
        };
        // Every support datum is a delegate, so detection, the license line and the catalog reload
        // run only when a report is built.
        var reporte = new ReporteSoporte(sesion, new DatosSoporte
        {
            Contexto = () => Detector.Armar(sesion.Sistema, sesion.Log),
            LineaLicencia = () => LineaLicencia(motorLicencia.Actual),
            ResumenCatalogo = () => ResumenCatalogo(sesion, motorLicencia),
        });
        // Declared before deps so the deferred updates state can capture it; the instance is
        // created further down because it needs `comandos`, which itself needs `deps`.
        ActualizacionesBisturi? windowsUpdate = null;
        var deps = new DependenciasCorrida
        {
            Salud = salud,
            Licencia = motorLicencia,
            PuntoRestauracion = puentes.PuntoRestauracion,
            Directivas = new DirectivasCorridaReales(sesion),
            Previos = previos,
            Ganchos = new GanchosCorridaReales(sesion.Sistema, puentes.BarrerRestos),
            Actualizaciones = new EstadoActualizacionesDiferido(() => new EstadoActualizacionesMotor(windowsUpdate!)),
            BitLocker = new BitLockerReal(puentes.Salud),
            ReporteHtml = new GeneradorReporteHtml(),
            CopiarAPorDefecto = copiarAPorDefecto ?? Environment.GetEnvironmentVariable("BISTURI_SALIDA"),
        };
        // Builds the commands object that the updates, network and monitoring services below all
        // depend on.
        var comandos = new ComandosBisturi(sesion, deps);
        // Completes the cycle with deps.Actualizaciones: from here on the deferred factory gets a
        // real instance.
        windowsUpdate = new ActualizacionesBisturi(comandos, puentes.Vigilancia);
        var red = new RedBisturi(comandos, puentes.Vigilancia);
        var vigilancia = new VigilanciaBisturi(comandos, puentes.Vigilancia, new LimpiezaMensualReal(limpieza));
        var estado = new EstadoApp(comandos, dirApp, idiomaElegido, new DependenciasApp
        {
            Medidor = new MedidorReal(puentes.Salud),
            Pasos = new PasosExtrasReales(dns, programas, limpieza, puentes.Salud),
            Arranque = () =>
            {
                var t = arranque.TiempoDeArranque();
                // A missing boot time yields null. Otherwise the average is truncated, so 1234.9
                // ms becomes 1234, and the date is written in the culture-independent round-trip
                // "o" format.
                return t is null ? null : new ArranqueMedido(t.UltimoMs, (long)t.PromedioMs, t.Fecha.ToString("o", CultureInfo.InvariantCulture));
            },
            DetectarEquipo = contexto => HechosParaLaApp(equipo.Leer(contexto)),
        });
        // From this point the translator uses the app state's texts instead of the Spanish
        // fallback.
        textos = estado.Textos;

        return new ServiciosApp
        {
            Sesion = sesion,
            Comandos = comandos,
            Estado = estado,
            Licencia = motorLicencia,
            Salud = salud,
            Previos = previos,
            Equipo = equipo,
            Soporte = reporte,
            Vigilancia = vigilancia,
            WindowsUpdate = windowsUpdate,
            Red = red,
            Dns = dns,
            Limpieza = limpieza,
            Espacio = espacio,
            Arranque = arranque,
            TareasUsuario = tareasUsuario,
            Discos = discos,
            Drivers = drivers,
            Juegos = juegos,
            Programas = programas,
            ProgramasActualizar = actualizProgramas,
            Debloat = debloat,
            Arreglos = arreglos,
            ActualizacionesDeBisturi = new Actualizaciones.Aplicacion.ActualizacionesApp(sesion.Rutas, sesion.Version),
            Traductor = traductor,
        };
    }

    /// <summary>El idioma que queda: lo configurado si es "es"/"en"; si no, el del sistema.</summary>
    public static string IdiomaElegido(string configurado)
    {
        // "es" or "en" pass through unchanged; any other value, including "auto", "fr" or an empty
        // string, falls back to the system language.
        return configurado is "es" or "en" ? configurado : Textos.IdiomaDelSistema();
    }

    /// <summary>Pasa los hechos del equipo al formato que entiende el asistente.</summary>
    public static Asistente.HechosEquipo HechosParaLaApp(Soporte.HechosEquipo h)
    {
        // Only the keys in HechosEquipo.Conocidos are copied, each taking whatever h.Hecho returns
        // for it, so facts outside that list are dropped.
        return new Asistente.HechosEquipo(Asistente.HechosEquipo.Conocidos.Select(k => new KeyValuePair<string, object?>(k, h.Hecho(k))));
    }

    /// <summary>
    /// Los programas del catálogo que están instalados según las entradas de desinstalación ya leídas.
    /// </summary>
    public static IReadOnlyList<ProgramaDetectado> ProgramasDetectados(
        CatalogoProgramas catalogo, IReadOnlyList<Soporte.EntradaDesinstalacion> entradas)
    {
        // Copies each support-side entry field by field into the system-side type that
        // ServicioProgramas.Detectar accepts.
        IReadOnlyList<Sistema.EntradaDesinstalacion> mias = [.. entradas.Select(e =>
            new Sistema.EntradaDesinstalacion(e.Clave, e.Nombre, e.Editor, e.Version))];
        // A catalog program is kept when Detectar reports it installed against these entries, with
        // an empty list as the third argument. The result keeps catalog order and carries only Id
        // and Nombre.
        return [.. catalogo.Programas
            .Where(p => ServicioProgramas.Detectar(p, mias, []).Instalado)
            .Select(p => new ProgramaDetectado(p.Id, p.Nombre))];
    }

    /// <summary>La línea de licencia del reporte: plan, código, id, nombre y vencimiento.</summary>
    public static string LineaLicencia(LicenciaApp l) =>
        $"Licencia: {(l.Pro ? "PRO" : "Gratis")} · {l.Codigo} · id {l.Id} · {l.Nombre} · vence {(string.IsNullOrEmpty(l.Vence) ? "nunca" : l.Vence)}";

    /// <summary>Ítems cargados y errores de la carpeta catalog/, para el reporte de soporte.</summary>
    private static IReadOnlyList<string> ResumenCatalogo(Sesion sesion, LicenciaMotor licencia)
    {
        // A new loader is built on every call, so each report reloads the catalog from disk.
        var cargador = new Cargador(sesion.Guardas, sesion.Proveedores);
        // Connects the license engine to this loader before anything is loaded.
        licencia.Conectar(cargador);
        var c = cargador.Cargar(Path.Combine(sesion.Raiz, "catalog"));
        var lineas = new List<string> { $"Catálogo: {c.Items.Count} ítems, {c.Errores.Count} con errores" };
        // Each faulty item is shown by its Id, or by its file when Id is null, followed by its
        // messages joined with "; ".
        lineas.AddRange(c.Errores.Select(e => "  " + (e.Id ?? e.Archivo) + ": " + string.Join("; ", e.Errores)));
        return lineas;
    }
}
