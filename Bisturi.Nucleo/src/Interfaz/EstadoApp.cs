namespace Bisturi.Nucleo.Interfaz;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Salud;

/// Estado de <i>este puente</i> hacia el motor. Sirve para que cada página se entere de cambios
/// entre sí (fila tildada en «Inicio» → el contador y el ícono de la barra lateral se actualizan
/// sin que tengas que mirar cada lista).
///
/// Es la pieza que la GUI y la TUI comparten: cualquier cosa que cambie la lista de ajustes, la
/// licencia o las opciones tiene que pasar por acá, y a partir de ahí se ve igual en las dos
/// interfaces.
public sealed class EstadoApp
{
    /// La foto del disco se está mostrando y todavía no la confirmó una lectura real.
    private bool _revalidando;
    /// La lectura en curso es una carga completa del equipo.
    private bool _cargaCompleta;
    /// Obras externas vivas (instalando SO/programa/idioma/juego y cosas por el estilo): mientras
    /// haya una, la interfaz se muestra ocupada.
    private int _trabajosExternos;
    /// Semáforo único por EstadoApp: una carga y una aplicación/reversión nunca se pisan.
    private readonly SemaphoreSlim _turno = new(1, 1);
    private readonly Lock _candado = new();
    private Dictionary<string, VistaItem> _vistas = new(StringComparer.Ordinal);
    private List<VistaItem> _orden = new();
    /// Cambios preparados por id.
    private readonly Dictionary<string, TipoCambio> _cambios = new(StringComparer.Ordinal);
    /// Opción elegida para cambios que activan un ajuste con varias opciones (solo esos).
    private readonly Dictionary<string, string> _opciones = new(StringComparer.Ordinal);
    private string _ultimaCompleta = "";
    private string _selloCache = "";


    public ComandosBisturi Comandos { get; }

    public Sesion Sesion { get; }
    public string DirApp { get; }
    public DependenciasApp Deps { get; }
    public Textos Textos { get; }
    public CatalogoApp Paginas { get; }
    public Bisturi.Nucleo.Interfaz.Asistente.DatosAsistente Datos { get; }
    public ConfigApp Config { get; }
    public ModeloApp Modelo { get; }
    /// Caché del estado leído.
    public CacheEstado Cache { get; }
    public Navegacion Navegacion { get; }
    public Bisturi.Nucleo.Interfaz.AntesDespues.AntesDespuesApp AntesDespues { get; }
    public Bisturi.Nucleo.Interfaz.Asistente.SesionAsistente Asistente { get; }

    // --- Lo que el motor devuelve, ya masticado -------------------------------------
    public System.Collections.Generic.IReadOnlyList<string> ErroresCatalogo { get; private set; } = Array.Empty<string>();

    // El resultado de leer «salud»: el primer chequeo es el principal (la GUI los muestra todos).
    public IReadOnlyList<JsonObject> Salud { get; private set; } = Array.Empty<JsonObject>();
    // Ids de ajustes aplicados por Bisturí cuyo registro ya no existe en el catálogo
    // (retirados o renombrados por una versión nueva). La GUI los muestra en solo lectura
    // para que no queden cambios "pendientes" invisibles.
    public IReadOnlyList<string> Retirados { get; private set; } = Array.Empty<string>();

    public EstadoApp(ComandosBisturi comandos, string dirApp, string idioma = "es", DependenciasApp? dependencias = null)
    {
        Comandos = comandos;
        Sesion = comandos.Sesion;
        DirApp = dirApp;
        Deps = dependencias ?? new DependenciasApp();
        Textos = new Textos(dirApp, idioma);
        Paginas = new CatalogoApp(dirApp);
        Datos = new Bisturi.Nucleo.Interfaz.Asistente.DatosAsistente(Sesion.Raiz);
        Config = ConfigApp.Cargar(Sesion.Rutas, Sesion.Log);
        Modelo = new ModeloApp(Textos, Paginas,
            proActivo: () => comandos.Dependencias.Licencia.EsPro,
            revalidando: () => _revalidando);
        Cache = new CacheEstado(Sesion);
        Navegacion = Navegacion.Cargar(dirApp, Textos.Idioma);
        AntesDespues = new Bisturi.Nucleo.Interfaz.AntesDespues.AntesDespuesApp(Textos, Config, Deps.Arranque);
        AntesDespues.Cambio += () => AlCambiarInicio?.Invoke();
        Asistente = new Bisturi.Nucleo.Interfaz.Asistente.SesionAsistente(this);
    }

    /// <summary>Items en el orden del catálogo (orden de aparición en la GUI).</summary>
    public IReadOnlyList<VistaItem> Orden { get { lock (_candado) { return _orden; } } }

    /// <summary>Diccionario por ID para acceso O(1), pasado a través de un Volatile.Read para que la lectura sea atómica.</summary>
    public IReadOnlyDictionary<string, VistaItem> Vistas { get { return System.Threading.Volatile.Read(ref _vistas); } }
    public VistaItem? Vista(string id) => System.Threading.Volatile.Read(ref _vistas)!.GetValueOrDefault(id);
    /// La foto del equipo: la página «Información» muestra estos datos. También se guarda con
    /// la caché, así no hay que releer el equipo para mostrarle a la persona su versión de
    /// Windows, su RAM y su disco.
    public Bisturi.Nucleo.Interfaz.Asistente.HechosEquipo? Equipo { get; set; }

    /// Línea «sistema» del análisis (SistemaInforme del motor).
    public JsonObject? Sistema { get; private set; }

    /// El contexto armado en la última lectura del equipo.
    public Contexto? Contexto { get; private set; }

    public bool Revalidando => _revalidando;
    /// La última vez que se leyó el equipo entero (carga completa que no se frenó).
    public string UltimaCompleta => _ultimaCompleta;
    /// Alguien está leyendo el equipo o aplicando cambios.
    public bool Ocupado { get; private set; }

    public bool EsAdmin => Contexto?.Admin ?? false;

    public bool ProActivo => Comandos.Dependencias.Licencia.EsPro;
    /// La persona todavía no eligió cómo quiere a su PC.
    public bool NecesitaBienvenida => Config.Cad("modo", "").Length == 0;

    /// Guarda el modo elegido en la bienvenida.
    public void ElegirModo(string modo)
    {
        Config.Poner("modo", modo);
        Config.Guardar();
    }

    /// Una fila cambió de estado: las páginas se refrescan para mostrarlo.
    public event Action<VistaItem>? VistaCambio;
    /// Cambió el plan de cambios: el resumen y el contador de la barra lateral se actualizan.
    public event Action? CambiosPreparadosCambio;
    /// Avance de la lectura del estado, ítem a ítem.
    public event Action<ProgresoLectura>? Progreso;
    public event Action<bool>? OcupadoCambio;
    /// La lectura del equipo terminó; el mensaje (null si salió bien) lo muestran las páginas
    /// que lo necesiten (una alerta) o el pie de la barra lateral.
    public event Action<string?>? CargaTerminada;
    /// Cambió el catálogo que se muestra (carga o licencia).
    public event Action? CatalogoCambio;
    /// Se pintó el caché sin leer el equipo.
    public event Action? CacheMostrada;
    /// El equipo cambió con Bisturí: el historial se actualiza en la misma sesión, sin
    /// reiniciar la interfaz.
    public event Action<ResultadoAplicar>? Aplicado;
    /// La licencia, la salud o los datos del equipo cambiaron: la página los vuelve a dibujar.
    public event Action? DatosCambio;

    /// Cambió la medida de antes y después.
    public event Action? AlCambiarInicio;

    internal void AvisarVista(VistaItem v)
    {
        VistaCambio?.Invoke(v);
        // El grupo refleja a sus ajustes: al verlo, cada fila de adentro se pone al día también.
        if (v.EnPaquete.Length > 0 && _vistas.TryGetValue(v.EnPaquete, out var padre)) VistaCambio?.Invoke(padre);
    }

