using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Paginas;
namespace Bisturi.Pantallas.Base;
/// <summary>
/// El hub: una página "padre" y, debajo, una barra de pestañas que cambian entre sus páginas "hijas".
///
///  - La cabecera (título + descripción) y la barra de pestañas quedan arriba, fijas, fuera de la zona con scroll.
///  - Debajo, con scroll, el contenido de la pestaña activa.
/// </summary>
public sealed class PaginaHub : PaginaBase, IPaginaConFilas, IPaginaConSecciones
{
    private readonly List<PaginaApp> _subpaginas;
    /// <summary>
    /// Both ids and tab lookups ignore case, so "Red" and "red" name the same built page.
    /// </summary>
    private readonly Dictionary<string, PaginaBase> _creadas = new(StringComparer.OrdinalIgnoreCase);
    private readonly SelectorBar _barra = new();
    private readonly ContentPresenter _contenedor = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    private readonly ScrollViewer _scroll;
    private PaginaBase? _activa;
    private string _idActiva = "";
    private bool _visible;

    /// <summary>
    /// Cada una de <paramref name="subpaginas"/> es una pestaña, en el mismo orden.
    /// </summary>
    public PaginaHub(IHost host, PaginaApp cabecera, IReadOnlyList<PaginaApp> subpaginas) : base(host, cabecera)
    {
        _subpaginas = subpaginas.ToList();
        Ui.Id(_barra, "HubTabs-" + cabecera.Id);
        // Una pestaña por cada subpágina. Tag lleva el id de la subpágina; el selector guarda la pestaña elegida en
        // SelectedItem y, cada vez que cambia, se muestra la subpágina correspondiente.
        foreach (var sp in _subpaginas)
        {
            var item = new SelectorBarItem { Text = sp.Titulo, Tag = sp.Id };
            Ui.Id(item, "Tab-" + sp.Id);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(item, sp.Titulo);
            _barra.Items.Add(item);
        }
        _barra.SelectionChanged += (_, _) =>
        {
            // Any item whose Tag is not a string is ignored, so it never changes the content.
            if (_barra.SelectedItem is SelectorBarItem elegido && elegido.Tag is string id)
                MostrarSubpagina(id);
        };

        var tope = new StackPanel
        {
            Spacing = 8,
            Padding = new Thickness(32, 20, 32, 10),
            MaxWidth = 1080,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        tope.Children.Add(Ui.Titulo(cabecera.Titulo));
        if (cabecera.Descripcion.Length > 0)
            tope.Children.Add(Ui.Secundario(cabecera.Descripcion));
        tope.Children.Add(Ui.BarraPestanas(_barra));

        var cuerpoScroll = new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(32, 6, 32, 36),
            MaxWidth = 1080,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        cuerpoScroll.Children.Add(_contenedor);
        _scroll = new ScrollViewer
        {
            Content = cuerpoScroll,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });          // cabecera
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });   // contenido
        grid.Children.Add(tope);
        Grid.SetRow(_scroll, 1);
        grid.Children.Add(_scroll);
        Content = grid;

        SizeChanged += (_, a) =>
        {
            double margen = Disposicion.MargenPagina(a.NewSize.Width);
            // The header and the body share one margin. Only the header's padding is compared, and
            // both are updated together.
            if (Math.Abs(tope.Padding.Left - margen) > 0.5)
            {
                tope.Padding = new Thickness(margen, 20, margen, 10);
                cuerpoScroll.Padding = new Thickness(margen, 6, margen, 36);
            }
        };

        // Página 0 por defecto. El SelectionChanged de arriba dispara MostrarSubpagina.
        // Si la barra está vacía queda el contenedor en blanco.
        if (_barra.Items.Count > 0)
            _barra.SelectedItem = _barra.Items[0];
    }

    /// <summary>Qué subpágina está activa.</summary>
    public string SubpaginaActiva => _idActiva;

    /// <summary>
    /// Selecciona la pestaña de una subpágina, si la tiene, y lleva el scroll arriba.
    /// </summary>
    public bool SeleccionarPestana(string idSubpagina)
    {
        var item = _barra.Items.OfType<SelectorBarItem>()
            .FirstOrDefault(i => i.Tag is string t && t.Equals(idSubpagina, StringComparison.OrdinalIgnoreCase));
        if (item == null) return false;
        // Reselecting the same item does not raise SelectionChanged. In that case the page is
        // shown directly, but only if it is not already active.
        if (!ReferenceEquals(_barra.SelectedItem, item)) _barra.SelectedItem = item;
        else if (_idActiva != idSubpagina) MostrarSubpagina(idSubpagina);
        // The scroll is reset even when the tab does not change, so jumping to a row or section
        // starts from the top.
        _scroll.ChangeView(null, 0, null, true);
        return true;
    }

    /// <summary>Cambia la pestaña activa.</summary>
    private void MostrarSubpagina(string id)
    {
        var subpagina = _subpaginas.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (subpagina == null) return;
        // Cambio de pestaña dentro del hub: avisa la que se va.
        if (_visible) _activa?.AlOcultar();
        // Each tab is built at most once and then reused, keeping its state. A tab that failed
        // also stays cached with its error notice, so the build is not retried.
        if (!_creadas.TryGetValue(subpagina.Id, out var pagina))
        {
            // Si la subpágina no se puede armar, queda la falla en el registro y en su lugar se muestra un cartel
            // con el mensaje.
            try { pagina = FabricaPaginas.Crear(Host, subpagina); pagina.Embeber(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                ErroresApp.Registrar(Sv.Sesion.Rutas, "Armar pestaña " + subpagina.Id, e);
                pagina = new PaginaErrorTab(Host, subpagina, Tx.T("pagina.error", "Esta sección no se pudo mostrar: {0}", MensajesError.Traducir(e, Tx)));
                pagina.Embeber();
            }
            // The key is the registered subpage id, not the id that came in, since case can differ
            // between them.
            _creadas[subpagina.Id] = pagina;
        }
        _activa = pagina;
        _idActiva = subpagina.Id;
        _contenedor.Content = pagina;
        // Al cambiar de pestaña arranca arriba: si no, queda el scroll de la pestaña de antes y el
        // título de la nueva se ve recortado.
        _scroll.ChangeView(null, 0, null, true);
        // Si el hub ya es visible, arranco la nueva pestaña. Si todavía no lo es, espero a AlMostrar.
        if (_visible)
            try { pagina.AlMostrar(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { ErroresApp.Registrar(Sv.Sesion.Rutas, "Mostrar pestaña " + subpagina.Id, e); }
    }

    public override void AlMostrar()
    {
        // This is set before MostrarSubpagina, so a tab opened from here receives its AlMostrar.
        _visible = true;
        // Página 0 por defecto.
        if (_activa == null && _subpaginas.Count > 0)
            MostrarSubpagina(_subpaginas[0].Id);
        else if (_activa != null)
            try { _activa.AlMostrar(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { ErroresApp.Registrar(Sv.Sesion.Rutas, "Mostrar hub " + Pagina.Id, e); }
    }

    public override void AlOcultar()
    {
        _visible = false;
        // Unlike AlMostrar, an exception from the tab here is not caught and reaches whoever hid
        // the hub.
        _activa?.AlOcultar();
    }

    public bool IrAFila(string idAjuste)
    {
        // Si la fila está en una pestaña del hub, la abre; después delega en la pestaña activa.
        var vi = Sv.Estado.Vista(idAjuste);
        // If the setting belongs to a page outside this hub, the tab is left as it is and the row
        // is looked for in the current tab.
        if (vi != null && _subpaginas.Any(s => s.Id.Equals(vi.Pagina, StringComparison.OrdinalIgnoreCase))) SeleccionarPestana(vi.Pagina);
        // This returns false when the active tab does not support rows, for example the error
        // notice page.
        return _activa is IPaginaConFilas p && p.IrAFila(idAjuste);
    }

    public bool AplicarFiltro(FiltroEstado filtro)
        => _activa is IPaginaConFilas p && p.AplicarFiltro(filtro);

    public bool IrASeccion(string idSeccion)
        => _activa is IPaginaConSecciones p && p.IrASeccion(idSeccion);

    /// <summary>La subpágina que muestra el mensaje cuando no pudo armarse.</summary>
    private sealed class PaginaErrorTab : PaginaBase
    {
        public PaginaErrorTab(IHost host, PaginaApp pagina, string mensaje) : base(host, pagina)
        { Cuerpo.Children.Add(Ui.Aviso(host.Textos.T("error.titulo", "Algo salió mal"), mensaje, InfoBarSeverity.Error)); }
    }
}
