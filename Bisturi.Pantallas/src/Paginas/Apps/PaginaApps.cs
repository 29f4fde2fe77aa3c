using Bisturi.Nucleo;
using Bisturi.Nucleo.Herramientas.Debloat;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Filas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Apps;

/// <summary>Quitar apps: los niveles de Quita Bloatware (cada uno con lo del anterior; el más
/// fuerte, por grupos que dicen qué se rompe) y, abajo, las filas de las apps con sus filtros.
/// Un nivel no aplica nada: prepara sus apps como cualquier fila, para revisar y aplicar.</summary>
public sealed class PaginaApps : PaginaBase, IPaginaConFilas
{
    private readonly GruposDeFilas _grupos;
    private readonly SelectorBar _selector;
    private readonly StackPanel _gruposFuerte = new() { Spacing = 4, Margin = new Thickness(28, 0, 0, 0), Visibility = Visibility.Collapsed };
    // Los grupos del nivel fuerte que están tildados; ninguno al abrir.
    private readonly HashSet<string> _elegidos = new(StringComparer.Ordinal);
    private string _nivel = DebloatNiveles.OrdenNiveles[0];

    public PaginaApps(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        _grupos = new GruposDeFilas(host, pagina, this, Lanzar);
        Cuerpo.Children.Add(Niveles());
        _selector = Filtros();
        Cuerpo.Children.Add(_selector);
        Cuerpo.Children.Add(_grupos.Contenedor);
    }

    public override void AlMostrar() => _grupos.AlMostrar();

    private Border Niveles()
    {
        var pila = Ui.Pila(8,
            Ui.Fuerte(Tx.T("apps.niveles", "Quitar de una vez")),
            Ui.Secundario(Tx.T("apps.nivelesd", "Elegí un nivel: cada uno incluye lo del anterior. Queda preparado para revisar y tocar «Aplicar cambios», y se puede deshacer.")));
        foreach (var nv in Sv.Debloat.Niveles)
        {
            string id = nv.Cad("id");
            var opcion = Ui.Id(new RadioButton { GroupName = "debloat-" + Pagina.Id, IsChecked = id == _nivel,
                Content = Ui.Pila(2, Ui.Fuerte(Tx.DeIdioma(nv)), Ui.Secundario(Tx.DeIdioma(nv, "desc_"))) }, "Nivel-" + id);
            AutomationProperties.SetName(opcion, Tx.DeIdioma(nv));
            opcion.Checked += (_, _) =>
            {
                _nivel = id;
                // Los grupos tildables son sólo del nivel fuerte: se ven con él elegido.
                _gruposFuerte.Visibility = id == "fuerte" ? Visibility.Visible : Visibility.Collapsed;
            };
            pila.Children.Add(opcion);
            if (id == "fuerte") pila.Children.Add(_gruposFuerte);
        }
        foreach (var g in Sv.Debloat.Grupos().Where(g => g.Nivel == "fuerte"))
        {
            var textos = Ui.Pila(2, Ui.Texto(Tx.DeIdioma(g.Titulo)));
            if (g.Rompe is { } r)
                textos.Children.Add(Ui.Secundario(Tx.T("apps.rompe", "Qué se rompe: {0}", Tx.Idioma == "es" ? r.Es : r.En)));
            var casilla = Ui.Id(new CheckBox { Content = textos }, "Grupo-debloat-" + g.Id);
            AutomationProperties.SetName(casilla, Tx.DeIdioma(g.Titulo));
            casilla.Checked += (_, _) => _elegidos.Add(g.Id);
            casilla.Unchecked += (_, _) => _elegidos.Remove(g.Id);
            _gruposFuerte.Children.Add(casilla);
        }
        pila.Children.Add(Ui.BotonPrincipal("PrepararNivel-" + Pagina.Id, Tx.T("apps.preparar", "Preparar este nivel"),
            () => Lanzar(PrepararNivelAsync, "Nivel de debloat " + _nivel)));
        return Ui.Tarjeta(pila);
    }

    /// <summary>
    /// Prepara justo los ids del nivel (con los grupos tildados, si es el fuerte) por el mismo
    /// camino que las filas; lo que otro nivel había dejado para quitar y éste no lleva se suelta.
    /// </summary>
    private Task PrepararNivelAsync()
    {
        var estado = Sv.Estado;
        var ids = Sv.Debloat.Ids(_nivel, _nivel == "fuerte" ? _elegidos : null);
        foreach (var id in Sv.Debloat.Ids("fuerte"))
            if (!ids.Contains(id) && estado.Cambios.GetValueOrDefault(id, TipoCambio.Fabrica) == TipoCambio.Activar) estado.SacarCambio(id);
        // Un id que este Windows no tiene en el catálogo no tiene fila: queda afuera.
        return _grupos.Filas.PrepararGrupoAsync([.. ids.Select(estado.Vista).OfType<VistaItem>()], true,
            Tx.T("apps.yaquitadas", "Las apps de este nivel ya están quitadas (o no vienen en tu Windows)."));
    }

    private SelectorBar Filtros()
    {
        // Los filtros que Destinos.SoportaFiltro da a las páginas de apps.
        var selector = Ui.Id(new SelectorBar(), $"Filtro-{Pagina.Id}");
        foreach (var (f, id, nombre) in new[]
        {
            (FiltroEstado.Todos, "todos", Tx.T("filtro.todos", "Todos")),
            (FiltroEstado.Activos, "activos", Tx.T("apps.filtro.activos", "Quitadas")),
            (FiltroEstado.Aplicables, "aplicables", Tx.T("apps.filtro.aplicables", "En esta PC")),
        })
            selector.Items.Add(Ui.Id(new SelectorBarItem { Text = nombre, Tag = f }, $"Filtro-{Pagina.Id}-{id}"));
        selector.SelectedItem = selector.Items[0];
        selector.SelectionChanged += (s, _) =>
        {
            if (((FrameworkElement)s.SelectedItem)?.Tag is not FiltroEstado f) return;
            _grupos.Filtro = f;
            _grupos.AplicarFiltro();
        };
        return selector;
    }

    public bool IrAFila(string idAjuste) => _grupos.IrAFila(idAjuste, () => _selector.SelectedItem = _selector.Items[0]);

    /// <summary>False si el filtro no es de esta página.</summary>
    public bool AplicarFiltro(FiltroEstado filtro)
    {
        var item = _selector.Items.FirstOrDefault(i => i.Tag is FiltroEstado f && f == filtro);
        if (item is null) return false;
        _selector.SelectedItem = item;
        return true;
    }
}