    /// Carga el catálogo sin leer todavía el estado de los ajustes.
    public void CargarCatalogo(string? dirCatalogo = null)
    {
        var cargado = new Bisturi.Nucleo.Catalogo.Cargador(Sesion.Guardas, Sesion.Proveedores) { AbrirCifrado = Comandos.Dependencias.Licencia.AbrirCifrado }.Cargar(dirCatalogo ?? Path.Combine(Sesion.Raiz, "catalog"));
        ErroresCatalogo = [.. cargado.Errores.Select(e => (e.Id ?? e.Archivo) + ": " + string.Join("; ", e.Errores))];
        var lista = new List<VistaItem>(cargado.Items.Count);
        var nuevo = new Dictionary<string, VistaItem>(StringComparer.Ordinal);
        foreach (var item in cargado.Items)
        {
            var v = new VistaItem(item, Paginas.PaginaDe(item))
            {
                Nuevo = VistaItem.EsNuevo(item, Sesion.Version),
                Pro = Comandos.Dependencias.Licencia.ItemEsPro(item),
            };
            nuevo[v.Id] = v;
            lista.Add(v);
        }
        // Los ajustes que viven adentro de un paquete no son filas de la página: viven en el grupo.
        CatalogoApp.ConectarPaquetes(nuevo, Paginas.Paquetes);
        // The dictionary is published with Volatile.Write so readers that skip the lock (Vistas,
        // Vista) see either the old or the new map whole, never a half-built one. The list and the
        // map are swapped under the same lock so Orden and the dictionary describe the same
        // catalogue.
        lock (_candado) { System.Threading.Volatile.Write(ref _vistas, nuevo); _orden = lista; }
        // Se sueltan los cambios y las opciones de los ítems que ya no están (catálogo vuelto a
        // cargar después de traer archivos nuevos, o catálogo acotado a un perfil).
        lock (_candado)
        {
            // A staged change whose id left the catalogue is dropped together with its option. The
            // keys are copied with ToList because the dictionary cannot be modified while it is
            // being enumerated.
            foreach (var huerfano in _cambios.Keys.ToList()) if (!nuevo.ContainsKey(huerfano)) { _cambios.Remove(huerfano); _opciones.Remove(huerfano); }
            // Second sweep: an option is only meaningful next to a staged change, so any option
            // left without one is removed. This keeps _opciones a subset of _cambios.
            foreach (var huerfano in _opciones.Keys.ToList()) if (!_cambios.ContainsKey(huerfano)) _opciones.Remove(huerfano);
        }

        CambiosPreparadosCambio?.Invoke();
        CatalogoCambio?.Invoke();
    }

    /// <summary>Se activó una licencia: re-armar el catálogo con los paquetes que ahora abre y volver a leer el equipo entero.</summary>
    public async Task CambioLaLicenciaAsync(CancellationToken ct = default)
    {
        await _turno.WaitAsync(ct).ConfigureAwait(false);
        PonerOcupado(true);
        // The catalogue is rebuilt under the turn, so no load or apply can read a half-swapped
        // catalogue. The turn is released before the full reload below, because CargarAsync takes
        // the same semaphore itself and would wait forever if it were still held.
        try { await Task.Run(() => CargarCatalogo(null), ct).ConfigureAwait(false); }
        finally { PonerOcupado(false); _turno.Release(); }
        // The reload is full (completa: true) because the set of items, and with it the cache
        // fingerprint, changed with the licence.
        await CargarAsync(true, null, ct).ConfigureAwait(false);
    }

    #region lectura

