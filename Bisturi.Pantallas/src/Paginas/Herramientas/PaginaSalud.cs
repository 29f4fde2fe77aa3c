/*
 * Builds the health screen as four stacked sections: disk cards, startup programs, third-party
 * scheduled tasks, and the Windows check results. Each section has its own StackPanel and a Pintar
 * method that clears it and rebuilds it from cached state fields. Each Leer method sets a reading
 * flag and repaints to show progress. It then awaits the service, stores either the result or a
 * readable error, clears the flag and repaints. AlMostrar starts a read only for sections that
 * have no data and no read in flight. Toggles and restore buttons set an "ocupado" flag, call the
 * service, and then either reread or repaint from the cached data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Herramientas;
using Bisturi.Nucleo.Herramientas.Arranque;
using Bisturi.Nucleo.Herramientas.Discos;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Sistema;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Filas;

namespace Bisturi.Pantallas.Paginas.Herramientas;

/// <summary>Salud del sistema: el chequeo de Windows, los discos, lo que arranca con la PC y las tareas programadas de terceros.</summary>
public sealed class PaginaSalud : PaginaBase, IPaginaConSecciones
{
    /// <summary>
    /// These four panels are added to Cuerpo once, in the constructor, so their order on screen is
    /// fixed. The Pintar methods only replace their children, never the panels themselves.
    /// </summary>
    private readonly StackPanel _discos;
    private readonly StackPanel _arranque;
    private readonly StackPanel _tareas;
    private readonly StackPanel _chequeos;
    /// <summary>
    /// Shown only while Chequear is awaiting a check; the finally block collapses it again.
    /// </summary>
    private readonly ProgressBar _leyendoSalud;
    private readonly Button _botonProfundo;
    private readonly Button _botonChequear;

    // Estado de los discos: espacio y salud según Windows.
    private EstadoDiscos? _estadoDiscos;
    /// <summary>
    /// Blocks a second LeerDiscos while one is awaiting, and disables the card's Releer button
    /// during that time.
    /// </summary>
    private bool _leyendoDiscos;

    // Estado de lo que arranca con la PC.
    private InformeArranque? _informeArranque;
    /// <summary>
    /// An empty string means no error. Once a read fails, this holds a translated message, and
    /// AlMostrar stops reading automatically until Reintentar clears it.
    /// </summary>
    private string _errorArranque = "";
    private bool _leyendoArranque;
    /// <summary>
    /// True while a single toggle or the restore-all action runs. Repaints in that window disable
    /// every switch and the restore button, and the change methods return early.
    /// </summary>
    private bool _arranqueOcupado;

    // Estado de las tareas programadas de terceros (arranque profundo). Datos ya tomados y un flag: la lectura sale al mostrarse, nunca en el constructor.
    private InformeTareasTerceros? _informeTareas;
    private bool _leyendoTareas;
    private bool _tareasOcupado;

    // Estado del chequeo de Windows.
    private IReadOnlyList<JsonObject> _checks;
    /// <summary>
    /// True while Chequear runs, so the DatosCambio handler does not replace _checks or repaint
    /// while this page is waiting for its own result.
    /// </summary>
    private bool _chequeando;

    // Cuando llega una sección a mitad de lectura no se pierde: se baja apenas haya datos.
    private bool _llevarADiscos;

    /// <summary>
    /// The constructor only builds controls and paints placeholders. No service read starts here;
    /// those wait for AlMostrar.
    /// </summary>
    public PaginaSalud(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        _discos = new StackPanel { Spacing = 8 };
        _arranque = new StackPanel { Spacing = 8 };
        _tareas = new StackPanel { Spacing = 8 };
        _chequeos = new StackPanel { Spacing = 8 };
        _leyendoSalud = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        // The check list is shared with other screens through Sv.Estado. It may still be empty
        // here, and then PintarChequeos shows "Leyendo…".
        _checks = Sv.Estado.Salud;

        // The deep button passes profundo = true, the main button passes false; both go through
        // Chequear, which guards against overlapping runs.
        _botonProfundo = Ui.Boton("salud_profundo", Tx.T("salud.profundo", "Chequeo profundo"), () => Lanzar(() => Chequear(true), "Salud.Profundo"));
        ToolTipService.SetToolTip(_botonProfundo, Tx.T("salud.profundoayuda", "Suma DISM y SFC: tarda varios minutos."));
        _botonChequear = Ui.BotonPrincipal("salud_chequear", Tx.T("salud.volver", "Volver a chequear"), () => Lanzar(() => Chequear(false), "Salud.Chequear"));

        // The two buttons sit right-aligned above the progress bar and the sections, in the order
        // they are added below.
        var botones = Ui.Hilera(8, _botonProfundo, _botonChequear);
        botones.HorizontalAlignment = HorizontalAlignment.Right;
        Cuerpo.Children.Add(Ui.Texto(Tx.T("salud.sub", "Lo que no se puede romper: Secure Boot, TPM, Defender, Windows Update, anti-cheats, hora, activación, micrófono… Se chequea antes y después de cada cambio.")));
        Cuerpo.Children.Add(botones);
        Cuerpo.Children.Add(_leyendoSalud);
        Cuerpo.Children.Add(_discos);
        Cuerpo.Children.Add(_arranque);
        Cuerpo.Children.Add(_tareas);
        Cuerpo.Children.Add(_chequeos);
        // Ui.EnPantalla runs the refresh for this page whenever shared data changes. It is skipped
        // during our own check, because Chequear repaints with its own result when it ends.
        Sv.Estado.DatosCambio += () => Ui.EnPantalla(this, () =>
        {
            if (_chequeando) return;
            _checks = Sv.Estado.Salud;
            PintarChequeos();
        });
        // At this point no data has been read, so each section paints its loading or empty state.
        PintarDiscos();
        PintarArranque();
        PintarTareas();
        PintarChequeos();
    }

    public override void AlMostrar()
    {
        // El chequeo compartido con el Inicio desde el principio; los discos se miran al llegar porque cuestan lo suyo.
        _checks = Sv.Estado.Salud;
        PintarChequeos();
        // The disk read runs only when there is no data yet and no read is running. The Releer
        // button sets _estadoDiscos to null, which lets the next show read again.
        if (_estadoDiscos is null && !_leyendoDiscos) Lanzar(LeerDiscos, "Salud.Discos");
        // After a failed read _errorArranque is non-empty, so showing the page again does not
        // retry. Only the Reintentar button clears it and reads again.
        if (_informeArranque is null && _errorArranque.Length == 0 && !_leyendoArranque) Lanzar(LeerArranque, "Salud.Arranque");
        // A failed task read stores an empty report rather than null, so it is not retried on show
        // either; the card's Releer button does that.
        if (_informeTareas is null && !_leyendoTareas) Lanzar(LeerTareas, "Salud.Tareas");
    }

    /// <summary>
    /// Texts that come inside check objects (titles, values, details) go through Tx.Motor before
    /// they are shown.
    /// </summary>
    private string Motor(string t) => Tx.Motor(t);

    /// <summary>Salta a una parte de Salud; hoy solo la tarjeta de discos.</summary>
    public bool IrASeccion(string seccion)
    {
        // "discos" is the only section name accepted. Any other name returns false and nothing
        // scrolls.
        if (seccion != "discos") return false;
        // If the card has no data yet, the flag makes PintarDiscos scroll again once data arrives.
        // The immediate scroll below is still attempted.
        if (_estadoDiscos is null) _llevarADiscos = true;
        LlevarADiscos();
        return true;
    }

    /// <summary>
    /// Enqueuing at low priority lets pending layout run first. A VerticalAlignmentRatio of 0
    /// brings the top of the disk card to the top of the viewport.
    /// </summary>
    private void LlevarADiscos() => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        _discos.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0d }));

    // ---- Chequeo de Windows ----

    private async Task Chequear(bool profundo)
    {
        // Guards against a second click; both buttons are also disabled right after.
        if (_chequeando) return;
        _chequeando = true;
        _botonChequear.IsEnabled = false;
        _botonProfundo.IsEnabled = false;
        _leyendoSalud.Visibility = Visibility.Visible;
        try
        {
            // On failure _checks keeps its previous list, so the repaint below shows the last
            // known results.
            _checks = await Sv.Estado.LeerSaludAsync(profundo);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a dialog here; any other exception
            // leaves this method after the finally block restores the buttons.
            await Dialogos.Avisar(this, Tx.T("error.titulo", "Algo salió mal"), MensajesError.Traducir(ex, Tx));
        }
        finally
        {
            // The finally block restores buttons and hides the bar whatever happened, so the page
            // never stays stuck in the checking state.
            _chequeando = false;
            _botonChequear.IsEnabled = true;
            _botonProfundo.IsEnabled = true;
            _leyendoSalud.Visibility = Visibility.Collapsed;
        }
        // The repaint happens after the finally block, so the buttons are already enabled when the
        // new results appear.
        PintarChequeos();
    }

    private void PintarChequeos()
    {
        _chequeos.Children.Clear();
        // Null entries are dropped before counting. With nothing left, the section shows only the
        // loading text.
        var checks = _checks.Where(c => c is not null).ToList();
        if (checks.Count == 0)
        {
            _chequeos.Children.Add(Ui.Secundario(Tx.T("estado.cargando", "Leyendo…")));
            return;
        }

        // La versión completa de lo que el Inicio resume en un número.
        var resumen = ResumenInicio.Salud(checks);

        // Arriba, el veredicto de un solo vistazo: el anillo y con qué se lo ganó. Abajo, cada cosa con su estado al costado.
        var ok = resumen.Ok;
        var avisos = resumen.Avisos.Count;
        var problemas = resumen.Fallas.Count;
        var porciento = resumen.Porcentaje;

        // A determinate ring from 0 to 100 shows the percentage, with the number centred on top of
        // it by layering both in one 88×88 Grid.
        var anillo = new ProgressRing { IsIndeterminate = false, Minimum = 0, Maximum = 100, Value = porciento, Width = 88, Height = 88 };
        var aro = new Grid { Width = 88, Height = 88 };
        aro.Children.Add(anillo);
        aro.Children.Add(new TextBlock { Text = porciento.ToString(), Style = Ui.Estilo("SubtitleTextBlockStyle"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });

        // The "bien" count is always shown, even when it is 0. The warning and red lines are added
        // only when their counts are above zero.
        var cuenta = Ui.Pila(2, Comun.Estado(Tx.T("salud.nok", "{0} bien", ok), "ok"));
        if (avisos > 0) cuenta.Children.Add(Comun.Estado(Tx.T("salud.naviso", "{0} para mirar", avisos), "aviso"));
        if (problemas > 0) cuenta.Children.Add(Comun.Estado(Tx.T("salud.nfalla", "{0} en rojo", problemas), "error"));

        var texto = Ui.Pila(6,
            new TextBlock { Text = resumen.Titulo(Tx), Style = Ui.Estilo("SubtitleTextBlockStyle"), TextWrapping = TextWrapping.Wrap },
            cuenta);
        texto.VerticalAlignment = VerticalAlignment.Center;

        var veredicto = Ui.Hilera(20, aro, texto);
        AutomationProperties.SetName(veredicto, Tx.T("inicio.salud", "salud"));
        _chequeos.Children.Add(Ui.Tarjeta(veredicto));

        // Maps each check's "grupo" key to a heading. Two headings are fixed product names, and an
        // unknown key is shown as the raw key.
        var grupos = new Dictionary<string, string> {
            ["seguridad"] = Tx.T("salud.g.seguridad", "Seguridad"), ["actualizaciones"] = "Windows Update",
            ["arranque"] = Tx.T("salud.g.arranque", "Arranque"), ["anticheat"] = "Anti-cheats",
            ["audio"] = Tx.T("salud.g.audio", "Audio"), ["sistema"] = Tx.T("salud.g.sistema", "Sistema"), ["red"] = Tx.T("salud.g.red", "Red"),
        };
        // GroupBy keeps groups in the order their first check appears, and keeps checks in their
        // original order inside each group.
        foreach (var grupo in checks.GroupBy(c => c.Cad("grupo")))
        {
            var stack = new StackPanel { Spacing = 0 };
            foreach (var c in grupo) stack.Children.Add(FilaChequeo(c));
            _chequeos.Children.Add(new Expander
            {
                Header = grupos.GetValueOrDefault(grupo.Key, grupo.Key),
                Content = stack,
                IsExpanded = grupo.Any(c => EstadoDe(c) != "ok"), // abre solo donde algo anda mal
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });
        }
    }

    /// <summary>
    /// Reads the "estado" field of one check. Any value other than "ok" makes its group open
    /// expanded.
    /// </summary>
    internal static string EstadoDe(JsonObject c) => c.Cad("estado");

    private UIElement FilaChequeo(JsonObject c)
    {
        var estado = c.Cad("estado");
        // "falla" and "error" both map to the red error glyph. Any state not listed falls back to
        // the info glyph with the "otro" tone.
        var (glifo, tono) = estado switch { "ok" => (GlifosEstado.Ok, "ok"), "falla" or "error" => (GlifosEstado.Error, "error"), "aviso" => (GlifosEstado.Aviso, "aviso"), _ => (GlifosEstado.Info, "otro") };
        var valor = Motor(c.Cad("valor"));
        var esperado = Motor(c.Cad("esperado"));
        // Example: state "aviso", value "Off", expected "On" gives "Off (lo esperado: On)". A
        // detail such as "GPO" would then be appended as "Off (lo esperado: On) · GPO".
        if (estado != "ok" && esperado.Length > 0) valor = Tx.T("salud.esperado", "{0} (lo esperado: {1})", valor, esperado);
        var detalle = Motor(c.Cad("detalle"));
        if (detalle.Length > 0) valor += " · " + detalle;

        var marca = Comun.Glifo(glifo, tono, 16);
        marca.Margin = new Thickness(0, 2, 0, 0);
        // Si está bien, el valor no se muestra abajo: va en la ayuda del título.
        var textos = Comun.TituloYExplicacion(Motor(c.Cad("titulo")), estado == "ok" ? null : valor);
        // Children[0] is taken to be the title block that TituloYExplicacion builds. If it is not a
        // FrameworkElement, the value of an ok row is simply not shown anywhere.
        if (estado == "ok" && valor.Length > 0 && textos.Children[0] is FrameworkElement tituloFila)
            ToolTipService.SetToolTip(tituloFila, valor);
        // The Auto column holds the 16 px glyph and the star column takes the rest of the width
        // for the texts.
        var grilla = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grilla.Children.Add(marca);
        Grid.SetColumn(textos, 1);
        grilla.Children.Add(textos);
        return grilla;
    }

    // ---- Discos ----

    private async Task LeerDiscos()
    {
        // Re-entry guard; the Releer button is also disabled while this flag is set.
        if (_leyendoDiscos) return;
        _leyendoDiscos = true;
        // This repaint shows Releer disabled. It shows "Mirando tus discos…" only when
        // _estadoDiscos is null, as it is on first load or after Releer.
        PintarDiscos();
        try
        {
            _estadoDiscos = await Sv.Discos.LeerEstadoAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Salud.Discos", ex);
            // A failed read becomes an EstadoDiscos with Ok false, the translated message, empty
            // lists and the current time. The card then shows the read-error text instead of
            // loading forever, and AlMostrar does not read again because the state is non-null.
            _estadoDiscos = new EstadoDiscos(Ok: false, MensajesError.Traducir(ex, Tx), Array.Empty<DiscoRaw>(), Array.Empty<VolumenRaw>(), DateTime.Now);
        }
        finally
        {
            _leyendoDiscos = false;
        }
        PintarDiscos();
    }

    /// <summary>
    /// Builds a notice that cannot be closed. A tone of "error" gives error severity, and any other
    /// tone gives a warning.
    /// </summary>
    private InfoBar AvisoDisco(string texto, string que, string tono, string accion, string letra)
    {
        var barra = new InfoBar
        {
            Title = texto,
            Message = que,
            Severity = tono == "error" ? InfoBarSeverity.Error : InfoBarSeverity.Warning,
            IsOpen = true,
            IsClosable = false,
        };
        // El aviso de espacio lleva a Limpieza o a ver qué ocupa la unidad.
        if (accion == "limpieza")
        {
            // With an empty letter, the Limpieza button's automation id has no suffix. The Espacio
            // id always ends in "_" plus the letter, even when the letter is empty.
            var botones = Ui.Hilera(8,
                Ui.BotonPrincipal("disco_limpieza" + (letra.Length > 0 ? "_" + letra : ""), Tx.T("disco.irlimpieza", "Ir a Limpieza"), () => Host.IrA("limpieza")),
                Ui.Boton("disco_espacio_" + letra, Tx.T("disco.irespacio", "Ver qué ocupa"), () =>
                {
                    // The requested drive is stored in PaginaEspacio's static field before
                    // navigating, and only when a letter is known. Disk-level notices pass "", so
                    // no drive is preset for them.
                    if (letra.Length > 0) PaginaEspacio.UnidadPedida = letra;
                    Host.IrA("espacio");
                }));
            botones.Margin = new Thickness(0, 0, 0, 8);
            barra.Content = botones;
        }
        return barra;
    }

    private void PintarDiscos()
    {
        // The content is rebuilt first, so any pending scroll targets the finished card.
        PintarDiscosContenido();
        // Un "llevarme" que llegó antes de que la tarjeta tuviera datos: acá, con el layout ya armado, sí va a poder bajar.
        if (_llevarADiscos && _estadoDiscos is not null)
        {
            // The flag is cleared before scrolling, so a pending jump happens once, on the first
            // paint that has data.
            _llevarADiscos = false;
            LlevarADiscos();
        }
    }

    private void PintarDiscosContenido()
    {
        _discos.Children.Clear();
        var releer = Ui.Boton("disco_releer", Tx.T("disco.releer", "Releer"), () =>
        {
            // Clearing the data makes PintarDiscos show the loading text during the new read.
            _estadoDiscos = null;
            Lanzar(LeerDiscos, "Salud.Discos");
        });
        // Each rebuild creates a new button, so its enabled state follows the reading flag at
        // paint time.
        releer.IsEnabled = !_leyendoDiscos;
        _discos.Children.Add(Ui.Fila(Tx.T("disco.titulo", "Tus discos"), Tx.T("disco.sub",
            "Lo que Windows sabe de la salud y el espacio de tus discos, para avisarte antes de que uno falle o se llene."), releer, 0xEDA2, null));

        if (_estadoDiscos is null)
        {
            _discos.Children.Add(Ui.Secundario(Tx.T("disco.cargando", "Mirando tus discos…")));
            return;
        }
        // If evaluation throws one of the listed types, the error is logged and the list stays
        // empty, which leads to the text below.
        IReadOnlyList<DiscoEvaluado> discos = Array.Empty<DiscoEvaluado>();
        try { discos = Sv.Discos.Evaluados(_estadoDiscos); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NullReferenceException or KeyNotFoundException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Salud.Evaluados", ex);
        }
        if (discos.Count == 0)
        {
            // Ok tells the two empty cases apart: Windows reported no disks, or the disk list
            // could not be read.
            _discos.Children.Add(Ui.Secundario(_estadoDiscos.Ok
                ? Tx.T("disco.nohay", "Windows no informó ningún disco en este equipo.")
                : Tx.T("disco.error", "No se pudo leer la lista de discos de Windows.")));
            return;
        }
        // Admin status is read once here and passed to every disk group, where it decides whether
        // the "run as administrator" hint appears.
        var admin = Comun.EsAdmin(Sv);
        foreach (var g in discos)
            _discos.Children.Add(Ui.Tarjeta(GrupoDisco(g, admin)));
        // When evaluated groups exist but the read reported Ok false, the cards are kept and a
        // warning line is added under them.
        if (!_estadoDiscos.Ok)
            _discos.Children.Add(Comun.Estado(Tx.T("disco.error", "No se pudo leer la lista de discos de Windows."), "aviso"));
    }

    /// <summary>
    /// A group with both a disk and its evaluation gets the disk header, counters and disk notices.
    /// Otherwise it gets the "Otras unidades" heading. Volume rows follow in both cases.
    /// </summary>
    private StackPanel GrupoDisco(DiscoEvaluado g, bool admin)
    {
        var stack = new StackPanel { Spacing = 6 };
        if (g.Disco is { } disco && g.Eval is { } ev)
        {
            var tono = ServicioDiscos.TonoDe(g.Estado);
            // The label is "Hay un problema" for "problema" and "Para mirar" for "aviso"; any
            // other state is labelled "Sano".
            var marca = g.Estado == "problema" ? Tx.T("disco.est.problema", "Hay un problema") : g.Estado == "aviso" ? Tx.T("disco.est.aviso", "Para mirar") : Tx.T("disco.est.ok", "Sano");
            // The glyph is Ok only for "ok" and Error for "problema"; every other state gets the
            // warning glyph.
            var iconoSalud = g.Estado == "ok" ? GlifosEstado.Ok : g.Estado == "problema" ? GlifosEstado.Error : GlifosEstado.Aviso;
            var encabezado = Ui.Hilera(6, Comun.Glifo(iconoSalud, tono, 14), Comun.Estado(marca, tono));
            stack.Children.Add(Ui.Hilera(12, Ui.Fuerte(disco.Nombre), Ui.Secundario(g.Tipo), encabezado));

            var datos = new List<string>();
            var c = disco.Contadores;
            // Each fact is added only when known; they are joined with " · " into one line.
            // Temperature is cast to int, which drops the decimals (e.g. 41.8 becomes 41 °C).
            if (disco.Tamano > 0) datos.Add(Tx.T("disco.tamano", "Tamaño") + ": " + Tamanos.Formato(disco.Tamano));
            if (c?.Temp is { } t) datos.Add(Tx.T("disco.temp", "Temperatura") + $": {(int)t} °C");
            // Hours are cast to a whole number and days are rounded. Example: 1000 h shows "1000 h
            // (unos 42 días)", since 1000 / 24 = 41.67.
            if (c?.Horas is { } h) datos.Add(Tx.T("disco.horas", "Encendido") + ": " + Tx.T("disco.horasv", "{0} h (unos {1} días)", (long)h, (long)Math.Round(h / 24)));
            // A missing counter counts as 0 when the other one is present. Example: 3 read errors
            // and no write value show "3".
            if (c is not null && (c.LecturaNoCorr is not null || c.EscrituraNoCorr is not null))
                datos.Add(Tx.T("disco.errores", "Errores sin corregir") + ": " + ((long)((c.LecturaNoCorr ?? 0) + (c.EscrituraNoCorr ?? 0))).ToString());
            if (datos.Count > 0) stack.Children.Add(Ui.Secundario(string.Join("  ·  ", datos)));

            // The wear bar appears only for SSDs that report wear. Example: 85 % is in the 80–94
            // band, so the bar uses the warning tone.
            if (c?.Desgaste is { } vida && ServicioDiscos.EsSsd(disco))
            {
                // Desde 95 % de vida usada va en rojo; desde 80 %, para mirar.
                var tonoVida = vida >= 95 ? "error" : vida >= 80 ? "aviso" : "ok";
                stack.Children.Add(Ui.Secundario(Tx.T("disco.vida", "Vida usada: {0} %", (int)vida)));
                stack.Children.Add(Comun.Barra(vida, tonoVida, "disco_vida_" + disco.Numero));
            }
            else if (ev.SinContadores && ev.SinPermiso && !admin)
                stack.Children.Add(Ui.Secundario(Tx.T("disco.sinpermiso", "Abrí Bisturí como administrador para ver el desgaste y la temperatura de este disco.")));
            else if (ev.SinContadores)
                stack.Children.Add(Ui.Secundario(Tx.T("disco.sincontadores", "Tu disco no informa desgaste (pasa en máquinas virtuales y en algunos discos).")));
            else if (ServicioDiscos.EsSsd(disco))
                stack.Children.Add(Ui.Secundario(Tx.T("disco.sindesgaste", "Este SSD no informa cuánta vida le queda.")));

            foreach (var aviso in ev.Avisos)
                stack.Children.Add(AvisoDisco(aviso.Texto, aviso.Que, aviso.Tono, aviso.Accion, ""));
        }
        else
        {
            stack.Children.Add(Ui.Fuerte(Tx.T("disco.otros", "Otras unidades")));
        }

        // Cada unidad del grupo y su espacio: se avisa si queda poco.
        foreach (var vol in g.Volumenes)
        {
            var v = vol.Volumen;
            // Used percentage = (size − free) / size × 100. Example: 500 GB with 100 GB free gives
            // 80. A size of 0 gives 0 and avoids dividing by zero.
            var pct = v.Tamano > 0 ? 100.0 * (v.Tamano - v.Libre) / v.Tamano : 0;
            // Example: letter "C" with label "Sistema" shows "C: Sistema"; with no label it shows
            // just "C:".
            var etiqueta = v.Etiqueta.Length > 0 ? v.Letra + ": " + v.Etiqueta : v.Letra + ":";
            var fila = new StackPanel { Margin = new Thickness(12, 6, 0, 0) };
            fila.Children.Add(Ui.Hilera(10, Ui.Texto(etiqueta), Ui.Secundario(Tx.T("disco.libres", "{0} libres de {1}", Tamanos.Formato(v.Libre), Tamanos.Formato(v.Tamano)))));
            // The bar's colour comes from the volume's own evaluation, not from the disk's state.
            fila.Children.Add(Comun.Barra(pct, ServicioDiscos.TonoDe(vol.Eval.Estado), "disco_vol_" + v.Letra));
            if (vol.Eval.Aviso is { } aviso)
                fila.Children.Add(AvisoDisco(aviso.Texto, aviso.Que, aviso.Tono, aviso.Accion, aviso.Letra));
            stack.Children.Add(fila);
        }
        return stack;
    }

    // ---- Lo que arranca con Windows ----

    private async Task LeerArranque()
    {
        // Re-entry guard. The previous error is cleared before repainting, so the card shows
        // either the old report or "Leyendo…", never a stale error.
        if (_leyendoArranque) return;
        _leyendoArranque = true;
        _errorArranque = "";
        PintarArranque();
        try
        {
            // On success the report is replaced. The catch below leaves any previous report in
            // place.
            _informeArranque = await Sv.Arranque.InformeAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Como en Discos: el error queda registrado y se muestra en la tarjeta.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Salud.Arranque", ex);
            // Only the listed exception types are caught here; others propagate out after the
            // finally block.
            _errorArranque = MensajesError.Traducir(ex, Tx);
        }
        finally
        {
            _leyendoArranque = false;
        }
        PintarArranque();
    }

    private void PintarArranque()
    {
        _arranque.Children.Clear();

        // Each rebuild creates the button disabled. It is enabled further down only once there is
        // a report to judge from.
        var botonVolver = Ui.Boton("arranque_volver", Tx.T("arranque.volver", "Volver a prender lo que apagó Bisturí"),
            () => Lanzar(VolverAPrender, "Salud.ArranqueVolver"));
        botonVolver.IsEnabled = false;
        _arranque.Children.Add(Ui.Fila(Tx.T("arranque.titulo", "Lo que arranca con Windows"),
            Tx.T("arranque.ayuda", "Cada programa que arranca solo suma segundos al encendido y ocupa memoria aunque no lo uses. Apagar uno es lo mismo que hacerlo en el Administrador de tareas: no desinstala ni borra nada, se aplica en el próximo arranque y se vuelve a prender igual de fácil."),
            botonVolver, 0xE7E8, null));

        var informe = _informeArranque;
        if (informe is null && _errorArranque.Length == 0)
        {
            _arranque.Children.Add(Ui.Secundario(Tx.T("arranque.leyendo", "Leyendo lo que arranca con Windows…")));
            return;
        }
        // An error shows the notice and the retry button only when there is no report, or the
        // report has no entries. Otherwise the existing report stays visible.
        if (informe is null || (_errorArranque.Length > 0 && informe.Entradas.Count == 0))
        {
            _arranque.Children.Add(Ui.Aviso(Tx.T("arranque.errorlectura", "No se pudo leer lo que arranca con Windows: {0}", _errorArranque), "", InfoBarSeverity.Warning, false));
            _arranque.Children.Add(Ui.Boton("arranque_reintentar", Tx.T("arranque.reintentar", "Reintentar"), () =>
            {
                _errorArranque = "";
                Lanzar(LeerArranque, "Salud.Arranque");
            }));
            return;
        }

        // ServicioArranque.PuedeVolver decides from the report's own entries (informe.Propios) and
        // admin status; it is also blocked while a change is running.
        botonVolver.IsEnabled = ServicioArranque.PuedeVolver(informe.Propios.ToArray(), Comun.EsAdmin(Sv)) && !_arranqueOcupado;

        // Example: with Cantidad 1 the line shows only the last boot time and its date. With 3 it
        // also adds the average of the last 3 boots.
        var tiempo = informe.Tiempo is { } t
            ? Tx.T("arranque.tardo", "Tu PC tardó {0} en arrancar", ServicioArranque.FormatoDuracion(t.UltimoMs))
              + (t.Cantidad > 1 ? " · " + Tx.T("arranque.promedio", "promedio {0} (últimos {1} arranques)", ServicioArranque.FormatoDuracion(t.PromedioMs), t.Cantidad) : "")
              + " · " + Tx.T("arranque.fecha", "medido el {0}", FechasVisibles.DiaHora(t.Fecha))
            : Tx.T("arranque.sinmedir", "Windows todavía no midió un arranque en esta PC. Después de reiniciar un par de veces va a aparecer acá.");
        var apagados = informe.Entradas.Count(e => !e.Prendido);
        _arranque.Children.Add(Ui.Tarjeta(Ui.Pila(4, Ui.Texto(tiempo),
            Ui.Secundario(Tx.T("arranque.cuenta", "{0} programas arrancan con Windows · {1} apagados", informe.Entradas.Count, apagados)))));

        if (informe.Entradas.Count == 0)
        {
            _arranque.Children.Add(Ui.Secundario(Tx.T("arranque.nada", "No hay programas que arranquen solos con tu usuario.")));
            return;
        }
        // Entries in the "comun" category are listed directly. Every other category goes into one
        // collapsed Expander below them.
        foreach (var e in informe.Entradas.Where(x => x.Categoria == "comun"))
            _arranque.Children.Add(FilaArranque(e));
        var resto = informe.Entradas.Where(x => x.Categoria != "comun").ToList();
        if (resto.Count > 0)
        {
            var stackResto = new StackPanel { Spacing = 8 };
            foreach (var e in resto) stackResto.Children.Add(FilaArranque(e));
            _arranque.Children.Add(new Expander
            {
                Header = Tx.T("arranque.otros", "De Windows, del fabricante y de seguridad: mejor dejarlos"),
                Content = stackResto,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });
        }
    }

    private Border FilaArranque(EntradaArranque e)
    {
        // The id derived from the entry id is reused in the switch and row AutomationIds.
        var id = Comun.IdAuto(e.Id);
        var textos = Comun.TituloYExplicacion(e.Nombre);
        var origen = ServicioArranque.TextoOrigen(e.Origen, new Traductor((c, t, a) => Tx.T(c, t, a)));
        textos.Children.Add(Ui.Secundario(origen));
        // Entries whose file is missing still show, marked with a warning chip.
        if (!e.Existe)
        {
            var aviso = Comun.Estado(Tx.T("arranque.nolocal", "No encuentro el archivo"), "aviso");
            ToolTipService.SetToolTip(aviso, Tx.T("arranque.nolocalayuda", "El programa ya no está donde dice la entrada: no arranca nada, pero queda la entrada."));
            textos.Children.Add(aviso);
        }
        // El motivo de no tocar algunas filas va con el nombre.
        if (e.Categoria is "anticheat" or "seguridad" or "controlador" or "windows")
        {
            // anticheat and seguridad get the ok tone, controlador gets a warning, and the
            // fallback arm covers "windows", the only category left after the if.
            var (tono, mensaje, ayuda) = e.Categoria switch
            {
                "anticheat" => ("ok", Tx.T("arranque.c.anticheat", "Lo necesita un juego"), Tx.T("arranque.c.anticheatayuda", "Es parte de un anti-cheat: sin él, los juegos competitivos no abren. Bisturí no lo toca.")),
                "seguridad" => ("ok", Tx.T("arranque.c.seguridad", "Seguridad: no se toca"), Tx.T("arranque.c.seguridadayuda", "Es la seguridad de tu PC (Windows Security o un antivirus). Bisturí no lo apaga.")),
                "controlador" => ("aviso", Tx.T("arranque.c.controlador", "Del fabricante"), Tx.T("arranque.c.controladorayuda", "Es de un controlador (audio, touchpad, Bluetooth…). Si lo apagás, puede dejar de andar alguna función, como los ajustes del sonido.")),
                _ => ("aviso", Tx.T("arranque.c.windows", "De Windows"), Tx.T("arranque.c.windowsayuda", "Es una pieza de Microsoft: apagarla puede quitar alguna función de Windows. Si no sabés qué es, dejala.")),
            };
            var aviso = Comun.Estado(mensaje, tono);
            ToolTipService.SetToolTip(aviso, ayuda);
            textos.Children.Add(aviso);
            textos.Children.Add(Ui.Secundario(ayuda));
        }
        // Publisher and command are joined, skipping empty ones. The line is cut with an ellipsis,
        // and the full command goes in its tooltip.
        var detalle = string.Join(" · ", new[] { e.Editor, e.Comando }.Where(x => x.Length > 0));
        if (detalle.Length > 0)
        {
            var detalleTexto = Ui.Secundario(detalle);
            detalleTexto.TextWrapping = TextWrapping.NoWrap;
            detalleTexto.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTipService.SetToolTip(detalleTexto, e.Comando);
            textos.Children.Add(detalleTexto);
        }
        FrameworkElement? interruptor = null;
        // Only changeable entries get a switch; the rest show their text with no control.
        if (e.Cambiable)
        {
            var sw = Ui.Interruptor("arr_sw_" + id, e.Prendido);
            AutomationProperties.SetName(sw, e.Nombre);
            // Entries in the HKLM hive need admin, with the hive name compared case-insensitively.
            // Any entry is locked while another change runs.
            sw.IsEnabled = (Comun.EsAdmin(Sv) || !e.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)) && !_arranqueOcupado;
            // Each repaint builds a new switch, so this handler belongs to the row drawn from the
            // current report.
            sw.Toggled += (_, _) => Lanzar(() => CambiarArranque(e, sw), "Salud.ArranqueCambiar");
            interruptor = sw;
        }
        var fila = Comun.FilaTextos(textos, interruptor);
        AutomationProperties.SetAutomationId(fila, "arr_fila_" + id);
        return fila;
    }

    private async Task CambiarArranque(EntradaArranque e, ToggleSwitch sw)
    {
        // The desired state is read from the switch. Nothing happens if it matches the report or
        // another change is running.
        var quiere = sw.IsOn;
        if (quiere == e.Prendido || _arranqueOcupado) return;
        _arranqueOcupado = true;
        sw.IsEnabled = false;
        // r stays null when the call throws; the user was already told in the catch, so the else
        // branch adds no second error.
        CambioArranque? r = null;
        try
        {
            r = await Sv.Arranque.CambiarAsync(e.Id, quiere);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Salud.ArranqueCambiar", ex);
            Host.AvisoError(Tx.T("arranque.errorgen", "No se pudo cambiar. El detalle quedó en el registro de Bisturí."));
        }
        finally
        {
            _arranqueOcupado = false;
        }
        // On success the report is read again so every row and count reflects Windows. On failure
        // the rows are repainted from the cached report, which puts the switch back to the stored
        // state.
        if (r?.Ok == true)
        {
            Host.AvisoBreve(r.Prendido ? Tx.T("arranque.prendido", "Listo: va a arrancar con Windows.") : Tx.T("arranque.apagado", "Listo: no va a arrancar en el próximo inicio."));
            await LeerArranque();
        }
        else
        {
            if (r is not null) Host.AvisoError(ServicioArranque.TextoError(r.Error, new Traductor((c, t, a) => Tx.T(c, t, a))));
            PintarArranque();
        }
    }

    private async Task VolverAPrender()
    {
        // Re-entry guard shared with single toggles.
        if (_arranqueOcupado) return;
        _arranqueOcupado = true;
        // The host is unblocked in finally. If the service throws, the exception leaves this
        // method after unblocking, and no summary is shown.
        Host.Bloquear(Tx.T("arranque.volviendotit", "Prendiendo programas"));
        VueltaArranque resultado;
        try
        {
            resultado = await Sv.Arranque.VolverAPrenderAsync();
        }
        finally
        {
            Host.Desbloquear();
            _arranqueOcupado = false;
        }
        var bien = resultado.Prendidos;
        var fallaron = resultado.Fallaron;
        // Example: 2 restored and 1 failed gives the success sentence plus the failure sentence. 0
        // restored and 1 failed gives only the failure sentence, because the empty first part is
        // filtered out. 0 and 0 gives "No había nada que volver a prender."
        var resumen = bien > 0 ? Tx.T("arranque.volvio", "Listo: volvieron a arrancar {0} programas.", bien) : fallaron == 0 ? Tx.T("arranque.nadaquevolver", "No había nada que volver a prender.") : "";
        if (fallaron > 0)
            resumen = string.Join(" ", new[] { resumen, Tx.T("arranque.volviofallo", "No se pudieron volver a prender {0} (los de todos los usuarios piden abrir Bisturí como administrador).", fallaron) }.Where(x => x.Length > 0));
        Host.AvisoBreve(resumen);
        await LeerArranque();
    }

    // ---- Tareas programadas de terceros (arranque profundo) ----
    //
    // Algunos programas se meten por el Programador de tareas y el Administrador de tareas ni
    // siquiera los muestra: por eso aparecen acá, aparte. La lógica (qué tomar por tercero y
    // cómo activarlas) vive en el núcleo; acá solo se pinta y se lanza.

    /// <summary>Lee las tareas programadas de terceros, sin dejar que un fallo se pierda en silencio.</summary>
    private async Task LeerTareas()
    {
        // Re-entry guard. The repaint below disables Releer and shows the loading text only on the
        // first read; a re-read keeps the old list visible.
        if (_leyendoTareas) return;
        _leyendoTareas = true;
        PintarTareas();
        try
        {
            // Leer runs on the thread pool through Task.Run, and the result is stored back after
            // the await.
            _informeTareas = await Task.Run(() => Sv.TareasUsuario.Leer());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Salud.Tareas", ex);
            // A failure becomes an empty report with zero tasks disabled by Bisturí. The card then
            // shows the empty message, and AlMostrar will not read again.
            _informeTareas = new InformeTareasTerceros(Array.Empty<EntradaTareaTercero>(), 0);
        }
        finally
        {
            _leyendoTareas = false;
        }
        PintarTareas();
    }

    /// <summary>Pinta las tareas programadas de terceros: lo que se puede mirar, apagar y volver a prender.</summary>
    private void PintarTareas()
    {
        _tareas.Children.Clear();
        var informe = _informeTareas;

        var botonVolver = Ui.Boton("tareas_volver", Tx.T("tareas.volver", "Volver a prender lo que apagó Bisturí"),
            () => Lanzar(VolverAPrenderTareas, "Salud.TareasVolver"));
        // Restore is offered only when the report counts at least one task that Bisturí disabled.
        botonVolver.IsEnabled = informe is not null && informe.ApagadasPorBisturi > 0 && !_tareasOcupado;
        var botonReleer = Ui.Boton("tareas_releer", Tx.T("tareas.releer", "Releer"), () => Lanzar(LeerTareas, "Salud.TareasReleer"));
        botonReleer.IsEnabled = !_leyendoTareas && !_tareasOcupado;
        _tareas.Children.Add(Ui.Fila(Tx.T("tareas.titulo", "Tareas programadas de terceros (arranque profundo)"),
            Tx.T("tareas.sub", "Actualizadores y programas que arrancan escondidos en el Programador de tareas (el Administrador de tareas no los muestra). Se excluyen las tareas de Microsoft y anti-cheats."),
            Ui.Hilera(8, botonReleer, botonVolver), 0xE823, "TonoIconoAcento"));

        if (_leyendoTareas && informe is null)
        {
            _tareas.Children.Add(Ui.Secundario(Tx.T("tareas.leyendo", "Buscando tareas programadas de terceros…")));
            return;
        }
        // A null report reaches here only when no read is running, such as the paint from the
        // constructor.
        if (informe is null || informe.Tareas.Count == 0)
        {
            _tareas.Children.Add(Ui.Tarjeta(Ui.Secundario(Tx.T("tareas.vacio", "No hay tareas programadas de terceros activas en esta PC."))));
            return;
        }

        var activas = informe.Tareas.Count(x => x.Prendida);
        var apagadas = informe.Tareas.Count - activas;
        var stack = new StackPanel { Spacing = 8 };
        foreach (var t in informe.Tareas)
            stack.Children.Add(FilaTareaTercero(t));

        var expander = new Expander
        {
            Header = Tx.T("tareas.resumen", "{0} tareas programadas de terceros ({1} activas · {2} apagadas)", informe.Tareas.Count, activas, apagadas),
            Content = stack,
            IsExpanded = informe.Tareas.Count <= 8,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        Ui.Id(expander, "tareas_expander");
        _tareas.Children.Add(expander);
    }

    /// <summary>Fila de una tarea programada de un tercero: cuándo arranca, de dónde viene y su interruptor.</summary>
    private Border FilaTareaTercero(EntradaTareaTercero t)
    {
        var id = Comun.IdAuto(t.Id);

        // Only "boot" and "logon" have their own labels; any other trigger value is shown as
        // "Programada".
        var disparador = t.Disparador switch
        {
            "boot" => Tx.T("tareas.d.boot", "Al encender"),
            "logon" => Tx.T("tareas.d.logon", "Al iniciar sesión"),
            _ => Tx.T("tareas.d.prog", "Programada"),
        };

        var textos = Ui.Hilera(8,
            Ui.Fuerte(t.Nombre),
            Etiquetas.Chip(disparador, "Info"));
        // La marca de anti-cheat o seguridad en las que no se tocan.
        if (!t.Cambiable)
            textos.Children.Add(Etiquetas.Chip(t.Categoria == "anticheat" ? Tx.T("arranque.c.anticheat", "Lo necesita un juego") : Tx.T("arranque.c.seguridad", "Seguridad: no se toca"), "Ok"));
        var columna = Ui.Pila(2, textos);

        // The trailing backslash is trimmed from the folder path, so "\Vendor\" shows as
        // "\Vendor". Blank or whitespace-only parts are skipped.
        var detalle = string.Join(" · ", new[] { t.Ruta.TrimEnd('\\'), t.Autor, t.Accion }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (detalle.Length > 0)
        {
            var detalleTexto = Ui.Secundario(detalle);
            detalleTexto.TextWrapping = TextWrapping.NoWrap;
            detalleTexto.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip shows the action when there is one, and the whole joined line otherwise.
            ToolTipService.SetToolTip(detalleTexto, t.Accion.Length > 0 ? t.Accion : detalle);
            columna.Children.Add(detalleTexto);
        }

        FrameworkElement? interruptor = null;
        if (t.Cambiable)
        {
            var sw = Ui.Interruptor("tarea_sw_" + id, t.Prendida);
            AutomationProperties.SetName(sw, t.Nombre);
            // Unlike startup entries, task switches always require admin, whatever their location.
            sw.IsEnabled = Comun.EsAdmin(Sv) && !_tareasOcupado;
            sw.Toggled += (_, _) => Lanzar(() => CambiarTarea(t, sw), "Salud.TareaCambiar");
            interruptor = sw;
        }
        return Comun.FilaTextos(columna, interruptor);
    }

    /// <summary>Activa o desactiva una tarea programada; si Windows lo rechaza, vuelve a pintar las tareas como estaban.</summary>
    private async Task CambiarTarea(EntradaTareaTercero t, ToggleSwitch sw)
    {
        // Same guard as startup toggles: nothing happens if there is no change or another task
        // change is running.
        var quiere = sw.IsOn;
        if (quiere == t.Prendida || _tareasOcupado) return;
        _tareasOcupado = true;
        sw.IsEnabled = false;
        CambioArranque? r = null;
        try
        {
            // Cambiar runs on the thread pool via Task.Run; its result uses the same
            // CambioArranque type as startup changes.
            r = await Task.Run(() => Sv.TareasUsuario.Cambiar(t.Ruta, t.Nombre, quiere));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Salud.TareaCambiar", ex);
            Host.AvisoError(Tx.T("arranque.errorgen", "No se pudo cambiar. El detalle quedó en el registro de Bisturí."));
        }
        finally
        {
            _tareasOcupado = false;
        }
        if (r?.Ok == true)
        {
            Host.AvisoBreve(r.Prendido
                ? Tx.T("tareas.prendida", "Listo: tarea activada.")
                : Tx.T("tareas.apagada", "Listo: tarea desactivada."));
            await LeerTareas();
        }
        else
        {
            // Only a non-empty Detalle is shown as an error. Either way the tasks are repainted
            // from the cached report, which puts the switch back to its stored state.
            if (r?.Detalle is { Length: > 0 } detalle) Host.AvisoError(detalle);
            PintarTareas();
        }
    }

    /// <summary>Vuelve a prender todo lo que Bisturí apagó de tareas, y solo eso.</summary>
    private async Task VolverAPrenderTareas()
    {
        if (_tareasOcupado) return;
        _tareasOcupado = true;
        // The host stays blocked until the finally block. An exception from the restore skips the
        // summary and the re-read.
        Host.Bloquear(Tx.T("tareas.volviendo", "Volviendo a activar tareas…"));
        VueltaArranque resultado;
        try
        {
            resultado = await Task.Run(() => Sv.TareasUsuario.VolverAPrenderPropios());
        }
        finally
        {
            Host.Desbloquear();
            _tareasOcupado = false;
        }
        // Tx.TN picks the singular text for 1 task and the plural text, with the count, otherwise.
        Host.AvisoBreve(resultado.Prendidos > 0
            ? Tx.TN("tareas.volvio", resultado.Prendidos, "Listo: se volvió a activar 1 tarea.", "Listo: se volvieron a activar {0} tareas.")
            : Tx.T("arranque.nadaquevolver", "No había nada que volver a prender."));
        // Reading again refreshes the counts and the ApagadasPorBisturi figure that enables the
        // restore button.
        await LeerTareas();
    }
}
