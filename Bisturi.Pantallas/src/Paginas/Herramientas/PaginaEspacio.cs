using Bisturi.Nucleo.Herramientas;
using Bisturi.Nucleo.Herramientas.Espacio;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Sistema;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Windows.Foundation;

namespace Bisturi.Pantallas.Paginas.Herramientas;

/// <summary>Herramienta "Ver qué ocupa espacio".</summary>
public sealed partial class PaginaEspacio : PaginaBase
{
    /// <summary>
    /// Unidad que se pide que quede elegida la próxima vez que llegues acá.
    ///
    /// Otra página te manda a revisar una unidad: entrás acá y aparece
    /// elegida; sólo falta el botón. El pedido es de un uso: lo toma y lo
    /// limpia, así que no hace falta pasar argumentos por la navegación.
    /// </summary>
    public static string? UnidadPedida { get; set; }

    private readonly ComboBox _unidades;
    private readonly Button _revisar;
    private readonly Button _cancelar;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock _estado;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock _aviso;
    private bool _enviando;
    private readonly ProgressBar _barra;
    private readonly StackPanel _resultado;

    /// <summary>
    /// Lo último que se revisó de cada unidad, para cambiar de una a otra
    /// sin perder el escaneo de la anterior.
    /// </summary>
    private readonly Dictionary<string, Revision> _porUnidad =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las unidades con las que se llenó la lista, por letra.</summary>
    private IReadOnlyList<UnidadFija> _lista = Array.Empty<UnidadFija>();

    /// <summary>Letra de la unidad que se está mirando u optimizando.</summary>
    private string _unidad = "";

    /// <summary>Letra de la unidad cuya revisión corre; null si no hay ninguna.</summary>
    private string? _revisando;
    private bool _cancelando;

    /// <summary>True mientras el código mueve la lista: que no cuente como elegir.</summary>
    private bool _llenando;

    /// <summary>Avance del recorrido, para que Cancelar lo pueda frenar.</summary>
    private CancellationTokenSource? _cts;

    public PaginaEspacio(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        _unidades = Ui.Id(new ComboBox { MinWidth = 280 }, "espacio_unidad");
        _estado = Ui.Id(Ui.Secundario(""), "espacio_estado");
        _aviso = Ui.Id(Ui.Secundario(""), "espacio_aviso");
        _barra = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        _resultado = new StackPanel { Spacing = 8 };

        _revisar = Ui.BotonPrincipal("espacio_revisar", Tx.T("esp.revisar", "Revisar"),
            () => Lanzar(Revisar, "Espacio.Revisar"));
        _cancelar = Ui.Boton("espacio_cancelar", Tx.T("boton.cancelar", "Cancelar"), Cancelar);
        _cancelar.Visibility = Visibility.Collapsed;

        AutomationProperties.SetName(_unidades, Tx.T("esp.unidad", "Elegí la unidad"));
        _unidades.SelectionChanged += (_, _) =>
        {
            // Guards against the -1 index the ComboBox reports when cleared, and against an index
            // past _lista if Items and _lista ever differ.
            if (_llenando || _unidades.SelectedIndex < 0 || _unidades.SelectedIndex >= _lista.Count)
            {
                return;
            }
            _unidad = _lista[_unidades.SelectedIndex].Letra;
            // The marks belong to the previous drive's large files and must not carry over.
            _sel.Clear();
            Redibujar();
        };

        var selector = Ui.Pila(10,
            Ui.Fuerte(Tx.T("esp.unidad", "Elegí la unidad")),
            Ui.Hilera(8, _unidades, _revisar, _cancelar),
            _barra,
            _estado,
            _aviso);
        Cuerpo.Children.Add(Ui.Tarjeta(selector));
        Cuerpo.Children.Add(_resultado);
        Redibujar();
    }

    /// <inheritdoc/>
    public override void AlMostrar()
    {
        if (!string.IsNullOrEmpty(UnidadPedida))
        {
            // The requested drive is normalized to a bare upper-case letter, so "d:\" and "D:"
            // both become "D", matching UnidadFija.Letra.
            _unidad = UnidadPedida!.TrimEnd(':', '\\').ToUpperInvariant();
            // Cleared right away so the request applies to one visit only.
            UnidadPedida = null;
        }
        LlenarUnidades();
        Redibujar();
    }

