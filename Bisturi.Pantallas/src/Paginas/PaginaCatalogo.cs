/*
 * Builds a catalogue page: a header with a filter selector and bulk buttons, a power-plan card
 * only on the "rendimiento" page, then the grouped rows. Picking a filter in the selector writes
 * it into the groups and reapplies it, so the selector and the groups always hold the same filter.
 * AlMostrar refreshes the groups and, when the plan card exists, launches its read. IrAFila and
 * AplicarFiltro let other code jump to a row or switch the filter, both through the selector.
 */
using Bisturi.Nucleo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Filas;
using Bisturi.Pantallas.Paginas.Red;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas;

/// <summary>Una página del manifiesto que sale del catálogo: los ajustes que le
/// tocan, en sus grupos, con su filtro y sus acciones por fila.</summary>
public sealed class PaginaCatalogo : PaginaBase, IPaginaConFilas
{
    private readonly GruposDeFilas _grupos;
    private SelectorBar _selector;
    private readonly bool _experto;
    private readonly TarjetaPlanes _planes;

    public PaginaCatalogo(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        // Expert mode is on when this page's entry in the pages list has "experto" set, or when
        // the page id is "experto"; it only hides the "Activar recomendados" button.
        _experto = Sv.Estado.Paginas.Paginas.Lista("paginas")
            .FirstOrDefault(p => p.Cad("id") == pagina.Id).Bool("experto") || pagina.Id == "experto";
        _grupos = new GruposDeFilas(host, pagina, this, Lanzar, FiltroEstado.Todos);
        Cuerpo.Children.Add(Cabecera());
        if (pagina.Id == "rendimiento")
        {
            _planes = new TarjetaPlanes(host, this);
            Cuerpo.Children.Add(_planes.Vista);
        }
        Cuerpo.Children.Add(_grupos.Contenedor);
    }

    public override void AlMostrar()
    {
        _grupos.AlMostrar();
        if (_planes is not null) Lanzar(_planes.Leer, "Planes de energía");
    }

    private Panel Cabecera()
    {
        var caja = new PanelEnvuelto { EspacioH = 20, EspacioV = 8, Margin = new Thickness(0, 4, 0, 4), UltimoALaDerecha = true };
        var filtros = new List<(FiltroEstado f, string id, string nombre)>
        {
            (FiltroEstado.Todos, "todos", Tx.T("filtro.todos", "Todos")),
            (FiltroEstado.Recomendados, "recomendados", Tx.T("filtro.recomendados", "Recomendados")),
            (FiltroEstado.Activos, "activos", Tx.T("filtro.activos", "Activados")),
            (FiltroEstado.Inactivos, "inactivos", Tx.T("filtro.inactivos", "Sin activar")),
        };
        // "Nuevos" is offered only when at least one setting of this page is marked new; "No
        // aplican" is always added last.
        if (Sv.Estado.Orden.Any(v => v.Pagina == Pagina.Id && v.Nuevo)) filtros.Add((FiltroEstado.Nuevos, "nuevos", Tx.T("filtro.nuevos", "Nuevos")));
        filtros.Add((FiltroEstado.Na, "na", Tx.T("filtro.na", "No aplican")));
        _selector = Ui.Id(new SelectorBar(), $"Filtro-{Pagina.Id}");
        foreach (var (f, id, nombre) in filtros)
            _selector.Items.Add(Ui.Id(new SelectorBarItem { Text = nombre, Tag = f }, $"Filtro-{Pagina.Id}-{id}"));
        // This is set before the handler below is attached, so the initial selection does not call
        // AplicarFiltro.
        _selector.SelectedItem = _selector.Items[0];
        _selector.SelectionChanged += (s, _) =>
        {
            // A cleared selection, or an item whose Tag is not a FiltroEstado, leaves the filter
            // unchanged.
            if (((FrameworkElement)s.SelectedItem)?.Tag is not FiltroEstado f) return;
            _grupos.Filtro = f;
            _grupos.AplicarFiltro();
        };
        caja.Children.Add(_selector);
        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (!_experto)
            botones.Children.Add(Ui.BotonPrincipal($"Recomendado-{Pagina.Id}", Tx.T("pagina.recomendadocorto", "Activar recomendados"), () => Lanzar(() => _grupos.Filas.PrepararRecomendadoAsync(Pagina.Id), $"Recomendado {Pagina.Id}")));
        // Passes every setting of this page in Orden with false, so this button is there in expert
        // mode too.
        botones.Children.Add(Ui.Boton($"DesactivarTodo-{Pagina.Id}", Tx.T("pagina.desactivartodo", "Desactivar todo"), () => Lanzar(() => _grupos.Filas.PrepararGrupoAsync(Sv.Estado.Orden.Where(v => v.Pagina == Pagina.Id).ToList(), false), $"DesactivarTodo {Pagina.Id}")));
        caja.Children.Add(botones);
        return caja;
    }

    public bool IrAFila(string idAjuste) => _grupos.IrAFila(idAjuste, () => { if (_selector is not null) _selector.SelectedItem = _selector.Items[0]; });

    public bool AplicarFiltro(FiltroEstado filtro)
    {
        // Returns false before the header exists or when no item has that filter, e.g. Nuevos on a
        // page with no new settings; otherwise the selection change applies the filter.
        var item = _selector?.Items.FirstOrDefault(i => i.Tag is FiltroEstado f && f == filtro);
        if (item is null) return false;
        _selector.SelectedItem = item;
        return true;
    }
}
