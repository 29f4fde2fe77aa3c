/*
 * Builds a two-tab page. One tab lists automatic fixes loaded from ServicioArreglos, grouped by
 * category, each with an Arreglar button; the other is a grid of buttons that open classic Windows
 * panels and consoles. A fix click goes through Arreglar, which asks for admin rights, shows the
 * fix's own confirmation text when it has one, and blocks the host while Sv.Arreglos.ArreglarAsync
 * runs. It then reports the outcome and may offer a reboot through shutdown.exe. The _trabajando
 * flag and Refrescar together keep every fix button disabled while a fix is running or when the
 * app lacks admin rights.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Bisturi.Nucleo.Herramientas.Arreglos;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Herramientas;

/// <summary>Soluciones automáticas y paneles clásicos de Windows.
/// Lo peligroso pasa por confirmación.</summary>
public sealed class PaginaArreglar : PaginaBase
{
    /// <summary>
    /// Warning bar that Refrescar opens whenever Comun.EsAdmin reports no admin rights.
    /// </summary>
    private readonly InfoBar _sinAdmin;
    /// <summary>
    /// True from the start of Arreglar until its outer finally. It rejects a second fix and
    /// disables all fix buttons meanwhile.
    /// </summary>
    private bool _trabajando;
    /// <summary>
    /// Filled by Fila, one button per fix, so Refrescar can enable or disable them all together.
    /// </summary>
    private readonly List<Button> _botones = [];
    /// <summary>
    /// Maps a fix Id to its localized confirmation text, and only fixes whose Confirmar is not null
    /// get an entry. Ordinal comparison means ids must match exactly, and a repeated id keeps the
    /// last text.
    /// </summary>
    private readonly Dictionary<string, string?> _confirmaciones =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Both panels are built once in the constructor, and switching tabs only swaps which one
    /// _contenido shows.
    /// </summary>
    private readonly SelectorBar _tabs = new();
    private readonly ContentPresenter _contenido = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    private readonly StackPanel _panelSoluciones = new() { Spacing = 10 };
    private readonly StackPanel _panelClasicos = new() { Spacing = 12 };

    public PaginaArreglar(IHost host, PaginaApp pagina)
        : base(host, pagina)
    {
        _sinAdmin = Ui.Aviso("", Tx.T("arreglar.sinadmin", "Abrí Bisturí como administrador para usar los arreglos."));
        Ui.Id(_tabs, "arreglar_tabs");
        var tabSol = Ui.Id(new SelectorBarItem { Text = Tx.T("arreglar.tab.sol", "Soluciones en 1 clic"), Tag = "sol" }, "tab_arreglar_sol");
        var tabPan = Ui.Id(new SelectorBarItem { Text = Tx.T("arreglar.tab.pan", "Paneles de Windows"), Tag = "pan" }, "tab_arreglar_pan");
        AutomationProperties.SetName(tabSol, tabSol.Text);
        AutomationProperties.SetName(tabPan, tabPan.Text);
        _tabs.Items.Add(tabSol);
        _tabs.Items.Add(tabPan);
        // A tab tagged "pan" shows the classic panels. Any other tag, or no selection, falls back
        // to the fixes panel.
        _tabs.SelectionChanged += (_, _) =>
        {
            var etiqueta = (_tabs.SelectedItem as FrameworkElement)?.Tag as string;
            _contenido.Content = etiqueta == "pan" ? _panelClasicos : _panelSoluciones;
        };
        // Both panels are filled before the first tab is selected, so whichever one gets shown
        // already has its content.
        ArmarSoluciones();
        ArmarPanelesClasicos();
        Cuerpo.Spacing = 14;
        Cuerpo.Children.Add(_sinAdmin);
        Cuerpo.Children.Add(Ui.BarraPestanas(_tabs));
        Cuerpo.Children.Add(_contenido);
        _tabs.SelectedItem = tabSol;
        // Sets the initial warning and button state, which works because ArmarSoluciones has
        // already filled _botones.
        Refrescar();
    }

    private void ArmarSoluciones()
    {
        var categorias = ServicioArreglos.Cargar(Sv.Sesion.Raiz, null);
        foreach (var categoria in categorias)
        {
            // The category icon is read as a hex glyph code, so "E7BA" gives 0xE7BA. A missing or
            // unparsable value falls back to 0xE90F.
            var cat = Ui.Hilera(10,
            [
                Ui.InsigniaIcono(
                    int.TryParse(
                        categoria.Icono,
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out var ic)
                        ? ic
                        : 0xE90F,
                    "info",
                    tamanio: 16),
                Ui.Fuerte(Tx.DeIdioma(categoria.Titulo)),
            ]);
            cat.Margin = new Thickness(0, 8, 0, 2);
            _panelSoluciones.Children.Add(cat);
            // Fila also registers each fix's confirmation text and button, so this loop feeds the
            // state that Arreglar and Refrescar use.
            foreach (var f in categoria.Arreglos)
                _panelSoluciones.Children.Add(Fila(f));
        }
    }

    private void ArmarPanelesClasicos()
    {
        _panelClasicos.Children.Add(Ui.BannerHero(
            0xE713,
            Tx.T("arreglar.paneles", "Paneles clásicos de Windows"),
            Tx.T("arreglar.panelesd", "Abrí directo los paneles avanzados del sistema sin dar vueltas por Configuración."),
            "info"));

        (string nombre, int icono, string titulo, string descripcion, string comando, string args)[] paneles =
        [
            ("red", 0xE701, Tx.T("panel.red", "Conexiones de red"), Tx.T("panel.redd", "Adaptadores Wi-Fi y Ethernet, IP estática y DNS."), "ncpa.cpl", ""),
            ("sonido", 0xE767, Tx.T("panel.sonido", "Sonido"), Tx.T("panel.sonidod", "Dispositivos de reproducción, micrófono y mejoras de audio."), "mmsys.cpl", ""),
            ("energia", 0xE945, Tx.T("panel.energia", "Opciones de energía"), Tx.T("panel.energiad", "Planes de energía, suspensión y comportamiento de tapa/botón."), "powercfg.cpl", ""),
            ("sistema", 0xE770, Tx.T("panel.sistema", "Propiedades del sistema"), Tx.T("panel.sistemad", "Nombre del equipo, variables de entorno y rendimiento visual."), "sysdm.cpl", ""),
            ("programas", 0xE71D, Tx.T("panel.programas", "Programas y características"), Tx.T("panel.programasd", "Lista clásica para desinstalar programas Win32 y componentes."), "appwiz.cpl", ""),
            ("restaurar", 0xE777, Tx.T("panel.restaurar", "Restaurar sistema"), Tx.T("panel.restaurard", "Volver a un punto de restauración de Windows."), "rstrui.exe", ""),
            ("firewall", 0xEA18, Tx.T("panel.firewall", "Firewall de Windows"), Tx.T("panel.firewalld", "Reglas avanzadas de entrada y salida de red."), "wf.msc", ""),
            ("dispositivos", 0xE964, Tx.T("panel.dispositivos", "Administrador de dispositivos"), Tx.T("panel.dispositivosd", "Hardware, drivers y dispositivos con errores."), "devmgmt.msc", ""),
            ("control", 0xE713, Tx.T("panel.control", "Panel de control"), Tx.T("panel.controld", "Acceso clásico completo al Panel de control de Windows."), "control.exe", ""),
            ("equipos", 0xE9D9, Tx.T("panel.equipos", "Administración de equipos"), Tx.T("panel.equiposd", "Discos, visor de eventos, servicios y tareas programadas."), "compmgmt.msc", ""),
        ];

        // Two equal star-sized columns, so each pair of panels shares the width evenly.
        var grilla = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rounds up to whole rows. With 10 panels, (10 + 1) / 2 gives 5 rows, and 9 panels would
        // also give 5, leaving the last cell empty.
        var filas = (paneles.Length + 1) / 2;
        for (var i = 0; i < filas; i++)
            grilla.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < paneles.Length; i++)
        {
            var (nombre, icono, titulo, descripcion, comando, args) = paneles[i];
            // The lambda captures this iteration's deconstructed locals, so each button opens its
            // own panel.
            var boton = Ui.Boton("panel_" + nombre, Tx.T("panel.abrir", "Abrir"),
                () => AbrirPanel(titulo, comando, args));
            var fila = Ui.Fila(titulo, descripcion, boton, icono, "TonoIconoAcento");
            // Panels fill left to right, then down. Index 5 lands in row 2, column 1.
            Grid.SetRow(fila, i / 2);
            Grid.SetColumn(fila, i % 2);
            grilla.Children.Add(fila);
        }
        _panelClasicos.Children.Add(grilla);
    }

    private void AbrirPanel(string nombre, string comando, string argumentos)
    {
        try
        {
            // Prefers the file in the system directory when it exists. Otherwise the bare name
            // goes to the shell to resolve.
            var ruta = Path.Combine(Environment.SystemDirectory, comando);
            var inicio = new ProcessStartInfo(
                File.Exists(ruta) ? ruta : comando,
                argumentos)
            {
                // Un panel de control legado se abre y es Windows quien lo administra. No
                // hay proceso a esperar: mantener un Process aqui solo deja su identidad y
                // su handle vivos dentro de Bisturi. UseShellExecute deja ademas que la
                // misma shell resuelva .exe, .cpl y .msc.
                UseShellExecute = true,
            };
            using var _ = Process.Start(inicio);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or
                                         InvalidOperationException or
                                         FileNotFoundException)
        {
            // The log records the command that failed, while the user sees the panel's title.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Abrir panel " + comando, ex);
            Host.AvisoError(Tx.T("panel.error", "No se pudo abrir «{0}».", nombre));
        }
    }

    /// <summary>
    /// Builds one fix row: the title, a "Cuándo" line with the problem, what the fix does, and a
    /// reboot note when Reinicio is set. The click runs Arreglar through Lanzar, labeled
    /// "Arreglar." plus the id.
    /// </summary>
    private Border Fila(Arreglo f)
    {
        var titulo = Tx.DeIdioma(f.Titulo);
        // An empty confirmation text is stored too, but Arreglar skips the dialog for it.
        if (f.Confirmar is not null)
            _confirmaciones[f.Id] = Tx.DeIdioma(f.Confirmar);
        var textos = Comun.TituloYExplicacion(titulo, Tx.T("arreglar.cuando", "Cuándo: {0}", Tx.DeIdioma(f.Problema)));
        textos.Children.Add(Ui.Secundario(Tx.DeIdioma(f.Hace)));
        if (f.Reinicio)
            textos.Children.Add(Comun.Estado(
                Tx.T("reinicio.equipo", "Hace falta reiniciar la PC."), "aviso"));
        var boton = Ui.Boton("arreglar_" + Comun.IdAuto(f.Id), Tx.T("arreglar.boton", "Arreglar"),
            () => Lanzar(() => Arreglar(f.Id, titulo), "Arreglar." + f.Id));
        _botones.Add(boton);
        return Comun.FilaTextos(textos, boton);
    }

    /// <summary>
    /// Checks admin rights again every time the page is shown, since they may have changed.
    /// </summary>
    public override void AlMostrar() => Refrescar();

    private void Refrescar()
    {
        var admin = Comun.EsAdmin(Sv);
        _sinAdmin.IsOpen = !admin;
        // A button is enabled only when there are admin rights and no fix is running.
        foreach (var b in _botones) b.IsEnabled = admin && !_trabajando;
    }

    private async Task Arreglar(string id, string nombre)
    {
        // The flag is set and the buttons disabled before the first await, so a quick second click
        // is ignored.
        if (_trabajando) return;
        _trabajando = true;
        Refrescar();
        ResultadoArreglo? r = null;
        string? errorLocal = null;
        try
        {
            // If admin is not obtained, the method returns here, and the outer finally still
            // clears _trabajando.
            if (!await Comun.PedirAdmin(this, Tx, Sv)) return;
            // Lo peligroso se confirma, y lo que verá el usuario es el dato único del
            // arreglo, no un texto escrito ahora.
            if (_confirmaciones.TryGetValue(id, out var cuerpo) && cuerpo is { Length: > 0 }
                && !await Dialogos.Confirmar(this,
                        Tx.T("arreglar.confirmar", "¿Arreglar: {0}?", nombre),
                        cuerpo, Tx.T("arreglar.boton", "Arreglar"),
                        Tx.T("boton.cancelar", "Cancelar")))
                return;

            // Desbloquear sits in the inner finally, so the host is unblocked before any result
            // dialog, even when the fix throws.
            Host.Bloquear(Tx.T("arreglar.trabajando", "Arreglando: {0}…", nombre));
            try
            {
                // Lo que estalle queda registrado; el usuario ve un aviso genérico.
                r = await Sv.Arreglos.ArreglarAsync(id);
            }
            catch (Exception fallo) when (fallo is not OutOfMemoryException
                                                and not OperationCanceledException)
            {
                // Out-of-memory and cancellation are not caught here. They leave Arreglar, but the
                // outer finally still runs.
                ErroresApp.Registrar(Sv.Sesion.Rutas, "Arreglar." + id, fallo);
                errorLocal = Tx.T("arreglar.errorgen", "No se pudo completar. El detalle quedó en el registro de Bisturí.");
            }
            finally
            {
                Host.Desbloquear();
            }
            // Engine detail wins when it is non-empty, then the local error, then an empty string.
            // For example, an exception leaves r null, so the text is errorLocal and the title
            // below is the failure one.
            var detalle = r is { Detalle.Length: > 0 } ? Tx.Motor(r.Detalle)
                : errorLocal ?? "";
            var titulo = r?.Ok == true
                ? Tx.T("arreglar.listo", "Arreglado: {0}", nombre)
                : Tx.T("arreglar.fallo", "No se pudo arreglar: {0}", nombre);
            // A reboot is offered only when the result asks for one, and it happens only if the
            // user accepts. Every other case gets a plain notice.
            if (r?.PideReinicio == true)
            {
                if (await Dialogos.Confirmar(this, titulo,
                        detalle + "\n\n" + Tx.T("arreglar.pidereinicio", "Hace falta reiniciar la PC para terminar."),
                        Tx.T("res.reiniciarahora", "Reiniciar la PC ahora"),
                        Tx.T("res.mastarde", "Más tarde")))
                    await ReiniciarPcAsync();
            }
            else await Dialogos.Avisar(this, titulo, detalle, Tx.T("boton.aceptar", "Aceptar"));
        }
        finally
        {
            // Runs on every exit path, including early returns and escaping exceptions, so the
            // buttons come back.
            _trabajando = false;
            Refrescar();
        }
    }

    private async Task ReiniciarPcAsync()
    {
        try
        {
            // Uses the full path to shutdown.exe rather than a bare name, with no console window.
            var inicio = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                UseShellExecute = false, CreateNoWindow = true,
            };
            // /r restarts after the /t delay of 5 seconds, and /c attaches the localized message.
            // ArgumentList passes that message, spaces included, as one argument.
            foreach (var arg in new[]
                { "/r", "/t", "5", "/c",
                  Tx.T("res.reiniciandoaviso", "Bisturí: reiniciando para terminar de aplicar los cambios") })
                inicio.ArgumentList.Add(arg);
            using var _ = Process.Start(inicio);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                         or InvalidOperationException)
        {
            // If launching shutdown fails, the failure is logged and the user is asked to restart
            // by hand so the changes finish applying.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Arreglar: reiniciar la PC", ex);
            await Dialogos.Avisar(this, Tx.T("res.noreinicio", "No se pudo reiniciar la PC"),
                Tx.T("res.noreinicio2", "Reiniciala a mano (menú Inicio, botón de encendido, Reiniciar) para que los cambios terminen de aplicarse."));
        }
    }
}