    private static string Texto(Bisturi.Nucleo.Interfaz.Textos tx, UnidadFija u) =>
        tx.T("esp.unidadop", "{0}:  {1} libres de {2}",
            u.Letra, Tamanos.Formato(u.Libre), Tamanos.Formato(u.Tamano));

    /// <summary>
    /// Vuelve a llenar la lista de unidades y avisa de la que desapareció
    /// y de las que no se pueden leer ahora.
    /// </summary>
    private void LlenarUnidades()
    {
        try
        {
            _lista = Sv.Espacio.Unidades();
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                         or IOException or UnauthorizedAccessException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Espacio.Unidades", ex);
            _lista = Array.Empty<UnidadFija>();
        }

        // The previous choice is kept to tell, after refilling, whether that drive vanished and
        // must be reported.
        var queda = _unidad;
        // Clearing and refilling Items fires SelectionChanged; _llenando makes the handler ignore
        // those events so they neither clear the marks nor redraw halfway through.
        _llenando = true;
        try
        {
            _unidades.Items.Clear();
            foreach (var u in _lista)
            {
                _unidades.Items.Add(Texto(Tx, u));
            }
            var ix = new List<UnidadFija>(_lista).FindIndex(
                u => u.Letra.Equals(_unidad, StringComparison.OrdinalIgnoreCase));
            // If the previous drive is gone, the first drive takes its place; with an empty list
            // ix stays -1 and _unidad becomes "".
            if (ix < 0 && _lista.Count > 0)
            {
                ix = 0;
            }
            _unidades.SelectedIndex = ix;
            _unidad = ix >= 0 ? _lista[ix].Letra : "";
        }
        finally
        {
            _llenando = false;
        }

        var partes = new List<string>();
        // A warning is shown only when a drive had been chosen and the refill ended on a different
        // one.
        if (queda.Length > 0 && !queda.Equals(_unidad, StringComparison.OrdinalIgnoreCase))
        {
            partes.Add(_unidad.Length > 0
                ? Tx.T("esp.desaparecio", "La unidad {0}: ya no está disponible (se desconectó o se bloqueó). Ahora se muestra {1}:.", queda, _unidad)
                : Tx.T("esp.desaparecio0", "La unidad {0}: ya no está disponible (se desconectó o se bloqueó).", queda));
        }
        // Las que no entran en la lista por no poder leerse ahora (BitLocker
        // bloqueada, desconectada): se nombran para que no parezca que faltan
        // sin motivo.
        var noListas = Sv.Espacio.UnidadesNoListas()
            .Where(l => !_lista.Any(u => u.Letra.Equals(l, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (noListas.Count > 0)
        {
            partes.Add(Tx.T("esp.nolistas", "No se pueden leer ahora: {0} (¿BitLocker bloqueada o desconectada?). Por eso no aparecen en la lista.",
                string.Join(", ", noListas.Select(l => l + ":"))));
        }
        _aviso.Text = string.Join(" ", partes);
        _aviso.Visibility = partes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Recorre toda la unidad. Puede tardar minutos en un disco con muchas
    /// carpetas, por eso va en segundo plano y se puede cancelar.
    /// </summary>
    private async Task Revisar()
    {
        // The letter is copied before the first await so the scan, its progress text and its
        // stored result all refer to the drive chosen at the start, even if _unidad changes
        // meanwhile.
        var lee = _unidad;
        // Only one scan runs at a time; a second press while _revisando is set does nothing, and
        // with no drive selected there is nothing to scan.
        if (lee.Length == 0 || _revisando is not null)
        {
            return;
        }
        _revisando = lee;
        _cancelando = false;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Redibujar();

        // Una vez cancelada o terminada la revisión, el avance que llegue
        // tarde ya no pisa el estado.
        var avance = new Progress<AvanceEspacio>(a =>
        {
            // Progress callbacks are posted to the UI thread and can arrive after cancel or after
            // the finally block; the flags stop them overwriting "Cancelando…" or the final
            // status.
            if (_cancelando || _revisando is null)
            {
                return;
            }
            _estado.Text = Tx.T("esp.avance", "Revisando {0}:… {1} archivos ({2})",
                lee, a.Archivos.ToString("N0"), Tamanos.Formato(a.Bytes));
        });

        ResultadoEspacio? res = null;
        string? error = null;
        try
        {
            res = await Sv.Espacio.EscanearAsync(lee, avance, ct);
        }
        catch (OperationCanceledException)
        {
            // Se cancela a propósito.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // El recorrido camina la unidad entera y topa con carpetas sin
            // permiso, discos que se desconectan, nombres demasiado largos:
            // se registra y se avisa en lugar de morir en silencio.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Espacio.Revisar", ex);
            error = Tx.T("esp.errorgen", "No se pudo revisar la unidad {0}:. Probá de nuevo; si sigue igual, el detalle quedó en el registro de Bisturí.", lee);
        }
        finally
        {
            // Reset in finally so that every outcome (finished, cancelled, failed) re-enables the
            // controls, and the source is disposed exactly once.
            _revisando = null;
            _cancelando = false;
            _cts?.Dispose();
            _cts = null;
        }

        // Cancellation is judged both by the token and by the result's own flag, so a scan that
        // stopped early without throwing is never stored as complete.
        var cancelaste = ct.IsCancellationRequested || res is { Cancelado: true };
        if (error is not null)
        {
            await Dialogos.Avisar(this, Tx.T("esp.error", "No se pudo revisar el disco"), error, null);
        }
        else if (res is not null && !res.Respondio && !cancelaste)
        {
            // La unidad dejó de responder durante el recorrido (se desconectó,
            // se bloqueó con BitLocker). Un resultado así saldría incompleto,
            // así que no se muestra.
            await Dialogos.Avisar(this, Tx.T("esp.error", "No se pudo revisar el disco"),
                Tx.T("esp.sinrespuesta", "La unidad {0}: dejó de responder durante la revisión (¿se desconectó o se bloqueó?). No muestro el resultado porque saldría incompleto. Reconectala y revisá de nuevo.", lee), null);
        }
        else if (cancelaste)
        {
            Host.AvisoBreve(Tx.T("esp.cancelado", "Revisión cancelada."));
        }
        else if (res is not null)
        {
            // Stored under the letter the result reports, not under the current selection; a new
            // scan replaces the previous one for that drive and restarts its path at the root.
            _porUnidad[res.Unidad] = new Revision(res);
            // Marks refer to paths of the old result, so they are dropped once it is replaced.
            _sel.Clear();
        }
        Redibujar();
    }

    /// <summary>Cancela el recorrido en curso.</summary>
    private void Cancelar()
    {
        if (_revisando is null || _cancelando)
        {
            return;
        }
        _cancelando = true;
        _cts?.Cancel();
        _estado.Text = Tx.T("esp.cancelando", "Cancelando…");
    }

    /// <summary>
    /// La revisión de la unidad que está en el selector, para cambiar de
    /// una a otra sin tener que volver a recorrerla.
    /// </summary>
    private Revision? Actual => _porUnidad.GetValueOrDefault(_unidad);

    private void Redibujar()
    {
        var ocupado = _revisando is not null;
        // Scanning needs a drive selected and no scan running; the drive list is locked during a
        // scan so _unidad cannot change under it.
        _revisar.IsEnabled = !ocupado && _unidad.Length > 0;
        _unidades.IsEnabled = !ocupado;
        _cancelar.Visibility = ocupado ? Visibility.Visible : Visibility.Collapsed;
        _cancelar.IsEnabled = !_cancelando;
        _barra.Visibility = ocupado ? Visibility.Visible : Visibility.Collapsed;

        _resultado.Children.Clear();
        // These controls are rebuilt on every redraw; nulling them first keeps ActualizarSeleccion
        // from touching controls that are no longer shown when no file list gets built.
        _botonPapelera = null;
        _textoSel = null;
        var act = Actual;

        // No results are drawn during a scan; unless a cancel is pending, the status shows the
        // generic scanning text until progress updates it.
        if (ocupado)
        {
            if (!_cancelando)
            {
                _estado.Text = Tx.T("esp.revisando0", "Revisando qué ocupa tu disco…");
            }
            return;
        }

        if (_lista.Count == 0)
        {
            _estado.Text = Tx.T("esp.sinunidades", "Windows no informó ninguna unidad fija.");
            return;
        }

        if (act is null)
        {
            _estado.Text = Tx.T("esp.sinrevisar", "Tocá Revisar para ver en qué se va el lugar de esta unidad. Sólo mira: no cambia nada.");
            return;
        }

        var res = act.Res;
        _estado.Text = Tx.T("esp.revisado", "Revisado: {0} archivos en {1} s.", res.Archivos.ToString("N0"), Math.Round(res.Segundos, 1))
                     + " " + Tx.T("esp.cuando", "Resultado de las {0}: lo que cambie después no se ve hasta que revises de nuevo.", res.Fecha.ToString("g", System.Globalization.CultureInfo.CurrentCulture));
        if (res.SinLeer > 0)
        {
            // The count is cast to int for the singular/plural choice.
            _estado.Text += " " + Tx.TN("esp.sinleer", (int)res.SinLeer,
                "{0} carpeta no se pudo leer (sin permiso).", "{0} carpetas no se pudieron leer (sin permiso).");
        }

        try
        {
            AgregarCarpetas(act);
            AgregarArchivos(act);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                     or NullReferenceException or IOException)
        {
            // Todo el dibujado vive acá y un control que rompe al armarse
            // dejaba la tarjeta en blanco, en silencio y sin registro.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Espacio.Redibujar", ex);
            _resultado.Children.Add(Comun.Estado(
                Tx.T("pagina.error", "Esta sección no se pudo mostrar: {0}", MensajesError.Traducir(ex, Tx)), "error"));
        }
    }

    /// <summary>Rutas de los archivos marcados para mandar a la Papelera.</summary>
    private readonly HashSet<string> _sel = new(StringComparer.OrdinalIgnoreCase);

    private TextBlock? _textoSel;
    private Button? _botonPapelera;

    /// <summary>Texto legible de la razón por la que falló un envío a la Papelera.</summary>
    private string Motivo(string? m) =>
        ClasesEspacio.TextoMotivo(m!, (c, t, a) => Tx.T(c, t, a));

    /// <summary>Botón de la fila si ofrece una acción para revisar, o null.</summary>
    private Button? BotonAccion(string accion, int indice)
    {
        if (accion == "limpieza")
        {
            // The first row keeps the plain id and later rows get a suffix, so ids stay unique
            // when several rows link to Limpieza.
            return Ui.Boton("espacio_ir_limpieza" + (indice > 0 ? "_" + indice : ""),
                Tx.T("disco.irlimpieza", "Ir a Limpieza"), () => Host.IrA("limpieza"));
        }
        if (accion == "hibernacion")
        {
            // El archivo es el de la hibernación, así que la herramienta es
            // la de hibernación.
            return Ui.Boton("espacio_ir_hibernacion", Tx.T("esp.irajuste", "Ir al ajuste"),
                () => Host.IrADestino(Destinos.Hibernacion));
        }
        return null;
    }

    /// <summary>Mitad de carpetas: desglose del nivel y dónde hacer lugar.</summary>
    private void AgregarCarpetas(Revision act)
    {
        var res = act.Res;
        var camino = act.Camino;
        var cur = camino[^1];
        // At the root the summary and the bars use the drive's used space; deeper down they use
        // the current folder's bytes.
        var primero = act.Camino.Count == 1;

        // Migas y resumen van juntos en una tarjeta.
        var encabezado = new StackPanel { Spacing = 8 };
        var nombres = act.Camino.Select((n, i) => i == 0 ? res.Unidad + ":" : n.Nombre).ToList();
        var miga = Ui.Id(new BreadcrumbBar { ItemsSource = nombres }, "espacio_miga");
        miga.ItemClicked += (_, a) =>
        {
            // Clicking the last crumb, the current level, changes nothing; any earlier crumb trims
            // the path to that level, e.g. index 1 of [C:, Users, Ana] leaves [C:, Users].
            if (a.Index < 0 || a.Index >= act.Camino.Count - 1)
            {
                return; // el último es el actual y no tiene nada que hacer
            }
            act.Camino = act.Camino.Take(a.Index + 1).ToList();
            _sel.Clear();
            Redibujar();
        };
        encabezado.Children.Add(miga);

        encabezado.Children.Add(Ui.Secundario(primero
            ? Tx.T("esp.resumenraiz", "{0} usados de {1} · {2} libres", Tamanos.Formato(res.Usado), Tamanos.Formato(res.Tamano), Tamanos.Formato(res.Libre))
            : Tx.T("esp.resumen", "{0} en {1} archivos", Tamanos.Formato(cur.Bytes), cur.Archivos.ToString("N0"))));

        _resultado.Children.Add(Ui.Tarjeta(encabezado));

        var filas = Sv.Espacio.Filas(res, cur);
        // Each row's bar shows its share of this total; e.g. 25 GB of 100 GB used gives a 25% bar.
        var total = primero ? res.Usado : cur.Bytes;
        // Only the first 30 rows are drawn; the rest are folded into one line with their count and
        // combined size, e.g. 42 rows give "Y 12 más".
        var mostradas = filas.Take(30).ToList();
        for (var i = 0; i < mostradas.Count; i++)
        {
            _resultado.Children.Add(FilaCarpeta(mostradas[i], total, i));
        }
        if (filas.Count > 30)
        {
            var resto = filas.Skip(30).Sum(x => x.Bytes);
            _resultado.Children.Add(Ui.Secundario(
                Tx.T("esp.mas", "Y {0} más ({1}).", filas.Count - 30, Tamanos.Formato(resto))));
        }
        if (filas.Count == 0)
        {
            _resultado.Children.Add(Ui.Secundario(Tx.T("esp.vacia", "Esta carpeta está vacía.")));
        }
    }

    /// <summary>
    /// Una fila del reparto por nivel: el nombre, la barra de lo que ocupa,
    /// los números y, si bajar más no cambia nada, una salida a Limpieza.
    /// </summary>
    private Border FilaCarpeta(FilaEspacio f, long total, int i)
    {
        var grilla = new Grid { ColumnSpacing = 16 };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var izquierda = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nombre = Ui.Fuerte(f.Nombre);
        nombre.TextWrapping = TextWrapping.Wrap;
        nombre.TextTrimming = TextTrimming.CharacterEllipsis;
        if (f.Ruta.Length > 0)
        {
            ToolTipService.SetToolTip(nombre, f.Ruta); // la ruta entera, por las dudas
        }
        izquierda.Children.Add(nombre);
        if (f.Nodo is { Incompleto: true })
        {
            izquierda.Children.Add(Comun.Estado(
                Tx.T("esp.incompleta", "Hay partes que no se pudieron leer (sin permiso)."), "aviso"));
        }
        // Si bajar no cambia nada, se lo dice y se lo lleva a la herramienta
        // que sí lo mira.
        if (f.Explica.Length > 0)
        {
            izquierda.Children.Add(Ui.Secundario(f.Explica));
        }
        var accion = BotonAccion(f.Accion, i);
        if (accion is not null)
        {
            accion.HorizontalAlignment = HorizontalAlignment.Left;
            accion.Margin = new Thickness(0, 6, 0, 0);
            izquierda.Children.Add(accion);
        }
        grilla.Children.Add(izquierda);

        var numeros = new TextBlock
        {
            Text = Tamanos.Formato(f.Bytes),
            Style = Ui.Estilo("BodyStrongTextBlockStyle"),
            TextAlignment = TextAlignment.Right,
        };
        // A zero total (an empty level) draws an empty bar, avoiding division by zero.
        var centro = Ui.Pila(0, numeros, Comun.Barra(total > 0 ? 100.0 * f.Bytes / total : 0, "ok", "espacio_barra_" + i));
        centro.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(centro, 1);
        grilla.Children.Add(centro);

        var acciones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (f.Ruta.Length > 0)
        {
            // Copied into a local so each row's lambda captures its own path.
            var ruta = f.Ruta;
            acciones.Children.Add(Ui.Boton("espacio_abrir_" + i, Tx.T("esp.abrir", "Abrir"), () => Comun.AbrirEnExploradorOAvisar(Host, ruta)));
        }
        // Lo que no tiene nada adentro no baja de nivel; bajar a las carpetas
        // del sistema no sirve: no se deja tocarlas.
        if (f.Nodo is { } nodo && (nodo.Hijos.Count > 0 || nodo.Archivos > 0) && f.Clase != "sistema")
        {
            acciones.Children.Add(Ui.BotonPrincipal("espacio_entrar_" + i,
                Tx.T("esp.entrar", "Entrar"), () =>
                {
                    // The node is appended to the current drive's path, which is the Revision the
                    // row was built from, so the change survives redraws and drive switches.
                    Actual?.Camino.Add(nodo);
                    _sel.Clear();
                    Redibujar();
                }));
        }
        Grid.SetColumn(acciones, 2);
        grilla.Children.Add(acciones);

        return Ui.Tarjeta(grilla);
    }

    /// <summary>Archivos más grandes del nivel, con marcas para mandar varios a la Papelera.</summary>
    private void AgregarArchivos(Revision act)
    {
        var res = act.Res;
        var cur = act.Camino[^1];
        var grandes = Sv.Espacio.ArchivosGrandes(res, cur);
        if (grandes.Count == 0)
        {
            return;
        }

        var pila = new StackPanel { Spacing = 6 };
        pila.Children.Add(Ui.Fuerte(Tx.T("esp.grandes", "Los archivos más grandes acá")));
        pila.Children.Add(Ui.Secundario(Tx.T("esp.grandessub",
            "De los 500 más grandes de la unidad. Marcá los tuyos que ya no quieras y mandalos a la Papelera.")));

        var i = 0;
        foreach (var fa in grandes)
        {
            pila.Children.Add(FilaArchivo(fa, i));
            i++;
        }

        _botonPapelera = Ui.BotonPrincipal("espacio_papelera",
            Tx.T("esp.papelera", "Mandar a la Papelera"),
            () => Lanzar(MandarAPapelera, "Espacio.Papelera"));
        _textoSel = Ui.Secundario("");
        _textoSel.VerticalAlignment = VerticalAlignment.Center;
        var fila = Ui.Hilera(12, _botonPapelera, _textoSel);
        fila.Margin = new Thickness(0, 8, 0, 0);
        pila.Children.Add(fila);
        pila.Children.Add(Ui.Secundario(Tx.T("esp.papeleranota",
            "Se puede deshacer desde la Papelera. El lugar se libera recién cuando la vaciás.")));

        _resultado.Children.Add(Ui.Tarjeta(pila));
        ActualizarSeleccion();
    }

    /// <summary>Fila de un archivo grande: marca, nombre, carpeta, tamaño y Mostrar.</summary>
    /// <param name="fa">La fila a presentar (el archivo y si se deja mandar a la Papelera).</param>
    /// <param name="i">Posición en la lista, para nombrar los controles.</param>
    private UIElement FilaArchivo(FilaArchivoGrande fa, int i)
    {
        var a = fa.Archivo;
        var ruta = a.Ruta;
        var nombre = System.IO.Path.GetFileName(ruta);

        // Lo que no se deja mandar a la Papelera no se puede marcar.
        var marca = new CheckBox
        {
            IsEnabled = fa.Puede,
            IsChecked = fa.Puede && _sel.Contains(ruta),
            MinWidth = 0,
        };
        marca = Ui.Id(marca, "espacio_archivo_" + i);
        AutomationProperties.SetName(marca, nombre);
        // Rebuilt checkboxes start from _sel, so marks persist across redraws and only the Checked
        // and Unchecked events change them.
        marca.Checked += (_, _) => { _sel.Add(ruta); ActualizarSeleccion(); };
        marca.Unchecked += (_, _) => { _sel.Remove(ruta); ActualizarSeleccion(); };

        var texto = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titulo = Ui.Fuerte(nombre);
        titulo.TextWrapping = TextWrapping.Wrap;
        titulo.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(titulo, ruta);
        texto.Children.Add(titulo);
        var carpeta = System.IO.Path.GetDirectoryName(ruta) ?? "";
        // DateTime.MinValue means no modification date is known, so none is shown.
        if (a.Modificado > DateTime.MinValue)
        {
            // La carpeta y la fecha de cambio (en hora local) ayudan a
            // distinguir copias con el mismo nombre antes de marcar.
            carpeta += " · " + Tx.T("esp.modificado", "cambiado el {0}",
                Bisturi.Nucleo.Interfaz.FechasVisibles.Dia(a.Modificado.ToLocalTime()));
        }
        var rutaTexto = Ui.Secundario(carpeta);
        rutaTexto.TextWrapping = TextWrapping.Wrap;
        rutaTexto.TextTrimming = TextTrimming.CharacterEllipsis;
        texto.Children.Add(rutaTexto);
        if (!fa.Puede && fa.Explica.Length > 0)
        {
            texto.Children.Add(Ui.Secundario(fa.Explica));
        }

        var tamano = new TextBlock
        {
            Text = Tamanos.Formato(a.Bytes),
            Style = Ui.Estilo("BodyStrongTextBlockStyle"),
            MinWidth = 80,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var acciones = Ui.Hilera(8, tamano, Ui.Boton("espacio_mostrar_" + i,
            Tx.T("esp.mostrar", "Mostrar"), () => Comun.AbrirEnExploradorOAvisar(Host, ruta)));

        var grilla = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grilla.Children.Add(marca);
        Grid.SetColumn(texto, 1);
        grilla.Children.Add(texto);
        Grid.SetColumn(acciones, 2);
        grilla.Children.Add(acciones);
        return grilla;
    }

    /// <summary>Los archivos marcados, con su tamaño y carpeta para la lista de confirmación.</summary>
    private List<ArchivoGrande> Seleccion()
    {
        var act = Actual;
        if (act is null)
        {
            return new List<ArchivoGrande>();
        }
        // The selection is resolved against the current result's large files, so marked paths that
        // are no longer among them neither count nor get sent.
        return act.Res.Grandes.Where(g => _sel.Contains(g.Ruta)).ToList();
    }

    /// <summary>Refleja en los botones cuántos hay marcados y cuánto suman.</summary>
    private void ActualizarSeleccion()
    {
        // The button and text exist only when the current level has large files.
        if (_botonPapelera is null || _textoSel is null)
        {
            return;
        }
        var sel = Seleccion();
        var total = sel.Sum(s => s.Bytes);
        _botonPapelera.IsEnabled = sel.Count > 0;
        _textoSel.Text = sel.Count > 0
            ? Tx.TN("esp.marcados", sel.Count, "{0} archivo marcado", "{0} archivos marcados") + ": " + Tamanos.Formato(total)
            : Tx.T("esp.nadamarcado", "Marcá los archivos que quieras mandar a la Papelera.");
    }

    /// <summary>
    /// Confirma y hace el envío. Nunca borrado: la Papelera todavía se puede
    /// vaciar en Limpieza, así que el lugar no se gana hasta entonces.
    /// </summary>
    private async Task MandarAPapelera()
    {
        // Guards against a second click while the confirmation dialog or a send is still open.
        if (_enviando)
        {
            return;
        }
        var sel = Seleccion();
        // Nothing to send, or the scan result is gone.
        if (sel.Count == 0 || Actual is null)
        {
            return;
        }

        _enviando = true;
        try
        {
            await MandarAPapeleraConfirmado(sel);
        }
        finally
        {
            _enviando = false;
        }
    }

    private async Task MandarAPapeleraConfirmado(List<ArchivoGrande> sel)
    {
        var lineas = sel.Select(s => System.IO.Path.GetFileName(s.Ruta) + "  —  " +
            Tamanos.Formato(s.Bytes) + " · " + System.IO.Path.GetDirectoryName(s.Ruta)).ToList();
        if (!await Comun.ConfirmarLista(this,
            Tx.TN("esp.confirmar", sel.Count, "¿Mandar {0} archivo a la Papelera?", "¿Mandar {0} archivos a la Papelera?"),
            Tx.T("esp.confirmarmsj", "Los podés recuperar desde la Papelera mientras no la vacíes. Si alguno está en una carpeta que se sincroniza con la nube (Google Drive, Dropbox…), se borra también de ahí."),
            lineas,
            Tx.T("esp.papelerab", "Mandar a la Papelera"),
            Tx.T("boton.cancelar", "Cancelar")))
        {
            return;
        }

        var mandables = sel.Select(s => s.Ruta).ToList();
        // The window stays blocked during the send and is unblocked in finally even if it throws.
        Host.Bloquear(Tx.T("esp.mandando", "Mandando a la Papelera…"));
        IReadOnlyList<ResultadoPapelera> res;
        try
        {
            res = await Sv.Espacio.EnviarAPapeleraAsync(mandables, Host.VentanaHwnd);
        }
        finally
        {
            Host.Desbloquear();
        }
        // Read again after the await, since the current result may have changed while the send
        // ran.
        var act = Actual;
        var enviados = res.Where(x => x.Ok).ToList();
        long bytesEnviados = 0;
        foreach (var x in enviados)
        {
            bytesEnviados += x.Bytes;
            if (act is not null)
            {
                // Paths are compared with ==, which is case-sensitive, unlike _sel.
                var grande = act.Res.Grandes.FirstOrDefault(y => y.Ruta == x.Ruta);
                // Descuenta el archivo de los niveles del escaneo, para que el
                // mapa siga contando lo que queda en cada carpeta. Si no
                // estuviera entre los grandes, se usa el tamaño del envío.
                ServicioEspacio.QuitarArchivo(act.Res, x.Ruta, grande?.Bytes ?? x.Bytes);
            }
        }
        // Every attempted path is unmarked, sent or not, so a failed file has to be marked again.
        foreach (var x in res)
        {
            _sel.Remove(x.Ruta);
        }
        // Lo que no se pudo mandar se informa con su motivo.
        var lineasResultado = res.Select(x => x.Ok
            ? new LineaResultado(System.IO.Path.GetFileName(x.Ruta), Tx.T("esp.ok", "En la Papelera ({0})", Tamanos.Formato(x.Bytes)), InfoBarSeverity.Success)
            : new LineaResultado(System.IO.Path.GetFileName(x.Ruta), Motivo(x.Motivo), InfoBarSeverity.Warning)).ToList();
        var titulo = enviados.Count > 0
            ? Tx.T("esp.listo", "Listo: {0} en la Papelera", Tamanos.Formato(bytesEnviados))
            : Tx.T("esp.nada", "No se mandó nada a la Papelera");
        var mensaje = enviados.Count > 0 ? Tx.T("esp.listomsj", "El lugar se libera cuando vacíes la Papelera. Hasta entonces los podés recuperar.") : "";

        // Redrawn before the result dialog so the sizes already exclude what was sent while it is
        // open.
        Redibujar();
        var resultado = await Comun.Resultados(this, titulo, mensaje, lineasResultado,
            Tx.T("boton.aceptar", "Aceptar"),
            enviados.Count > 0 ? Tx.T("esp.vaciar", "Vaciar la Papelera en Limpieza") : null);
        // Primary is treated as the choice to go to Limpieza, which is offered only when something
        // was sent.
        if (resultado == ContentDialogResult.Primary)
        {
            Host.IrA("limpieza");
        }
    }

    /// <summary>Resultado de una revisión y el camino que se está mirando dentro de él.</summary>
    private sealed partial class Revision
    {
        /// <summary>Una revisión nueva mira desde la raíz de la unidad.</summary>
        public Revision(ResultadoEspacio res)
        {
            Res = res;
            Camino = [res.Raiz];
        }

        public ResultadoEspacio Res { get; }

        public List<NodoEspacio> Camino { get; set; }
    }
}
