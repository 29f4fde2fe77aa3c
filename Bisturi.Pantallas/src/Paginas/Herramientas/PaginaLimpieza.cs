/*
 * Disk cleanup page: it builds a header with the total and the marked size, then one checkbox row
 * for each category in Sv.Limpieza.Categorias, and runs a first scan when the page is shown.
 * Buscar disables the controls, empties the rows through PonerEstadoBuscando, awaits EscanearAsync
 * and then lets Refrescar write sizes, notes and recommended marks. _marcadas holds the ids the
 * user chose, and _sincronizando mutes checkbox events while code sets IsChecked. Limpiar asks for
 * admin rights and confirmation, cleans with progress, shows the results and rescans. _buscando
 * and _limpiando keep a scan and a clean from overlapping.
 */
using Bisturi.Nucleo;
using Bisturi.Nucleo.Herramientas;
using Bisturi.Nucleo.Herramientas.Limpieza;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Herramientas;

/// <summary>
/// Limpieza de disco: mide qué se puede borrar, deja marcado lo recomendado y, después de confirmar, borra sólo
/// lo marcado. Cada resultado dice qué apps había abiertas.
/// </summary>
public sealed class PaginaLimpieza : PaginaBase
{
    /// <summary>
    /// Keeps a category together with the controls of its row, so each scan can update the size
    /// text, the notes and the checkbox without rebuilding the card.
    /// </summary>
    private sealed class FilaCat
    {
        public FilaCat(CategoriaLimpieza cat, CheckBox casilla, TextBlock tamano, StackPanel notas, Border tarjeta)
        {
            Cat = cat; Casilla = casilla; Tamano = tamano; Notas = notas; Tarjeta = tarjeta;
        }
        public CategoriaLimpieza Cat { get; }
        public CheckBox Casilla { get; }
        public TextBlock Tamano { get; }
        public StackPanel Notas { get; }
        public Border Tarjeta { get; }
    }

    /// <summary>
    /// Keyed by category id with the same case-insensitive comparer as _marcadas and De; a repeated
    /// id in Categorias overwrites the earlier entry here, while both cards stay in Cuerpo.
    /// </summary>
    private readonly Dictionary<string, FilaCat> _filas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Selected ids, read by ActualizarResumen and Limpiar instead of the checkboxes, so the
    /// selection stays right while code is setting IsChecked.
    /// </summary>
    private readonly HashSet<string> _marcadas = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock _total;
    private readonly TextBlock _sub;
    private readonly Button _botonLimpiar;
    private readonly Button _botonBuscar;
    private readonly ProgressRing _anillo;
    /// <summary>
    /// Null means there is no usable measurement: before the first scan, during a scan, or after a
    /// failed one; De and ActualizarResumen treat it as empty.
    /// </summary>
    private IReadOnlyList<EscaneoLimpieza>? _escaneo;
    private bool _buscando;
    private bool _limpiando;
    private bool _falloBusqueda;
    /// <summary>
    /// While true, AlMarcar ignores the Checked and Unchecked events raised by code, so the set
    /// changes only through explicit code or user clicks.
    /// </summary>
    private bool _sincronizando;

