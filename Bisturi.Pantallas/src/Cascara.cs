/*
 * Hosts the application shell: a navigation pane with hubs and pages, a content presenter, a
 * read-progress strip, a prepared-changes bar, and a blocking overlay that covers everything.
 * ConectarEventos subscribes to EstadoApp, engine and log events, and routes each one through EnUi
 * so controls are touched only on the UI thread. An apply runs from the bar button through the
 * confirmation dialog, MostrarBloqueo and Estado.AplicarAsync; its result comes back through the
 * Aplicado event to MostrarResultadoAsync, which lifts the overlay, shows the outcome and runs the
 * post-apply trials. Startup goes through Empezar and ArrancarAsync: catalog load, first page,
 * then the state read, whose cache or end event lifts the load overlay. Background work starts
 * through Lanzar, which logs any failure, lifts the overlay and shows an error dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas;
using Bisturi.Pantallas.Paginas.Ajustes;
using Bisturi.Pantallas.Paginas.Filas;
using Bisturi.Pantallas.Paginas.Inicio;

namespace Bisturi.Pantallas;

/// <summary>
/// Marco de Bisturí: barra lateral, contenido, dos franjas y una capa modal.
/// Para bloquear la interfaz desde una página, la página usa Bloquear / Desbloquear.
/// </summary>
public sealed partial class Cascara : UserControl, IHost
{
    // Buscador global -----------------------------------------------------------
    AutoSuggestBox? _buscador;
    /// <summary>
    /// Debounce timer for the search box. It is created in EnlazarBuscador, so it stays null until
    /// that runs; every keystroke restarts it, and only its single tick calls Buscar.
    /// </summary>
    DispatcherQueueTimer? _espera;
    /// <summary>
    /// Maps each suggestion text shown in the box to the row it stands for. Buscar replaces it with
    /// a new instance on every run, so notice texts such as "no results" are never keys and
    /// choosing them selects nothing.
    /// </summary>
    Dictionary<string, VistaItem> _sugerencias = new(StringComparer.Ordinal);

    /// <summary>
    /// Conecta el buscador que vive en el menú del MainWindow: filtra las vistas del
    /// catálogo por lo que escribís y te lleva a la página y a la fila que lo contiene.
    /// Espera 180 ms sin seguir escribiendo antes de buscar, para que andar tipeando no
    /// pinte una lista por cada letra. Ctrl+K pone el foco en el buscador.
    /// </summary>
    public void EnlazarBuscador(AutoSuggestBox buscador)
    {
        // Buscar and IrAlResultado use _buscador. The same box is also stored in
        // _buscadorBloqueable so that MostrarBloqueo and Desbloquear can disable and re-enable it
        // together with the menu.
        _buscador = buscador;
        _buscadorBloqueable = buscador;
        buscador.PlaceholderText = Textos.T("buscar.ayuda", "Buscar un ajuste");
        // Keeps the typed query in the box when a suggestion is chosen, instead of replacing it
        // with the long "title · group" suggestion text.
        buscador.UpdateTextOnSelect = false;

        // The timer comes from this control's DispatcherQueue, so Tick runs on the UI thread. It
        // does not repeat, so each pause in typing produces exactly one search.
        _espera = DispatcherQueue.CreateTimer();
        _espera.Interval = TimeSpan.FromMilliseconds(180);
        _espera.IsRepeating = false;
        _espera.Tick += (_, _) => EnUi(Buscar, "Buscar");

        buscador.TextChanged += (s, a) =>
        {
            // Only typing starts a search. Text set in code, such as the clearing done in
            // IrAlResultado or by Escape, and text set by choosing a suggestion do not restart the
            // debounce.
            if (a.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }

            // Stop followed by Start restarts the 180 ms wait. Typing "red" quickly gives one
            // search for "red" instead of one each for "r", "re" and "red".
            _espera!.Stop();
            _espera.Start();
        };

        buscador.QuerySubmitted += (s, a) =>
        {
            // No chosen suggestion means the user pressed Enter on the typed text. The pending
            // debounce is cancelled and the search is requested now, so the user does not wait out
            // the timer.
            if (a.ChosenSuggestion == null)
            {
                _espera?.Stop();
                EnUi(Buscar, "Buscar");   // Enter directo: buscar ya mismo
            }

            // Si no llegó una sugerencia elegida, se toma la primera de la lista ya
            // mostrada que tenga entrada en _sugerencias (los avisos no mapean a nada).
            string? elegida = a.ChosenSuggestion is string t
                ? t
                : (s.ItemsSource as IEnumerable<string>)
                   ?.FirstOrDefault(x => _sugerencias.ContainsKey(x));

            // The chosen or first mapped text is looked up in _sugerencias. A notice line is not a
            // key, so it falls to the else branch, where the warning shows only if
            // AvisosApp.AvisarSinResultados approves it. That call receives the query, the number
            // of mapped results and whether a suggestion was picked.
            if (elegida != null && _sugerencias.TryGetValue(elegida, out var v))
            {
                IrAlResultado(v);
            }
            else if (AvisosApp.AvisarSinResultados(a.QueryText ?? s.Text, _sugerencias.Count, a.ChosenSuggestion is not null))
            {
                AvisoBreve(Textos.T("buscar.nada", "No hay ajustes que coincidan."),
                    InfoBarSeverity.Warning);
            }
        };

        buscador.KeyDown += (s, e) =>
        {
            // Escape empties both the text and the list. Marking the key handled stops it from
            // being processed further.
            if (e.Key == Windows.System.VirtualKey.Escape && s is AutoSuggestBox a)
            {
                a.Text = "";
                a.ItemsSource = null;
                e.Handled = true;
            }
        };

        // The Ctrl+K accelerator is registered on the shell rather than on the box, so it fires
        // while focus is anywhere inside the shell and moves keyboard focus to the search box.
        var teclaje = new KeyboardAccelerator { Key = Windows.System.VirtualKey.K, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        teclaje.Invoked += (_, a) =>
        {
            buscador.Focus(FocusState.Keyboard);
            a.Handled = true;
        };
        KeyboardAccelerators.Add(teclaje);
        // Hidden placement keeps the Ctrl+K hint out of the shell's tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    /// <summary>
    /// Builds the suggestion list from Estado.Buscar. Each row found becomes "title · group" and is
    /// registered in _sugerencias, and a trailing notice line reports either no results or how many
    /// more matches were left out.
    /// </summary>
    void Buscar()
    {
        if (_buscador == null)
        {
            return;
        }

        // A null text counts as empty. Trimming means "  a " counts as one character and is below
        // the minimum.
        var q = (_buscador.Text ?? "").Trim();
        _sugerencias = new Dictionary<string, VistaItem>(StringComparer.Ordinal);
        // With fewer than two characters the list is cleared. _sugerencias is already empty at
        // this point, so an Enter finds nothing to open.
        if (q.Length < 2)
        {
            _buscador.ItemsSource = null;
            return;
        }

        var r = Estado.Buscar(q);
        var total = 0;
        var textos = new List<string>();
        foreach (var g in r.Grupos)
        {
            foreach (var v in g.Filas)
            {
                total++;
                var texto = Estado.Modelo.TextoItem(v.Item, "titulo") + "  ·  " + g.Titulo;
                // Two rows with the same title in the same group would collide as keys. The second
                // one gets its id appended, as in "Telemetry  ·  Privacy  (id)", so both stay
                // selectable.
                if (_sugerencias.ContainsKey(texto))
                {
                    texto += "  (" + v.Id + ")";
                }

                _sugerencias[texto] = v;
                textos.Add(texto);
            }
        }

        // total counts every row across all groups. r.Mas is the number of matches beyond the rows
        // returned, and it is reported only when at least one row was shown.
        if (total == 0)
        {
            // No va al diccionario `_sugerencias` porque no es un resultado.
            textos.Add(Textos.T("buscar.nada", "No hay ajustes que coincidan."));
        }
        else if (r.Mas > 0)
        {
            textos.Add(Textos.T("buscar.mas", "Y {0} más: afiná la búsqueda.", r.Mas));
        }

        // ItemsSource gets the texts in display order, including the trailing notice. The
        // QuerySubmitted handler relies on this order when it picks the first mapped entry.
        _buscador.ItemsSource = textos;
    }

    /// <summary>
    /// Navigates to the setting and then empties the box. That change is not user input, so the
    /// TextChanged handler does not restart the debounce.
    /// </summary>
    void IrAlResultado(VistaItem v)
    {
        IrAAjuste(v.Id);
        if (_buscador != null)
        {
            _buscador.Text = "";
            _buscador.ItemsSource = null;
        }
    }

    // Barra de cambios ------------------------------------------------------------

    readonly Border _barraCambios = new();
    readonly TextBlock _txtCambios = new() { Style = Ui.Estilo("BodyStrongTextBlockStyle") };
    readonly TextBlock _txtCambiosDetalle = new() { Style = Ui.Estilo("TextoSecundario") };
    Button? _btnAplicar;
    /// <summary>
    /// _probarAspecto is set from the dialog checkbox in AplicarCambiosUnaVezAsync and consumed by
    /// PruebasPostAplicarAsync. _exploradorReiniciado carries the Explorer restart outcome from
    /// MostrarResultadoAsync into ResultadoAplicarAsync. _aplicandoCambios blocks a second
    /// concurrent apply.
    /// </summary>
    bool _probarAspecto, _exploradorReiniciado, _aplicandoCambios;

    /// <summary>Si devuelve true, quien lo puso ya mostró el resultado de aplicar o deshacer.</summary>
    public Func<ResultadoAplicar, bool>? ManejaResultado { get; set; }

    /// <summary>
    /// Builds the bar once, hidden. The grid has three columns: an icon, the two text lines in a
    /// star column that takes the remaining width, and the buttons. ActualizarBarraCambios shows
    /// the bar and fills it.
    /// </summary>
    Border ArmarBarraCambios()
    {
        var t = Textos;
        _barraCambios.Style = Ui.Estilo("BarraCambiosFija");
        _barraCambios.Visibility = Visibility.Collapsed;
        Ui.Id(_barraCambios, "BarraCambios");

        var fila = new Grid { ColumnSpacing = 14 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.Children.Add(Ui.InsigniaIcono(0xE9D5, "info", 17));

        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(_txtCambios);
        textos.Children.Add(_txtCambiosDetalle);
        Grid.SetColumn(textos, 1);
        fila.Children.Add(textos);

        // The apply button is kept in a field so ActualizarBarraCambios can enable or disable it.
        // Its handler runs through Lanzar, so a failure is logged and reported instead of escaping
        // a click handler.
        _btnAplicar = Ui.BotonPrincipal("AplicarCambios", t.T("cambios.aplicar", "Aplicar cambios"),
            () => Lanzar(AplicarCambiosAsync, "Aplicar cambios"));
        // Discard calls Estado.LimpiarCambios directly, without a confirmation dialog.
        var botones = Ui.Hilera(8,
            Ui.Boton("VerCambios", t.T("cambios.ver", "Ver detalle"), () => Lanzar(VerCambiosAsync, "Ver cambios")),
            Ui.Boton("DescartarCambios", t.T("cambios.descartar", "Descartar"), () => Estado.LimpiarCambios()),
            _btnAplicar);
        botones.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(botones, 2);
        fila.Children.Add(botones);

        _barraCambios.Child = fila;
        return _barraCambios;
    }

    /// <summary>
    /// Hides the bar when nothing is prepared. Otherwise it sets the headline count and a detail
    /// line built only from the categories that have entries, joined with " · ".
    /// </summary>
    void ActualizarBarraCambios()
    {
        var r = Estado.Resumen();
        if (r.Total == 0)
        {
            _barraCambios.Visibility = Visibility.Collapsed;
            return;
        }

        var t = Textos;
        _barraCambios.Visibility = Visibility.Visible;
        _txtCambios.Text = r.Total == 1
            ? t.T("cambios.uno", "1 cambio sin aplicar")
            : t.T("cambios.n", "{0} cambios sin aplicar", r.Total);

        var partes = new List<string>();
        if (r.Activar.Count > 0)
        {
            partes.Add(t.T("cambios.activar", "{0} para activar", r.Activar.Count));
        }

        // Factory resets are counted together with deactivations. For example, 2 in Desactivar and
        // 1 in Fabrica give "3 to deactivate".
        if (r.Desactivar.Count + r.Fabrica.Count > 0)
        {
            partes.Add(t.T("cambios.desactivar", "{0} para desactivar", r.Desactivar.Count + r.Fabrica.Count));
        }

        if (r.Reinicio > 0)
        {
            // TN picks the singular or plural form from r.Reinicio.
            partes.Add(t.TN("cambios.reinicio", r.Reinicio, "{0} pide reiniciar", "{0} piden reiniciar"));
        }

        if (r.Riesgosos.Count > 0)
        {
            partes.Add(t.T("cambios.riesgo", "{0} con advertencias", r.Riesgosos.Count));
        }

        _txtCambiosDetalle.Text = string.Join(" · ", partes);
        // The detail line collapses when no category produced a part, leaving only the headline.
        _txtCambiosDetalle.Visibility = partes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (_btnAplicar == null)
        {
            return;
        }

        // Apply is disabled while the engine is busy or without administrator rights. The tooltip
        // explains only the administrator case, and null removes it.
        _btnAplicar.IsEnabled = !Estado.Ocupado && Estado.EsAdmin;
        ToolTipService.SetToolTip(_btnAplicar, Estado.EsAdmin ? null : t.T("admin.chip", "Sólo lectura (no sos administrador)"));
    }

    /// <summary>
    /// Read-only list of the prepared changes. Unlike the apply dialog, it passes no remove action
    /// to ListaLineas.Construir.
    /// </summary>
    async Task VerCambiosAsync()
    {
        var cambios = Estado.ListaDeCambios();
        var dialogo = new ContentDialog
        {
            Title = Textos.T("cambios.titulo", "Cambios preparados"),
            Content = ListaLineas.ConMensaje(null, ListaLineas.Construir(cambios.Lineas.Select(LineaUi.De), null, null)),
            CloseButtonText = Textos.T("boton.aceptar", "Aceptar"),
            DefaultButton = ContentDialogButton.Close,
        };
        await Dialogos.Mostrar(this, dialogo);
    }

    bool TieneComponentes(IEnumerable<string> ids) => ids.Any(EsComponente);

    /// <summary>Si el ajuste quita o pone un componente opcional de Windows.</summary>
    bool EsComponente(string id)
    {
        // An id unknown to the catalog is not a component. A known item is one when any of its
        // actions has type "capability".
        var v = Estado.Vista(id);
        if (v == null)
        {
            return false;
        }

        return v.Item.Acciones.Any(a => a.Tipo == "capability");
    }

    /// <summary>
    /// Re-entry guard: a second call while the first is still running returns at once. The finally
    /// block resets the flag even when the call throws. The guard covers only the dialog and the
    /// AplicarAsync call, because the result arrives later through the Aplicado event.
    /// </summary>
    public async Task AplicarCambiosAsync()
    {
        if (_aplicandoCambios)
        {
            return;
        }

        _aplicandoCambios = true;
        try
        {
            await AplicarCambiosUnaVezAsync();
        }
        finally
        {
            _aplicandoCambios = false;
        }
    }

    /// <summary>
    /// Checks run in order. With nothing to apply it returns silently, without admin rights it
    /// shows a dialog, and during revalidation it shows a short notice. The confirmation dialog is
    /// built only after all three pass.
    /// </summary>
    async Task AplicarCambiosUnaVezAsync()
    {
        var t = Textos;
        if (Estado.CantidadDeCambios == 0)
        {
            return;
        }

        if (!Estado.EsAdmin)
        {
            await Dialogos.Avisar(this, t.T("admin.titulo", "Abrí Bisturí como administrador"),
                t.T("admin.msj2", "Para aplicar cambios hacen falta permisos de administrador."));
            return;
        }

        if (Estado.Revalidando)
        {
            AvisoBreve(t.T("cache.espera", "Esperá unos segundos: Bisturí está terminando de comprobar tu Windows."));
            return;
        }

        // The message text and the list container start empty. The local Actualizar fills them, so
        // removing an item can refresh the open dialog in place.
        var mensaje = Ui.Texto("");
        var lista = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // The restore point option starts from the "puntoRestauracion" preference, which is true
        // when the key is missing.
        var punto = Ui.Id(new CheckBox
        {
            Content = t.T("aplicar.punto", "Crear también un punto de restauración de Windows"),
            IsChecked = Estado.Config.Bool("puntoRestauracion", true),
        }, "OpcionPuntoRestauracion");
        // The appearance trial option starts hidden and unchecked. Actualizar shows it only when
        // some change to activate is an appearance change.
        var probar = Ui.Id(new CheckBox
        {
            Content = t.T("aplicar.probar", "Probar los cambios de aspecto 15 segundos (si no confirmás, se deshacen solos)"),
            IsChecked = false,
            Visibility = Visibility.Collapsed,
        }, "OpcionProbarAspecto");
        // The content scrolls beyond 460 pixels so a long list of changes does not push the dialog
        // buttons off screen.
        var desplazable = new ScrollViewer
        {
            Content = Ui.Pila(14, mensaje, lista, punto, probar),
            MaxHeight = 460,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        var dialogo = new ContentDialog
        {
            Content = desplazable,
            PrimaryButtonText = t.T("cambios.aplicar", "Aplicar cambios"),
            CloseButtonText = t.T("boton.cancelar", "Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
        };

        // Recomputes the title, explanation, trial visibility and list from the current
        // Estado.ListaDeCambios. It runs once before the dialog opens and again after every
        // removal.
        void Actualizar()
        {
            var cambios = Estado.ListaDeCambios();
            var total = cambios.Resumen.Total;
            dialogo.Title = t.TN("aplicar.titulo", total, "¿Aplicar {0} cambio?", "¿Aplicar {0} cambios?");
            var texto = t.T("aplicar.msj", "Antes de tocar nada, Bisturí guarda el valor exacto de cada cosa y revisa la salud del sistema; después relee todo para confirmar que quedó bien. Cualquier cambio se deshace desde el interruptor o desde Historial.");
            texto += "\n\n" + t.T("aplicar.quitar", "Tocá la ✕ de cualquier ajuste para sacarlo de esta tanda.");
            // Reads the "hay" flag inside the "reinicioPendiente" node of the system snapshot,
            // with false when missing. It adds a note that only component changes wait for the
            // reboot.
            if (JsonExtensiones.Bool(JsonExtensiones.Nodo(Estado.Sistema, "reinicioPendiente"), "hay", false))
            {
                texto += "\n\n" + t.T("aplicar.reinicio2", "Windows tiene un reinicio pendiente. Se aplica igual: sólo los cambios de componentes de Windows (si elegiste alguno) quedan para después de reiniciar.");
            }

            // Each list gets its own component notice: components among the changes to activate
            // get the text about removing them, and those among the changes to deactivate get the
            // text about putting them back.
            if (TieneComponentes(cambios.Resumen.Activar))
            {
                texto += "\n\n" + t.T("aplicar.componentes", "Quitar componentes de Windows pide reiniciar. Volver a ponerlos sólo se puede DESPUÉS de ese reinicio, y los baja de Windows Update (hace falta internet; puede tardar varios minutos).");
            }

            if (TieneComponentes(cambios.Resumen.Desactivar))
            {
                texto += "\n\n" + t.T("aplicar.componentes2", "Volver a poner componentes de Windows los baja de Windows Update: hace falta internet y puede tardar varios minutos. Si los quitaste sin reiniciar después, reiniciá primero.");
            }

            mensaje.Text = texto;
            probar.Visibility = cambios.Resumen.Activar.Any(EsAspecto) ? Visibility.Visible : Visibility.Collapsed;
            lista.Content = ListaLineas.Construir(cambios.Lineas.Select(LineaUi.De), Sacar,
                t.T("aplicar.quitarayuda", "Sacar de esta tanda"));
        }

        bool EsAspecto(string id) => ModeloApp.EsCambioDeAspecto(Estado.Vista(id));

        // Removes one change from the batch. When the last one goes, the dialog is hidden; Mostrar
        // then returns a non-primary result and the method stops before applying.
        void Sacar(string id)
        {
            Estado.SacarCambio(id);
            if (Estado.CantidadDeCambios == 0)
            {
                dialogo.Hide();
                return;
            }

            Actualizar();
        }

        Actualizar();
        // Checks both the button pressed and the remaining count, so a primary press with nothing
        // left still applies nothing.
        if (await Dialogos.Mostrar(this, dialogo) != ContentDialogResult.Primary || Estado.CantidadDeCambios == 0)
        {
            return;
        }

        // The checkbox counts only while visible, so a box that was ticked and later hidden by
        // removals does not start a trial.
        _probarAspecto = probar.Visibility == Visibility.Visible && probar.IsChecked == true;
        var n = Estado.CantidadDeCambios;
        // The non-compact overlay is used here, so log lines and engine phases appear in it while
        // applying.
        MostrarBloqueo(t.TN("bloqueo.aplicando", n, "Aplicando {0} cambio", "Aplicando {0} cambios"),
            t.T("aplicar.preparando", "Guardando el valor actual de cada cosa y revisando la salud del sistema…"),
            t.T("bloqueo.ayuda", "No cierres Bisturí ni apagues la PC hasta que termine. Antes de tocar nada, Bisturí guardó el valor exacto de cada cosa: todo se puede deshacer."),
            false);
        // Passes the inverse of the restore point checkbox as the first argument. The overlay
        // stays up; it is lifted when the Aplicado event reaches MostrarResultadoAsync.
        await Estado.AplicarAsync(punto.IsChecked != true, null, false, default);
    }

    /// <summary>
    /// Undo shows the full overlay like apply. Its result also arrives through the Aplicado event,
    /// where the overlay is lifted.
    /// </summary>
    public async Task DeshacerAsync(IReadOnlyList<string> ids)
    {
        MostrarBloqueo(Textos.T("bloqueo.deshaciendo", "Deshaciendo cambios"), Textos.T("rev.revirtiendo", "Deshaciendo…"), null, false);
        await Estado.DeshacerAsync(ids, default);
    }

    /// <summary>
    /// Same as DeshacerAsync, but undoes a whole run identified by its run id.
    /// ResultadoAplicarAsync uses it to offer undoing a run after health regressions.
    /// </summary>
    public async Task DeshacerCorridaAsync(string corrida)
    {
        MostrarBloqueo(Textos.T("bloqueo.deshaciendo", "Deshaciendo cambios"), Textos.T("rev.revirtiendo", "Deshaciendo…"), null, false);
        await Estado.DeshacerCorridaAsync(corrida, default);
    }

    /// <summary>
    /// True for items whose restart kind is "explorer". MostrarResultadoAsync uses it to decide
    /// whether to restart Explorer after a result.
    /// </summary>
    bool NecesitaExplorador(string id) => Estado.Vista(id)?.Item.Reinicio == "explorer";

    /// <summary>
    /// Every apply and undo result shown by the shell passes through here, called from the Aplicado
    /// handler.
    /// </summary>
    async Task MostrarResultadoAsync(ResultadoAplicar r)
    {
        var t = Textos;
        // The overlay is lifted first so the following dialogs are not hidden behind it. This also
        // gives a deferred window close the chance to fire.
        Desbloquear();
        // A ManejaResultado hook that returns true takes over the display, and nothing more
        // happens here.
        if (ManejaResultado?.Invoke(r) == true)
        {
            return;
        }

        if (r.Cancelado)
        {
            AvisoBreve(t.T("punto.cancelado", "No se tocó nada."));
            return;
        }

        // Explorer is restarted only when there is no global error and some activated or
        // deactivated item needs it. The outcome is read and reset in ResultadoAplicarAsync, which
        // is skipped for undo results.
        _exploradorReiniciado = false;
        if (r.Error == null && r.Activados.Concat(r.Desactivados).Any(NecesitaExplorador))
        {
            _exploradorReiniciado = await ReiniciarExploradorAsync();
        }

        if (r.EsDeshacer)
        {
            await ResultadoDeshacerAsync(r);
            return;
        }

        // Post-apply trials run only when ResultadoAplicarAsync returns true, which does not
        // happen after a global failure, a regression, or when nothing was changed.
        if (await ResultadoAplicarAsync(r))
        {
            await PruebasPostAplicarAsync(r);
        }
    }

    /// <summary>Muestra el resultado de aplicar; devuelve false si no corresponde seguir con las pruebas.</summary>
    async Task<bool> ResultadoAplicarAsync(ResultadoAplicar r)
    {
        var t = Textos;
        // Nothing changed, failed or was deferred, and there is no global error. The explanation
        // then depends on whether some items were held back for lack of a license.
        if (r.Error == null && r.Activados.Count + r.Desactivados.Count + r.Errores.Count + r.Omitidos.Count == 0)
        {
            await Dialogos.Avisar(this, t.T("res.nada", "No había nada para cambiar"),
                r.SinLicencia.Count > 0
                    ? t.T("res.nadapro", "Lo que elegiste es de Bisturí PRO y hace falta la licencia para aplicarlo. Lo que apagues o deshagas nunca pide licencia.")
                    : t.T("res.nadayaestaba", "Windows ya tenía todo como lo pediste (o no aplica a tu edición de Windows), así que no se cambió nada."));
            return false;
        }

        // Lines are added in a fixed order: activated, deactivated, each error, each deferred
        // item, license, recent restore point, reboot, global error, then Explorer restarted.
        var lineas = new List<LineaUi>();
        if (r.Activados.Count > 0)
        {
            lineas.Add(new LineaUi(GlifosEstado.Ok, t.TN("res.activados", r.Activados.Count, "{0} activado y verificado", "{0} activados y verificados"), "", "Ok", null));
        }

        if (r.Desactivados.Count > 0)
        {
            lineas.Add(new LineaUi(GlifosEstado.Ok, t.TN("res.desactivados", r.Desactivados.Count, "{0} desactivado (volvió a su valor anterior)", "{0} desactivados (volvieron a su valor anterior)"), "", "Ok", null));
        }

        foreach (var e in r.Errores)
        {
            lineas.Add(LineaDeError(e));
        }

        // Deferred items show their catalog title, or the raw id when the item is no longer in the
        // catalog.
        foreach (var id in r.Omitidos)
        {
            var v = Estado.Vista(id);
            var titulo = v != null ? Estado.Modelo.TextoItem(v.Item, "titulo") : id;
            lineas.Add(new LineaUi(0xE777, t.T("res.omitido", "{0}: queda para después de reiniciar (Windows tiene un cambio de componentes esperando reinicio).", titulo), "", "Aviso", null));
        }

        if (r.SinLicencia.Count > 0)
        {
            lineas.Add(new LineaUi(0xE777, t.TN("res.sinlicencia", r.SinLicencia.Count, "{0} ajuste es de Bisturí PRO y no se aplicó (hace falta la licencia).", "{0} ajustes son de Bisturí PRO y no se aplicaron (hace falta la licencia)."), "", "Aviso", null));
        }

        if (r.PuntoReciente)
        {
            lineas.Add(new LineaUi(0xE73E, t.T("res.puntoreciente", "Ya había un punto de restauración de hace menos de 24 horas: no hizo falta crear otro."), "", "Info", null));
        }

        if (r.Reiniciar)
        {
            lineas.Add(new LineaUi(0xE777, t.T("res.reiniciar", "Algunos cambios terminan de aplicarse al reiniciar la PC."), "", "Aviso", null));
        }

        // A global error with no successes gets its own dialog and stops the flow. When there were
        // some successes, the error becomes one more line in the result list.
        if (r.Error is string error)
        {
            if (r.Activados.Count + r.Desactivados.Count == 0)
            {
                // The reminder about the bar is appended only when changes are still prepared.
                var sigue = Estado.CantidadDeCambios > 0
                    ? "\n\n" + t.T("aplicar.sigue", "Lo que preparaste sigue en la barra de abajo: cuando se arregle, tocá Aplicar cambios de nuevo.")
                    : "";
                await Dialogos.Avisar(this, t.T("aplicar.fallo", "No se pudieron aplicar los cambios"), error + sigue);
                return false;
            }

            lineas.Add(new LineaUi(GlifosEstado.Error, error, "", "Error", null));
        }

        // Health regressions take priority over the normal result dialog. The user can undo the
        // whole run, and the method returns false either way, so no post-apply trials follow.
        if (r.Regresiones.Count > 0)
        {
            var regresion = new ContentDialog
            {
                Title = t.T("res.regresion", "La salud del sistema empeoró"),
                Content = ListaLineas.ConMensaje(
                    t.T("res.regresionmsj", "Después de aplicar, estos chequeos pasaron de bien a mal: {0}. Lo más seguro es deshacer esta corrida.", string.Join(", ", r.Regresiones)),
                    ListaLineas.Construir(lineas, null, null)),
                PrimaryButtonText = t.T("res.deshacer", "Deshacer esta corrida"),
                CloseButtonText = t.T("res.dejar", "Dejar así"),
                DefaultButton = ContentDialogButton.Primary,
            };
            // Undoing needs a non-empty run id. Without one, choosing the primary button does
            // nothing.
            if (await Dialogos.Mostrar(this, regresion) == ContentDialogResult.Primary && r.Corrida is { Length: > 0 } corrida)
            {
                await DeshacerCorridaAsync(corrida);
            }

            return false;
        }

        if (_exploradorReiniciado)
        {
            lineas.Add(new LineaUi(0xE72C, t.T("res.explorerhecho", "Se reinició el Explorador para que los cambios se vean ya."), "", "Info", null));
        }

        // Reset after reading, so a later result does not report an old Explorer restart.
        _exploradorReiniciado = false;
        if (lineas.Count == 0)
        {
            return true;
        }

        // TituloResultado.Clasificar turns the success count and error count into a tone. The
        // retry advice appears for every tone except Listo.
        var tono = TituloResultado.Clasificar(r.Activados.Count + r.Desactivados.Count, r.Errores.Count);
        var dialogo = new ContentDialog
        {
            Title = tono switch
            {
                TonoResultado.Listo => t.T("res.listo", "Listo"),
                TonoResultado.Parcial => t.T("res.parcial", "Listo, con algunos problemas"),
                TonoResultado.Muchos => t.T("res.muchos", "La mayoría de los cambios no se pudo aplicar"),
                _ => t.T("res.ninguno", "No se pudo aplicar ningún cambio"),
            },
            Content = ListaLineas.ConMensaje(
                tono == TonoResultado.Listo ? null : t.T("res.quehacer", "Lo que falló sigue preparado en la barra de abajo: podés tocar Aplicar cambios para reintentarlo. Si vuelve a fallar, mandá el reporte de soporte desde Ajustes."),
                ListaLineas.Construir(lineas, null, null)),
        };
        // With a pending reboot, the dialog offers "Restart now" as the primary and default
        // button; otherwise there is only an OK button.
        if (r.Reiniciar)
        {
            dialogo.PrimaryButtonText = t.T("res.reiniciarahora", "Reiniciar la PC ahora");
            dialogo.CloseButtonText = t.T("res.mastarde", "Más tarde");
        }
        else
        {
            dialogo.CloseButtonText = t.T("boton.aceptar", "Aceptar");
        }

        dialogo.DefaultButton = r.Reiniciar ? ContentDialogButton.Primary : ContentDialogButton.Close;
        // The restart runs only when the user chose it and the result asked for a reboot. The
        // method returns true afterwards in every case.
        if (await Dialogos.Mostrar(this, dialogo) == ContentDialogResult.Primary && r.Reiniciar)
        {
            await ReiniciarLaPcAsync();
        }

        return true;
    }

    /// <summary>
    /// Four outcomes for an undo. A global error shows a dialog; no errors and nothing reverted
    /// means it was already undone; no errors means a short success notice; a mix of successes and
    /// errors shows a dialog listing both.
    /// </summary>
    async Task ResultadoDeshacerAsync(ResultadoAplicar r)
    {
        var t = Textos;
        if (r.Error is string error)
        {
            await Dialogos.Avisar(this, t.T("error.titulo", "Algo falló"), error);
            return;
        }

        if (r.Errores.Count == 0 && r.Desactivados.Count == 0)
        {
            AvisoBreve(t.T("rev.nada", "Esto ya estaba deshecho: no había nada que volver a su valor anterior."));
            return;
        }

        if (r.Errores.Count == 0)
        {
            AvisoBreve(t.TN("rev.listo2", r.Desactivados.Count,
                "Listo: se deshizo {0} ajuste (volvió a su valor exacto) y se volvió a leer todo.",
                "Listo: se deshicieron {0} ajustes (volvieron a su valor exacto) y se volvió a leer todo."));
            return;
        }

        var lineas = new List<LineaUi>();
        if (r.Desactivados.Count > 0)
        {
            lineas.Add(new LineaUi(GlifosEstado.Ok, t.TN("res.desactivados", r.Desactivados.Count, "{0} desactivado (volvió a su valor anterior)", "{0} desactivados (volvieron a su valor anterior)"), "", "Ok", null));
        }

        foreach (var e in r.Errores)
        {
            lineas.Add(LineaDeError(e));
        }

        var dialogo = new ContentDialog
        {
            Title = t.T("rev.parcial", "Se deshizo, con algunos problemas"),
            Content = ListaLineas.ConMensaje(t.T("rev.parcialmsj", "Lo que no se pudo deshacer sigue como estaba y se puede volver a intentar desde Historial."),
                ListaLineas.Construir(lineas, null, null)),
            CloseButtonText = t.T("boton.aceptar", "Aceptar"),
            DefaultButton = ContentDialogButton.Close,
        };
        await Dialogos.Mostrar(this, dialogo);
    }

    /// <summary>Una línea de error del motor ("id: detalle") con el título del ajuste.</summary>
    LineaUi LineaDeError(string e)
    {
        // Engine errors come as "id: detail". For example, "abc: timeout" gives the title of item
        // abc and the detail "timeout", passed through Textos.Motor.
        var i = e.IndexOf(": ", StringComparison.Ordinal);
        // No separator, or a separator at position 0 as in ": x", leaves no id to look up, so the
        // whole string becomes the title.
        if (i <= 0)
        {
            return new LineaUi(GlifosEstado.Error, e, "", "Error", null);
        }

        var id = e.Substring(0, i);
        var v = Estado.Vista(id);
        var titulo = v != null ? Estado.Modelo.TextoItem(v.Item, "titulo") : id;
        return new LineaUi(GlifosEstado.Error, titulo, Textos.Motor(e.Substring(i + 2)), "Error", null);
    }

    /// <summary>
    /// Después de aplicar: ofrece probar los cambios de aspecto (se deshacen solos si
    /// no confirmás) y comprueba la conexión si se tocó la red.
    /// </summary>
    async Task PruebasPostAplicarAsync(ResultadoAplicar r)
    {
        var t = Textos;
        // The trial covers only activated appearance changes, and only when the user ticked the
        // option. The flag is cleared right away so it cannot carry over to a later result.
        var aspecto = _probarAspecto
            ? r.Activados.Where(id => ModeloApp.EsCambioDeAspecto(Estado.Vista(id))).ToList()
            : new List<string>();
        _probarAspecto = false;
        // Network changes are collected no matter which trial option was chosen. The connection is
        // checked after the appearance trial.
        var red = r.Activados.Where(id => ModeloApp.EsCambioDeRed(Estado.Vista(id))).ToList();

        if (aspecto.Count > 0)
        {
            var pregunta = new ContentDialog
            {
                Title = t.T("probar.tit", "¿Te quedás con cómo quedó?"),
                Content = Ui.Texto(t.T("probar.msj", "Mirá la barra de tareas, el Inicio y el Explorador. Si no te gusta, se deshace y vuelve a como estaba.")),
                PrimaryButtonText = t.T("probar.dejar", "Me lo quedo"),
                CloseButtonText = t.T("probar.deshacer", "Deshacer"),
                DefaultButton = ContentDialogButton.Primary,
            };
            // The question closes by itself after 15 seconds. Anything other than an explicit
            // "keep", including the timeout, undoes the appearance changes.
            var (respuesta, agotado) = await DialogoConTiempoAsync(pregunta, 15);
            if (respuesta != ContentDialogResult.Primary | agotado)
            {
                await DeshacerAsync(aspecto);
                // Waits for the undo result display, which runs separately through the Aplicado
                // handler. This keeps the network check from overlapping the undo dialog. The
                // field is read with Volatile because that handler writes it.
                await Volatile.Read(ref _resultadoDeshacer);
            }
        }

        if (red.Count == 0)
        {
            return;
        }

        // A compact overlay covers the connection test and is lifted in finally, even when the
        // test throws.
        MostrarBloqueo(t.T("red.probando", "Probando la conexión después del cambio…"), "", null, true);
        bool hay;
        try
        {
            hay = await HayInternetAsync();
        }
        finally
        {
            Desbloquear();
        }

        if (hay)
        {
            AvisoBreve(t.T("red.ok", "La conexión anda bien después del cambio."));
            return;
        }

        var sinConexion = new ContentDialog
        {
            Title = t.T("red.sin", "Parece que te quedaste sin conexión"),
            Content = Ui.Texto(t.T("red.sinmsj", "Después del cambio de red, la prueba no llegó a internet. Si es así, no hagas nada: se deshace solo y vuelve a como estaba.")),
            PrimaryButtonText = t.T("red.deshacer", "Deshacer ya"),
            CloseButtonText = t.T("red.dejar", "Dejarlo así"),
            DefaultButton = ContentDialogButton.Close,
        };
        // The user gets 60 seconds. Unlike the appearance trial, the default is to keep the
        // change, but the timeout still undoes it, as the dialog text says.
        var (eleccion, vencido) = await DialogoConTiempoAsync(sinConexion, 60);
        if (eleccion == ContentDialogResult.Primary | vencido)
        {
            await DeshacerAsync(red);
        }
    }

    /// <summary>Muestra el diálogo y lo cierra solo si pasan los segundos; dice si se agotó el tiempo.</summary>
    async Task<(ContentDialogResult, bool)> DialogoConTiempoAsync(ContentDialog dialogo, int segundos)
    {
        // agotado is captured by the tick closure and read only after the dialog closes. A dialog
        // closed by Hide returns a non-primary result, and the flag tells that apart from a user's
        // choice.
        var agotado = false;
        var reloj = DispatcherQueue.CreateTimer();
        reloj.Interval = TimeSpan.FromSeconds(segundos);
        reloj.IsRepeating = false;
        reloj.Tick += (_, _) =>
        {
            agotado = true;
            dialogo.Hide();
        };
        // The countdown starts only once the dialog is actually open, so time spent before it
        // appears is not counted.
        dialogo.Opened += (_, _) => reloj.Start();
        try
        {
            return (await Dialogos.Mostrar(this, dialogo), agotado);
        }
        finally
        {
            // Stopping in finally keeps a late tick from hiding the dialog after the user has
            // already answered.
            reloj.Stop();
        }
    }

    /// <summary>
    /// Shared client for the connection check. Each request gives up after 5 seconds.
    /// </summary>
    static readonly HttpClient Internet = new() { Timeout = TimeSpan.FromSeconds(5) };

    async Task<bool> HayInternetAsync()
    {
        // When Deps.Pasos is set, its check replaces the real requests entirely.
        var pasos = Estado.Deps.Pasos;
        if (pasos != null)
        {
            return await pasos.HayInternetAsync(CancellationToken.None);
        }

        // Up to five attempts, 4 seconds apart, with no wait after the last. In the worst case
        // that is 5 × 5 s of request timeouts plus 4 × 4 s of waiting, about 41 seconds.
        for (var i = 0; i < 5; i++)
        {
            if (await UnIntentoDeInternetAsync())
            {
                return true;
            }

            if (i < 4)
            {
                await Task.Delay(4000);
            }
        }

        return false;
    }

    /// <summary>Un intento: la prueba de conexión de Windows contesta con éxito.</summary>
    static async Task<bool> UnIntentoDeInternetAsync()
    {
        try
        {
            // Reads only the headers, because the status code is all the check needs. Any success
            // status counts as connected.
            using var respuesta = await Internet.GetAsync("http://www.msftconnecttest.com/connecttest.txt", HttpCompletionOption.ResponseHeadersRead);
            return respuesta.IsSuccessStatusCode;
        }
        // The 5 s timeout of the client ends as a TaskCanceledException: no answer in time counts
        // as no connection.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Restarts Explorer through the "explorador" fix of Servicios.Arreglos under a compact
    /// overlay, which is lifted in finally. A failure is logged as a warning and returns false.
    /// </summary>
    public async Task<bool> ReiniciarExploradorAsync()
    {
        MostrarBloqueo(Textos.T("res.explorerreiniciando", "Reiniciando el Explorador…"), "", null, true);
        try
        {
            var r = await Servicios.Arreglos.ArreglarAsync("explorador", default);
            if (!r.Ok)
            {
                Servicios.Sesion.Log.Aviso("Explorador: " + r.Detalle);
            }

            return r.Ok;
        }
        finally
        {
            Desbloquear();
        }
    }

    async Task ReiniciarLaPcAsync()
    {
        try
        {
            // shutdown.exe is taken from the system directory rather than looked up on the path.
            // Without shell execute and with no window, it runs silently.
            var inicio = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList quotes each entry on its own, so the message with spaces reaches /c as
            // one argument. /r restarts and /t 5 delays it 5 seconds.
            foreach (var argumento in new[] { "/r", "/t", "5", "/c", Textos.T("res.reiniciandoaviso", "Bisturí: reiniciando para terminar de aplicar los cambios") })
            {
                inicio.ArgumentList.Add(argumento);
            }

            // The using block only releases the process handle; the method does not wait for
            // shutdown.exe to finish.
            using var proceso = Process.Start(inicio);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // A failure to start the process is logged, and the user is told how to restart
            // manually.
            ErroresApp.Registrar(Servicios.Sesion.Rutas, "Reiniciar la PC", e);
            await Dialogos.Avisar(this, Textos.T("res.noreinicio", "No se pudo reiniciar la PC"),
                Textos.T("res.noreinicio2", "Reiniciala a mano (menú Inicio, botón de encendido, Reiniciar) para que los cambios terminen de aplicarse."));
        }
    }

    // El bloqueo y sus estados ----------------------------------------------------
    //
    // La interfaz se bloquea al leer el estado de Windows y al aplicar o deshacer
    // cambios, con la cuenta legible y las últimas líneas del registro.
    public event Action? ArranqueTerminado;
    /// <summary>
    /// CierrePendiente fires from Desbloquear when a close requested during an apply or undo can
    /// finally go ahead. ArranqueTerminado fires once, after the first load ends.
    /// </summary>
    public event Action? CierrePendiente;

    /// <summary>
    /// The overlay grid starts collapsed. MostrarBloqueo shows it and Desbloquear hides it again.
    /// </summary>
    readonly Grid _capaBloqueo = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _txtBloqueo = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _txtFase = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _txtDetalleBloqueo = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _txtCuenta = new();
    readonly TextBlock _txtAyuda = new() { TextWrapping = TextWrapping.Wrap };
    readonly ProgressBar _barraBloqueo = new() { IsIndeterminate = true };
    readonly StackPanel _lineasBloqueo = new() { Spacing = 4 };
    readonly Grid _franja = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _txtFranja = new();
    readonly ProgressBar _barraFranja = new() { IsIndeterminate = true };
    /// <summary>
    /// _bloqueado is true while the overlay is up. _bloqueoCarga marks the compact kind used for
    /// loading, network tests and Explorer restarts, as opposed to the full kind used for apply and
    /// undo. _cerrarAlTerminar holds a deferred close. _menuProgramado merges recount requests and
    /// is guarded by the lock on _contadoresMenu.
    /// </summary>
    bool _bloqueado, _bloqueoCarga, _arranqueTerminado, _cerrarAlTerminar, _menuProgramado;
    /// <summary>El buscador que vive en el menú del MainWindow (si lo hay): se lo
    /// bloquea también mientras la capa tapa la interfaz.</summary>
    AutoSuggestBox? _buscadorBloqueable;
    /// <summary>
    /// Count of live ResultadoPropio handles. It is changed with Interlocked and read with Volatile
    /// because the Aplicado event may arrive on another thread.
    /// </summary>
    int _resultadosPropios;
    /// <summary>
    /// Task of the latest undo result display. PruebasPostAplicarAsync awaits it after undoing an
    /// appearance trial.
    /// </summary>
    Task _resultadoDeshacer = Task.CompletedTask;
    /// <summary>
    /// Cancelled when the shell unloads, which answers a pending restore-point question with false.
    /// </summary>
    readonly CancellationTokenSource _cierre = new();

    /// <summary>
    /// Builds the overlay card once: title, phase, bar, detail with count, log lines and help text.
    /// The card is centred and at most 560 wide. The constructor makes it span both rows so it
    /// covers the notices and the menu.
    /// </summary>
    Grid ArmarBloqueo()
    {
        _txtBloqueo.Style = Ui.Estilo("SubtitleTextBlockStyle");
        _txtFase.Style = Ui.Estilo("TextoSecundario");
        _txtDetalleBloqueo.Style = Ui.Estilo("BodyStrongTextBlockStyle");
        _txtCuenta.Style = Ui.Estilo("TextoSecundario");
        _txtAyuda.Style = Ui.Estilo("TextoSecundario");

        var tarjeta = Ui.Tarjeta(Ui.Pila(12, _txtBloqueo, _txtFase, _barraBloqueo,
            Ui.Hilera(12, _txtDetalleBloqueo, _txtCuenta), _lineasBloqueo, _txtAyuda));
        tarjeta.Style = Ui.Estilo("TarjetaBloqueo");
        tarjeta.MaxWidth = 560;
        tarjeta.Padding = new Thickness(24);
        tarjeta.HorizontalAlignment = HorizontalAlignment.Stretch;
        tarjeta.VerticalAlignment = VerticalAlignment.Center;
        tarjeta.Margin = new Thickness(24);

        _capaBloqueo.Style = Ui.Estilo("CapaBloqueo");
        _capaBloqueo.Children.Add(tarjeta);
        Ui.Id(_capaBloqueo, "Bloqueo");
        Ui.Id(_barraBloqueo, "BloqueoBarra");
        return _capaBloqueo;
    }

    /// <summary>
    /// Two-row strip with a text above a progress bar, shown during background reads while no
    /// overlay is up.
    /// </summary>
    Grid ArmarFranjaLectura()
    {
        _txtFranja.Style = Ui.Estilo("TextoSecundario");
        _franja.Margin = new Thickness(36, 6, 36, 6);
        _franja.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _franja.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _franja.RowSpacing = 4;
        _franja.Children.Add(_txtFranja);
        Grid.SetRow(_barraFranja, 1);
        _franja.Children.Add(_barraFranja);
        Ui.Id(_franja, "FranjaLectura");
        return _franja;
    }

    /// <summary>
    /// Events may arrive on engine threads, so every handler that touches controls goes through
    /// EnUi or Ui.EnPantalla.
    /// </summary>
    void ConectarEventos()
    {
        Estado.CambiosPreparadosCambio += () =>
        {
            EnUi(ActualizarBarraCambios, "Barra de cambios");
            // PedirContadoresMenu is called outside EnUi because it takes its own lock and queues
            // itself on the dispatcher.
            PedirContadoresMenu();
        };
        // A change in the busy state affects both the apply button and the read strip, so both are
        // refreshed.
        Estado.OcupadoCambio += _ => EnUi(() =>
        {
            ActualizarBarraCambios();
            ActualizarFranja();
        }, "Ocupado");
        Estado.VistaCambio += _ => PedirContadoresMenu();
        Estado.Progreso += p => EnUi(() => AlProgreso(p), "Progreso de lectura");
        Estado.CacheMostrada += () => EnUi(AlMostrarseLaCache, "Caché mostrada");
        Estado.CargaTerminada += error => EnUi(() => AlTerminarLaCarga(error), "Carga terminada");
        // Shows each apply or undo result unless a page has claimed results through
        // ResultadoPropio.
        Estado.Aplicado += r =>
        {
            // Lo que pidió una página con ResultadoPropio lo muestra esa página.
            if (Volatile.Read(ref _resultadosPropios) > 0)
            {
                return;
            }

            // Only undo results get a completion source. RunContinuationsAsynchronously keeps code
            // awaiting it, such as PruebasPostAplicarAsync, from running inline inside
            // TrySetResult.
            var fin = r.EsDeshacer ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
            if (fin != null)
            {
                Volatile.Write(ref _resultadoDeshacer, fin.Task);
            }

            // When EnUi returns false the display never runs, so the task is completed here to
            // release anyone awaiting it.
            if (!EnUi(() => Lanzar(async () =>
            {
                try
                {
                    await MostrarResultadoAsync(r);
                }
                finally
                {
                    fin?.TrySetResult();
                }
            }, "Resultado de aplicar o deshacer"), "Aplicado"))
            {
                fin?.TrySetResult();
            }
        };
        // On unload the close token is cancelled, which releases a thread blocked in
        // PreguntarSiSigueSinPunto with the answer no.
        Unloaded += (_, _) => _cierre.Cancel();
        Estado.CatalogoCambio += () => EnUi(MostrarErroresDelCatalogo, "Errores del catálogo");
        // The engine calls this callback from its own thread to ask whether to continue without a
        // restore point.
        Estado.PreguntarSinPunto = PreguntarSiSigueSinPunto;
        Estado.Config.NoSePudoGuardar += AvisarSiNoSeGuarda;
        Servicios.Sesion.AlEvento += e =>
        {
            if (e is EventoProgreso p)
            {
                EnUi(() => AlProgresoMotor(p), "Progreso del motor");
            }
        };
        // Every log write is forwarded. AgregarLineaBloqueo keeps only the levels and overlay
        // states it shows.
        Servicios.Sesion.Log.AlEscribir += (nivel, mensaje, _) => EnUi(() => AgregarLineaBloqueo(nivel, mensaje), "Línea del bloqueo");
    }

    /// <summary>
    /// Lo llama el motor desde su hilo: pregunta en la interfaz si seguir sin punto de
    /// restauración y espera la respuesta (al cerrar la ventana, la respuesta es no).
    /// </summary>
    bool PreguntarSiSigueSinPunto(string mensaje)
    {
        // The calling engine thread blocks on this source. Cancelling the close token, a failed
        // dialog, or a failed post to the UI thread all resolve it as false.
        var respuesta = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registro = _cierre.Token.Register(() => respuesta.TrySetResult(false));
        if (!EnUi(() => Lanzar(async () =>
        {
            try
            {
                respuesta.TrySetResult(await Dialogos.Confirmar(this, Textos.T("punto.titulo", "¿Seguir sin punto de restauración?"), mensaje,
                    Textos.T("punto.seguir", "Seguir igual"), Textos.T("boton.cancelar", "Cancelar")));
            }
            finally
            {
                // Runs after a normal answer as well, but TrySetResult is then a no-op. It only
                // matters when Confirmar throws.
                respuesta.TrySetResult(false);
            }
        }, "Pregunta: seguir sin punto de restauración"), "Pregunta: seguir sin punto de restauración"))
        {
            return false;
        }

        // Waits up to 30 minutes. A timeout yields false, and Result is read only after Wait
        // returned true.
        return respuesta.Task.Wait(TimeSpan.FromMinutes(30)) && respuesta.Task.Result;
    }

    /// <summary>
    /// Entry point for pages. When the engine is already busy, the phase line explains that the
    /// work will start once the current task ends.
    /// </summary>
    public void Bloquear(string titulo)
    {
        MostrarBloqueo(titulo, Estado.Ocupado ? Textos.T("encola", "Se hace apenas termine lo que está haciendo.") : "", null, false);
    }

    /// <summary>
    /// Lo que decide la ventana antes de cerrarse: true si se puede cerrar ya. Mientras se aplica o
    /// se deshace no se cierra: queda pedido y <see cref="CierrePendiente"/> avisa al terminar. Con
    /// cambios preparados sin aplicar, pregunta si cerrar igual.
    /// </summary>
    public async Task<bool> ConfirmarCierreAsync()
    {
        // Only the apply or undo overlay holds the close back. Closing during a plain read loses
        // nothing, and a read never calls Desbloquear with the overlay up, so it could not close.
        if (_bloqueado && !_bloqueoCarga)
        {
            // The window is told not to close now. Desbloquear raises CierrePendiente once the
            // overlay lifts and the engine is idle.
            _cerrarAlTerminar = true;
            AvisoBreve(Textos.T("cierre.alterminar", "Bisturí se cierra solo apenas termine lo que está haciendo."), InfoBarSeverity.Warning);
            return false;
        }

        // With no prepared changes the window can close at once. Otherwise the user confirms that
        // the prepared batch will be lost.
        var n = Estado.CantidadDeCambios;
        if (n == 0)
        {
            return true;
        }

        return await Dialogos.Confirmar(this,
            Textos.TN("cierre.titulo", n, "Tenés {0} cambio sin aplicar", "Tenés {0} cambios sin aplicar"),
            Textos.T("cierre.msj", "Si cerrás ahora, lo que preparaste se pierde. No se tocó nada de tu Windows."),
            Textos.T("cierre.cerrar", "Cerrar igual"));
    }

    /// <summary>Mientras no se suelte, el resultado de aplicar lo muestra quien lo pidió.</summary>
    public IDisposable ResultadoPropio()
    {
        // While a handle is alive, the Aplicado handler skips the shell's result display.
        // Disposing the returned Soltar decrements the count exactly once, even if it is disposed
        // twice.
        Interlocked.Increment(ref _resultadosPropios);
        return new Soltar(() => Interlocked.Decrement(ref _resultadosPropios));
    }

    void MostrarBloqueo(string titulo, string fase, string? ayuda, bool compacto)
    {
        // Marshalled to the UI thread, so it can be called from any thread. Each call resets the
        // detail, count, log lines and bar mode left by a previous overlay.
        Ui.EnPantalla(this, () =>
        {
            _bloqueado = true;
            _bloqueoCarga = compacto;
            _txtBloqueo.Text = titulo;
            _txtFase.Text = fase;
            _txtFase.Visibility = fase.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _txtDetalleBloqueo.Text = "";
            _txtCuenta.Text = "";
            _txtAyuda.Text = ayuda ?? Textos.T("bloqueo.ayuda2", "No cierres Bisturí ni apagues la PC hasta que termine.");
            _lineasBloqueo.Children.Clear();
            // Log lines are hidden in the compact overlay, and AgregarLineaBloqueo also refuses to
            // add them there.
            _lineasBloqueo.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
            _barraBloqueo.IsIndeterminate = true;
            _capaBloqueo.Visibility = Visibility.Visible;
            // The menu and search box are disabled along with the overlay, so navigation and
            // search cannot start while it is up.
            _menu.IsEnabled = false;
            if (_buscadorBloqueable != null)
            {
                _buscadorBloqueable.IsEnabled = false;
            }

            // With _bloqueado now true, ActualizarFranja hides the read strip so it does not show
            // alongside the overlay.
            ActualizarFranja();
        });
    }

    public void ActualizarBloqueo(string detalle, double? porcentaje = null)
    {
        Ui.EnPantalla(this, () =>
        {
            _txtDetalleBloqueo.Text = detalle;
            // A percentage switches the bar to determinate on a 0–100 scale. Without one, only the
            // detail text changes and the bar keeps its mode.
            if (porcentaje is double valor)
            {
                _barraBloqueo.IsIndeterminate = false;
                _barraBloqueo.Maximum = 100;
                _barraBloqueo.Value = valor;
            }
        });
    }

    public void Desbloquear()
    {
        Ui.EnPantalla(this, () =>
        {
            // The earlier state is captured so that a deferred close fires only on a real unblock,
            // not on a redundant call.
            var estaba = _bloqueado;
            _bloqueado = false;
            _bloqueoCarga = false;
            _capaBloqueo.Visibility = Visibility.Collapsed;
            _menu.IsEnabled = true;
            if (_buscadorBloqueable != null)
            {
                _buscadorBloqueable.IsEnabled = true;
            }

            ActualizarFranja();
            // The close waits also for the engine to be idle. The flag is cleared before invoking
            // so the event fires only once.
            if (estaba && _cerrarAlTerminar && !Estado.Ocupado)
            {
                _cerrarAlTerminar = false;
                CierrePendiente?.Invoke();
            }
        });
    }

    /// <summary>
    /// Maps engine phase names to explanations. An unknown phase keeps the current phase text, and
    /// "releer" during a compact load overlay keeps the load message instead of the re-read
    /// message.
    /// </summary>
    string TextoDeFase(string fase) => fase switch
    {
        "aplicar" => Textos.T("bloqueo.fase.aplicar", "Aplicando: cada cambio se escribe y se vuelve a leer para confirmar que quedó."),
        "verificar" => Textos.T("bloqueo.fase.verificar2", "Comprobando, uno por uno, que cada cambio quedó…"),
        "salud" => Textos.T("bloqueo.fase.salud", "Revisando la salud del sistema (para compararla antes y después)…"),
        "limpiar" => Textos.T("bloqueo.fase.limpiar", "Limpiando: se borra sólo lo marcado; lo que está en uso queda."),
        "revertir" => Textos.T("bloqueo.fase.revertir", "Deshaciendo: cada cosa vuelve al valor exacto que tenía."),
        "fabrica" => Textos.T("bloqueo.fase.fabrica", "Volviendo cada ajuste a como viene Windows (antes se guarda el valor de ahora, para poder deshacer)."),
        "releer" => _bloqueoCarga ? _txtFase.Text : Textos.T("bloqueo.fase.releer", "Comprobando, uno por uno, que todo quedó como corresponde…"),
        _ => _txtFase.Text,
    };

    /// <summary>
    /// Engine progress is ignored with no overlay up. The aplicar and fabrica phases restore the
    /// full help text about undo.
    /// </summary>
    void AlProgresoMotor(EventoProgreso p)
    {
        if (!_bloqueado)
        {
            return;
        }

        if (p.Fase is "aplicar" or "fabrica")
        {
            _txtAyuda.Text = Textos.T("bloqueo.ayuda", "No cierres Bisturí ni apagues la PC hasta que termine. Antes de tocar nada, Bisturí guardó el valor exacto de cada cosa: todo se puede deshacer.");
        }

        _txtFase.Text = TextoDeFase(p.Fase);
        _txtFase.Visibility = _txtFase.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The item id is preferred over the title for the detail line, and PonerAvance resolves it
        // to a catalog title when it can.
        PonerAvance(p.N, p.Total, p.Id.Length > 0 ? p.Id : p.Titulo);
    }

    void AlProgreso(ProgresoLectura p)
    {
        // While an overlay is up, read progress feeds it. Outside a load overlay the phase text
        // switches to the re-read message.
        if (_bloqueado)
        {
            if (!_bloqueoCarga)
            {
                _txtFase.Text = TextoDeFase("releer");
            }

            PonerAvance(p.N, p.Total, p.Id);
            return;
        }

        _barraFranja.IsIndeterminate = false;
        // Math.Max keeps Maximum at least 1. A progress with Total 0 and N 0 shows an empty bar
        // rather than a zero-range bar.
        _barraFranja.Maximum = Math.Max(1, p.Total);
        _barraFranja.Value = p.N;
    }

    void PonerAvance(int n, int total, string id)
    {
        // With n = 3 and total = 10 the bar sits at 3 of 10 and the count reads "3 de 10". With
        // either value at 0 the bar goes indeterminate and the count is cleared.
        if (total > 0 && n > 0)
        {
            _barraBloqueo.IsIndeterminate = false;
            _barraBloqueo.Maximum = total;
            _barraBloqueo.Value = n;
            _txtCuenta.Text = Textos.T("bloqueo.cuenta", "{0} de {1}", n, total);
        }
        else
        {
            _barraBloqueo.IsIndeterminate = true;
            _txtCuenta.Text = "";
        }

        // An empty id leaves the current detail text. A known id shows its catalog title, and an
        // unknown one shows the raw id.
        if (id.Length > 0)
        {
            var v = Estado.Vista(id);
            _txtDetalleBloqueo.Text = v != null ? Estado.Modelo.TextoItem(v.Item, "titulo") : id;
        }
    }

    /// <summary>Las últimas seis líneas del registro, mientras se aplica o deshace.</summary>
    void AgregarLineaBloqueo(NivelLog nivel, string mensaje)
    {
        // Lines appear only in the full apply or undo overlay, and only for Info, Aviso and Error
        // messages.
        if (!_bloqueado || _bloqueoCarga || nivel is not (NivelLog.Info or NivelLog.Aviso or NivelLog.Error))
        {
            return;
        }

        var (glifo, tono) = nivel switch
        {
            NivelLog.Info => (GlifosEstado.Ok, "Ok"),
            NivelLog.Aviso => (GlifosEstado.Aviso, "Aviso"),
            _ => (GlifosEstado.Error, "Error"),
        };
        var texto = new TextBlock
        {
            Text = mensaje,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 460,
            Style = Ui.Estilo("TextoSecundario"),
        };
        _lineasBloqueo.Children.Add(Ui.Hilera(8, Etiquetas.Icono(glifo, tono, 12), texto));
        // Keeps the six newest lines by dropping the oldest at index 0.
        while (_lineasBloqueo.Children.Count > 6)
        {
            _lineasBloqueo.Children.RemoveAt(0);
        }
    }

    void ActualizarFranja()
    {
        // The strip shows only when the engine is busy and no overlay is up. During revalidation
        // its text says the cached state is shown meanwhile.
        var ver = Estado.Ocupado && !_bloqueado;
        _franja.Visibility = ver ? Visibility.Visible : Visibility.Collapsed;
        if (!ver)
        {
            return;
        }

        _txtFranja.Text = Estado.Revalidando
            ? Textos.T("estado.comprobando0", "Comprobando tu Windows (mientras tanto ves cómo estaba la última vez)…")
            : Textos.T("estado.leyendo0", "Leyendo el estado de Windows…");
    }

    // Marco ---------------------------------------------------------------------

    readonly NavigationView _menu = new()
    {
        PaneDisplayMode = NavigationViewPaneDisplayMode.Auto,
        OpenPaneLength = 252,
        CompactModeThresholdWidth = 641,
        ExpandedModeThresholdWidth = 1008,
        IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
        IsSettingsVisible = false,
        IsPaneToggleButtonVisible = false,
    };
    /// <summary>
    /// Footer with the version and credits. It is visible only while the pane is open.
    /// </summary>
    StackPanel? _pie;
    /// <summary>
    /// Maps a section id to its hub entry and the tab to select, so IrA("red") opens the optimizar
    /// hub on its red tab. Comparison ignores case, like the other maps.
    /// </summary>
    readonly Dictionary<string, (string pag, string? pest)> _rutas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hub id to its section pages. Mostrar uses it to tell hubs apart from plain catalog pages.
    /// </summary>
    readonly Dictionary<string, List<PaginaApp>> _hubs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pages built so far, kept and reused on every visit, including the error page for one that
    /// failed to build.
    /// </summary>
    readonly Dictionary<string, PaginaBase> _paginas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Badges of the menu entries created with a counter, keyed by page id. Its instance also
    /// serves as the lock for _menuProgramado.
    /// </summary>
    readonly Dictionary<string, InfoBadge> _contadoresMenu = new(StringComparer.OrdinalIgnoreCase);
    readonly ContentPresenter _presentador = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// The notice shown above the menu. AvisoBreve sets its severity and decides how long it stays
    /// open.
    /// </summary>
    readonly InfoBar _avisoBreve = new()
    {
        IsOpen = false,
        IsClosable = true,
        Severity = InfoBarSeverity.Success,
        Margin = new Thickness(36, 8, 36, 0),
    };
    /// <summary>
    /// Separate catalog-error notice, so short notices cannot replace it and changing pages does
    /// not close it.
    /// </summary>
    readonly InfoBar _avisoCatalogo = new()
    {
        IsOpen = false,
        IsClosable = true,
        Severity = InfoBarSeverity.Warning,
        Margin = new Thickness(36, 8, 36, 0),
    };
    /// <summary>
    /// Read on every access, so a handle that did not exist when the shell was built is still
    /// picked up later.
    /// </summary>
    readonly Func<nint> _hwnd;
    /// <summary>
    /// The page currently shown. Mostrar calls AlOcultar on it before switching.
    /// </summary>
    PaginaBase? _actual;
    /// <summary>
    /// Timer that closes the current short notice. It is cancelled whenever a new notice replaces
    /// it.
    /// </summary>
    DispatcherTimerSimple? _temporizadorAviso;
    /// <summary>
    /// Stored as an int so Interlocked.Exchange can make the save-failure notice appear only once
    /// across threads.
    /// </summary>
    int _avisoGuardarMostrado;
    /// <summary>
    /// Set by IrA before changing selection and consumed by Mostrar, which scrolls the newly shown
    /// page to the top.
    /// </summary>
    bool _subirAlMostrar;

    /// <summary>Los servicios de la aplicación, recibidos de la composición.</summary>
    public ServiciosApp Servicios { get; }

    public Textos Textos => Servicios.Estado.Textos;
    public string Raiz => Servicios.Sesion.Raiz;

    /// <summary>
    /// El handle de la ventana que hospeda esta cáscara, como función: al construir el
    /// marco la ventana todavía puede no tenerlo.
    /// </summary>
    public nint VentanaHwnd => _hwnd();

    EstadoApp Estado => Servicios.Estado;

    // Tema ----------------------------------------------------------------------
    public event Action<string>? TemaCambio;

    /// <summary>
    /// Builds the layout in two levels. The outer grid has the notices in one row and the menu in
    /// the other, with the overlay spanning both. The menu content holds the page presenter, the
    /// read strip and the change bar in three rows. ConectarEventos runs last so handlers find
    /// every control built.
    /// </summary>
    public Cascara(ServiciosApp servicios, Func<nint> hwnd)
    {
        Servicios = servicios;
        _hwnd = hwnd;
        // Sets the shared default button texts used by Dialogos.
        Dialogos.TextoAceptar = Textos.T("boton.aceptar", "Aceptar");
        Dialogos.TextoCancelar = Textos.T("boton.cancelar", "Cancelar");

        Ui.Id(_menu, "Menu");
        Ui.Id(_avisoBreve, "AvisoBreve");
        Ui.Id(_avisoCatalogo, "AvisoCatalogo");

        ArmarMenu();
        _menu.PaneOpening += (_, _) => { if (_pie != null) _pie.Visibility = Visibility.Visible; };
        _menu.PaneClosing += (_, _) => { if (_pie != null) _pie.Visibility = Visibility.Collapsed; };
        // BotonMenuVisible receives true whenever the pane is not expanded, so the hamburger
        // button appears only when the pane is collapsed.
        _menu.DisplayModeChanged += (_, a) =>
        {
            PieSegunMenu();
            BotonMenuVisible?.Invoke(a.DisplayMode != NavigationViewDisplayMode.Expanded);
        };
        _menu.SelectionChanged += (_, a) =>
        {
            if (a.SelectedItem is NavigationViewItem item && item.Tag is PaginaApp p)
            {
                Mostrar(p);
            }
        };
        // Invoking the item that is already selected does not raise SelectionChanged, so this
        // handler scrolls the current page to the top instead.
        _menu.ItemInvoked += (_, a) =>
        {
            if (a.InvokedItemContainer is NavigationViewItem item && item == _menu.SelectedItem && _actual is PaginaBase p)
            {
                SubirArriba(p);
            }
        };

        // Button click failures reported by Ui are routed to AlFallarUnClic, which logs them and
        // shows an error notice.
        Ui.AlFallarClic = AlFallarUnClic;

        var cuadro = new Grid();
        cuadro.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        cuadro.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cuadro.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        cuadro.Children.Add(_presentador);

        var franja = ArmarFranjaLectura();
        Grid.SetRow(franja, 1);
        cuadro.Children.Add(franja);

        var barra = ArmarBarraCambios();
        Grid.SetRow(barra, 2);
        cuadro.Children.Add(barra);

        _menu.Content = cuadro;

        var fondo = new Grid();
        fondo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        fondo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        fondo.Children.Add(Ui.Pila(0, _avisoCatalogo, _avisoBreve));
        Grid.SetRow(_menu, 1);
        fondo.Children.Add(_menu);

        var capa = ArmarBloqueo();
        Grid.SetRowSpan(capa, 2);
        fondo.Children.Add(capa);

        Content = fondo;
        ConectarEventos();
    }

    /// <summary>
    /// Builds the menu entries and the hub tables from NavegacionApp. Each hub gets its section
    /// list in _hubs and a route in _rutas for every section. Pagina returns null for ids not
    /// found, and Varias drops those.
    /// </summary>
    void ArmarMenu()
    {
        var nav = Servicios.Estado.Navegacion;
        PaginaApp? Pagina(string id) => nav.Buscar(id);
        List<PaginaApp> Varias(params string[] ids) => ids.Select(Pagina).Where(x => x != null).Cast<PaginaApp>().ToList();

        // Los datos del menú vienen de `NavegacionApp`; acá se arman los hubs con sus
        // secciones, las rutas de cada sección a su hub, el icono y el contador.
        var inicio = Pagina("inicio")!;
        // The optimizar hub and the juegos tool page are created here rather than taken from the
        // navigation data.
        var optimizarHub = new PaginaApp("optimizar", "hub", 0xE9E9,
            Textos.T("hub.optimizar", "Optimizar"), Textos.T("hub.optimizard", "Rendimiento, juegos, privacidad, personalización, sistema, red y Windows Update en un solo lugar."), "ajustes");
        var juegosHerr = new PaginaApp("juegos", "juegos", 0xE7FC,
            Textos.T("tab.juegos", "Juegos"), Textos.T("tab.juegosd", "Diagnóstico gamer anti-tirones y perfiles por juego con APIs oficiales de Windows."), "ajustes");
        var opt = new List<PaginaApp>();
        var rendimiento = Pagina("rendimiento");
        if (rendimiento != null)
        {
            opt.Add(rendimiento);
        }

        opt.Add(juegosHerr);
        opt.AddRange(Varias("privacidad", "aspecto", "sistema", "red", "actualizaciones"));
        _hubs[optimizarHub.Id] = opt;
        foreach (var s in opt)
        {
            // Routes each section of optimizar to the hub with that section's tab, as in
            // "privacidad" → ("optimizar", "privacidad").
            _rutas[s.Id] = (optimizarHub.Id, s.Id);
        }

        // The apps entry reuses the apps page id, type, icon and group with a new title. It is not
        // registered in _hubs, so Mostrar builds it through FabricaPaginas.
        var apps = Pagina("apps")!;
        var appsHub = new PaginaApp(apps.Id, apps.Tipo, apps.Icono, Textos.T("hub.apps", "Quitar apps"),
            Textos.T("hub.appsd", "Quitá las apps que trae Windows y no usás, limpiá Edge y Brave o reinstalá lo que quitaste."), apps.Grupo);
        var limHub = new PaginaApp("limpieza", "hub", 0xE74D, Textos.T("hub.limpieza", "Limpieza y disco"),
            Textos.T("hub.limpiezad", "Borrá archivos temporales y cachés, revisá qué ocupa tu disco o limpiá drivers viejos del DriverStore."), "herramientas");
        var driversHerr = new PaginaApp("drivers", "drivers", 0xE964,
            Textos.T("tab.drivers", "Drivers viejos"), Textos.T("tab.driversd", "Paquetes viejos acumulados en el almacén de controladores de Windows (DriverStore)."), "herramientas");
        var lim = Varias("limpieza", "espacio");
        lim.Add(driversHerr);
        // The limpieza hub shares its id with its first section, so IrA("limpieza") selects the
        // hub entry and then its limpieza tab.
        _hubs[limHub.Id] = lim;
        foreach (var s in lim)
        {
            _rutas[s.Id] = (limHub.Id, s.Id);
        }

        var progs = Pagina("programas")!;
        var arreglos = Pagina("arreglar")!;
        var salHub = new PaginaApp("salud", "hub", 0xE9D9, Textos.T("hub.salud", "Salud e historial"),
            Textos.T("hub.saludd", "Chequeo de salud, discos, programas al arranque e historial completo para deshacer cualquier cambio."), "cuidar");
        // The salud hub also shares its id with its salud section, so that route points back to
        // the same entry.
        var sal = Varias("salud", "historial");
        _hubs[salHub.Id] = sal;
        foreach (var s in sal)
        {
            _rutas[s.Id] = (salHub.Id, s.Id);
        }

        var ajustes = Pagina("ajustes")!;
        // The assistant id routes to the home entry with no tab to select.
        _rutas["asistente"] = ("inicio", null);

        _menu.MenuItems.Add(Entrada(inicio));
        // Only the optimizar and apps entries get badges, so only they appear in _contadoresMenu
        // and in ActualizarContadoresMenu.
        _menu.MenuItems.Add(Entrada(optimizarHub, true));   // contador
        _menu.MenuItems.Add(Entrada(appsHub, true));        // contador
        _menu.MenuItems.Add(new NavigationViewItemSeparator());
        _menu.MenuItems.Add(Entrada(limHub));
        _menu.MenuItems.Add(Entrada(progs));
        _menu.MenuItems.Add(Entrada(arreglos));
        _menu.MenuItems.Add(Entrada(salHub));
        _menu.FooterMenuItems.Add(Entrada(ajustes));

        _pie = new StackPanel
        {
            Margin = new Thickness(16, 4, 16, 10),
            Children =
            {
                Ui.Secundario("Bisturí " + Servicios.Sesion.Version + " · 100 % gratis"),
                Ui.Secundario(Textos.T("app.autor", "Diseñado y desarrollado por Marta Quiroga")),
            },
        };
        _menu.PaneFooter = _pie;
    }

    /// <summary>La marca del pie se ve sólo con el menú abierto.</summary>
    void PieSegunMenu()
    {
        if (_pie != null)
        {
            _pie.Visibility = _menu.IsPaneOpen ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>La entrada del menú para una página, con su glifo y, si se pide, su contador.</summary>
    NavigationViewItem Entrada(PaginaApp p, bool conContador = false)
    {
        // Icono holds a code point, which ConvertFromUtf32 turns into the string the FontIcon
        // expects.
        var icono = new FontIcon
        {
            Glyph = char.ConvertFromUtf32(p.Icono),
        };
        var item = new NavigationViewItem
        {
            Content = new TextBlock { Text = p.Titulo, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis },
            Tag = p,
            Icon = icono,
        };
        // The automation id "Nav-" plus the page id and the accessible name let UI automation and
        // screen readers find the entry.
        Ui.Id(item, "Nav-" + p.Id);
        AutomationProperties.SetName(item, p.Titulo);
        if (conContador)
        {
            // The badge starts hidden. ActualizarContadoresMenu sets its value and shows it when
            // the count is positive.
            var contador = new InfoBadge { Visibility = Visibility.Collapsed };
            item.InfoBadge = contador;
            _contadoresMenu[p.Id] = contador;
        }

        return item;
    }

    void SeleccionarPrimera()
    {
        // Falls back to the first menu entry when no home entry exists. Setting SelectedItem
        // raises SelectionChanged, which shows the page.
        var item = BuscarEntrada("inicio") ?? _menu.MenuItems.OfType<NavigationViewItem>().First();
        _menu.SelectedItem = item;
    }

    /// <summary>
    /// Looks in both the main and the footer items, ignoring case, so the settings entry can be
    /// found too.
    /// </summary>
    NavigationViewItem? BuscarEntrada(string idPagina)
        => _menu.MenuItems.Concat(_menu.FooterMenuItems).OfType<NavigationViewItem>()
            .FirstOrDefault(x => x.Tag is PaginaApp p && p.Id.Equals(idPagina, StringComparison.OrdinalIgnoreCase));

    void Mostrar(PaginaApp p)
    {
        // The previous page is told it is hidden before the new one replaces it.
        _actual?.AlOcultar();
        if (!_paginas.TryGetValue(p.Id, out var pagina))
        {
            try
            {
                // Los hubs no son páginas del catálogo: se arman con sus secciones.
                // Si armar la página tira, se muestra una página con el aviso del error.
                pagina = _hubs.TryGetValue(p.Id, out var hijas)
                    ? new PaginaHub(this, p, hijas)
                    : FabricaPaginas.Crear(this, p);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                ErroresApp.Registrar(Servicios.Sesion.Rutas, "Armar la página " + p.Id, e);
                pagina = new PaginaConError(this, p,
                    Textos.T("pagina.error", "Esta sección no se pudo mostrar: {0}", MensajesError.Traducir(e, Textos)));
            }

            // The page is cached even when it is the error page, so a failed page is not rebuilt
            // on later visits.
            _paginas[p.Id] = pagina;
        }

        _actual = pagina;
        _presentador.Content = pagina;
        // An exception from AlMostrar is logged, and the page stays shown.
        try
        {
            pagina.AlMostrar();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ErroresApp.Registrar(Servicios.Sesion.Rutas, "Mostrar la página " + p.Id, e);
        }

        if (_subirAlMostrar)
        {
            _subirAlMostrar = false;
            SubirArriba(pagina);
        }
    }

    /// <summary>Lleva la página hasta arriba de todo, sin animación.</summary>
    static void SubirArriba(PaginaBase pagina)
    {
        // Only pages whose root content is a ScrollViewer can be scrolled; any other page is left
        // as it is.
        if (pagina.Content is ScrollViewer sv)
        {
            sv.ChangeView(null, 0, null, disableAnimation: true);
        }
    }

    // Navegación entre páginas -------------------------------------------------

    /// <summary>
    /// Abre una página del menú o una sección de un hub (por su ruta). Si no está en el
    /// menú, lo registra, avisa y devuelve false.
    /// </summary>
    public bool IrA(string idPagina)
    {
        var pag = idPagina;
        string? pest = null;
        // Resolves a section to its hub and tab, as in "red" → ("optimizar", "red"). Ids without a
        // route are used as menu entries directly.
        if (_rutas.TryGetValue(idPagina, out var ruta))
        {
            pag = ruta.pag;
            pest = ruta.pest;
        }

        var item = BuscarEntrada(pag);
        if (item == null)
        {
            ErroresApp.Registrar(Servicios.Sesion.Rutas, "Ir a la página " + idPagina, new InvalidOperationException("La página «" + idPagina + "» no está en el menú."));
            AvisoBreve(Textos.T("nav.nopagina", "Esa sección no está disponible en esta versión de Bisturí."),
                InfoBarSeverity.Warning);
            return false;
        }

        // When the entry is already selected, setting it again would not show anything. The tab is
        // switched instead, or the page is scrolled to the top.
        if (ReferenceEquals(_menu.SelectedItem, item))
        {
            if (pest != null && _actual is PaginaHub h)
            {
                h.SeleccionarPestana(pest);
            }
            else if (_actual != null)
            {
                SubirArriba(_actual);   // el ítem que ya estaba elegido no vuelve a mostrarse
            }

            return true;
        }

        // The flag is set before selecting, because selection raises SelectionChanged → Mostrar,
        // which consumes it.
        _subirAlMostrar = true;
        _menu.SelectedItem = item;   // entra a Mostrar(), que sube arriba al llegar
        // After selection, _actual is the page just shown, so a hub can switch to the requested
        // tab.
        if (pest != null && _actual is PaginaHub h2)
        {
            h2.SeleccionarPestana(pest);
        }

        return true;
    }

    /// <summary>
    /// Abre la página del ajuste y después le pide a la página que lo destaque; si no lo
    /// encuentra a la vista, avisa.
    /// </summary>
    public bool IrAAjuste(string idAjuste)
    {
        // A setting missing from this machine's catalog is logged and reported with a notice, and
        // the method returns false.
        var v = Estado.Vista(idAjuste);
        if (v == null)
        {
            ErroresApp.Registrar(Servicios.Sesion.Rutas, "Ir al ajuste " + idAjuste, new InvalidOperationException("El ajuste «" + idAjuste + "» no está en el catálogo de esta PC."));
            AvisoBreve(Textos.T("nav.noajuste", "Ese ajuste no está disponible en esta PC."), InfoBarSeverity.Warning);
            return false;
        }

        if (!IrA(v.Pagina))
        {
            return false;
        }

        // Finding the row is queued at normal priority so the page can finish building first. The
        // method returns true before the row has actually been found.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () => EnUi(() =>
        {
            if (_actual is IPaginaConFilas pagina && pagina.IrAFila(v.Id))
            {
                return;   // el destacado lo pone la página: ella sabe su grilla
            }

            // The fallback notice names the page by its navigation title, or by its id when it is
            // not in the navigation data.
            var pag = Estado.Navegacion.Buscar(v.Pagina)?.Titulo ?? v.Pagina;
            AvisoBreve(Textos.T("nav.nofila", "Abrí «{0}», pero no encontré el ajuste «{1}» a la vista. Buscalo en sus grupos.", pag, Estado.Modelo.TextoItem(v.Item, "titulo")),
                InfoBarSeverity.Warning);
        }, "Ir al ajuste"));
        return true;
    }

    public bool IrADestino(Destino destino)
    {
        // A destination naming a setting ignores its page, section and filter.
        if (destino.Ajuste != null)
        {
            return IrAAjuste(destino.Ajuste);
        }

        if (!IrA(destino.Pagina))
        {
            return false;
        }

        // With neither section nor filter set, opening the page is the whole job.
        if (destino.Seccion == null && destino.Filtro == null)
        {
            return true;
        }

        // El destino se aplica recién cuando la página ya terminó de armarse.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => EnUi(() =>
        {
            // The filter is applied before the section, and each only on pages that implement the
            // matching interface.
            if (destino.Filtro is { } f && _actual is IPaginaConFilas pagina)
            {
                pagina.AplicarFiltro(f);
            }

            if (destino.Seccion is string seccion && _actual is IPaginaConSecciones conSecciones)
            {
                conSecciones.IrASeccion(seccion);
            }
        }, "Ir al destino"));
        return true;
    }

    // Avisos -----------------------------------------------------------------

    void AlFallarUnClic(string boton, Exception e)
    {
        // Logs the failure under the button's name, then shows the translated message as an error
        // notice that stays until closed.
        ErroresApp.Registrar(Servicios.Sesion.Rutas, "Botón " + boton, e);
        AvisoError(MensajesError.Traducir(e, Textos));
    }

    /// <summary>
    /// Los errores del catálogo van en una barrita fija sobre el menú, así cambiar de
    /// página no la saca.
    /// </summary>
    void MostrarErroresDelCatalogo()
    {
        // An empty list closes the bar. Otherwise all catalog errors are joined with " | " into
        // one message.
        var errores = Estado.ErroresCatalogo;
        if (errores.Count == 0)
        {
            _avisoCatalogo.IsOpen = false;
            return;
        }

        _avisoCatalogo.Message = Textos.T("catalogo.errores", "El catálogo tiene errores: {0}", string.Join(" | ", errores));
        _avisoCatalogo.IsOpen = true;
    }

    /// <summary>
    /// Llega cuando no se pudieron guardar las preferencias, desde cualquier hilo; se
    /// avisa una sola vez.
    /// </summary>
    void AvisarSiNoSeGuarda(string _)
    {
        // The first caller, on any thread, swaps 0 for 1 and shows the notice. Every later caller
        // sees 1 and returns.
        if (Interlocked.Exchange(ref _avisoGuardarMostrado, 1) == 1)
        {
            return;
        }

        AvisoBreve(Textos.T("app.noguarda", "No se pudieron guardar tus preferencias (¿disco lleno o carpeta protegida?). Bisturí sigue andando, pero al cerrarlo se pierden."),
            InfoBarSeverity.Warning);
    }

    /// <summary>Aviso breve (5 s), de advertencia (12 s) o de error (queda hasta cerrarlo).</summary>
    public void AvisoBreve(string mensaje) => AvisoBreve(mensaje, InfoBarSeverity.Success);
    /// <summary>
    /// Errors stay open until closed, warnings close after 12 seconds, and the rest after 5, as
    /// AvisoBreve sets up below.
    /// </summary>
    public void AvisoError(string mensaje) => AvisoBreve(mensaje, InfoBarSeverity.Error);
    public void AvisoAdvertencia(string mensaje) => AvisoBreve(mensaje, InfoBarSeverity.Warning);

    void AvisoBreve(string mensaje, InfoBarSeverity severidad)
    {
        Ui.EnPantalla(this, () =>
        {
            // The first notice registers this shell as the fallback host for Dialogos when none is
            // set yet.
            if (Dialogos.Respaldo == null)
            {
                Dialogos.Respaldo = this;
            }

            // The current severity counts only while the bar is open. A closed bar never blocks a
            // new notice.
            NivelAviso? severidadActual = _avisoBreve.IsOpen ? _avisoBreve.Severity switch
            {
                InfoBarSeverity.Error => NivelAviso.Error,
                InfoBarSeverity.Warning => NivelAviso.Advertencia,
                _ => NivelAviso.Informacion,
            } : null;

            var nivel = severidad switch
            {
                InfoBarSeverity.Error => NivelAviso.Error,
                InfoBarSeverity.Warning => NivelAviso.Advertencia,
                _ => NivelAviso.Informacion,
            };
            // AvisosApp.Reemplaza decides whether the new level may replace the one currently
            // shown.
            if (!Bisturi.Nucleo.Interfaz.AvisosApp.Reemplaza(severidadActual, nivel))
            {
                // Un aviso menor no tapa a uno más grave abierto: queda en el registro.
                Servicios.Sesion.Log.Detalle("Aviso que no reemplazó a un error abierto: " + mensaje);
                return;
            }

            _avisoBreve.Message = mensaje;
            _avisoBreve.Severity = severidad;
            _avisoBreve.IsOpen = true;

            // The previous close timer is cancelled, so it cannot close the new notice early.
            _temporizadorAviso?.Cancelar();
            // Los errores no se cierran solos.
            _temporizadorAviso = severidad == InfoBarSeverity.Error ? null : new DispatcherTimerSimple(this,
                TimeSpan.FromSeconds(severidad == InfoBarSeverity.Warning ? 12 : 5),
                () => _avisoBreve.IsOpen = false);
        });
    }

    // Compartir -----------------------------------------------------------------

    /// <summary>
    /// Abre la hoja de compartir de Windows con la imagen (guardada antes como archivo temporal). Si
    /// Windows no la ofrece o falla, la imagen va al portapapeles y devuelve false.
    /// </summary>
    public async Task<bool> CompartirPngAsync(string nombre, string titulo, string texto, byte[] png)
    {
        // A window handle of 0 or no share support skips straight to the clipboard fallback.
        var hwnd = VentanaHwnd;
        if (hwnd != 0 && Windows.ApplicationModel.DataTransfer.DataTransferManager.IsSupported())
        {
            try
            {
                // The temporary file is named after nombre and overwritten each time the same name
                // is shared.
                var ruta = Path.Combine(Path.GetTempPath(), nombre + ".png");
                await File.WriteAllBytesAsync(ruta, png);
                var archivo = await Windows.Storage.StorageFile.GetFileFromPathAsync(ruta);
                var gestor = Windows.ApplicationModel.DataTransfer.DataTransferManagerInterop.GetForWindow(hwnd);
                // The handler removes itself on the first request, so sharing again does not pile
                // up handlers that would each fill the package.
                void AlPedir(Windows.ApplicationModel.DataTransfer.DataTransferManager m, Windows.ApplicationModel.DataTransfer.DataRequestedEventArgs a)
                {
                    m.DataRequested -= AlPedir;
                    a.Request.Data.Properties.Title = titulo;
                    a.Request.Data.Properties.Description = texto;
                    a.Request.Data.SetText(texto);
                    a.Request.Data.SetStorageItems([archivo]);
                }
                // The handler is attached before the share UI is shown, so the first data request
                // finds it.
                gestor.DataRequested += AlPedir;
                Windows.ApplicationModel.DataTransfer.DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
                // True means only that the share UI was requested, not that the user completed a
                // share.
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                ErroresApp.Registrar(Servicios.Sesion.Rutas, "Compartir la imagen", e);
            }
        }

        // Reached when sharing is unavailable or failed; the image is copied to the clipboard
        // instead.
        await ImagenAntesDespues.CopiarAlPortapapelesAsync(png);
        return false;
    }

    // Tema ----------------------------------------------------------------------

    /// <summary>Aplica el tema ("claro", "oscuro" o el del sistema) y lo guarda si cambió.</summary>
    public void AplicarTema(string tema)
    {
        // Any value other than "claro" or "oscuro", including "sistema", follows the system theme.
        RequestedTheme = tema switch
        {
            "claro" => ElementTheme.Light,
            "oscuro" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        TemaCambio?.Invoke(tema);

        // TemaCambio fires on every call, but the preference is written only when it differs from
        // the stored value, whose default is "sistema".
        if (Estado.Config.Cad("tema", "sistema") != tema)
        {
            Estado.Config.Poner("tema", tema);
            Estado.Config.Guardar();
        }
    }

    // Utilidades ---------------------------------------------------------------

    /// <summary>
    /// Corre una tarea sin esperarla: si falla, lo registra, saca el bloqueo y avisa con
    /// un diálogo (y si el diálogo tampoco se puede mostrar, también queda registrado).
    /// </summary>
    async void Lanzar(Func<Task> tarea, string dondeFallo)
    {
        // async void: nobody awaits this, so every failure has to be handled here.
        // OutOfMemoryException is left to propagate.
        try
        {
            await tarea();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ErroresApp.Registrar(Servicios.Sesion.Rutas, dondeFallo, e);
            // The overlay is lifted so a failed operation does not leave the interface locked.
            Desbloquear();
            // Makes sure Dialogos has a fallback host before showing the error.
            Dialogos.Respaldo ??= this;
            try
            {
                await Dialogos.Avisar(this, Textos.T("error.titulo", "Algo salió mal"), MensajesError.Traducir(e, Textos));
            }
            catch (Exception eAviso) when (eAviso is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                ErroresApp.Registrar(Servicios.Sesion.Rutas, dondeFallo + " (aviso)", eAviso);
            }
        }
    }

    /// <summary>Corre la acción en el hilo de la interfaz y registra lo que tire.</summary>
    bool EnUi(Action accion, string donde)
    {
        // Returns Ui.EnPantalla's result. Callers such as the Aplicado handler treat false as "the
        // action will not run". Exceptions are logged, not rethrown.
        return Ui.EnPantalla(this, () =>
        {
            try
            {
                accion();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                ErroresApp.Registrar(Servicios.Sesion.Rutas, donde, e);
            }
        });
    }

    // Contadores ----------------------------------------------------------------

    /// <summary>Agrupa los pedidos de recontar en una sola pasada de baja prioridad.</summary>
    void PedirContadoresMenu()
    {
        // Callers come from any thread. The lock makes only the first of a burst queue a recount.
        lock (_contadoresMenu)
        {
            if (_menuProgramado)
            {
                return;
            }

            _menuProgramado = true;
        }

        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // The flag is cleared before recounting, so a request that arrives during the recount
            // queues another pass.
            lock (_contadoresMenu)
            {
                _menuProgramado = false;
            }

            EnUi(ActualizarContadoresMenu, "Contadores del menú");
        });
    }

    /// <summary>
    /// Totales de las páginas que llevan contador: un hub suma lo de sus secciones.
    /// </summary>
    void ActualizarContadoresMenu()
    {
        // Counts, for each badged entry, the settings switched on and the settings that can be
        // handled.
        var modelo = Estado.Modelo;
        var totales = new Dictionary<string, (int activo, int manejable)>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in Estado.Orden)
        {
            // Items inside a package are skipped so they are not counted separately from the
            // package.
            if (v.EnPaquete.Length > 0)
            {
                continue;
            }

            // A page counts when it has its own badge, or when its route leads to a hub with one.
            // For example, items on "red" are counted under "optimizar".
            var pag = _contadoresMenu.ContainsKey(v.Pagina) ? v.Pagina
                : _rutas.TryGetValue(v.Pagina, out var ruta) && _contadoresMenu.ContainsKey(ruta.pag) ? ruta.pag
                : null;
            if (pag == null)
            {
                continue;
            }

            // Items whose state is native to Windows are not counted.
            var estado = modelo.Interruptor(v, false);
            if (estado.Nativo)
            {
                continue;
            }

            var (act, man) = totales.GetValueOrDefault(pag);
            if (estado.Encendido)
            {
                act++;
            }

            // A setting counts as manageable when it is on or can be switched on.
            if (estado.Encendido || estado.Habilitado)
            {
                man++;
            }

            totales[pag] = (act, man);
        }

        foreach (var (pag, b) in _contadoresMenu)
        {
            var (act, man) = totales.GetValueOrDefault(pag);
            b.Value = act;
            // A badge shows only when something is on. The tooltip "x of y" appears when at least
            // one item is manageable.
            b.Visibility = act > 0 ? Visibility.Visible : Visibility.Collapsed;
            ToolTipService.SetToolTip(b, man > 0 ? Textos.T("contador", "{0} de {1} activados", act, man) : null);
        }
    }

    // Menú ------------------------------------------------------------------------

    /// <summary>El botón ☰ sólo hace falta cuando la barra lateral está replegada.</summary>
    public event Action<bool>? BotonMenuVisible;

    /// <summary>Abre o cierra la barra lateral (el botón ☰ que vive en el MainWindow).</summary>
    public void AlternarMenu() => _menu.IsPaneOpen = !_menu.IsPaneOpen;

    // Arranque --------------------------------------------------------------------

    public void Empezar()
    {
        // Startup runs through Lanzar, so a failure in ArrancarAsync is logged, lifts the overlay
        // and is shown in a dialog.
        Lanzar(ArrancarAsync, "Arranque");
    }

    /// <summary>
    /// Primero se lee el catálogo (en segundo plano, con la capa de carga a la vista);
    /// después se elige la primera página y arranca la lectura del estado de Windows.
    /// </summary>
    async Task ArrancarAsync()
    {
        // The saved theme is applied before the first overlay appears.
        AplicarTema(Estado.Config.Cad("tema", "sistema"));

        MostrarBloqueo(Textos.T("carga.catalogo", "Leyendo el catálogo de ajustes…"), "",
            Textos.T("carga.ayuda", "Esto pasa cada vez que se abre Bisturí. No cambia nada en tu PC: sólo mira."), compacto: true);

        // Set when the catalog read throws one of the listed exceptions. Other exceptions go up to
        // Lanzar.
        var sinCatalogo = false;
        try
        {
            // La lectura a disco va a un hilo de fondo para no congelar la ventana.
            await Task.Run(() => Estado.CargarCatalogo());
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Sin catálogo no hay nada que mostrar: queda registrado y se avisa abajo.
            ErroresApp.Registrar(Servicios.Sesion.Rutas, "Leer el catálogo", e);
            sinCatalogo = true;
        }
        // Catalog errors are logged even when loading succeeded; the CatalogoCambio handler shows
        // them in the bar.
        foreach (var errorCatalogo in Estado.ErroresCatalogo)
        {
            Servicios.Sesion.Log.Error("Catálogo: " + errorCatalogo);
        }

        // An empty catalog is handled like a failed read: the overlay lifts, a dialog explains the
        // problem, and no page is selected.
        if (sinCatalogo || Estado.Orden.Count == 0)
        {
            Desbloquear();
            await Dialogos.Avisar(this, Textos.T("carga.sincatalogo", "Bisturí no pudo cargar sus ajustes"),
                Textos.T("carga.sincatalogo2", "Faltan archivos de Bisturí o están dañados, así que no hay nada para mostrar y no se tocó nada de tu Windows. Cerralo y volvé a instalarlo (el instalador de descargas.example conserva tus datos). Si sigue igual, escribinos a soporte: el detalle quedó en el registro de Bisturí."));
            return;
        }

        // The first page is selected before the state read, so it is ready when the overlay lifts.
        SeleccionarPrimera();
        MostrarBloqueo(Textos.T("carga.titulo", "Leyendo tu Windows…"), Textos.T("carga.fase", "Estamos revisando cómo está configurado cada ajuste. Esperanos un poquito: cuando termine vas a poder tocar todo."),
            Textos.T("carga.ayuda", "Esto pasa cada vez que se abre Bisturí. No cambia nada en tu PC: sólo mira."), compacto: true);
        // The load overlay stays up until the cache is shown or the load ends; each of those
        // handlers lifts it.
        await Estado.CargarAsync();
    }

    /// <summary>Con la caché leída la ventana sale del bloqueo de carga y la comprobación sigue atrás.</summary>
    void AlMostrarseLaCache()
    {
        // Only a load overlay is lifted here; an apply or undo overlay stays up.
        if (_bloqueado && _bloqueoCarga)
        {
            Desbloquear();
        }

        ActualizarFranja();
        PedirContadoresMenu();
    }

    /// <summary>
    /// Runs after every load, not only at startup. It lifts the load overlay, refreshes the strip,
    /// bar and counters, and reports a read error.
    /// </summary>
    void AlTerminarLaCarga(string? error)
    {
        if (_bloqueado && _bloqueoCarga)
        {
            Desbloquear();
        }

        ActualizarFranja();
        ActualizarBarraCambios();
        PedirContadoresMenu();

        if (error != null)
        {
            Lanzar(() => Dialogos.Avisar(this, Textos.T("carga.fallo", "No se pudo leer el estado de Windows"), error), "Aviso de lectura fallida");
        }

        // Everything below runs once, after the first load.
        if (_arranqueTerminado)
        {
            return;
        }

        _arranqueTerminado = true;
        if (!Estado.EsAdmin)
        {
            Lanzar(() => Dialogos.Avisar(this, Textos.T("admin.titulo", "Abrí Bisturí como administrador"),
                Textos.T("admin.msj", "Así sólo podés mirar: para aplicar o deshacer cambios, Bisturí necesita permisos de administrador. Cerralo y abrilo desde su acceso directo.")), "Aviso de administrador");
        }

        ArranqueTerminado?.Invoke();
        // When a welcome is pending, the mode "unico" is chosen without asking.
        if (Estado.NecesitaBienvenida)
        {
            Estado.ElegirModo("unico");
        }

        AvisoNovedades.MostrarSiHaceFalta(this);

        // AlAbrir receives this shell twice, once for each parameter it declares.
        Lanzar(() => AlAbrir.Iniciar(this, this), "Al abrir");
    }

    // Clases de apoyo -------------------------------------------------------------

    /// <summary>Corre la acción una sola vez al soltarse.</summary>
    sealed class Soltar : IDisposable
    {
        /// <summary>
        /// The action to run when the handle is disposed.
        /// </summary>
        readonly Action _alSoltar;
        int _soltado;

        public Soltar(Action alSoltar) => _alSoltar = alSoltar;

        /// <summary>
        /// Exchange makes a second Dispose, on any thread, do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _soltado, 1) == 0)
            {
                _alSoltar();
            }
        }
    }

    /// <summary>La página que se muestra en lugar de una que no se pudo armar.</summary>
    sealed class PaginaConError : PaginaBase
    {
        /// <summary>
        /// Shows the translated error as an Error notice with no close button, inside the standard
        /// page frame for that page.
        /// </summary>
        public PaginaConError(IHost host, PaginaApp pagina, string mensaje) : base(host, pagina)
        {
            Cuerpo.Children.Add(Ui.Aviso(host.Textos.T("error.titulo", "Algo salió mal"), mensaje, InfoBarSeverity.Error, false));
        }
    }

    /// <summary>Un temporizador de una sola vez que se puede cancelar.</summary>
    sealed class DispatcherTimerSimple
    {
        /// <summary>
        /// Cancelar only sets this flag: the timer still ticks, but the tick does nothing.
        /// </summary>
        bool _cancelado;

        /// <summary>
        /// A one-shot timer on the element's dispatcher starts at once, so the action runs on the
        /// UI thread after the wait unless it was cancelled.
        /// </summary>
        public DispatcherTimerSimple(FrameworkElement e, TimeSpan espera, Action accion)
        {
            var timer = e.DispatcherQueue.CreateTimer();
            timer.Interval = espera;
            timer.IsRepeating = false;
            timer.Tick += (_, _) => { if (!_cancelado) accion(); };
            timer.Start();
        }

        public void Cancelar() => _cancelado = true;
    }
}
