/*
 * Builds one settings row for a VistaItem: a title with status chips, a summary, a note, a
 * collapsible details panel, and either an on/off switch or an option dropdown. The row registers
 * with its ControlFilas owner and is redrawn in place by Actualizar. A change the user makes on
 * the switch or dropdown goes to the owner's async MoverAsync or ElegirOpcionAsync through Lanzar,
 * unless the owner's Sincronizando flag is set. Actualizar raises that flag while it writes
 * control values, so its own writes are not treated as user input. Resaltar blinks the row with a
 * dispatcher timer and holds back Actualizar's style change until the blink ends.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;

namespace Bisturi.Pantallas.Paginas.Filas;

/// <summary>Una fila de ajuste que se actualiza en sitio al cambiar algo. Para eso se construye una vez y
/// se dibuja de nuevo con Actualizar(): eso evita perder el foco y corta los rebotes (los cambios
/// que la propia vista provoca en un control al dibujarlo, que no son del usuario).</summary>
internal sealed class FilaAjuste
{
    private readonly ControlFilas _control;
    private readonly ToggleSwitch? _interruptor;
    private readonly ComboBox? _selector;
    private readonly Border _nativo;
    private readonly TextBlock _nota;
    private readonly Border _panelDetalle;
    /// <summary>
    /// While true, Actualizar leaves Raiz.Style alone so it does not overwrite the blink started by
    /// Resaltar. The last timer tick clears it.
    /// </summary>
    private bool _resaltada;

    public VistaItem Vista { get; }
    public Border Raiz { get; }

    public FilaAjuste(ControlFilas control, VistaItem vista)
    {
        _control = control;
        Vista = vista;
        var tx = control.Tx;
        var item = vista.Item;

        Raiz = Ui.Id(new Border { Style = Ui.Estilo("FilaAjuste") }, "Fila-" + vista.Id);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var centro = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };

        var chips = new PanelEnvuelto { EspacioH = 8, EspacioV = 3 };
        var titulo = Ui.Fuerte(control.Modelo.TextoItem(item, "titulo"));
        titulo.VerticalAlignment = VerticalAlignment.Center;
        chips.Children.Add(titulo);

        // Puts the view itself in front of its members, so the package chip count includes the
        // row's own item. For example, two members give "3 ajustes".
        var miembros = vista.Miembros.Prepend(vista).ToList();
        if (vista.Nuevo)
            chips.Children.Add(Etiquetas.Chip(tx.T("chip.nuevo", "Nuevo"), "Info", null, null));
        // At most one of the recommended, risk or "evitar" chips is added, checked in that order.
        // The "rompe" chip and the evidence chip are added independently of these.
        if (item.PorDefecto)
            chips.Children.Add(Etiquetas.Chip(tx.T("chip.recomendado", "Recomendado"), "Ok", 0xE735, null));
        else if (control.Estado.Paginas.EnRiesgo(vista.Id))
            chips.Children.Add(Etiquetas.Chip(tx.T("chip.conriesgo", "Con riesgo"), "Aviso", 0xE7BA, null));
        else if (item.Veredicto == "evitar")
            chips.Children.Add(Etiquetas.Chip(control.Modelo.TextoVeredicto(item.Veredicto), "Error", 0xE7BA, null));
        var rompe = control.Modelo.TextoItem(item, "rompe");
        if (rompe.Length > 0)
            chips.Children.Add(Etiquetas.Chip(tx.T("chip.afecta", "Puede afectar algo"), "Aviso", 0xE7BA, rompe));
        var evidencia = item.Datos.Nodo("evidencia");
        var tipoEvidencia = evidencia.Cad("tipo");
        // Only placebo or controversial evidence gets a chip. Placebo is styled as an error and
        // controversial as a warning. No chip is added when TextoEvidencia returns null.
        if (tipoEvidencia == "placebo" || tipoEvidencia == "controvertido")
        {
            var etiquetaEvidencia = control.Modelo.TextoEvidencia(item);
            if (etiquetaEvidencia is not null)
                chips.Children.Add(Etiquetas.Chip(
                    etiquetaEvidencia,
                    evidencia.Cad("tipo") == "placebo" ? "Error" : "Aviso",
                    null,
                    evidencia.Cad("detalle")));
        }
        if (vista.Miembros.Count > 0)
            chips.Children.Add(Etiquetas.Chip(tx.T("chip.paquete", "{0} ajustes", miembros.Count),
                "Info", 0xE8FD,
                string.Join("\n", miembros.Select(x => "• " + control.Modelo.TextoItem(x.Item, "titulo")))));
        // The uninstall link appears only when DesinstalarDelTodo returns an id that is not
        // already one of the package members.
        var quitar = control.Estado.DesinstalarDelTodo(vista.Id);
        if (quitar is not null && !vista.Miembros.Any(m => m.Id == quitar))
        {
            var boton = Ui.Id(new HyperlinkButton { Content = tx.T("fila.desinstalar", "Desinstalarlo del todo"),
                Padding = new Thickness(4, 0, 4, 0) }, "Desinstalar-" + vista.Id);
            ToolTipService.SetToolTip(boton, tx.T("fila.desinstalarayuda",
                "Esto sólo lo apaga. En Quitar apps se puede desinstalar de verdad."));
            // The handler captures quitar and the view id as they are at construction. The second
            // argument to Lanzar is a label naming the action and the row.
            boton.Click += (_, _) => control.Lanzar(() => control.DesinstalarDelTodoAsync(quitar),
                "DesinstalarDelTodo " + vista.Id);
            chips.Children.Add(boton);
        }
        centro.Children.Add(chips);

        // The localized summary is preferred and the description text is the fallback. When both
        // are empty, no line is added. Otherwise the text is cut to one line with an ellipsis, and
        // the full text goes in a tooltip.
        var resumen = tx.DeIdioma(item.Datos.Nodo("resumen"));
        if (resumen.Length == 0) resumen = control.Modelo.TextoItem(item, "descripcion");
        if (resumen.Length > 0)
        {
            var descripcion = new TextBlock { Text = resumen, Style = Ui.Estilo("TextoSecundario"),
                MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
            ToolTipService.SetToolTip(descripcion, resumen);
            centro.Children.Add(descripcion);
        }

        _nota = new TextBlock { Style = Ui.Estilo("TextoNota"), Visibility = Visibility.Collapsed };
        centro.Children.Add(_nota);

        // Los detalles empiezan ocultos y se construyen la primera vez que se abren.
        _panelDetalle = new Border { Style = Ui.Estilo("PanelDetalle"), Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 6, 0, 0) };
        centro.Children.Add(_panelDetalle);
        grid.Children.Add(centro);

        // Two or more options give a dropdown; zero or one option gives a switch. Exactly one of
        // _selector and _interruptor is therefore non-null, which the code below relies on.
        if (item.Opciones.Count >= 2)
        {
            _selector = Ui.Id(new ComboBox { MinWidth = 190, VerticalAlignment = VerticalAlignment.Center },
                "Opcion-" + vista.Id);
            AutomationProperties.SetName(_selector, control.Modelo.TextoItem(item, "titulo"));
            foreach (var op in item.Opciones)
            {
                var o = new ComboBoxItem { Content = tx.DeIdioma(op), Tag = op.Cad("id") };
                _selector.Items.Add(o);
            }
            _selector.SelectionChanged += (_, _) =>
            {
                // Skips selections made while the owner is synchronizing, such as Actualizar
                // setting SelectedItem, and skips items without a string tag.
                if (_control.Sincronizando || _selector.SelectedItem is not ComboBoxItem { Tag: string op }) return;
                _control.Lanzar(() => _control.ElegirOpcionAsync(Vista, op), "ElegirOpcion " + Vista.Id);
            };
        }
        else
        {
            _interruptor = Ui.Interruptor("Interruptor-" + vista.Id, false); // Actualizar() lo pone como está
            _interruptor.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(_interruptor, control.Modelo.TextoItem(item, "titulo"));
            _interruptor.Toggled += (_, _) =>
            {
                if (_control.Sincronizando) return;
                // The state is read before Lanzar, so the queued action uses the value at the
                // moment of the toggle.
                var deseado = _interruptor.IsOn;
                _control.Lanzar(() => _control.MoverAsync(Vista, deseado), "Mover " + Vista.Id);
            };
        }

        // Este chip ocupa el sitio del interruptor cuando el ajuste ya viene así en el sistema.
        _nativo = Etiquetas.Chip(tx.T("fila.nativo", "Ya está así"), "Ok", 0xE73E,
            tx.T("estado.nativo", "Ya está así en tu Windows: no hace falta hacer nada."));
        _nativo.VerticalAlignment = VerticalAlignment.Center;
        _nativo.Visibility = Visibility.Collapsed;
        var celdaControl = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // The control and the native chip share one grid cell. For switch rows, Actualizar shows
        // only one of the two at a time. For dropdown rows, _nativo stays collapsed.
        celdaControl.Children.Add(_interruptor ?? (FrameworkElement)_selector!);
        celdaControl.Children.Add(_nativo);
        var botonDetalles = Ui.BotonInfo("Detalles-" + vista.Id, tx.T("fila.detalles", "Ver detalles y fuente"), AlternarDetalle);
        var derecha = Ui.Hilera(8, botonDetalles, celdaControl);
        derecha.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(derecha, 1);
        grid.Children.Add(derecha);

        Raiz.Child = grid;
        control.Registrar(this);
        // The first draw sets the real switch position, which was created off, along with the
        // enabled state, note and style.
        Actualizar();
    }

    /// <summary>Vuelve a dibujar el control con el estado actual sin reconstruir la fila.</summary>
    public void Actualizar()
    {
        var estado = _control.Modelo.Interruptor(Vista, false);
        var cambio = _control.Estado.CambioDeFila(Vista);
        // A pending change decides what the switch shows. Activar shows on, while Desactivar and
        // Fabrica show off. With no pending change, the current state from the model is used.
        var encendido = cambio switch
        {
            TipoCambio.Activar => true,
            TipoCambio.Desactivar or TipoCambio.Fabrica => false,
            _ => estado.Encendido,
        };
        // Controls are disabled while the owner's state is busy, even if the model allows them.
        var habilitado = estado.Habilitado && !_control.Estado.Ocupado;
        // The previous flag value is saved and restored in finally, not reset to false. If
        // Actualizar runs during another synchronization, the flag stays on for the caller, and an
        // exception cannot leave it stuck on.
        var sinc = _control.Sincronizando;
        _control.Sincronizando = true;
        try
        {
            if (_selector is not null)
            {
                var mostrado = _control.Estado.OpcionMostrada(Vista);
                // Selects the item whose tag matches OpcionMostrada. If none matches, the current
                // selection stays.
                foreach (var o in _selector.Items.OfType<ComboBoxItem>())
                    if ((string?)o.Tag == mostrado) { _selector.SelectedItem = o; break; }
                _selector.IsEnabled = habilitado;
            }
            else if (_interruptor is not null)
            {
                _interruptor.IsOn = encendido;
                _interruptor.IsEnabled = habilitado;
                // When the system already has the setting natively and nothing is pending, the "Ya
                // está así" chip replaces the switch.
                var tic = estado.Nativo && cambio is null;
                _interruptor.Visibility = tic ? Visibility.Collapsed : Visibility.Visible;
                _nativo.Visibility = tic ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        finally { _control.Sincronizando = sinc; }

        var tx = _control.Tx;
        if (cambio is TipoCambio tipoCambio)
        {
            // Any pending change other than Activar or Fabrica, which means Desactivar, gets the
            // deactivate text.
            _nota.Text = tipoCambio switch
            {
                TipoCambio.Activar => tx.T("fila.seactiva", "Se activa al aplicar los cambios"),
                TipoCambio.Fabrica => tx.T("fila.sefabrica", "Vuelve a como viene Windows de fábrica al aplicar los cambios"),
                _ => tx.T("fila.sedesactiva", "Se desactiva (vuelve al valor que tenía) al aplicar los cambios"),
            };
            _nota.Style = Ui.Estilo("TextoInfo");
        }
        else
        {
            _nota.Text = estado.Nota;
            // With nothing pending, the note shows the model's own text, styled by its tone.
            // Unknown tones fall back to the plain note style.
            _nota.Style = Ui.Estilo(estado.Tono switch
            {
                Tono.Ok => "TextoOk", Tono.Aviso => "TextoAviso", Tono.Error => "TextoError", _ => "TextoNota",
            });
        }
        // The note is hidden when it is empty, or when the native chip already stands in for the
        // switch and its tooltip carries the message.
        var sobra = _interruptor is not null && estado.Nativo && cambio is null;
        _nota.Visibility = _nota.Text.Length > 0 && !sobra ? Visibility.Visible : Visibility.Collapsed;
        // Rows with a pending change get the pending style. This is skipped while a blink is
        // running.
        if (!_resaltada) Raiz.Style = Ui.Estilo(cambio is null ? "FilaAjuste" : "FilaAjustePendiente");
    }

    /// <summary>Hace parpadear la fila unas veces para señalarla. Va con un temporizador de la cola
    /// de la interfaz y no la bloquea.</summary>
    public void Resaltar()
    {
        _resaltada = true;
        Raiz.Style = Ui.Estilo("FilaAjusteResaltada");
        // Trace: ticks 1 to 5 alternate the style, with odd ticks plain and even ticks
        // highlighted. Tick 6 stops the timer, clears the flag and redraws, so the blink lasts
        // about 6 × 260 ms ≈ 1.56 s.
        var paso = 0;
        var t = Raiz.DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(260);
        t.IsRepeating = true;
        t.Tick += (_, _) =>
        {
            paso++;
            if (paso >= 6)
            {
                t.Stop();
                _resaltada = false;
                Actualizar();
                return;
            }
            Raiz.Style = Ui.Estilo(paso % 2 == 0 ? "FilaAjusteResaltada" : "FilaAjuste");
        };
        t.Start();
    }

    private void AlternarDetalle()
    {
        // A second click hides the panel. On reopening, ??= reuses the already built content and
        // builds it only while Child is null.
        if (_panelDetalle.Visibility == Visibility.Visible)
        {
            _panelDetalle.Visibility = Visibility.Collapsed;
            return;
        }
        _panelDetalle.Child ??= DetalleAjuste.Construir(_control, Vista);
        _panelDetalle.Visibility = Visibility.Visible;
    }
}