    public PaginaLimpieza(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        _anillo = new ProgressRing { IsActive = false, Width = 20, Height = 20, Visibility = Visibility.Collapsed };
        _total = Ui.Id(new TextBlock { Style = Ui.Estilo("SubtitleTextBlockStyle"), TextWrapping = TextWrapping.Wrap }, "limp_total");
        _sub = Ui.Id(Ui.Secundario(""), "limp_sub");
        _botonLimpiar = Ui.BotonPrincipal("limp_limpiar", Tx.T("limp.limpiar", "Limpiar lo marcado"), () => Lanzar(Limpiar, "Limpieza.Limpiar"));
        _botonBuscar = Ui.Boton("limp_buscar", Tx.T("limp.buscar", "Buscar de nuevo"), () => Lanzar(() => Buscar(true), "Limpieza.Buscar"));
        // Stays off until a scan has data and something is marked; ActualizarResumen re-evaluates
        // it after every change.
        _botonLimpiar.IsEnabled = false;

        // Cabecera con el total que se podría liberar: es lo único que la gente mira antes de decidir.
        var texto = Ui.Pila(2, _total, _sub);
        texto.VerticalAlignment = VerticalAlignment.Center;
        var botones = Ui.Hilera(8, _anillo, _botonBuscar, _botonLimpiar);
        var hero = new Grid { ColumnSpacing = 14 };
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hero.Children.Add(Ui.InsigniaIcono(0xE74D, "info"));
        Grid.SetColumn(texto, 1);
        hero.Children.Add(texto);
        Grid.SetColumn(botones, 2);
        botones.VerticalAlignment = VerticalAlignment.Center;
        hero.Children.Add(botones);
        Cuerpo.Children.Add(Ui.TarjetaHero(hero));

        // Rows appear in the order the service lists categories; each starts disabled with the
        // searching text until Refrescar fills it.
        foreach (var c in Sv.Limpieza.Categorias)
            Cuerpo.Children.Add(ArmarFila(c));

        Cuerpo.Children.Add(Ui.Secundario(Tx.T("limp.nota",
            "Sólo se borra lo que marcás, después de confirmar. Son archivos que Windows y los programas vuelven a crear (salvo la Papelera y la instalación anterior, que lo avisan). Esto no se puede deshacer.")));
        // With no scan yet, this shows the searching text and keeps the clean button disabled.
        ActualizarResumen();
    }

    private string Nombre(CategoriaLimpieza c) => Tx.DeIdioma(c.Datos);
    private string Descripcion(CategoriaLimpieza c) => Tx.DeIdioma(c.Datos, "desc_");
    private string Aviso(CategoriaLimpieza c) => Tx.DeIdioma(c.Datos, "aviso_");

