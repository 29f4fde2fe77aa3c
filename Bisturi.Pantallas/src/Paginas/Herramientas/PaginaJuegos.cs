/*
 * Shows a gaming diagnostic and a list of per-game profiles, each drawn into its own StackPanel
 * inside the page body. CargarTodoAsync reads the diagnostic and the profile list together on a
 * background task. It stores them in two fields and then rebuilds both panels from scratch. The
 * _leyendo flag stops a load from starting while another is still in flight. Fix, save, reset and
 * add actions run their service call in the background, show a short notice on success, and then
 * call CargarTodoAsync so the cards show the new state.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Bisturi.Nucleo.Herramientas.Juegos;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Filas;
using Bisturi.Pantallas.Paginas.Inicio;

namespace Bisturi.Pantallas.Paginas.Herramientas;

public sealed class PaginaJuegos : PaginaBase
{
    /// <summary>
    /// Both panels are added to Cuerpo once in the constructor, so the diagnostic always sits above
    /// the profiles; the paint methods only clear and refill their contents.
    /// </summary>
    private readonly StackPanel _panelDiag = new() { Spacing = 8 };
    private readonly StackPanel _panelPerfiles = new() { Spacing = 8 };
    /// <summary>
    /// Stays null until the first load finishes; CargarTodoAsync uses that null to show the loading
    /// card only the first time, so later reloads keep the old content on screen until new data
    /// arrives.
    /// </summary>
    private DiagnosticoGamer? _diag;
    private IReadOnlyList<PerfilJuego>? _perfiles;
    /// <summary>
    /// True only while CargarTodoAsync is running; a reload asked for during that time is dropped,
    /// not queued.
    /// </summary>
    private bool _leyendo;

    public PaginaJuegos(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        Cuerpo.Spacing = 14;
        Cuerpo.Children.Add(_panelDiag);
        Cuerpo.Children.Add(_panelPerfiles);
    }

    public override void AlMostrar()
    {
        // CargarTodoAsync checks the flag again itself, because the buttons and actions call it
        // directly without going through this check.
        if (!_leyendo) Lanzar(CargarTodoAsync, "Juegos: cargar");
    }

    private async Task CargarTodoAsync()
    {
        // The check and the set both happen before the first await, so a second call made during
        // the background read sees true and returns at once.
        if (_leyendo) return;
        _leyendo = true;
        try
        {
            if (_diag is null) PintarCargando();
            // Both service calls run one after the other in a single background task, and the
            // tuple is split back out on return.
            var (diag, perfiles) = await Task.Run(() => (Sv.Juegos.Diagnosticar(), Sv.Juegos.Listar()));
            _diag = diag;
            _perfiles = perfiles;
            PintarDiagnostico();
            PintarPerfiles();
        }
        finally { _leyendo = false; }
    }

    private void PintarCargando()
    {
        _panelDiag.Children.Clear();
        _panelDiag.Children.Add(Ui.Tarjeta(Ui.Secundario(Tx.T("juegos.leyendo", "Revisando tu PC para juegos…"))));
    }

    private void PintarDiagnostico()
    {
        _panelDiag.Children.Clear();
        // If no diagnostic was loaded, the panel stays empty after the clear.
        if (_diag is null) return;
        var total = _diag.Puntos.Count;
        // Example: 7 points with Avisos 0 and Ok 7 gives "7 de 7 en orden"; with Avisos 2 and Ok 5
        // it gives "2 para mejorar (5 de 7 en orden)". Ok comes from the diagnostic and is not
        // counted here.
        var bueno = _diag.Avisos == 0;
        var sev = bueno ? "ok" : "info";
        var nota = bueno
            ? Tx.T("juegos.diag.todo", "Todo listo para jugar ({0} de {1} en orden)", _diag.Ok, total)
            : Tx.T("juegos.diag.avisos", "{0} para mejorar ({1} de {2} en orden)", _diag.Avisos, _diag.Ok, total);

        var releer = Ui.Boton("juegos_diag_releer", Tx.T("juegos.diag.releer", "Volver a revisar"), () => Lanzar(CargarTodoAsync, "Juegos: releer"));
        // Three columns: an Auto one for the icon, a star one for the stretching text, and an Auto
        // one for the button.
        var encabezado = new Grid { ColumnSpacing = 14 };
        encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        encabezado.Children.Add(Ui.InsigniaIcono(59388, sev, 18));
        var textos = Ui.Pila(2,
            new TextBlock { Text = Tx.T("juegos.diag.tit", "Diagnóstico gamer y anti-tirones"), Style = Ui.Estilo("SubtitleTextBlockStyle") },
            Ui.Secundario(nota));
        textos.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(textos, 1);
        encabezado.Children.Add(textos);
        releer.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(releer, 2);
        encabezado.Children.Add(releer);
        _panelDiag.Children.Add(Ui.TarjetaHero(encabezado));

        var lista = new StackPanel();
        foreach (var punto in _diag.Puntos) lista.Children.Add(FilaDiagnostico(punto));
        var tarjeta = Ui.Tarjeta(lista);
        tarjeta.Padding = new Thickness(0, 4, 0, 4);
        _panelDiag.Children.Add(tarjeta);
    }

    private Microsoft.UI.Xaml.Controls.Border FilaDiagnostico(PuntoDiagnosticoGamer p)
    {
        // Maps the state string to a glyph and a severity; any state other than "ok" or "falla",
        // null included, falls back to a warning.
        var (icono, sev) = p.Estado switch
        {
            "ok" => (GlifosEstado.Ok, "ok"),
            "falla" => (59961, "error"),
            _ => (GlifosEstado.Aviso, "aviso"),
        };
        var fila = new Grid { ColumnSpacing = 12 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.Children.Add(Ui.InsigniaIcono(icono, sev, 15));

        var titulo = Ui.Fuerte(Tx.Motor(p.Titulo));
        // The chip style name comes from the severity: "ok" maps to "Ok", "error" to "Error", and
        // anything else to "Aviso".
        var textos = Ui.Pila(2, Ui.Hilera(8, titulo, Filas.Etiquetas.Chip(Tx.Motor(p.Valor), sev switch { "ok" => "Ok", "error" => "Error", _ => "Aviso" })),
            Ui.Secundario(Tx.Motor(p.Consejo)));
        textos.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(textos, 1);
        fila.Children.Add(textos);

        var accion = p.AccionId;
        // Only points that carry an action get a button; without one the Auto third column takes
        // no width.
        if (!string.IsNullOrEmpty(accion))
        {
            var boton = BotonAccionDiag(p.Id, p.Titulo, accion);
            boton.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(boton, 2);
            fila.Children.Add(boton);
        }
        return new Microsoft.UI.Xaml.Controls.Border { Style = Ui.Estilo("FilaAjuste"), Child = fila };
    }

    private Button BotonAccionDiag(string idPunto, string tituloPunto, string accion)
    {
        // An action takes one of three forms: "accion:ventana", "pagina:<id>", or any other
        // string, which is used as an adjustment id.
        if (accion == "accion:ventana")
            return Ui.BotonPrincipal("juegos_fix_" + idPunto, Tx.T("juegos.activar", "Activar ahora"), () => Lanzar(async () =>
            {
                await Task.Run(() => Sv.Juegos.FijarVentanaOptimizada(true));
                Host.AvisoBreve(Tx.T("juegos.ventanaok", "Listo: Optimizaciones para juegos en ventana activadas (sin tocar VRR ni Auto HDR)."));
                await CargarTodoAsync();
            }, "Juegos: ventana optimizada"));
        if (accion.StartsWith("pagina:", StringComparison.Ordinal))
        {
            // For example "pagina:xyz" sends "xyz" to Host.IrA; no reload follows, because the
            // user leaves the page.
            var pag = accion.Substring("pagina:".Length);
            return Ui.Boton("juegos_fix_" + idPunto, Tx.T("juegos.abrir", "Revisar"), () => Host.IrA(pag));
        }
        // Only the label depends on the point id; every other direct adjustment runs through the
        // same AplicarAjusteDirectoAsync path.
        var etiqueta = idPunto == "gamedvr" ? Tx.T("juegos.apagar", "Apagar ahora") : Tx.T("juegos.activar", "Activar ahora");
        // The title is translated here, and AplicarAjusteDirectoAsync shows it exactly as it
        // receives it.
        return Ui.BotonPrincipal("juegos_fix_" + idPunto, etiqueta, () => Lanzar(() => AplicarAjusteDirectoAsync(accion, Tx.Motor(tituloPunto)), "Juegos: aplicar " + accion));
    }

    private async Task AplicarAjusteDirectoAsync(string idAjuste, string titulo)
    {
        // The reload at the end runs after this scope has been disposed.
        using (Host.ResultadoPropio())
        {
            Host.Bloquear(Tx.T("juegos.aplicando", "Aplicando {0}…", titulo));
            ResultadoAplicar resultado;
            // The finally undoes Bloquear even if AplicarUnoAsync throws; in that case the
            // exception skips both the notices and the reload.
            try { resultado = await Sv.Estado.AplicarUnoAsync(idAjuste); }
            finally { Host.Desbloquear(); }
            // Error is checked before Errores, and the list is joined with " · ". Either branch
            // returns, so the reload at the end is skipped after a failure.
            if (!string.IsNullOrEmpty(resultado.Error)) { Host.AvisoError(resultado.Error!); return; }
            if (resultado.Errores.Count > 0) { Host.AvisoError(string.Join(" · ", resultado.Errores)); return; }
            Host.AvisoBreve(resultado.Reiniciar
                ? Tx.T("juegos.aplicadoreinicio", "Listo: {0} aplicado y sincronizado. Reiniciá la PC para que tome efecto.", titulo)
                : Tx.T("juegos.aplicadook", "Listo: {0} aplicado y sincronizado.", titulo));
        }
        await CargarTodoAsync();
    }

    private void PintarPerfiles()
    {
        _panelPerfiles.Children.Clear();
        // A null profile list is treated as empty and leads to the empty-state banner.
        var lista = _perfiles ?? Array.Empty<PerfilJuego>();

        var agregar = Ui.BotonPrincipal("juegos_agregar_exe", Tx.T("juegos.agregar", "+ Agregar juego o .exe"), AgregarEjecutable);
        var refrescar = Ui.Boton("juegos_refrescar", Tx.T("juegos.buscar", "Volver a buscar"), () => Lanzar(CargarTodoAsync, "Juegos: refrescar"));
        var acciones = Ui.Hilera(8, refrescar, agregar);
        acciones.VerticalAlignment = VerticalAlignment.Center;

        var encabezado = new Grid { ColumnSpacing = 12 };
        encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        encabezado.Children.Add(Ui.Pila(2,
            new TextBlock { Text = Tx.T("juegos.perf.tit", "Perfiles por juego y prioridad por ejecutable"), Style = Ui.Estilo("SubtitleTextBlockStyle") },
            Ui.Secundario(Tx.T("juegos.perf.sub",
                "Configura GPU dedicada, sin recorte de energía y prioridad de CPU con APIs oficiales de Windows. 0 % consumo en segundo plano y 100 % compatible con anti-cheats.") )));
        Grid.SetColumn(acciones, 1);
        encabezado.Children.Add(acciones);
        _panelPerfiles.Children.Add(encabezado);

        // With no profiles, the header and its add and refresh buttons still show above the
        // banner.
        if (lista.Count == 0)
        {
            _panelPerfiles.Children.Add(Ui.BannerHero(59388, Tx.T("juegos.vacio.t", "No detectamos juegos instalados en Steam, Epic o Riot"),
                Tx.T("juegos.vacio.d", "Tocá «+ Agregar juego o .exe» para elegir el ejecutable de cualquier juego o app (como OBS o Discord) y aplicarle prioridad y GPU de alto rendimiento."),
                "info"));
            return;
        }

        foreach (var pf in lista) _panelPerfiles.Children.Add(TarjetaPerfil(pf));
    }

    private Microsoft.UI.Xaml.Controls.Border TarjetaPerfil(PerfilJuego pf)
    {
        // This value, taken from the executable path, is the suffix of every control id in the
        // card, so each card's ids follow its path.
        var auto = Comun.IdAuto(pf.RutaExe);
        var titulo = Ui.Fuerte(pf.Nombre);
        // Profiles added by hand show the localized "Agregado"; any other origin is shown as
        // stored. The style depends on TieneOptimizaciones.
        var origen = Filas.Etiquetas.Chip(pf.Origen == "manual" ? Tx.T("juegos.manual", "Agregado") : pf.Origen, pf.TieneOptimizaciones ? "Info" : "Suave");
        var ruta = Ui.Secundario(pf.RutaExe);
        ruta.TextWrapping = TextWrapping.Wrap;
        ruta.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(ruta, pf.RutaExe);

        var cbGpu = Ui.Id(new CheckBox { Content = Tx.T("juegos.gpu", "GPU alto rendimiento"), IsChecked = pf.GpuAlta, VerticalAlignment = VerticalAlignment.Center }, "juego_gpu_" + auto);
        var cbPt = Ui.Id(new CheckBox { Content = Tx.T("juegos.sinpt", "Sin recorte energía"), IsChecked = pf.SinPowerThrottling, VerticalAlignment = VerticalAlignment.Center }, "juego_pt_" + auto);

        var comboPrio = Ui.Id(new ComboBox { MinWidth = 165, VerticalAlignment = VerticalAlignment.Center }, "juego_prio_" + auto);
        AutomationProperties.SetName(comboPrio, Tx.T("juegos.prio", "Prioridad CPU"));
        comboPrio.Items.Add(new ComboBoxItem { Content = Tx.T("juegos.prio.norm", "CPU: Normal"), Tag = PrioridadJuego.Normal });
        comboPrio.Items.Add(new ComboBoxItem { Content = Tx.T("juegos.prio.arriba", "CPU: Arriba de normal"), Tag = PrioridadJuego.ArribaDeNormal });
        comboPrio.Items.Add(new ComboBoxItem { Content = Tx.T("juegos.prio.alta", "CPU: Alta"), Tag = PrioridadJuego.Alta });
        // The indexes follow the order the items are added above; any other priority value selects
        // Normal at index 0.
        comboPrio.SelectedIndex = pf.PrioridadCpu switch { PrioridadJuego.Alta => 2, PrioridadJuego.ArribaDeNormal => 1, _ => 0 };

        var guardar = Ui.BotonPrincipal("juego_guardar_" + auto, Tx.T("juegos.guardar", "Aplicar"), () => Lanzar(async () =>
        {
            // The controls are read at click time, so the saved values are whatever the user set
            // in this card; an item without a PrioridadJuego tag saves as Normal.
            var prio = (comboPrio.SelectedItem as ComboBoxItem)?.Tag is PrioridadJuego p ? p : PrioridadJuego.Normal;
            // IsChecked is nullable, so only an explicit true counts as checked.
            var gpu = cbGpu.IsChecked == true;
            var pt = cbPt.IsChecked == true;
            await Task.Run(() => Sv.Juegos.GuardarPerfil(pf.Nombre, pf.RutaExe, gpu, pt, prio));
            Host.AvisoBreve(Tx.T("juegos.guardadook", "Listo: perfil aplicado a {0}.", pf.Nombre));
            await CargarTodoAsync();
        }, "Juegos: guardar perfil"));

        var panel = new PanelEnvuelto { EspacioH = 12, EspacioV = 8 };
        panel.Children.Add(cbGpu);
        panel.Children.Add(cbPt);
        panel.Children.Add(comboPrio);
        panel.Children.Add(guardar);
        // Restablecer is only offered when the profile already has optimizations or custom
        // settings.
        if (pf.TieneOptimizaciones || pf.Personalizado)
        {
            var quitar = Ui.Boton("juego_reset_" + auto, Tx.T("juegos.reset", "Restablecer"), () => Lanzar(async () =>
            {
                await Task.Run(() => Sv.Juegos.QuitarPerfil(pf.RutaExe));
                Host.AvisoBreve(Tx.T("juegos.resetok", "Listo: {0} volvió a los valores normales de Windows.", pf.Nombre));
                await CargarTodoAsync();
            }, "Juegos: quitar perfil"));
            panel.Children.Add(quitar);
        }

        var columna = Ui.Hilera(8, titulo, origen);
        return Ui.Tarjeta(Ui.Pila(8, columna, ruta, panel));
    }

    private void AgregarEjecutable()
    {
        // The file dialog opens in Program Files.
        var carpeta = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var ruta = CuadrosArchivo.Abrir(Host.VentanaHwnd, [(Tx.T("juegos.filtroexe", "Juegos y programas (*.exe)"), "*.exe")], carpeta);
        // A cancelled dialog (empty path) or a file that does not exist ends here with no change.
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return;
        // For example "C:\Games\foo.exe" gives the profile name "foo".
        var nombre = Path.GetFileNameWithoutExtension(ruta);
        Lanzar(async () =>
        {
            // A new profile starts with a high-performance GPU, no power throttling and
            // above-normal priority, the same values the notice names.
            await Task.Run(() => Sv.Juegos.GuardarPerfil(nombre, ruta, true, true, PrioridadJuego.ArribaDeNormal));
            Host.AvisoBreve(Tx.T("juegos.agregadook", "Agregado {0} con GPU alta, sin recorte de energía y prioridad arriba de normal.", nombre));
            await CargarTodoAsync();
        }, "Juegos: agregar exe");
    }
}