    /// <summary>Lee el estado de los ajustes en un hilo de fondo. «completa: true» saltea la
    /// foto guardada y lee el equipo entero. Cuando la carga se frena a la mitad, el error se
    /// avisa con <see cref="CargaTerminada"/>.</summary>
    public async Task CargarAsync(bool completa = false, IReadOnlyCollection<string>? soloIds = null, CancellationToken ct = default)
    {
        // One turn per instance: a read and an apply/undo never run at the same time. Every path
        // that takes it releases it in finally.
        await _turno.WaitAsync(ct).ConfigureAwait(false);
        PonerOcupado(true);
        string? error = null;
        try
        {
            await Task.Run(() => LeerTodo(completa, soloIds, ct), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            error = ex.Message;
            Sesion.Log.Error("No se pudo leer el estado de Windows: " + ex.Message);
            // Las filas que se estaban leyendo se enteran de que la lectura se frenó.
            foreach (var v in Orden.Where(v => v.Estado == "cargando").ToList())
            {
                v.Aplicar(new LecturaEstado("error", ex.Message, null, false, false, false, null, false, false, false, null));
                AvisarVista(v);
            }
        }
        finally
        {
            // La foto del disco deja de marcarse como pendiente de confirmar.
            if (_revalidando)
            {
                _revalidando = false;
                // A cached snapshot that was shown and never confirmed loses its cache mark here
                // even when the read failed, by reapplying the same reading with DeCache = false.
                // Only after that can GuardarCache save again.
                foreach (var v in Orden.Where(v => v.DeCache).ToList()) { v.Aplicar(Releido(v)); AvisarVista(v); }
            }
            PonerOcupado(false);
            _turno.Release();
        }
        // Solo una carga completa que terminó sin error marca la última lectura completa.
        if (error == null && soloIds == null && _cargaCompleta) { _ultimaCompleta = DateTime.UtcNow.ToString("o"); _cargaCompleta = false; }
        // Se guarda UNA VEZ por carga.
        if (error == null) GuardarCache();
        CargaTerminada?.Invoke(error);
    }
    /// <summary>Calco exacto del estado de un ítem ya leído, sin la marca de caché.</summary>
    private static LecturaEstado Releido(VistaItem v) =>
        new(v.Estado, v.Motivo, v.Acciones, v.AplicadoPorBisturi, v.Drift, v.Novedad, v.Opcion, v.Parcial, v.FabricaPosible, false, v.Huella);

    /// Ocupado mientras haya una lectura/aplicación o una obra externa viva.
    private void PonerOcupado(bool o) { var ocupado = o || System.Threading.Volatile.Read(ref _trabajosExternos) > 0; Ocupado = ocupado; OcupadoCambio?.Invoke(ocupado); }

    /// <summary>Marca que una obra que no es de la lista está leyendo el equipo o cambiándolo (instalando
    /// el SO/programa/idioma/juego o cosas parecidas): la barra de abajo muestra «trabajando». Se DEBE
    /// soltar con el Dispose (un using).</summary>
    public IDisposable Trabajando()
    {
        Interlocked.Increment(ref _trabajosExternos);
        PonerOcupado(true);
        int soltado = 0;
        // The release action runs at most once: Interlocked.Exchange on the captured flag makes a
        // second Dispose a no-op, so the counter can never go below the real number of live jobs.
        // After decrementing, the busy state stays on if the semaphore is still held (CurrentCount
        // == 0 means a load or apply owns the turn).
        return new SoltarTrabajo(() => { if (Interlocked.Exchange(ref soltado, 1) != 0) return; Interlocked.Decrement(ref _trabajosExternos); PonerOcupado(_turno.CurrentCount == 0); });
    }

    private sealed class SoltarTrabajo(Action alSoltar) : IDisposable { public void Dispose() => alSoltar(); }

    /// <summary>Cuando no se pudo crear el punto de restauración (la protección está apagada,
    /// Windows ya creó uno hace menos de 24 horas o rechazó el trabajo), la interfaz pregunta acá
    /// si seguir: si devuelve false, el motor NO se toca. Sin quien responda, el flujo sigue sin
    /// punto.</summary>
    public Func<string, bool>? PreguntarSinPunto { get; set; }

    /// <summary>La frase completa que invita a frenar porque no hay punto.</summary>
    public string TextoSinPunto(ResultadoPuntoRestauracion pr)
    {
        var razon = pr.Estado switch
        {
            "desactivado" => Textos.T("punto.apagado", "la protección del sistema está apagada"),
            "reciente" => Textos.T("punto.reciente", "ya hay uno de hace menos de 24 horas y Windows no deja crear otro"),
            _ => Textos.T("punto.error", "Windows no lo permitió"),
        };
        return Textos.T("punto.sinpunto", "No se pudo crear el punto de restauración ({0}). Igual podés deshacer todo desde Bisturí. ¿Seguir?", razon);
    }

    /// <summary>Crea el punto y registra por qué quedó como quedó (<paramref name="siempre"/>
    /// pregunta también cuando Windows ya tenía uno reciente).</summary>
    private ResultadoPuntoRestauracion? PedirPunto(string descripcion, bool siempre)
    {
        var pr = Comandos.CrearPunto(descripcion);
        Sesion.Log.Escribir(pr.Estado is "creado" ? NivelLog.Ok : pr.Estado is "reciente" ? NivelLog.Info : NivelLog.Aviso,
            "Punto de restauración: " + pr.Estado + " — " + pr.Detalle);
        // A missing point always asks the user when protection is off or Windows failed. With
        // siempre, a "reciente" result also asks. Without a PreguntarSinPunto handler the flow
        // continues with the result as it is.
        if (pr.Estado is ("desactivado" or "error") || (siempre && pr.Estado != "creado"))
            if (PreguntarSinPunto is { } preguntar && !preguntar(TextoSinPunto(pr)))
            { Sesion.Log.Aviso("Cancelado por la persona: no se pudo crear el punto de restauración y no quiso seguir. No se tocó nada."); return null; }
        return pr;
    }
    #endregion

    #region caché del estado
    /// Huella de lo que se muestra (los ítems, la licencia y el modo experto): si algo de eso
    /// cambia, el estado guardado no corresponde y no se pinta.
    private string HuellaDeCache() => Cache.HuellaCache(Orden.Select(v => v.Id), ProActivo, Config.Bool("experto"));

    /// Guarda la foto del estado y el sello de la última carga completa. Mientras la foto del
    /// disco no esté confirmada por una lectura real, no se guarda.
    public bool GuardarCache()
    {
        // While the disk snapshot is still unconfirmed, saving would write the old snapshot back
        // as if it had been read. Returns false in that case.
        if (_revalidando) return false;
        return Cache.Guardar(Orden, HuellaDeCache(), Equipo, _ultimaCompleta);
    }
    /// Pinta el estado guardado entre lecturas. true si pintó algo.
    private bool MostrarCache()
    {
        var leida = Cache.Leer(HuellaDeCache());
        if (leida == null) return false;
        int n = 0;
        foreach (var v in Orden)
            if (leida.Items.TryGetValue(v.Id, out var lec))
                { v.Aplicar(lec); n++; }
        // A cache that matches no current item counts as not shown, so the caller falls back to
        // marking every row as "cargando".
        if (n == 0) return false;
        _ultimaCompleta = leida.UltimaCompleta;
        _selloCache = leida.Sello;
        // La foto guardada también recuerda la foto del equipo: la vista «Información» no
        // tiene que esperar a leer el equipo para mostrar sus datos.
        if (leida.Equipo != null && Equipo == null) Equipo = leida.Equipo;
        // La foto del disco queda pendiente hasta que la lectura real la confirma.
        _revalidando = true;
        foreach (var v in Orden) AvisarVista(v);
        return true;
    }
    #endregion

    #region lectura del equipo

    private void LeerTodo(bool completa, IReadOnlyCollection<string>? soloIds, CancellationToken ct)
    {
        // Reading before any catalogue is loaded loads it first, so Orden is not empty.
        if (Orden.Count == 0) CargarCatalogo();
        var lista = Orden;
        // Mientras se lee el equipo se muestra la foto guardada; si no la hay, cada fila queda «cargando».
        if (soloIds == null && !completa && MostrarCache()) CacheMostrada?.Invoke();
        else if (soloIds == null)
            foreach (var v in lista) { v.Aplicar(new LecturaEstado("cargando", null, null, false, false, false, null, false, false, false, null)); AvisarVista(v); }
        IReadOnlyDictionary<string, string>? huellasGuardadas = null;
        // Getting cached fingerprints switches to incremental mode: only items whose fingerprint
        // changed are reread. A null result means there is nothing to compare against, so
        // everything is read.
        if (soloIds == null && !completa) huellasGuardadas = Cache.HuellasParaCargar(lista, _revalidando, _ultimaCompleta, _selloCache);
        bool conHuellas = huellasGuardadas != null;
        // Only a load that is not partial and does not use fingerprints is marked as full. That is
        // what allows CargarAsync to stamp _ultimaCompleta.
        _cargaCompleta = soloIds == null && !conHuellas;
        Comandos.Dependencias.Ganchos.LimpiarCaches();
        // The feature preload only happens on a full pass. In incremental or partial reads it
        // would cost time for few items.
        if (soloIds == null && !conHuellas) Sesion.Sistema.Componentes.PrecargarCaracteristicas();

        // Contexto is published before the items are read, so LeerSaludAsync and EsAdmin already
        // have a context while the read runs.
        var ctx = Detector.Armar(Sesion.Sistema, Sesion.Log); Contexto = ctx;
        Sistema = Comandos.Corridas.SistemaInforme(ctx); DatosCambio?.Invoke();
        if (soloIds == null && Deps.DetectarEquipo != null) try { Equipo = Deps.DetectarEquipo(ctx) ?? Equipo; DatosCambio?.Invoke(); } catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { Sesion.Log.Error("No se pudo detectar el equipo: " + ex.Message); }
        // El error se registra y no impide cargar el estado de los demás ajustes.
        try { Comandos.Motor.CerrarDeshaceresTerminados(ctx); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { Sesion.Log.Error("No se pudieron cerrar los deshacer terminados: " + ex.Message); }
        // Los inventarios se leen UNA vez.
        var orig = Comandos.Motor.Almacen.LeerOriginales();
        var apl  = Comandos.Motor.Almacen.LeerAplicados();
        IReadOnlyList<VistaItem> aCargar = soloIds == null ? [.. lista] : [.. lista.Where(v => soloIds.Contains(v.Id))];
        var huellasActual = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var vista in aCargar)
        {
            string? huella = null;
            // A failed fingerprint leaves null. In incremental mode that item goes to the end of
            // the queue; in the other modes it is simply read with no fingerprint.
            try { huella = Cache.HuellaItem(vista.Item); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { Sesion.Log.Detalle($"No se pudo calcular la huella de {vista.Id}: {ex.Message}"); }
            huellasActual[vista.Id] = huella;
        }
        IReadOnlyList<VistaItem> aLeer = aCargar;
        var sinHuella = new List<VistaItem>();
        if (huellasGuardadas != null)
        {
            var leer = new List<VistaItem>();
            foreach (var vista in aCargar)
            {
                // An item that has no saved fingerprint is read normally.
                if (!huellasGuardadas.TryGetValue(vista.Id, out var guardada)) { leer.Add(vista); continue; }
                // Sin huella no se puede comparar: se lee al final.
                if (huellasActual[vista.Id] == null) { sinHuella.Add(vista); continue; }
                // Sigue igual: se conserva la lectura del disco.
                if (guardada == huellasActual[vista.Id]) { vista.Aplicar(Releido(vista)); AvisarVista(vista); continue; }
                // Cambió: se lee de vuelta.
                leer.Add(vista);
            }
            aLeer = leer;
        }
        // The progress total counts only the items that are really read. Items unchanged since the
        // cache do not count; with 100 items, 90 unchanged and 2 without a fingerprint, the total
        // is 12.
        int totalPasos = aLeer.Count + sinHuella.Count;
        int paso = 0;
        foreach (var vista in aLeer.Concat(sinHuella))
        {
            // Cancellation is checked between items, so it never cuts an item's read in the
            // middle.
            ct.ThrowIfCancellationRequested();
            paso++;
            vista.Aplicar(LeerItem(vista.Item, ctx, orig, apl, huellasActual.GetValueOrDefault(vista.Id)));
            Progreso?.Invoke(new ProgresoLectura(paso, totalPasos, vista.Id));
            AvisarVista(vista);
        }
        if (soloIds == null)
        {
            // Retired items are ids in the applied record that the loaded catalogue no longer has.
            // They are only recalculated on a whole read, because a partial read does not cover
            // the whole catalogue.
            Retirados = [.. apl.Items.Keys.Where(k => !_vistas.ContainsKey(k))];
            try { Salud = Comandos.Dependencias.Salud.Leer(ctx); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { Salud = []; Sesion.Log.Error("No se pudo leer la salud: " + ex.Message); }
            DatosCambio?.Invoke();
        }
    }

    /// <summary>¿El ítem tiene originales guardados en destinos que ningún registro de aplicados reclama?</summary>
    private static bool TieneOriginalSuelto(string id, OriginalesArchivo orig, AplicadosArchivo apl) =>
        orig.Destinos.Any(kv => kv.Value.Items.Contains(id, StringComparer.OrdinalIgnoreCase) && !apl.Items.Values.Any(r => r.Destinos.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)));

    /// <summary>Mira qué hace falta para que un ítem quede en su opción deseada (solo mira).</summary>
    public LecturaEstado LeerItem(Item item, Contexto ctx, OriginalesArchivo orig, AplicadosArchivo apl, string? huella = null)
    {
        var catalogado = item;
        string? opcionActual = null;
        apl.Items.TryGetValue(item.Id, out var reg);
        // For items with several options, the plan is built on the option recorded as applied (or
        // the default option if none is recorded).
        if (item.Opciones.Count > 0) catalogado = Cargador.ResolverOpcion(item, reg?.Opcion);
        PlanItem pl;
        try { pl = Comandos.Motor.PlanDeItem(catalogado, ctx, orig); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or NotImplementedException)
        { pl = new PlanItem { Id = item.Id, Titulo = item.Titulo, Categoria = item.Categoria, Nivel = item.Nivel, Veredicto = item.Veredicto, Riesgo = item.Riesgo, Reinicio = item.Reinicio, Persistencia = item.Persistencia, PorDefecto = item.PorDefecto, Estado = "error", Motivo = ex.Message }; }
        if (item.Opciones.Count > 0 && pl.Acciones.Count > 0)
        {
            try { opcionActual = Comandos.OpcionActual(item, pl); } catch (InvalidOperationException) { opcionActual = null; }
            // If some option is in force, the item counts as applied even when the default
            // option's plan is still pending.
            if (opcionActual != null && pl.Estado == "pendiente") pl.Estado = "aplicado";
        }
        // Applied before means there is an applied record, or the item is in force and has loose
        // originals.
        bool aplicadoAntes = reg != null || (pl.Estado == "aplicado" && TieneOriginalSuelto(item.Id, orig, apl));
        bool parcial = reg?.Estado == "parcial";
        bool fabPosible = false;
        // Factory reset is only probed for items that are in force and that Bisturí does not
        // record as applied.
        if (!aplicadoAntes && pl.Estado == "aplicado")
        {
            try { fabPosible = Comandos.Fabrica.Posible(item, ctx); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or KeyNotFoundException)
            { Sesion.Log.Error("Test-BxFabricaPosible " + item.Id + ": " + ex.Message); }
        }
        var acciones = pl.Acciones.Select(a => new AccionVista(a.Tipo, a.Descripcion ?? "", a.Actual ?? "", a.Deseado ?? "", a.EnDeseado, a.Na, a.MotivoNa ?? "", a.Error ?? "")).ToList();
        var (movido, novedad) = Bisturi.Nucleo.Corridas.ComandosBisturi.DriftItem(pl, reg);
        // Partial is only shown while the item is not fully applied.
        return new LecturaEstado(pl.Estado, pl.Motivo, acciones, aplicadoAntes, movido, novedad, opcionActual, parcial && pl.Estado != "aplicado", fabPosible, false, huella);
    }
    #endregion

    #region páginas y búsqueda

    /// <summary>Lo que la GUI necesita para pintar una página, ya armado en grupos (un solo cálculo, no uno por fila).</summary>
    public IReadOnlyList<GrupoFilas> GruposDePagina(string pagina, string? texto = null, FiltroEstado estado = FiltroEstado.Todos)
    {
        var grupos = new List<GrupoFilas>();
        var visibles = Orden.Where(v => v.Pagina == pagina && v.EnPaquete.Length == 0).ToList();
        var usados = new HashSet<string>(StringComparer.Ordinal);
        void Agregar(Subgrupo g, string titulo, string explicacion)
        {
            // Rows are filtered again per group because a subgroup can list ids from other pages,
            // from packages, or ids missing from the catalogue.
            List<VistaItem> filas = [.. g.Items.Select(Vista).Where(v => v != null && v.Pagina == pagina && v.EnPaquete.Length == 0 && Modelo.Filtra(v, texto, estado)).Select(v => v!)];
            if (filas.Count > 0) grupos.Add(new GrupoFilas(g, titulo, explicacion, filas));
        }
        if (Paginas.SubgruposPorPagina.TryGetValue(pagina, out var subs))
        {
            // All the ids that some subgroup claims are collected before adding groups, so "resto"
            // only gets the visible rows that no group claims.
            foreach (var g in subs) foreach (var id in g.Items) usados.Add(id);
            foreach (var g in subs) Agregar(g, Textos.DeIdioma(g.Datos, ""), Textos.DeIdioma(g.Datos, "explica_"));
            var resto = visibles.Where(v => !usados.Contains(v.Id)).OrderBy(v => Modelo.Orden(v), StringComparer.Ordinal).Select(v => v.Id).ToList();
            if (resto.Count > 0)
            {
                var datosResto = new JsonObject { ["id"] = "resto", ["icono"] = "E712" };
                Agregar(new Subgrupo("resto", datosResto, resto, false, false), Textos.T("grupo.mas", "Más ajustes"), Textos.T("grupo.masd", "Lo que todavía no tiene un grupo propio."));
            }
            return grupos;
        }
        // A page without defined subgroups groups by category. The page's categories are added
        // first so they come out in the catalogue's order; categories that are not listed go at
        // the end.
        var pag = JsonExtensiones.Lista(Paginas.Paginas, "paginas").FirstOrDefault(p => JsonExtensiones.Cad(p, "id", "") == pagina);
        string icono = JsonExtensiones.Cad(pag, "icono", "E713");
        var porCat = new Dictionary<string, List<VistaItem>>(StringComparer.Ordinal);
        foreach (var c in JsonExtensiones.ListaCad(pag, "categorias")) porCat[c] = [];
        foreach (var v in visibles) { var c = Paginas.CategoriaVista(v.Item); if (!porCat.TryGetValue(c, out var l)) porCat[c] = l = []; l.Add(v); }
        foreach (var (cat, items) in porCat)
        {
            if (items.Count == 0) continue;
            var datos = new JsonObject { ["id"] = cat, ["icono"] = icono };
            Agregar(new Subgrupo(cat, datos, [.. items.OrderBy(v => Modelo.Orden(v), StringComparer.Ordinal).Select(v => v.Id)], false, false),
                Paginas.NombreCategoria(cat, Textos), "");
        }
        return grupos;
    }

    /// Las filas de una página sin ordenar por grupos.
    public IReadOnlyList<VistaItem> FilasDePagina(string pagina) => [.. GruposDePagina(pagina).SelectMany(g => g.Filas)];
    #endregion

    #region estado público
    /// El contador de la barra lateral de una página: (adentro, disponibles). Una fila que no
    /// aplica o que se está cargando solo cuenta como disponible si está encendida.
    public (int Adentro, int Disponibles) ContadorDePagina(string pagina)
    {
        var lista = Orden.Where(v => v.Pagina == pagina && v.EnPaquete.Length == 0).ToList();
        // Rows that do not apply or are still loading do not count as available unless they are
        // switched on. Example: 10 rows, 2 "na" switched off, gives (on, 8).
        int dispo = lista.Count(v => v.Estado is not ("na" or "cargando") || Modelo.Interruptor(v).Encendido);
        return (lista.Count(v => Modelo.Interruptor(v).Encendido), dispo);
    }

    /// La lupa: filtra toda la lista por texto libre y agrupa por página. Los resultados se
    /// limitan para que la página se mantenga liviana.
    public ResultadoBusqueda Buscar(string texto)
    {
        var coincidencias = Orden.Where(v => v.EnPaquete.Length == 0 && Modelo.Filtra(v, texto)).ToList();
        // The total still counts every match. Example: 95 matches give 80 shown and 15 left over.
        var mostradas = coincidencias.Take(ResultadoBusqueda.Maximo).ToList();
        // El orden de las páginas sale del catálogo de páginas.
        var ordenPag = JsonExtensiones.Lista(Paginas.Paginas, "paginas").Select((p, i) => (id: JsonExtensiones.Cad(p, "id", ""), i)).ToDictionary(x => x.id, x => x.i);
        // A page missing from the page catalogue sorts at the end with index 999.
        var grupos = mostradas.GroupBy(v => v.Pagina).OrderBy(g => ordenPag.GetValueOrDefault(g.Key, 999))
            .Select(g =>
            {
                var pag = JsonExtensiones.Lista(Paginas.Paginas, "paginas").FirstOrDefault(p => JsonExtensiones.Cad(p, "id", "") == g.Key);
                return new GrupoBusqueda(g.Key, pag != null ? Textos.DeIdioma(pag, "") : g.Key, [.. g]);
            }).ToList();
        return new ResultadoBusqueda(texto, coincidencias.Count, grupos, Math.Max(0, coincidencias.Count - ResultadoBusqueda.Maximo));
    }

    /// <summary>Los cambios preparados (copiados para no exponer el mapa interno).</summary>
    public IReadOnlyDictionary<string, TipoCambio> Cambios { get { lock (_candado) { return new Dictionary<string, TipoCambio>(_cambios, StringComparer.Ordinal); } } }
    public IReadOnlyDictionary<string, string> Opciones { get { lock (_candado) { return new Dictionary<string, string>(_opciones, StringComparer.Ordinal); } } }

    /// Cantidad de cambios preparados, sin copiar el mapa.
    public int CantidadDeCambios { get { lock (_candado) { return _cambios.Count; } } }

    /// El resumen que muestra «Aplicar —N» y el panel de cambios preparados.
    public ResumenCambios Resumen()
    {
        lock (_candado) return Modelo.Resumen(_cambios, Vistas);
    }

    /// El detalle de los cambios (cada ajuste con su motivo): para el panel de la GUI y la TUI.
    public ListaCambios ListaDeCambios()
    {
        lock (_candado) return Modelo.Lista(_cambios, Vistas, _opciones);
    }

    /// <summary>Las opciones elegidas para los ids pedidos, para aplicar o exportar.</summary>
    public Dictionary<string, string?> OpcionesPedidas(IEnumerable<string> ids)
    {
        var o = new Dictionary<string, string?>(StringComparer.Ordinal);
        lock (_candado) foreach (var id in ids) if (_opciones.TryGetValue(id, out var op) && op.Length > 0) o[id] = op;
        return o;
    }
    #endregion

    #region preparación de cambios
    public TipoCambio? CambioDeFila(VistaItem fila) { lock (_candado) return ModeloApp.CambioDeFila(fila, _cambios); }

    /// La opción que se muestra en una fila con opciones, teniendo en cuenta los cambios preparados.
    public string OpcionMostrada(VistaItem v) { lock (_candado) return Modelo.OpcionMostrada(v, _cambios, _opciones); }

    /// Pone (o suelta, con null) el cambio de un ajuste y repinta su fila.
    private void Poner(string id, TipoCambio? c)
    {
        VistaItem? fila;
        lock (_candado) { if (c != null) _cambios[id] = c.Value; else _cambios.Remove(id); }
        // The view map is read outside the lock; Volatile.Write keeps it consistent.
        if (_vistas!.TryGetValue(id, out fila)) AvisarVista(fila);
    }
    /// Suelta un cambio preparado (desde la barra lateral o «sacá» de la TUI).
    public void SacarCambio(string id)
    {
        VistaItem? fila;
        lock (_candado) { _cambios.Remove(id); _opciones.Remove(id); }
        if (_vistas!.TryGetValue(id, out fila)) AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
    }
    /// Suelta todos los cambios.
    public void LimpiarCambios()
    {
        List<string> todos;
        lock (_candado) { todos = [.. _cambios.Keys]; _cambios.Clear(); _opciones.Clear(); }
        foreach (var id in todos) if (_vistas!.TryGetValue(id, out var fila)) AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
    }

    /// <summary>Pone el cambio de un ajuste por su id, con su opción (o sin ella).</summary>
    public void PrepararCambio(string id, TipoCambio cambio, string? opcion = null)
    {
        VistaItem? fila;
        lock (_candado)
        {
            _cambios[id] = cambio;
            if (!string.IsNullOrEmpty(opcion)) _opciones[id] = opcion; else _opciones.Remove(id);
        }
        if (_vistas!.TryGetValue(id, out fila)) AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
    }
    /// <summary>Reemplaza el mapa entero de cambios (y de opciones).</summary>
    public void ReemplazarCambios(IReadOnlyDictionary<string, TipoCambio> cambios, IReadOnlyDictionary<string, string?>? opciones = null)
    {
        List<string> viejos;
        lock (_candado)
        {
            viejos = [.. _cambios.Keys];
            _cambios.Clear(); _opciones.Clear();
            foreach (var (id, c) in cambios) _cambios[id] = c;
            if (opciones != null) foreach (var (id, op) in opciones) _opciones[id] = op;
        }
        // Rows that lost their change and rows that got a new one are repainted, each only once.
        foreach (var id in viejos.Concat(cambios.Keys).Distinct(StringComparer.Ordinal))
            if (_vistas!.TryGetValue(id, out var fila)) AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
    }

    /// ¿Cambiar esta fila pide confirmación?
    private static bool EsRiesgo(VistaItem v) => ModeloApp.EsExtraPaquete(v);

    private PedidoConfirmacion Confirmacion(IEnumerable<VistaItem> riesgo, VistaItem fila, bool experto)
    {
        // El «rompe» propio de un ajuste vence al motivo general de la fila.
        string mensaje = riesgo.Select(v => Modelo.TextoItem(v.Item, "rompe")).FirstOrDefault(x => x.Length > 0) ?? Modelo.TextoItem(fila.Item, "motivo");
        string veredicto = fila.Item.Veredicto;
        string titulo = experto ? Textos.T("confirmar.riesgo", "Esto tiene riesgo: leé antes de prenderlo")
            : veredicto == "evitar" ? Textos.T("confirmar.evitar", "Este ajuste está desaconsejado")
            : Textos.T("confirmar.preguntar", "Depende de cómo uses la PC");
        var lineas = riesgo.Select(v => new LineaCambio(v.Id, Modelo.TextoItem(v.Item, "titulo"), "", Tono.Aviso, TipoCambio.Activar)).ToList();
        return new PedidoConfirmacion(titulo, mensaje, lineas);
    }

    /// <summary>Prepara (o suelta) el cambio de una fila según esté deseada, con el mismo criterio que el botón de aplicar.</summary>
    public MovimientoFila Mover(VistaItem fila, bool deseado, bool confirmado = false)
    {
        // Un grupo se mueve entero, con sus ajustes.
        if (fila.Miembros.Count > 0) return MoverPaquete(fila, deseado, confirmado);
        var cambio = Modelo.CambioVista(fila, deseado);
        // A Pro item without a licence is not staged. The row is repainted so the switch goes back
        // to how it was.
        if (cambio == TipoCambio.Activar && fila.Pro && !ProActivo)
        { AvisarVista(fila); return new(ResultadoMover.OfertaPro, null); }
        if (cambio == TipoCambio.Activar && EsRiesgo(fila) && !confirmado)
            return new(ResultadoMover.NecesitaConfirmar, Confirmacion([fila], fila, fila.Item.Tier == "experto"));
        Poner(fila.Id, cambio);
        // Los planes de energía son mutuamente excluyentes: solo uno puede quedar activo.
        if (cambio == TipoCambio.Activar && EsPlanEnergia(fila.Item)) PlanEnergiaUnico(fila.Id);
        CambiosPreparadosCambio?.Invoke();
        return new(cambio == null ? ResultadoMover.SinCambio : ResultadoMover.Preparado, null);
    }

    /// <summary>Mueve un paquete entero (el grupo y sus ajustes). La licencia y el riesgo se
    /// preguntan antes de escribir nada: nunca queda un cambio parcial.</summary>
    private MovimientoFila MoverPaquete(VistaItem fila, bool deseado, bool confirmado)
    {
        var cs = Modelo.CambiosPaquete(fila, deseado);
        var ajustes = new[] { fila }.Concat(fila.Miembros).ToList();
        // Without a licence the Pro members are dropped from the plan. Only if the whole package
        // was Pro is the offer shown.
        if (deseado && !ProActivo)
        {
            var proSinLicencia = ajustes.Where(x => x.Pro && cs.ContainsKey(x.Id)).ToList();
            foreach (var x in proSinLicencia) cs.Remove(x.Id);
            if (proSinLicencia.Count > 0 && cs.Count == 0) { AvisarVista(fila); return new(ResultadoMover.OfertaPro, null); }
        }
        // El riesgo de los de adentro también se pregunta por ellos, no solo por el de la cabecera.
        if (deseado)
        {
            var riesgo = ajustes.Where(x => cs.ContainsKey(x.Id) && EsRiesgo(x)).ToList();
            if (riesgo.Count > 0 && !confirmado) return new(ResultadoMover.NecesitaConfirmar, Confirmacion(riesgo, fila, false));
        }
        lock (_candado)
        {
            // The header's and the members' old changes are cleared before writing the new ones.
            // That way none survives that the new plan does not include.
            foreach (var x in ajustes) _cambios.Remove(x.Id);
            foreach (var (id, c) in cs) _cambios[id] = c;
        }
        AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
        return new(cs.Count == 0 ? ResultadoMover.SinCambio : ResultadoMover.Preparado, null);
    }

    /// <summary>¿Es un plan de energía de Windows? (esos son mutuamente excluyentes entre sí).</summary>
    private static bool EsPlanEnergia(Item item) => item.Acciones.Any(a => a.Tipo == "plan");

    /// <summary>Elegir un plan de energía lo deja activo: los demás planes que estaban listos para activarse salen de los cambios preparados, y el que estaba encendido queda para desactivar.</summary>
    private void PlanEnergiaUnico(string id)
    {
        foreach (var v in Orden)
        {
            if (v.Id == id || !EsPlanEnergia(v.Item)) continue;
            bool forzado = false;
            lock (_candado)
            {
                // A plan that was staged to activate is only released. A plan that is on and has
                // no change of its own is staged to turn off. Plans with other changes are left
                // alone.
                if (_cambios.TryGetValue(v.Id, out var prev) && prev == TipoCambio.Activar) { _cambios.Remove(v.Id); forzado = true; }
                else if (!_cambios.ContainsKey(v.Id) && Modelo.Interruptor(v).Encendido) { _cambios[v.Id] = TipoCambio.Desactivar; forzado = true; }
            }
            if (forzado) AvisarVista(v);
        }
    }

    /// <summary>Prende un ajuste con varias opciones en la opción que elijas, o suelta el cambio si elegís la que ya está rigiendo. La opción «de fábrica» prepara volver al original.</summary>
    public MovimientoFila ElegirOpcion(VistaItem v, string opcion, bool confirmado = false)
    {
        var op = v.Item.Opciones.FirstOrDefault(o => JsonExtensiones.Cad(o, "id", "") == opcion);
        if (op == null) return new(ResultadoMover.SinCambio, null);
        var est = Modelo.InterruptorSolo(v);
        // With no known option, an item that is on is taken to be at its default option.
        string actual = !string.IsNullOrEmpty(v.Opcion) ? v.Opcion : est.Encendido ? ModeloApp.OpcionPorDefecto(v.Item) ?? "" : "";
        bool deFabrica = JsonExtensiones.Bool(op, "fabrica", false);
        string idActual = v.Id;
        if (deFabrica)
        {
            // Factory comes first because it ignores the rest: no licence or risk is checked.
            Poner(idActual, Modelo.CambioVista(v, false));
            lock (_candado) _opciones.Remove(idActual);
        }
        else if (opcion == actual)
        {
            lock (_candado) { _cambios.Remove(idActual); _opciones.Remove(idActual); }
        }
        else
        {
            if (v.Pro && !ProActivo) { AvisarVista(v); return new(ResultadoMover.OfertaPro, null); }
            // La opción pedida tiene que poder aplicarse en ESTE equipo.
            if (!Modelo.OpcionAplicable(v, opcion)) { AvisarVista(v); return new(ResultadoMover.SinCambio, null); }
            if (EsRiesgo(v) && !confirmado) return new(ResultadoMover.NecesitaConfirmar,
                Confirmacion([v], v, v.Item.Tier == "experto") with
                { Lineas = [new LineaCambio(idActual, Modelo.TextoItem(v.Item, "titulo") + ": " + Textos.DeIdioma(op, ""), "", Tono.Aviso, TipoCambio.Activar)] });
            lock (_candado) { _cambios[idActual] = TipoCambio.Activar; _opciones[idActual] = opcion; } // Activar lleva la opción pedida; el motor la aplica sola
        }
        // Los miembros del grupo que tienen la misma opción siguen la elección.
        foreach (var miembro in v.Miembros)
        {
            if (!miembro.Item.Opciones.Any(o => JsonExtensiones.Cad(o, "id", "") == opcion)) continue;
            lock (_candado)
            {
                _cambios.Remove(miembro.Id); _opciones.Remove(miembro.Id);
                if (deFabrica)
                {
                    if (Modelo.CambioVista(miembro, false) is { } c1) _cambios[miembro.Id] = c1;
                }
                else if (_opciones.GetValueOrDefault(idActual) == opcion && (!miembro.Pro || ProActivo) && Modelo.OpcionAplicable(miembro, opcion) && miembro.Opcion != opcion)
                { _cambios[miembro.Id] = TipoCambio.Activar; _opciones[miembro.Id] = opcion; }
            }
            AvisarVista(miembro);
        }
        AvisarVista(v);
        CambiosPreparadosCambio?.Invoke();
        return new(ResultadoMover.Preparado, null);
    }

    /// <summary>Prepara el cambio de varias filas juntas, cada una con la misma regla que su interruptor. Los riesgosos sin decidir no se preparan: se devuelven para que la persona elija.</summary>
    public PreparadoGrupo PrepararGrupo(IEnumerable<VistaItem> vistas, bool encender, bool? incluirRiesgosos = null)
    {
        var preparar = new Dictionary<string, TipoCambio>();
        var soltar = new List<string>();
        var riesgosos = new List<string>();
        int bloqueados = 0;
        foreach (var fila in vistas)
        {
            if (encender && EsPlanEnergia(fila.Item)) continue; // los planes de energía son de a uno aparte
            var cambio = Modelo.CambioVista(fila, encender);
            // Switching to the state it is already in only releases a staged change, if there is
            // one.
            if (cambio == null) { lock (_candado) { if (_cambios.ContainsKey(fila.Id)) soltar.Add(fila.Id); } continue; }
            if (cambio == TipoCambio.Activar && fila.Pro && !ProActivo) { bloqueados++; continue; }
            if (cambio == TipoCambio.Activar && EsRiesgo(fila)) riesgosos.Add(fila.Id);
            preparar[fila.Id] = cambio.Value;
        }
        // El riesgoso que no se decidió no se prepara: se devuelve para que la persona elija.
        if (riesgosos.Count > 0 && !incluirRiesgosos.HasValue)
            return new PreparadoGrupo([], riesgosos, bloqueados, 0);
        if (riesgosos.Count > 0 && incluirRiesgosos == false)
            foreach (var id in riesgosos) preparar.Remove(id);
        lock (_candado)
        {
            foreach (var id in soltar) _cambios.Remove(id);
            foreach (var (id, c) in preparar) { _cambios[id] = c; _opciones.Remove(id); }
        }
        foreach (var id in soltar.Concat(preparar.Keys)) if (_vistas!.TryGetValue(id, out var fila)) AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
        return new PreparadoGrupo([.. preparar.Keys], riesgosos, bloqueados, soltar.Count);
    }
    #endregion

    #region perfiles
    /// De los ids pedidos, se queda sólo con los que esta licencia puede aplicar.
    public IReadOnlyList<string> IdsPermitidos(IEnumerable<string> ids) =>
        ProActivo ? [.. ids] : [.. ids.Where(i => !_vistas.TryGetValue(i, out var v) || !v.Pro)];

    /// Los ids de un perfil, acotados al catálogo cargado. <paramref name="soloPermitidos"/> = false devuelve también los que la licencia no permite.
    public IReadOnlyList<string> IdsDePerfil(string perfil, bool soloPermitidos = true)
    {
        var def = Cargador.ImportarPerfil(Sesion.Raiz, perfil);
        var seleccion = Cargador.Seleccionar([.. Orden.Select(v => v.Item)], def, null, null, null, false);
        var ids = seleccion.Select(i => i.Id).ToList();
        return soloPermitidos ? IdsPermitidos(ids) : ids;
    }

    /// Los ids de un perfil que hoy necesitan activarse.
    public Dictionary<string, TipoCambio> CambiosDePerfil(IEnumerable<string> ids)
    {
        var cambios = new Dictionary<string, TipoCambio>();
        foreach (var id in ids)
            if (_vistas.TryGetValue(id, out var vista) && Modelo.CambioVista(vista, true) == TipoCambio.Activar)
                cambios[id] = TipoCambio.Activar;
        return cambios;
    }

    /// Prepara todo el perfil de una vez. Con <paramref name="pagina"/> se acota a los ajustes de esa página; sin ella, el perfil entero.
    public (int Preparados, int Bloqueados) PrepararPerfil(string perfil, string? pagina = null)
    {
        var ids = IdsDePerfil(perfil, false);
        // Indexes directly: the profile ids come from the loaded catalogue.
        if (pagina != null) ids = [.. ids.Where(i => _vistas[i].Pagina == pagina)];
        var permitidos = IdsPermitidos(ids);
        var cambios = CambiosDePerfil(permitidos);
        // Counts the ones that do need to change but are blocked by the licence.
        int requieren = CambiosDePerfil(ids.Where(i => !permitidos.Contains(i))).Count; // los que sí necesitan cambiar pero la licencia de hoy no los permite
        lock (_candado)
        {
            foreach (var (id, c) in cambios) { _cambios[id] = c; _opciones.Remove(id); }
        }
        foreach (var id in cambios.Keys) if (_vistas.TryGetValue(id, out var fila)) AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
        return (cambios.Count, requieren);
    }

    /// <summary>Prepara todo lo que quita <paramref name="id"/> del equipo.</summary>
    public string DesinstalarDelTodo(string id)
    {
        return Datos.DesinstalarDelTodo(id, Sesion.Raiz, Vistas.ContainsKey);
    }
    #endregion
    #region configuración portable
    /// <summary>Los ajustes aplicados por Bisturí que hoy están encendidos, listos para exportar.</summary>
    public ConfiguracionExportada ConfiguracionExportable(string? windows = null)
    {
        var items = new List<(string Id, string Opcion)>();
        foreach (var v in Orden)
            if (v.AplicadoPorBisturi && Modelo.Interruptor(v).Encendido)
                items.Add((v.Id, v.Opcion));
        var windowsActual = windows ?? JsonExtensiones.Cad(Sistema, "producto", "");
        return new ConfiguracionExportada(Sesion.Version, windowsActual,
            DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), items);
    }

    /// <summary>Guarda la configuración en <paramref name="ruta"/>.</summary>
    public int ExportarConfiguracion(string ruta)
    {
        var exportable = ConfiguracionExportable();
        Json.EscribirTexto(ruta, exportable.AJson().ToJsonString(Json.Lindo));
        return exportable.Items.Count;
    }

    /// <summary>Selecciona los pendientes de una configuración sin tocar Windows.</summary>
    public CambiosImportados PrepararImportacion(JsonNode datos)
    {
        if (JsonExtensiones.Cad(datos, "bisturi", "") != "configuracion") throw new InvalidDataException("no es un archivo de configuración de Bisturí");
        var listos = new Dictionary<string, TipoCambio>();
        var opciones = new Dictionary<string, string?>();
        int yaEstan = 0, excluidos = 0, bloqueados = 0;
        foreach (var item in JsonExtensiones.Lista(datos, "items"))
        {
            string id = JsonExtensiones.Cad(item, "id", ""); string op = JsonExtensiones.Cad(item, "opcion", "");
            if (!_vistas.TryGetValue(id, out var fila)) { excluidos++; continue; }
            if (op.Length > 0 && !fila.Item.Opciones.Any(o => JsonExtensiones.Cad(o, "id", "") == op)) op = "";
            var actual = Modelo.Interruptor(fila);
            // It is already there if it is on and the option matches, or if no option is given, or
            // if the current option is empty and the requested one is the default.
            if (actual.Encendido && (op.Length == 0 || (fila.Opcion ?? "") == op || (string.IsNullOrEmpty(fila.Opcion) && op == ModeloApp.OpcionPorDefecto(fila.Item)))) { yaEstan++; continue; }
            if (!actual.Habilitado) { excluidos++; continue; }
            if (fila.Pro && !ProActivo) { bloqueados++; continue; }
            listos[id] = TipoCambio.Activar;
            if (op.Length > 0) opciones[id] = op;
        }
        return new CambiosImportados(listos, opciones, yaEstan, excluidos, bloqueados);
    }

    /// <summary>Prepara cambios pendientes sin aplicarlos, para poder revisarlos antes.</summary>
    public CambiosImportados ImportarConfiguracion(string ruta)
    {
        var resultado = PrepararImportacion(Json.LeerArchivo(ruta));
        lock (_candado)
        {
            foreach (var (id, c) in resultado.Cambios) { _cambios[id] = c; if (resultado.Opciones.TryGetValue(id, out var op)) _opciones[id] = op; else _opciones.Remove(id); }
        }
        foreach (var id in resultado.Cambios.Keys) if (_vistas.TryGetValue(id, out var fila)) AvisarVista(fila);
        CambiosPreparadosCambio?.Invoke();
        return resultado;
    }

    /// <summary>Aplica el plan preparado, marcando la página como ocupada. Usa el mismo semáforo
    /// que la lectura (<see cref="_turno"/>), y al terminar vuelve a leer los ajustes tocados.</summary>
    public async Task<ResultadoAplicar> AplicarAsync(bool sinPuntoRestauracion = false, string? copiarA = null, bool medir = false, CancellationToken ct = default)
    {
        await _turno.WaitAsync(ct).ConfigureAwait(false);
        PonerOcupado(true);
        ResultadoAplicar resultado;
        try
        {
            List<string> activar, desactivar, fabrica; Dictionary<string, string?> opciones;
            lock (_candado)
            {
                // The plan is a snapshot under the lock. Changes staged while it applies stay for
                // the next apply.
                activar = [.. _cambios.Where(c => c.Value == TipoCambio.Activar).Select(c => c.Key)];
                desactivar = [.. _cambios.Where(c => c.Value == TipoCambio.Desactivar).Select(c => c.Key)];
                fabrica = [.. _cambios.Where(c => c.Value == TipoCambio.Fabrica).Select(c => c.Key)];
            }
            opciones = OpcionesPedidas(activar);
            resultado = await Task.Run(() => AplicarNucleo(activar, desactivar, fabrica, opciones, sinPuntoRestauracion, copiarA, medir), ct).ConfigureAwait(false);
            lock (_candado)
            {
                foreach (var id in resultado.IdsResueltos()) { _cambios.Remove(id); _opciones.Remove(id); }
                // Skipped items go back to the plan as Activar so they can be retried.
                foreach (var id in resultado.Omitidos) _cambios[id] = TipoCambio.Activar;
            }
        }
        finally { PonerOcupado(false); _turno.Release(); }
        CambiosPreparadosCambio?.Invoke();
        // Only the touched items are reread, after releasing the turn, because CargarAsync takes
        // it again.
        if (resultado.Tocados.Count > 0) await CargarAsync(false, resultado.Tocados, ct).ConfigureAwait(false);
        Aplicado?.Invoke(resultado);
        return resultado;
    }

    /// Aplica UN ajuste por su id, sin punto de restauración: solo se toca ese ajuste.
    public async Task<ResultadoAplicar> AplicarUnoAsync(string idAjuste, CancellationToken ct = default)
    {
        await _turno.WaitAsync(ct).ConfigureAwait(false);
        PonerOcupado(true);
        ResultadoAplicar resultado;
        try
        {
            resultado = await Task.Run(() => AplicarNucleo([idAjuste], [], [], [], true, null, false), ct).ConfigureAwait(false);
            lock (_candado) { foreach (var id in resultado.IdsResueltos()) { _cambios.Remove(id); _opciones.Remove(id); } }
        }
        finally { PonerOcupado(false); _turno.Release(); }
        CambiosPreparadosCambio?.Invoke();
        if (resultado.Tocados.Count > 0) await CargarAsync(false, resultado.Tocados, ct).ConfigureAwait(false);
        Aplicado?.Invoke(resultado);
        return resultado;
    }

    /// Un error no anticipado se muestra con un mensaje genérico, sin perder el diagnóstico
    /// técnico en la bitácora.
    private string FalloInesperado(Exception e)
    {
        Sesion.Log.Error($"Error inesperado: {e}");
        return Textos.T("fallo.inesperado", "Algo salió mal y Bisturí tuvo que frenar. Revisá cómo quedó en Historial: lo que ya se cambió se puede deshacer. El detalle quedó en el registro, por si hay que mandarlo a soporte.");
    }

    /// El núcleo de aplicar: medida de «antes» (si se pidió) → punto de restauración (si hace
    /// falta) → revertir lo desmarcado → fábrica → aplicar lo preparado con las opciones elegidas.
    private ResultadoAplicar AplicarNucleo(List<string> activar, List<string> desactivar, List<string> fabrica, Dictionary<string, string?> opciones, bool sinPunto, string? copiarA, bool medir)
    {
        var res = new ResultadoAplicar();
        // Lo que se pidió se registra ANTES de nada, para recargarlo pase lo que pase.
        res.Tocados.AddRange(activar.Concat(desactivar).Concat(fabrica));
        try
        {
            // La medida de «antes», antes de prender nada.
            if (medir && Deps.Medidor != null)
                try { res.Antes = Deps.Medidor.Medir(); }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { Sesion.Log.Error("No se pudo medir antes de aplicar: " + ex.Message); }
            if (!ProActivo) res.SinLicencia.AddRange(activar.Where(id => _vistas.TryGetValue(id, out var v) && v.Pro));

            ResultadoPuntoRestauracion? puntoPrevio = null;
            int activablesPermitidos = activar.Count(id => ProActivo || !(_vistas.TryGetValue(id, out var vv) && vv.Pro));
            // The restore point is only requested as admin and if something will be allowed to
            // activate, or to reset to factory. Reverting alone does not ask for one.
            if (!sinPunto && (activablesPermitidos > 0 || fabrica.Count > 0) && EsAdmin)
            {
                puntoPrevio = PedirPunto("Bisturí " + Ahora.ToString("yyyy-MM-dd HH:mm"), false);
                if (puntoPrevio == null) { res.Cancelado = true; res.Tocados.Clear(); return res; } // no hay punto y no confirmó seguir: no se toca el motor
                res.PuntoReciente = puntoPrevio.Estado == "reciente";
            }

            // Lo desmarcado antes de aplicar lo preparado.
            if (desactivar.Count > 0)
            {
                var o = new OpcionesRevertir { Ids = desactivar, Si = true, SinSalud = true, CopiarA = copiarA };
                foreach (var it in JsonExtensiones.Lista(Comandos.Revertir(o), "items"))
                {
                    if (JsonExtensiones.Cad(it, "estado", "") == "revertido") res.Desactivados.Add(JsonExtensiones.Cad(it, "id", ""));
                    else { res.Errores.Add(JsonExtensiones.Cad(it, "id", "") + ": " + Detalles(it, "error")); res.Fallidos.Add(JsonExtensiones.Cad(it, "id", "")); }
                }
            }

            // Fábrica: vuelve al valor de fábrica — la opción del ajuste no importa.
            if (fabrica.Count > 0)
            {
                var o = new OpcionesFabrica { Ids = fabrica, Si = true, SinSalud = true, SinPuntoRestauracion = sinPunto, PuntoPrevio = puntoPrevio, CopiarA = copiarA };
                var salidaFabrica = Comandos.VolverAFabrica(o);
                var volvieron = JsonExtensiones.Lista(salidaFabrica, "items");
                foreach (var id in fabrica)
                    if (!volvieron.Any(x => JsonExtensiones.Cad(x, "id", "") == id && JsonExtensiones.Cad(x, "estado", "") is "parcial" or "error")) res.Desactivados.Add(id);
                foreach (var x in volvieron.Where(x => JsonExtensiones.Cad(x, "estado", "") is "parcial" or "error")) { res.Errores.Add(JsonExtensiones.Cad(x, "id", "") + ": " + Detalles(x, "error", "bloqueado")); res.Fallidos.Add(JsonExtensiones.Cad(x, "id", "")); }
                if (salidaFabrica != null) res.Corrida = JsonExtensiones.Cad(JsonExtensiones.Nodo(salidaFabrica, "bisturi"), "corrida", "");
            }

            // Los nuevos, con las opciones elegidas.
            if (activar.Count > 0)
            {
                var o = new OpcionesAplicar { Ids = activar, Si = true, SinPuntoRestauracion = sinPunto, PuntoPrevio = puntoPrevio, CopiarA = copiarA, Opciones = opciones };
                var output = Comandos.Aplicar(o);
                if (output != null)
                {
                    res.Corrida = JsonExtensiones.Cad(JsonExtensiones.Nodo(output, "bisturi"), "corrida", "");
                    var items = JsonExtensiones.Lista(output, "items");
                    res.Activados.AddRange(items.Where(x => JsonExtensiones.Cad(x, "resultado", "").Length > 0 && JsonExtensiones.Cad(x, "estado", "") == "aplicado").Select(x => JsonExtensiones.Cad(x, "id", "")));
                    res.Omitidos.AddRange(items.Where(x => JsonExtensiones.Cad(x, "resultado", "") == "omitido").Select(x => JsonExtensiones.Cad(x, "id", "")));
                    // An item that did not end up applied counts as an error. Skipped items and
                    // items that do not apply (na) are excluded.
                    foreach (var x in items.Where(x => JsonExtensiones.Cad(x, "resultado", "").Length > 0 && JsonExtensiones.Cad(x, "resultado", "") != "omitido" && JsonExtensiones.Cad(x, "estado", "") is not ("aplicado" or "na")))
                    { var det = Detalles(x, "error", "bloqueado"); res.Errores.Add(JsonExtensiones.Cad(x, "id", "") + ": " + (det.Length > 0 ? det : JsonExtensiones.Cad(x, "motivo", "").Length > 0 ? JsonExtensiones.Cad(x, "motivo", "") : "no quedó como se pidió")); res.Fallidos.Add(JsonExtensiones.Cad(x, "id", "")); }
                    res.Regresiones.AddRange(JsonExtensiones.ListaCad(JsonExtensiones.Nodo(output, "salud"), "regresiones"));
                    res.Reiniciar = items.Any(x => JsonExtensiones.Cad(x, "resultado", "").Length > 0 && JsonExtensiones.Cad(x, "reinicio", "") == "equipo");
                }
            }
        }
        // Los errores esperados se muestran con su mensaje; cualquier otro, con un mensaje
        // genérico y el detalle en la bitácora.
        catch (Exception ex) when (ex is not OutOfMemoryException) { res.Error = ex is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException ? ex.Message : FalloInesperado(ex); Sesion.Log.Error(ex.Message); }
        return res;
    }

    private static string Detalles(JsonNode item, params string[] resultados) => string.Join(" · ", JsonExtensiones.Lista(item, "acciones").Where(a => resultados.Contains(JsonExtensiones.Cad(a, "resultado", ""))).Select(a => JsonExtensiones.Cad(a, "detalle", "")));

    /// Vuelve ATRÁS uno o más ajustes por su id: SOLO esos se recargan.
    public Task<ResultadoAplicar> DeshacerAsync(IReadOnlyList<string> ids, CancellationToken ct = default) =>
        DeshacerNucleoAsync(new OpcionesRevertir { Ids = ids, Si = true, SinSalud = true }, ids, ct);

    /// Lo mismo, pero de toda una corrida.
    public Task<ResultadoAplicar> DeshacerCorridaAsync(string corrida, CancellationToken ct = default) =>
        DeshacerNucleoAsync(new OpcionesRevertir { Corrida = corrida, Si = true, SinSalud = true }, [], ct);

    private async Task<ResultadoAplicar> DeshacerNucleoAsync(OpcionesRevertir o, IReadOnlyList<string> ids, CancellationToken ct)
    {
        await _turno.WaitAsync(ct).ConfigureAwait(false);
        PonerOcupado(true);
        var res = new ResultadoAplicar { EsDeshacer = true };
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    var output = Comandos.Revertir(o);
                    foreach (var it in JsonExtensiones.Lista(output, "items"))
                    {
                        res.Tocados.Add(JsonExtensiones.Cad(it, "id", ""));
                        if (JsonExtensiones.Cad(it, "estado", "") == "revertido") res.Desactivados.Add(JsonExtensiones.Cad(it, "id", ""));
                        else res.Errores.Add(JsonExtensiones.Cad(it, "id", "") + ": " + Detalles(it, "error"));
                    }
                    res.Corrida = JsonExtensiones.Cad(JsonExtensiones.Nodo(output, "bisturi"), "corrida", "");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { res.Error = ex is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException or NullReferenceException ? ex.Message : FalloInesperado(ex); Sesion.Log.Error(ex.Message); }
            }, ct).ConfigureAwait(false);
        }
        finally { PonerOcupado(false); _turno.Release(); }
        // Si el deshacer no devolvió ids, se recarga lo que se pidió.
        if (res.Tocados.Count == 0) res.Tocados.AddRange(ids);
        if (res.Tocados.Count > 0) await CargarAsync(false, res.Tocados, ct).ConfigureAwait(false);
        else if (res.Error != null) await CargarAsync(false, null, ct).ConfigureAwait(false); // el estado se muestra completo de todos modos
        Aplicado?.Invoke(res);
        return res;
    }

    /// Devuelve todo lo que tocó Bisturí a fábrica y vuelve a leer el equipo entero.
    public async Task<ResultadoAplicar> VolverTodoAFabricaAsync(string? copiarA = null, CancellationToken ct = default)
    {
        await _turno.WaitAsync(ct).ConfigureAwait(false);
        PonerOcupado(true);
        var res = new ResultadoAplicar();
        try
        {
            await Task.Run(() =>
            {
                try
                {
                    // Un punto de restauración antes, y si no se crea se pregunta igual.
                    ResultadoPuntoRestauracion? previo = null;
                    if (EsAdmin)
                    {
                        previo = PedirPunto("Bisturí fábrica " + Ahora.ToString("yyyy-MM-dd HH:mm"), true);
                        if (previo == null) { res.Cancelado = true; return; }
                    }
                    var output = Comandos.VolverAFabrica(new OpcionesFabrica { Todo = true, Si = true, CopiarA = copiarA, PuntoPrevio = previo });
                    if (output == null) return;
                    foreach (var it in JsonExtensiones.Lista(output, "items"))
                    {
                        res.Tocados.Add(JsonExtensiones.Cad(it, "id", ""));
                        if (JsonExtensiones.Cad(it, "estado", "") == "fabrica") res.Desactivados.Add(JsonExtensiones.Cad(it, "id", ""));
                        else res.Errores.Add(JsonExtensiones.Cad(it, "id", "") + ": " + (Detalles(it, "error") is var d && d.Length > 0 ? d : "no quedó como viene en Windows"));
                    }
                    res.Corrida = JsonExtensiones.Cad(JsonExtensiones.Nodo(output, "bisturi"), "corrida", "");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { res.Error = ex is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException or NullReferenceException ? ex.Message : FalloInesperado(ex); Sesion.Log.Error(ex.Message); }
            }, ct).ConfigureAwait(false);
        }
        finally { PonerOcupado(false); _turno.Release(); }
        // A cancellation at the restore point touched nothing, so it does not reread.
        if (!res.Cancelado) await CargarAsync(true, null, ct).ConfigureAwait(false);
        Aplicado?.Invoke(res);
        return res;
    }
    #endregion

    #region salud
    public async Task<IReadOnlyList<JsonObject>> LeerSaludAsync(bool profundo = false, CancellationToken ct = default)
    {
        // Antes de la primera lectura del equipo no hay contexto.
        var ctx = Contexto ?? throw new InvalidOperationException("Todavía se está leyendo tu equipo: probá de nuevo en unos segundos.");
        // La lectura profunda tarda segundos: se corre en un hilo de fondo.
        var salud = await Task.Run(() => Comandos.Dependencias.Salud.Leer(ctx, null, profundo), ct).ConfigureAwait(false);
        Salud = salud;
        DatosCambio?.Invoke();
        return salud;
    }

    /// <summary>Lectura del reloj: la de Windows por defecto, o la que inyecten las dependencias.</summary>
    internal DateTime Ahora => Deps.Ahora?.Invoke() ?? DateTime.Now;

    /// <summary>Toma una medición con el medidor, si hay uno.</summary>
    public Task<Bisturi.Nucleo.Interfaz.AntesDespues.MedicionRaw?> MedirAsync(CancellationToken ct = default)
    {
        if (Deps.Medidor != null)
            return Task.Run(() => Deps.Medidor.Medir(), ct);
        return Task.FromResult<Bisturi.Nucleo.Interfaz.AntesDespues.MedicionRaw?>(null);
    }
    #endregion
}