    private Border ArmarFila(CategoriaLimpieza c)
    {
        var casilla = Ui.Id(new CheckBox(), "limp_" + Comun.IdAuto(c.Id));
        AutomationProperties.SetName(casilla, Nombre(c));
        casilla.Tag = c.Id;
        casilla.Checked += (_, _) => AlMarcar(c, casilla, true);
        casilla.Unchecked += (_, _) => AlMarcar(c, casilla, false);

        var textos = Comun.TituloYExplicacion(Nombre(c), Descripcion(c));
        var notas = new StackPanel();
        textos.Children.Add(notas);

        var tamano = new TextBlock
        {
            Text = Tx.T("limp.buscando", "Buscando…"),
            MinWidth = 90,
            TextAlignment = TextAlignment.Right,
            Style = Ui.Estilo("BodyStrongTextBlockStyle"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var tarjeta = Comun.FilaCheck(casilla, textos, tamano);
        _filas[c.Id] = new FilaCat(c, casilla, tamano, notas, tarjeta);
        // Enabled only when a scan reports the category as available and not empty.
        casilla.IsEnabled = false;
        // With no scan, only the category's own warning, if it has one, is shown.
        PonerNotas(_filas[c.Id], null);
        return tarjeta;
    }

    /// <summary>
    /// Runs on user clicks; the CheckBox argument is not used, only the category id and the new
    /// state.
    /// </summary>
    private void AlMarcar(CategoriaLimpieza c, CheckBox _, bool marcada)
    {
        if (_sincronizando) return;
        if (marcada) _marcadas.Add(c.Id); else _marcadas.Remove(c.Id);
        ActualizarResumen();
    }

    public override void AlMostrar()
    {
        // After a failed scan _escaneo is still null, so showing the page again retries the scan.
        if (_escaneo is null && !_buscando)
            Lanzar(() => Buscar(true), "Limpieza.Buscar");
    }

    /// <summary>
    /// Mide todo sin tocar nada y, si <paramref name="marcarRecomendadas"/>, marca las categorías que vienen
    /// marcadas por defecto y no tienen programas abiertos.
    /// </summary>
    private async Task Buscar(bool marcarRecomendadas)
    {
        // A second click, or AlMostrar during a scan or a clean, returns here without doing
        // anything.
        if (_buscando || _limpiando) return;
        _buscando = true;
        _anillo.IsActive = true;
        _anillo.Visibility = Visibility.Visible;
        _botonBuscar.IsEnabled = false;
        _botonLimpiar.IsEnabled = false;
        _escaneo = null; // mientras busca, nada se puede marcar ni limpiar
        _falloBusqueda = false;
        PonerEstadoBuscando();
        try
        {
            _escaneo = await Sv.Limpieza.EscanearAsync(null, null);
            // Only reached when the scan succeeds; on an exception no row gets new sizes or marks.
            Refrescar(marcarRecomendadas);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // Buscar sólo mide; si algo del sistema se ponía caprichoso, el programa sigue en pie y el usuario ve
            // por qué en el registro de Bisturí. Se limpia la medición a medias: nada de cifras viejas.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Limpieza.Buscar", ex);
            _falloBusqueda = true;
            // A dash replaces the searching text so no pending or old size remains; the checkboxes
            // stay disabled from PonerEstadoBuscando.
            foreach (var f in _filas.Values) f.Tamano.Text = "—";
        }
        finally
        {
            _buscando = false;
            _anillo.IsActive = false;
            _anillo.Visibility = Visibility.Collapsed;
            _botonBuscar.IsEnabled = true;
            // Runs on success and on failure; after a failure _escaneo is null and _falloBusqueda
            // true, so the header shows the error text.
            ActualizarResumen();
        }
    }

    /// <summary>Vacía casillas y tamaños mientras se mide de nuevo, sin disparar cálculos por cada marca.</summary>
    private void PonerEstadoBuscando()
    {
        // The unchecks below raise events; with the flag set they do not touch _marcadas, which is
        // emptied after the loop.
        _sincronizando = true;
        try
        {
            foreach (var f in _filas.Values)
            {
                f.Tamano.Text = Tx.T("limp.buscando", "Buscando…");
                f.Casilla.IsChecked = false;
                f.Casilla.IsEnabled = false;
                PonerNotas(f, null);
            }
        }
        finally { _sincronizando = false; }
        _marcadas.Clear();
        ActualizarResumen();
    }

    /// <summary>
    /// Case-insensitive linear search; returns null with no scan or no matching id, and the first
    /// match if an id repeats.
    /// </summary>
    private EscaneoLimpieza? De(string id)
        => (_escaneo ?? []).FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rebuilds the notes from scratch: first the category's static warning, then, if the scan
    /// lists open processes, one warning naming them, so ["a","b"] gives "Cerrá a, b".
    /// </summary>
    private void PonerNotas(FilaCat f, EscaneoLimpieza? e)
    {
        f.Notas.Children.Clear();
        var aviso = Aviso(f.Cat);
        if (aviso.Length > 0) f.Notas.Children.Add(Comun.Estado(aviso, "aviso"));
        if (e?.Procesos is { Count: > 0 } procesos)
            f.Notas.Children.Add(Comun.Estado(Tx.T("limp.cerra", "Cerrá {0}", string.Join(", ", procesos)), "aviso"));
    }

    /// <summary>Vuelca las medidas a las filas y deja marcadas las casillas recomendadas.</summary>
    private void Refrescar(bool marcarRecomendadas)
    {
        _sincronizando = true;
        try
        {
            foreach (var f in _filas.Values)
            {
                var e = De(f.Cat.Id);
                PonerNotas(f, e);
                // Missing from the scan or unavailable: shown as "No hay", unchecked, disabled and
                // removed from the selection.
                if (e is null || !e.Disponible)
                {
                    f.Tamano.Text = Tx.T("limp.nohay", "No hay");
                    f.Casilla.IsChecked = false;
                    f.Casilla.IsEnabled = false;
                    _marcadas.Remove(f.Cat.Id);
                    continue;
                }
                // A negative size means it is only known after cleaning; such a row stays enabled
                // and can be marked, while zero shows "Vacío" and a positive size is formatted.
                f.Tamano.Text = e.Bytes < 0 ? Tx.T("limp.alimpiar", "Al limpiar") : e.Bytes == 0 ? Tx.T("limp.vacio", "Vacío") : Tamanos(e.Bytes);
                var vacia = e.Bytes == 0; // lo que no ocupa nada no se marca ni cuenta en el resumen
                f.Casilla.IsEnabled = !vacia;
                if (vacia)
                {
                    f.Casilla.IsChecked = false;
                    _marcadas.Remove(f.Cat.Id);
                    continue;
                }
                // When false the set is left as is; Buscar empties it first through
                // PonerEstadoBuscando, so a rescan with false leaves every box unchecked.
                if (marcarRecomendadas)
                {
                    // Recommended means marked by default in the category data and with no open
                    // process reported by the scan.
                    if (f.Cat.PorDefecto && e.Procesos.Count == 0) _marcadas.Add(f.Cat.Id);
                    else _marcadas.Remove(f.Cat.Id);
                }
                f.Casilla.IsChecked = _marcadas.Contains(f.Cat.Id);
            }
        }
        finally { _sincronizando = false; }
        ActualizarResumen();
    }

    private static string Tamanos(long bytes) => Bisturi.Nucleo.Herramientas.Tamanos.Formato(bytes);

    private void ActualizarResumen()
    {
        if (_escaneo is null)
        {
            _total.Text = _falloBusqueda
                ? Tx.T("limp.errorbuscar", "No se pudo buscar qué se puede limpiar")
                : Tx.T("limp.buscandot", "Buscando qué se puede limpiar…");
            _sub.Text = _falloBusqueda
                ? Tx.T("limp.errorbuscarsub", "Tocá «Buscar de nuevo». El detalle quedó en el registro de Bisturí.")
                : "";
            _botonLimpiar.IsEnabled = false;
            return;
        }
        // Example: available items of 300 MB marked, 200 MB unmarked and -1 marked give total 500
        // MB, n 2, marcado 300 MB and desconocido true, so the line reads "2 cosas marcadas: 300
        // MB y lo que libere Windows".
        long total = 0, marcado = 0;
        var n = 0;
        var desconocido = false;
        foreach (var e in _escaneo)
        {
            if (!e.Disponible) continue;
            if (e.Bytes > 0) total += e.Bytes;
            // Unavailable entries were skipped above, so they never count as marked even if their
            // id is in the set.
            if (!_marcadas.Contains(e.Id)) continue;
            n++;
            // El limpiador de Windows no dice cuánto libera con anticipación (no hay tamaño hasta después de correr):
            // no se le pone un número que se invente; se dice a buscarlo.
            if (e.Bytes > 0) marcado += e.Bytes;
            else desconocido = true;
        }
        _total.Text = Tx.T("limp.total", "Se pueden liberar {0}", Tamanos(total));
        _sub.Text = n > 0
            ? Tx.TN("limp.marcadas", n, "{0} cosa marcada", "{0} cosas marcadas") + ": " + Tamanos(marcado)
                + (desconocido ? " " + Tx.T("limp.mas", "y lo que libere Windows") : "")
            : Tx.T("limp.nada", "Marcá lo que quieras limpiar.");
        _botonLimpiar.IsEnabled = n > 0 && !_limpiando && !_buscando;
    }

    private async Task Limpiar()
    {
        if (_limpiando || _buscando) return;
        // A copy of the selection, so clicks during the awaits below do not change what is sent to
        // clean.
        var ids = _marcadas.ToList();
        if (ids.Count == 0) { Host.AvisoBreve(Tx.T("limp.nada", "Marcá lo que quieras limpiar.")); return; }
        _limpiando = true;
        _botonLimpiar.IsEnabled = false;
        InformeLimpieza informe;
        try
        {
            // Refusing admin rights or cancelling the confirmation returns early; the outer
            // finally still resets _limpiando and the summary.
            if (!await Comun.PedirAdmin(this, Tx, Sv, Tx.T("limp.admin", "Para limpiar hacen falta permisos de administrador."))) return;
            // La lista a confirmar muestra, por categoría, cuánto ocupa y su aviso.
            var detalle = ids.Select(id =>
            {
                var f = _filas[id];
                var e = De(id);
                // A missing entry or a negative size shows "Al limpiar" instead of a number.
                var tamano = e is { Bytes: >= 0 } ? Tamanos(e.Bytes) : Tx.T("limp.alimpiar", "Al limpiar");
                var aviso = Aviso(f.Cat);
                return Nombre(f.Cat) + "  —  " + (aviso.Length > 0 ? tamano + " · " + aviso : tamano);
            }).ToList();
            if (!await Comun.ConfirmarLista(this, Tx.T("limp.confirmar", "¿Limpiar ahora?"),
                    Tx.T("limp.confirmarmsj", "Se borra esto y no se puede deshacer. Lo que se está usando queda."), detalle,
                    Tx.T("limp.limpiarb", "Limpiar"), Tx.T("boton.cancelar", "Cancelar"))) return;

            // The block is released in the inner finally even when cleaning throws.
            Host.Bloquear(Tx.T("limp.limpiando", "Limpiando…"));
            try
            {
                var progreso = new Progress<EventoProgreso>(e =>
                {
                    // El id viene prefijado por limpiador («limp:», «papelera»…): quitarlo para buscar la
                    // categoría; si es de otro limpiador no está en la lista y se muestra el título que mandó.
                    var cat = Sv.Limpieza.Categorias.FirstOrDefault(c => e.Id == "limp:" + c.Id);
                    var nombre = cat is null ? e.Titulo : Nombre(cat);
                    // The percentage counts finished steps: with Total 4, N 1 gives 0 and N 4
                    // gives 75; a Total of 0 passes null.
                    Host.ActualizarBloqueo($"{e.N}/{e.Total} · {nombre}", e.Total > 0 ? 100.0 * (e.N - 1) / e.Total : null);
                });
                informe = await Sv.Limpieza.LimpiarConInformeAsync(ids, progreso);
            }
            finally
            {
                Host.Desbloquear();
            }
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions from cleaning, which
            // propagate after this point.
            _limpiando = false;
            ActualizarResumen();
        }
        // Only reached when cleaning finished, so informe is assigned; each result is a line, with
        // a warning when it failed.
        var fallos = 0;
        var lineas = new List<LineaResultado>();
        foreach (var r in informe.Resultados)
        {
            // Case-insensitive here, unlike the progress lookup; an unknown id is shown as the raw
            // id.
            var cat = Sv.Limpieza.Categorias.FirstOrDefault(c => string.Equals(c.Id, r.Id, StringComparison.OrdinalIgnoreCase));
            if (!r.Ok) fallos++;
            lineas.Add(new LineaResultado(
                (cat is null ? r.Id : Nombre(cat)) + ": " + Tamanos(r.Liberado),
                r.Detalle,
                r.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning));
        }
        _marcadas.Clear(); // lo borrado queda atrás: que «lo marcado» pese menos
        // When Ganado is set, Principal is shown as what the disk gained and the note adds the sum
        // of file sizes; otherwise Principal is shown as what was freed.
        var titulo = informe.Ganado is not null
            ? Tx.T("limp.listoganado", "Listo: el disco ganó {0}", Tamanos(informe.Principal))
            : Tx.T("limp.listo", "Listo: se liberaron {0}", Tamanos(informe.Principal));
        var nota = informe.Ganado is not null
            ? Tx.T("limp.notaganado", "Es lo que subió el espacio libre de tu unidad de Windows. Los números de cada línea suman el tamaño de los archivos borrados ({0}) y pueden no coincidir: el disco guarda de a bloques y puede estar comprimido.", Tamanos(informe.Sumado))
            : "";
        var detalleFinal = fallos > 0 ? Tx.T("res.parcial", "Listo, con algunos problemas") : "";
        // Only non-empty parts are joined with a space; the rescan that follows runs after this
        // dialog is closed.
        await Comun.Resultados(this, titulo, string.Join(" ", new[] { detalleFinal, nota }.Where(t => t.Length > 0)), lineas, Tx.T("boton.aceptar", "Aceptar"), null);
        // Volver a medir para mostrar lo que queda, sin recomendar marcas de nuevo.
        await Buscar(false);
    }
}
