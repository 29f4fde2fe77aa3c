/*
 * Lists catalog programs in collapsible categories, checks which ones are installed, and runs
 * winget install, upgrade or uninstall on the checked ones. A second panel lists programs with
 * newer versions, read from a stored update search. The constructor builds the layout, and
 * AlMostrar starts the first scan. Escanear fills _detec and _rutaWinget, then Repintar refreshes
 * the winget notice, every built row's status and the category headers. Rows are built per
 * category only when it opens or a search needs them. The _ocupado flag keeps Ejecutar,
 * InstalarWinget and ActualizarMarcados from overlapping, and each of them ends by adopting the
 * report's fresh detection state.
 */
using System.Globalization;
using System.Text;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Herramientas.Programas;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using static Bisturi.Pantallas.Base.Ui;

namespace Bisturi.Pantallas.Paginas.Herramientas;

/// <summary>Programas: se detecta qué está instalado contra winget; se elige y se instala de su fuente oficial.</summary>
public sealed class PaginaProgramas : PaginaBase
{
    /// <summary>Un índice de lo que se muestra por categoría, con sus filas armadas bajo demanda (al abrir o al buscar).</summary>
    private sealed class Cat
    {
        public required string Id { get; init; }
        public required string Titulo { get; init; }
        public required Expander Expander { get; init; }
        public required StackPanel Filas { get; init; }
        /// <summary>
        /// Programs of this category only, sorted by name with a culture-aware, case-insensitive
        /// comparison.
        /// </summary>
        public required IReadOnlyList<ProgramaCatalogo> Programas { get; init; }
        /// <summary>
        /// Set to true by ArmarFilas before it builds the rows; later calls see it and return, so
        /// rows are never added twice.
        /// </summary>
        public bool Armada { get; set; }
    }

    /// <summary>
    /// One built row; each is stored in _filas under its program id.
    /// </summary>
    private sealed class FilaProg
    {
        public required ProgramaCatalogo Programa { get; init; }
        /// <summary>Texto con lo que se busca: nombre + descripción + editor, sin acentos ni mayúsculas.</summary>
        public required string Texto { get; init; }
        /// <summary>
        /// The checkbox is the first child of this grid, and Ejecutar relies on that when it clears
        /// the checks.
        /// </summary>
        public required Grid Fila { get; init; }
        public required TextBlock Estado { get; init; }
    }

    /// <summary>
    /// Holder for the winget notice, emptied and refilled by each PintarWinget call.
    /// </summary>
    private readonly StackPanel _winget = new StackPanel { Spacing = 8 };
    /// <summary>
    /// Holder for the updates section, emptied and rebuilt by each PintarActualizaciones call.
    /// </summary>
    private readonly StackPanel _actPanel = new StackPanel { Spacing = 8 };
    /// <summary>Botón de volver a revisar, que va dentro del aviso de winget (el aviso se recrea en cada repintado).</summary>
    private readonly Button _botonRevisar;
    /// <summary>
    /// The notice that currently holds _botonRevisar as its action button; PintarWinget detaches
    /// the button before dropping it, because a XAML element can have only one parent.
    /// </summary>
    private InfoBar? _cartelWinget;
    /// <summary>
    /// Ids checked in the updates panel, compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _actSel = new(StringComparer.OrdinalIgnoreCase);
    private bool _buscandoAct;
    /// <summary>
    /// The stored search that was last painted; AlMostrar compares it by reference to decide
    /// whether to repaint.
    /// </summary>
    private BusquedaActualizaciones? _actPintada;
    /// <summary>
    /// Holds only rows already built, so categories never opened have no entries here.
    /// </summary>
    private readonly Dictionary<string, FilaProg> _filas = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Cat> _cats = new();
    /// <summary>
    /// Ids checked in the catalog list; a row's checkbox starts from this set when the row is
    /// built.
    /// </summary>
    private readonly HashSet<string> _sel = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock _seleccion;
    private readonly AutoSuggestBox _filtro;
    /// <summary>
    /// Filter text already passed through SinAcentos; an empty string means no filter.
    /// </summary>
    private string _texto = "";
    /// <summary>
    /// Null while no scan result exists, which makes rows and the notice show "reading". After a
    /// failed scan it holds an empty map and _escaneoFallo is set.
    /// </summary>
    private IReadOnlyDictionary<string, DeteccionPrograma>? _detec;
    /// <summary>
    /// Null when no winget was reported; it keeps the last reported value across a failed scan.
    /// </summary>
    private string? _rutaWinget;
    private bool _escaneando;
    /// <summary>
    /// Set while a winget action or the winget install runs; those methods return at once if it is
    /// already set.
    /// </summary>
    private bool _ocupado;
    private bool _escaneoFallo;

    public PaginaProgramas(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        // The updates card goes first, so it sits above the winget card and the categories.
        Cuerpo.Children.Add(TarjetaHero(_actPanel));

        _seleccion = Secundario("");
        _seleccion.VerticalAlignment = VerticalAlignment.Center;

        // Each button runs Ejecutar with the winget verb that the service receives.
        var acciones = Hilera(8,
            Boton("prog_desinstalar", Tx.T("prog.desinstalar", "Desinstalar"), () => Lanzar(() => Ejecutar("uninstall"), "Programas.Desinstalar")),
            Boton("prog_actualizar", Tx.T("prog.actualizar", "Actualizar"), () => Lanzar(() => Ejecutar("upgrade"), "Programas.Actualizar")),
            BotonPrincipal("prog_instalar", Tx.T("prog.instalar", "Instalar"), () => Lanzar(() => Ejecutar("install"), "Programas.Instalar")));

        // The selection text takes the remaining width and the buttons keep their natural size.
        var barra = new Grid { ColumnSpacing = 12 };
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barra.Children.Add(_seleccion);
        Grid.SetColumn(acciones, 1);
        barra.Children.Add(acciones);

        _filtro = Id(new AutoSuggestBox
        {
            PlaceholderText = Tx.T("prog.buscar", "Buscar un programa…"),
            QueryIcon = new SymbolIcon(Symbol.Find),
        }, "prog_filtro");
        AutomationProperties.SetName(_filtro, Tx.T("prog.buscar", "Buscar un programa…"));
        _filtro.TextChanged += (s, a) =>
        {
            // Only typing by the user re-filters; programmatic text changes are ignored.
            if (a.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            _texto = SinAcentos(s.Text);
            AplicarFiltro();
        };

        // Built once and reused, because PintarWinget places this same button in every notice it
        // creates.
        _botonRevisar = Boton("prog_escanear", Tx.T("prog.reescanear", "Volver a revisar"), () => Lanzar(Escanear, "Programas.Escanear"));

        Cuerpo.Children.Add(Tarjeta(Pila(12, _winget, barra, _filtro)));

        // The categories are appended after the card, so they appear below it. Because _detec is
        // still null here, the headers show totals only and the notice says it is checking.
        ArmarCategorias();
        ActualizarSeleccion();
        PintarWinget();
        PintarActualizaciones();
    }

    public override void AlMostrar()
    {
        // The scan starts automatically only while no result exists. A failed scan leaves an empty
        // map rather than null, so a retry needs the «Volver a revisar» button.
        if (_detec == null && !_escaneando) Lanzar(Escanear, "Programas.Escanear");
        // Repaints the updates panel only when the stored search object differs from the one last
        // painted.
        if (!ReferenceEquals(Sv.ProgramasActualizar.Guardada, _actPintada)) PintarActualizaciones();
    }

    /// <summary>Nombre, descripción y nota del idioma activo.</summary>
    private string Nombre(ProgramaCatalogo p) => p.Nombre;
    /// <summary>
    /// Description and note come from the program's data nodes through the active language; an
    /// empty result is dropped when the row text is joined.
    /// </summary>
    private string Desc(ProgramaCatalogo p) => Tx.DeIdioma(p.Datos.Nodo("descripcion"));
    private string Aviso(ProgramaCatalogo p) => Tx.DeIdioma(p.Datos.Nodo("aviso"));

    /// <summary>El texto del filtro va sin acentos y en minúscula, para que buscar "musica" también encuentre "Música".</summary>
    private static string SinAcentos(string? t) => (t ?? "").Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
        .Aggregate(new System.Text.StringBuilder(), (b, c) => b.Append(c)).ToString().ToLowerInvariant();

    /// <summary>Un expander por categoría, cerrado: arrancan todos cerrados y abren solo al tocar el de la categoría.</summary>
    private void ArmarCategorias()
    {
        // Solo se guarda de cada categoria el índice de sus programas (ordenado): las filas se hacen cuando se abre,
        // así arrancar no crea miles de checkboxes de una.
        foreach (var (id, cat) in Sv.Programas.Catalogo.Categorias)
        {
            // Programs are grouped by matching their Categoria against the category id.
            var lista = Sv.Programas.Catalogo.Programas.Where(p => p.Categoria == id)
                .OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
            // A category with no programs gets no expander and no entry in _cats.
            if (lista.Count == 0) continue;
            var filas = new StackPanel { Spacing = 0 };
            // The automation id is derived from the category id.
            var exp = Id(new Expander { Header = Tx.DeIdioma(cat), Content = filas, IsExpanded = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch }, "prog_cat_" + Comun.IdAuto(id));
            var c = new Cat { Id = id, Titulo = Tx.DeIdioma(cat), Expander = exp, Filas = filas, Programas = lista };
            // The first expansion builds the rows; later expansions hit the Armada guard.
            exp.Expanding += (_, _) => ArmarFilas(c);
            _cats.Add(c);
            Cuerpo.Children.Add(exp);
        }
        // The headers are set right away, showing only totals because no detection exists yet.
        ActualizarEncabezados();
    }

    /// <summary>Arma, por única vez, las filas de una categoría (después de abierta o al buscar).</summary>
    private void ArmarFilas(Cat c)
    {
        // Guard that keeps a category's rows from being built twice, whether the build came from
        // opening it or from a search.
        if (c.Armada) return;
        c.Armada = true;
        foreach (var p in c.Programas)
        {
            // IsChecked is set in the initializer before the handlers are attached, so it raises
            // no Checked event.
            var check = new CheckBox { IsChecked = _sel.Contains(p.Id), MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            Id(check, "prog_" + Comun.IdAuto(p.Id));
            AutomationProperties.SetName(check, p.Nombre);
            // These handlers keep _sel and the selection count in step with the checkbox.
            check.Checked += (_, _) => { _sel.Add(p.Id); ActualizarSeleccion(); };
            check.Unchecked += (_, _) => { _sel.Remove(p.Id); ActualizarSeleccion(); };
            // Joins description and note with " · " and skips whichever is empty; with only a
            // description, no separator appears.
            var desc = string.Join(" · ", new[] { Desc(p), Aviso(p) }.Where(x => x.Length > 0));
            var texto = Comun.TituloYExplicacion(p.Nombre, desc);
            var estado = Secundario(Tx.T("estado.cargando", "Leyendo…"));
            estado.TextAlignment = TextAlignment.Right;
            var derecha = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 110 };
            // Programs whose data has "foss" set get a "Libre" label above the status.
            if (p.Datos.Bool("foss", false)) derecha.Children.Add(new TextBlock { Text = Tx.T("prog.libre", "Libre"), Style = Estilo("TextoAcento"), TextAlignment = TextAlignment.Right });
            derecha.Children.Add(estado);
            var fila = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fila.Children.Add(check);
            Grid.SetColumn(texto, 1); fila.Children.Add(texto);
            Grid.SetColumn(derecha, 2); fila.Children.Add(derecha);

            // Search text covers name, description and publisher, but not the note. It is
            // normalized the same way as the filter so that Contains can compare them directly.
            var f = new FilaProg { Programa = p, Fila = fila, Estado = estado,
                Texto = SinAcentos($"{p.Nombre} {Desc(p)} {p.Editor}") };
            _filas[p.Id] = f;
            // Shows the current scan state right away, even though the row was built after the
            // scan.
            PonerEstado(f);
            // Rows built while a filter is active start out hidden or shown to match it.
            fila.Visibility = _texto.Length == 0 || f.Texto.Contains(_texto) ? Visibility.Visible : Visibility.Collapsed;
            c.Filas.Children.Add(fila);
        }
    }

    private void PonerEstado(FilaProg f)
    {
        // Checks run in this order: no data yet, then a failed scan, then installed, then not
        // installed.
        if (_detec == null) { f.Estado.Text = Tx.T("estado.cargando", "Leyendo…"); f.Estado.Style = Estilo("TextoSecundario"); return; }
        if (_escaneoFallo)
        {
            f.Estado.Text = Tx.T("prog.sinleer", "No se pudo revisar");
            f.Estado.Style = Estilo("TextoSecundario");
            return;
        }
        // Example: an installed program with version "2.1" shows "Instalado 2.1"; with an empty
        // version it shows "Instalado".
        if (_detec.TryGetValue(f.Programa.Id, out var d) && d.Instalado)
        { f.Estado.Text = string.IsNullOrEmpty(d.Version) ? Tx.T("prog.instalado", "Instalado") : Tx.T("prog.instaladov", "Instalado {0}", d.Version); f.Estado.Style = Estilo("TextoExito"); return; }
        f.Estado.Text = Tx.T("prog.noinstalado", "No instalado"); f.Estado.Style = Estilo("TextoSecundario");
    }

    /// <summary>Encabezado de cada sección con su conteo: "Audio y video  ·  34". Con el detectado: "acá/total".</summary>
    private void ActualizarEncabezados()
    {
        foreach (var c in _cats)
        {
            int inst;
            // A value of -1 marks "no detection yet", so the header shows only the total.
            if (_detec == null) inst = -1;
            else inst = c.Programas.Count(p => _detec.TryGetValue(p.Id, out var d) && d.Instalado);
            // Example: 34 programs with 5 installed gives "Audio y video  ·  5/34". After a failed
            // scan the map is empty, so the header reads 0/34.
            c.Expander.Header = inst < 0
                ? $"{c.Titulo}  ·  {c.Programas.Count}"
                : $"{c.Titulo}  ·  {inst}/{c.Programas.Count}";
        }
    }

    /// <summary>Con texto, arma las filas de todas las secciones, esconde las que no coinciden y abre solo las secciones
    /// con coincidencias; sin texto, vuelve a mostrar todo.</summary>
    private void AplicarFiltro()
    {
        foreach (var c in _cats)
        {
            // With no filter, only rows already built need resetting, since unbuilt categories
            // have no rows yet. Expanders opened by an earlier search stay open.
            if (_texto.Length == 0)
            {
                foreach (var f in _filas.Values.Where(x => x.Programa.Categoria == c.Id)) f.Fila.Visibility = Visibility.Visible;
                c.Expander.Visibility = Visibility.Visible;
                continue;
            }
            // A search builds the rows of every category so that all programs can be matched.
            ArmarFilas(c);
            int coincidencias = 0;
            foreach (var p in c.Programas)
            {
                var f = _filas[p.Id];
                // The match is an ordinal substring test on text normalized on both sides.
                bool cumple = f.Texto.Contains(_texto);
                f.Fila.Visibility = cumple ? Visibility.Visible : Visibility.Collapsed;
                if (cumple) coincidencias++;
            }
            c.Expander.Visibility = coincidencias > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Opens the categories with matches and closes the rest. ArmarFilas has already run,
            // so an expansion triggered here adds no rows.
            c.Expander.IsExpanded = coincidencias > 0;
        }
    }

    private void ActualizarSeleccion()
    {
        // Tx.TN picks the singular or the plural text from the count.
        _seleccion.Text = _sel.Count == 0 ? Tx.T("prog.ningunsel", "Marcá los programas y elegí qué hacer.")
            : Tx.TN("prog.sel", _sel.Count, "{0} programa seleccionado", "{0} programas seleccionados");
    }

    // --- escaneo y acciones ---

    private async Task Escanear()
    {
        // A second call made during a scan does nothing.
        if (_escaneando) return;
        _escaneando = true;
        // Clearing _detec before painting makes the notice and every row show the
        // "checking/reading" state while the scan runs.
        _detec = null;
        _escaneoFallo = false;
        PintarWinget();
        foreach (var f in _filas.Values) PonerEstado(f);
        try
        {
            // Un fallo acá deja un mapa vacío marcado como fallido: se avisa, en vez de mostrar todo como "no instalado"
            // en silencio, y se puede reintentar con «Volver a revisar».
            var inf = await Sv.Programas.EscanearAsync(CancellationToken.None);
            _rutaWinget = inf.Winget;
            _detec = inf.Estado;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Programas.Escanear", ex);
            // An empty map together with the failure flag makes rows show "could not check"
            // instead of "not installed".
            _detec = new Dictionary<string, DeteccionPrograma>();
            _escaneoFallo = true;
        }
        finally { _escaneando = false; }
        Repintar();
    }

    private void Repintar()
    {
        // Refreshes the notice, every built row's status and the headers from the current _detec
        // and _escaneoFallo.
        PintarWinget();
        foreach (var f in _filas.Values) PonerEstado(f);
        ActualizarEncabezados();
    }

    private void PintarWinget()
    {
        // Detaches the shared button from the old notice so it can be placed in the new one.
        if (_cartelWinget != null) { _cartelWinget.ActionButton = null; _cartelWinget = null; }
        _winget.Children.Clear();
        // While scanning, only a text line is shown, with no rescan button.
        if (_detec == null) { _winget.Children.Add(Secundario(Tx.T("prog.revisando", "Revisando qué tenés instalado…"))); return; }
        if (_escaneoFallo)
        {
            _cartelWinget = Ui.Aviso("", Tx.T("prog.escaneofallo",
                "No se pudo revisar qué tenés instalado. Tocá «Volver a revisar»; mientras tanto no sé qué programas están instalados."),
                InfoBarSeverity.Warning, false);
        }
        else if (_rutaWinget != null)
        {
            _cartelWinget = Ui.Aviso("", Tx.T("prog.wingetok", "winget está instalado: los programas se bajan de su fuente oficial."),
                InfoBarSeverity.Success, false);
        }
        else
        {
            _cartelWinget = Ui.Aviso("", Tx.T("prog.sinwinget",
                "winget no está instalado (en Windows LTSC no viene). Bisturí lo puede instalar desde el sitio oficial de Microsoft."),
                InfoBarSeverity.Warning, false);
        }
        // Every notice, whichever kind it is, carries the rescan button.
        _cartelWinget.ActionButton = _botonRevisar;
        _winget.Children.Add(_cartelWinget);
        // The install-winget button appears whenever no winget path is known, including after a
        // failed first scan.
        if (_rutaWinget == null)
            _winget.Children.Add(BotonPrincipal("prog_winget", Tx.T("prog.instalarwinget", "Instalar winget"), () => Lanzar(InstalarWinget, "Programas.InstalarWinget")));
    }

    private async Task InstalarWinget()
    {
        // Skips when another action holds the busy flag.
        if (_ocupado) return;
        _ocupado = true;
        try
        {
            // Cancelling returns from the method, so the finally clears _ocupado and no rescan
            // runs.
            if (!await Dialogos.Confirmar(this, Tx.T("prog.instalarwinget", "Instalar winget"),
                Tx.T("prog.wingetmsj", "Se baja App Installer del release oficial de Microsoft en GitHub, se verifica que esté firmado por Microsoft y se instala. Hace falta internet."),
                Tx.T("prog.instalar", "Instalar"))) return;
            // The UI stays blocked while the download runs. Progress strings replace the blocking
            // text, and Desbloquear runs even when the install throws.
            Host.Bloquear(Tx.T("prog.instalandowinget", "Instalando winget…"));
            try
            {
                var prog = new Progress<string>(t => Host.ActualizarBloqueo(t));
                await Sv.Programas.InstalarWingetAsync(prog, CancellationToken.None);
            }
            finally { Host.Desbloquear(); }
        }
        finally { _ocupado = false; }
        // The rescan runs only after a completed install, so the notice can show whether winget is
        // now found. An exception from the install leaves the method before this line.
        await Escanear();
    }

    private async Task Ejecutar(string accion)
    {
        if (_ocupado) return;
        // Takes a snapshot of the selection, so checks changed during the dialogs do not alter
        // this run.
        var ids = _sel.ToList();
        // An empty selection is reported before the busy flag is taken.
        if (ids.Count == 0) { Host.AvisoBreve(Tx.T("prog.ningunsel", "Marcá los programas y elegí qué hacer.")); return; }
        _ocupado = true;
        InformeProgramas informe;
        try
        {
            // Each early return below leaves through the finally, which clears _ocupado.
            if (!await Comun.PedirAdmin(this, Tx, Sv)) return;
            if (_rutaWinget == null)
            {
                await Dialogos.Avisar(this, Tx.T("prog.faltawinget", "Falta winget"), Tx.T("prog.sinwinget", "winget no está instalado (en Windows LTSC no viene). Bisturí lo puede instalar desde el sitio oficial de Microsoft."));
                return;
            }
            // Names for the confirmation list come from the catalog; an id not found there is
            // shown as is.
            var nombres = ids.Select(i => Sv.Programas.Catalogo.Programas.FirstOrDefault(p => p.Id == i)?.Nombre ?? i).ToList();
            // Any verb other than install or upgrade gets the uninstall title.
            string titulo = accion switch
            { "install" => Tx.TN("prog.confinstalar", ids.Count, "¿Instalar {0} programa?", "¿Instalar {0} programas?"),
              "upgrade" => Tx.TN("prog.confactualizar", ids.Count, "¿Actualizar {0} programa?", "¿Actualizar {0} programas?"),
              _ => Tx.TN("prog.confdesinstalar", ids.Count, "¿Desinstalar {0} programa?", "¿Desinstalar {0} programas?") };
            string msj = accion == "uninstall"
                ? Tx.T("prog.confdesmsj", "Se desinstalan con winget. Pueden perderse los datos propios de cada programa (configuración, partidas guardadas, bases de datos). Esto no lo deshace Bisturí: para volver, hay que instalarlo de nuevo.")
                : Tx.T("prog.confmsj", "Se bajan de su fuente oficial con winget (hace falta internet). Esto no lo deshace Bisturí: se desinstala o se vuelve a instalar como cualquier programa.");
            if (!await Comun.ConfirmarLista(this, titulo, msj, nombres,
                accion == "uninstall" ? Tx.T("prog.desinstalar", "Desinstalar") : Tx.T("prog.seguir", "Seguir"), Tx.T("boton.cancelar", "Cancelar"))) return;

            Host.Bloquear(Tx.T("prog.trabajando", "Trabajando con winget… (puede tardar)"));
            try
            {
                // N is treated as the item now in progress. Example: N=3, Total=4 gives
                // 100*(3-1)/4 = 50%, meaning two items are done. With Total 0 the percentage is
                // null.
                var prog = new Progress<EventoProgreso>(ev => Host.ActualizarBloqueo($"{ev.N}/{ev.Total} · {ev.Titulo}",
                    ev.Total > 0 ? 100.0 * (ev.N - 1) / ev.Total : null));
                // The returned report carries both the per-program results and a fresh detection
                // state.
                informe = await Sv.Programas.EjecutarAsync(accion, ids, prog, CancellationToken.None);
            }
            finally { Host.Desbloquear(); }
        }
        finally { _ocupado = false; }

        // Reached only when the action ran, so informe is always assigned here. The report's state
        // replaces the scan result and clears any earlier failure.
        _rutaWinget = informe.Winget;
        _detec = informe.Estado;
        _escaneoFallo = false;
        _sel.Clear();
        // Unchecking each built row raises Unchecked, which removes the id from the already
        // cleared _sel and refreshes the count.
        foreach (var f in _filas.Values) ((CheckBox)f.Fila.Children[0]).IsChecked = false;
        ActualizarSeleccion();
        Repintar();

        // One result line per program, green for success and red for failure.
        var lineas = informe.Resultados.Select(r => new LineaResultado(r.Nombre + ": " + r.Texto, "",
            r.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Error)).ToList();
        int fallas = informe.Resultados.Count(r => !r.Ok);
        // The title switches to the partial-success text as soon as any single program failed.
        await Comun.Resultados(this, fallas > 0 ? Tx.T("res.parcial", "Listo, con algunos problemas") : Tx.T("res.listo", "Listo"), "", lineas,
            Tx.T("boton.aceptar", "Aceptar"));
    }

    private void PintarActualizaciones()
    {
        _actPanel.Children.Clear();
        var b = Sv.ProgramasActualizar.Guardada;
        // Records which stored search is on screen, for the comparison in AlMostrar.
        _actPintada = b;
        var buscar = Boton("act_buscar", b == null ? Tx.T("actprog.buscar", "Buscar actualizaciones") : Tx.T("actprog.rebuscar", "Volver a buscar"),
            () => Lanzar(BuscarActualizaciones, "Programas.BuscarAct"));
        // Enabled state is fixed at paint time from the search and busy flags.
        buscar.IsEnabled = !_buscandoAct && !_ocupado;
        var fila = new Grid { ColumnSpacing = 12 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tit = Fuerte(Tx.T("actprog.titulo", "Actualizaciones de programas")); tit.VerticalAlignment = VerticalAlignment.Center;
        fila.Children.Add(tit);
        Grid.SetColumn(buscar, 1);
        fila.Children.Add(buscar);
        _actPanel.Children.Add(fila);

        // States are checked in order: searching, nothing stored, failed search, nothing to
        // update, then the list.
        if (_buscandoAct)
        {
            _actPanel.Children.Add(new ProgressBar { IsIndeterminate = true });
            _actPanel.Children.Add(Secundario(Tx.T("actprog.buscando", "Buscando versiones nuevas con winget… (puede tardar un minuto)")));
            return;
        }
        if (b == null)
        {
            _actPanel.Children.Add(Secundario(Tx.T("actprog.intro", "Fijate si tus programas tienen una versión nueva. Bisturí se lo pregunta a winget (hace falta internet) y no cambia nada hasta que se lo pidas.")));
            return;
        }
        if (!b.Ok)
        {
            // A search that failed for lack of winget shows the install hint; other failures show
            // the stored error text.
            string msj = b.SinWinget ? Tx.T("prog.sinwinget", "winget no está instalado (en Windows LTSC no viene). Bisturí lo puede instalar desde el sitio oficial de Microsoft.")
                : Tx.T("actprog.error", "No se pudo buscar actualizaciones: {0}", b.Error);
            _actPanel.Children.Add(Ui.Aviso("", msj, InfoBarSeverity.Warning, false));
            return;
        }
        if (b.Programas.Count == 0) { _actPanel.Children.Add(Comun.Estado(Tx.T("actprog.aldia", "Todos tus programas están al día."), "ok")); return; }

        // Lo que quedaba del marcado de una tanda anterior (ya actualizada) se descarta: si no, reintentar arrancaria a tildado con los sobrantes.
        var vigentes = b.Programas.Where(p => !p.Truncado).Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Drops ids that are no longer in the current list or are truncated.
        _actSel.IntersectWith(vigentes);

        _actPanel.Children.Add(Comun.Estado(Tx.TN("actprog.n", b.Programas.Count, "{0} programa tiene versión nueva", "{0} programas tienen versión nueva"), "aviso"));
        _actPanel.Children.Add(Secundario(Tx.T("actprog.cerrar", "Conviene cerrar los programas que estén abiertos antes de actualizar: si uno está en uso, la actualización puede fallar.")));

        var textoSel = Secundario(""); textoSel.VerticalAlignment = VerticalAlignment.Center;
        // Local function that captures this paint's textoSel; the checkbox handlers call it to
        // refresh the count.
        void ConteoSel() => textoSel.Text = _actSel.Count == 0 ? Tx.T("actprog.ningunmarcado", "No hay ninguno marcado.")
            : Tx.TN("actprog.sel", _actSel.Count, "{0} marcado", "{0} marcados");

        foreach (var x in b.Programas)
        {
            var check = new CheckBox { MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            Id(check, "act_" + Comun.IdAuto(x.Id));
            AutomationProperties.SetName(check, x.Nombre);
            // A truncated entry gets no check and no handlers, so its id never enters _actSel.
            if (x.Truncado)
            {
                // winget partio el nombre y ya no se puede decir de cual era: se muestra igual (sirve para saber que app hace
                // falta tener) pero con la casilla deshabilitada, porque no se lo puede pasar a la actualizacion.
                check.IsEnabled = false;
            }
            else
            {
                // Every selectable entry starts checked, so after painting _actSel holds every
                // non-truncated id.
                check.IsChecked = true;
                _actSel.Add(x.Id);
                // Handlers are attached after the initial check is set, so setting it raises no
                // event.
                check.Checked += (_, _) => { _actSel.Add(x.Id); ConteoSel(); };
                check.Unchecked += (_, _) => { _actSel.Remove(x.Id); ConteoSel(); };
            }
            var texto = Comun.TituloYExplicacion(x.Nombre, x.Truncado
                ? Tx.T("actprog.cortado", "No se puede actualizar desde acá: winget cortó el nombre del paquete.")
                : x.Id);
            // Shows installed version → available version.
            var versiones = Secundario(Tx.T("actprog.versiones", "{0} → {1}", x.Version, x.Disponible));
            versiones.VerticalAlignment = VerticalAlignment.Center;
            var filaPrograma = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
            filaPrograma.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filaPrograma.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filaPrograma.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filaPrograma.Children.Add(check);
            Grid.SetColumn(texto, 1); filaPrograma.Children.Add(texto);
            Grid.SetColumn(versiones, 2); filaPrograma.Children.Add(versiones);
            _actPanel.Children.Add(filaPrograma);
        }
        // Sets the count text once after all rows exist.
        ConteoSel();

        // This button runs the update on the checked entries through ActualizarMarcados.
        var actualizar = BotonPrincipal("act_actualizar", Tx.T("actprog.actualizar", "Actualizar los marcados"), () => Lanzar(ActualizarMarcados, "Programas.ActualizarMarcados"));
        var pie = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 6, 0, 0) };
        pie.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pie.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pie.Children.Add(textoSel);
        Grid.SetColumn(actualizar, 1);
        pie.Children.Add(actualizar);
        _actPanel.Children.Add(pie);
    }

    private async Task BuscarActualizaciones()
    {
        if (_buscandoAct) return;
        // The first paint shows the indeterminate bar and disables the search button.
        _buscandoAct = true;
        PintarActualizaciones();
        try
        {
            // The repaint afterwards reads the result back through Guardada.
            await Sv.ProgramasActualizar.BuscarAsync();
        }
        // Ante un error esperable se guarda una búsqueda fallida en vez de quedarse en "buscando…".
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Programas.BuscarAct", ex);
            // The failed record has Ok false and SinWinget false, a translated message, no
            // programs, and an invariant round-trip ("o") timestamp.
            Sv.ProgramasActualizar.Guardar(new BusquedaActualizaciones(false, false,
                Bisturi.Nucleo.Interfaz.MensajesError.Traducir(ex, Tx),
                Array.Empty<ProgramaViejo>(), DateTimeOffset.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture)));
        }
        finally { _buscandoAct = false; }
        PintarActualizaciones();
    }

    private async Task ActualizarMarcados()
    {
        if (_ocupado) return;
        var b = Sv.ProgramasActualizar.Guardada;
        if (b == null) return;
        // Keeps the stored list's order and excludes truncated entries even if their ids were
        // somehow present.
        var items = b.Programas.Where(p => _actSel.Contains(p.Id) && !p.Truncado).ToList();
        if (items.Count == 0) { Host.AvisoBreve(Tx.T("actprog.ningunmarcado", "No hay ninguno marcado.")); return; }
        _ocupado = true;
        InformeActualizacion informe;
        try
        {
            // Each early return leaves through the finally that clears _ocupado.
            if (!await Comun.PedirAdmin(this, Tx, Sv)) return;
            if (!await Comun.ConfirmarLista(this, Tx.TN("actprog.confirmar", items.Count, "¿Actualizar {0} programa?", "¿Actualizar {0} programas?"),
                Tx.T("actprog.confmsj", "Se bajan de su fuente oficial con winget, uno por uno. Cerrá antes los que tengas abiertos. Esto no lo deshace Bisturí."),
                items.Select(i => $"{i.Nombre}  ({i.Version} → {i.Disponible})"), Tx.T("prog.seguir", "Seguir"), Tx.T("boton.cancelar", "Cancelar"))) return;
            Host.Bloquear(Tx.T("actprog.trabajando", "Actualizando programas con winget… (puede tardar)"));
            try
            {
                var prog = new Progress<EventoProgreso>(ev => Host.ActualizarBloqueo($"{ev.N}/{ev.Total} · {ev.Titulo}",
                    ev.Total > 0 ? 100.0 * (ev.N - 1) / ev.Total : null));
                // The report returns per-program results plus a fresh detection state for the
                // catalog rows.
                informe = await Sv.ProgramasActualizar.ActualizarAsync(items, prog, CancellationToken.None);
            }
            finally { Host.Desbloquear(); }
        }
        finally { _ocupado = false; }
        // Adopts the report's detection state, as Ejecutar does, so catalog rows reflect the
        // updates without a separate scan.
        _rutaWinget = informe.Winget;
        _detec = informe.Estado;
        _escaneoFallo = false;
        // Clearing the set before repainting means the panel's checks come only from the rows
        // built by the repaint.
        _actSel.Clear();
        Repintar();
        // The updates panel is rebuilt from whatever search the service now holds as Guardada.
        PintarActualizaciones();
        var lineas = informe.Resultados.Select(x => new LineaResultado(x.Nombre + ": " + x.Texto, "",
            x.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Error)).ToList();
        int fallas = informe.Resultados.Count(x => !x.Ok);
        // Adds the restart note when any single result asks for a reboot.
        string abajo = informe.Resultados.Any(x => x.Reinicio) ? Tx.T("actprog.reinicio", "Algunos programas piden reiniciar la PC para terminar.") : "";
        await Comun.Resultados(this, fallas > 0 ? Tx.T("res.parcial", "Listo, con algunos problemas") : Tx.T("res.listo", "Listo"), abajo, lineas,
            Tx.T("boton.aceptar", "Aceptar"));
    }

    /// <summary>Nombre del catálogo para un id de programa, o el mismo id si no está en el catálogo.</summary>
    private string NombreDe(string i) => Sv.Programas.Catalogo.Programas.FirstOrDefault(p => p.Id == i)?.Nombre ?? i;

    /// <summary>
    /// Same progress formula as the inline lambdas: for N=2 of Total=5 it reports 20%, and for
    /// Total 0 it reports null.
    /// </summary>
    private void ReportarProgreso(EventoProgreso ev) => Host.ActualizarBloqueo($"{ev.N}/{ev.Total} · {ev.Titulo}",
        ev.Total > 0 ? 100.0 * (ev.N - 1) / ev.Total : null);
}
