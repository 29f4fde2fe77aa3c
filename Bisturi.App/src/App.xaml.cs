using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Bisturi.Nucleo.Actualizaciones.Aplicacion;

using Windows.Graphics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Automation;
using System.Diagnostics.CodeAnalysis;
using Windows.Foundation;
using Bisturi.Pantallas;
using Bisturi.Nucleo.Interfaz;

namespace Bisturi.App;

/// <summary>La aplicación: el arranque, los errores globales y la única ventana.</summary>
public partial class App : Microsoft.UI.Xaml.Application
{
    private VentanaPrincipal? _ventana;
    private Windows.InstanciaUnica? _instancia;

    /// <summary>
    /// Identidad con la que Windows reconoce a la aplicación (AppUserModelID); se fija en cada arranque.
    /// </summary>
    public const string IdentidadWindows = "Bisturi.App";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string identidad);

    public App()
    {
        InitializeComponent();
        // Una excepción que ningún try sabe que va a lanzarse en ningún sitio —en un evento,
        // fuera de un arranque— no puede cerrar el proceso sin decir por qué.
        UnhandledException += (_, e) =>
        {
            // Marking the error handled keeps the process alive. The error is always logged, and
            // the notice is shown only if the window already exists.
            e.Handled = true;
            AnotarError(e.Exception);
            (_ventana)?.AvisarErrorInesperado(e.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) AnotarError(ex);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AnotarError(e.Exception);
            // Observing the exception stops an unobserved task failure from escalating past this
            // handler.
            e.SetObserved();
        };

    }

    public static void AnotarError(Exception e)
    {
        // Logging must never throw, because it runs inside the global error handlers. Disk and
        // permission errors are swallowed.
        try
        {
            Bisturi.Nucleo.Rutas rutas = Bisturi.Nucleo.Rutas.PorDefecto();
            Directory.CreateDirectory(rutas.Log);
            File.AppendAllText(Path.Combine(rutas.Log, "app-errores.log"), $"{Bisturi.Nucleo.Reloj.Ahora()} {e}\r\n");
        }
        catch (IOException)
        { /* el registro del error no llega al disco */ }
        catch (UnauthorizedAccessException)
        { }
    }

    /// <summary>Arranque: la segunda instancia se limita a decirle a la primera que se ponga delante.</summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The name carries the Global prefix, so the lock spans every session on the machine, not
        // only the current one.
        _instancia = Windows.InstanciaUnica.Tomar("Global\\Bisturi.App");
        if (!_instancia.EsLaPrimera)
        {
            Windows.InstanciaUnica.AvisarYaAbierto();
            // The second copy releases its handle before exiting so that the first copy stays the
            // only holder.
            _instancia.Dispose();
            Exit();
            return;
        }

        // The identity is set before any window is created, because Windows ties taskbar grouping
        // to the first window it sees.
        SetCurrentProcessExplicitAppUserModelID(IdentidadWindows);

        try
        {
            Bisturi.Nucleo.Rutas.PorDefecto().Crear();
            _ventana = new VentanaPrincipal();
            // The single-instance lock lasts as long as the window, so a new copy can only start
            // after this one has closed.
            _ventana.Closed += (_, _) => _instancia?.Dispose();
            _ventana.Activate();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            AnotarError(error);
            Windows.InstanciaUnica.MensajeDeError(MensajesError.ArranqueFallido(error, new Bisturi.Nucleo.Interfaz.Textos(), Bisturi.Nucleo.Rutas.PorDefecto().Base), "Bisturí");
            _instancia.Dispose();
            Exit();
        }
    }
}

/// <summary>La única ventana: barra con título y buscador, área de página.</summary>
public sealed partial class VentanaPrincipal : Window
{
    // WinUI mide en píxeles lógicos.
    private const int AnchoInicial = 1280;
    private const int AltoInicial = 900;

    private const int AnchoMinimo = 500;
    private const int AltoMinimo = 450;

    private readonly Cascara _cascara;
    private bool _permitirCierre;

    /// <summary>Los eventos que recalculan el mínimo ya están suscritos.</summary>
    private bool _vigilaMinimo;

    /// <summary>Cuándo se enseñó el último aviso de error: una ráfaga no spamea.</summary>
    private DateTime _ultimoAvisoInesperado = DateTime.MinValue;

    public VentanaPrincipal()
    {
        InitializeComponent();

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(Barra);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Recursos", "bisturi.ico"));

        ServiciosApp servicios = Windows.Composicion.Crear(AppContext.BaseDirectory);

        FechasVisibles.Idioma = servicios.Estado.Textos.Idioma;
        // The handle is passed lazily because the native window is not needed while the
        // constructor is still running.
        _cascara = new Cascara(servicios, () => WinRT.Interop.WindowNative.GetWindowHandle(this));
        _cascara.TemaCambio += Tema;
        _cascara.EnlazarBuscador(Buscador);
        string textoBuscador = servicios.Estado.Textos.T("buscar.atajo", "Buscar un ajuste (Ctrl+K)");
        AutomationProperties.SetName(Buscador, textoBuscador);
        AutomationProperties.SetAcceleratorKey(Buscador, "Ctrl+K");
        ToolTipService.SetToolTip(Buscador, textoBuscador);

        _cascara.BotonMenuVisible += visible => Barra.IsPaneToggleButtonVisible = visible;
        Barra.PaneToggleRequested += (_, _) => _cascara.AlternarMenu();

        Raiz.SizeChanged += (_, a) =>
            Buscador.Width = Disposicion.AnchoBuscador(a.NewSize.Width);

        Contenido.Content = _cascara;
        Bisturi.Pantallas.Paginas.Ajustes.ActualizacionDeBisturi.Lanzador = new Bisturi.Windows.LanzadorActualizacionWindows(servicios.Sesion.Rutas, servicios.Sesion.Log).Lanzar;
        Bisturi.Pantallas.Paginas.Ajustes.ActualizacionDeBisturi.CerrarVentana = async () =>
        {
            if (!await _cascara.ConfirmarCierreAsync())
            {
                return false;
            }
            Cerrar();
            return true;
        };


        Closed += (_, _) =>
        {
            // Pending updates are handed over only once the window has really closed, after every
            // confirmation has passed.
            Bisturi.Pantallas.Paginas.Ajustes.ActualizacionDeBisturi.LanzarPendiente(_cascara);
        };

        AppWindow.Closing += async (_, a) =>
        {
            if (_permitirCierre)
            {
                return;
            }
            // The close is cancelled before the await because the handler returns at its first
            // await. Cerrar sets _permitirCierre, so its own Close passes through on the second
            // call without asking again.
            a.Cancel = true;
            if (await _cascara.ConfirmarCierreAsync()) Cerrar();
        };
        _cascara.CierrePendiente += Cerrar;
    }

    private void Cerrar()
    {
        // The flag must be set before Close(). Otherwise AppWindow.Closing would cancel this close
        // and ask for confirmation once more.
        _permitirCierre = true;
        Close();
    }

    private void Tema(string tema)
    {
        (Raiz.RequestedTheme, AppWindow.TitleBar.PreferredTheme) = tema switch
        {
            "claro" => (Microsoft.UI.Xaml.ElementTheme.Light, TitleBarTheme.Light),
            "oscuro" => (Microsoft.UI.Xaml.ElementTheme.Dark, TitleBarTheme.Dark),
            _ => (Microsoft.UI.Xaml.ElementTheme.Default, TitleBarTheme.UseDefaultAppMode),
        };
    }

    /// <summary>El tamaño mínimo se pide en píxeles físicos y depende de la escala y del monitor.</summary>
    private void AjustarMinimo()
    {
        // This can run before the XAML root exists or after the presenter stops being overlapped.
        // In either case there is nothing to adjust yet.
        if (Raiz.XamlRoot is null) return;
        if (AppWindow.Presenter is not OverlappedPresenter presenter) return;

        RectInt32 area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        (int ancho, int alto) = TamanoVentana.MinimoFisico(AnchoMinimo, AltoMinimo, Raiz.XamlRoot.RasterizationScale, area.Width, area.Height);
        presenter.PreferredMinimumWidth = ancho;
        presenter.PreferredMinimumHeight = alto;
    }

    /// <summary>Al cargar: vigila el mínimo, coloca la ventana y arranca la cascara.</summary>
    private void Raiz_Loaded(object sender, RoutedEventArgs e)
    {
        double escala = Raiz.XamlRoot.RasterizationScale;
        // El mínimo depende de la escala, y cambia cuando la ventana pasa a otro monitor.
        AjustarMinimo();
        // Loaded can fire more than once, and subscribing on each firing would repeat every
        // recalculation.
        if (!_vigilaMinimo)
        {
            _vigilaMinimo = true;
            Raiz.XamlRoot.Changed += (_, _) => AjustarMinimo();
            AppWindow.Changed += (_, a) =>
            {
                // Only position changes are watched here, since moving to another monitor can
                // change the work area and the scale.
                if (a.DidPositionChange) AjustarMinimo();
            };
        }

        // La ventana arranca sobre el área de trabajo y centrada: ni detrás de la barra de
        // tareas ni saliéndose de pantalla.
        RectInt32 area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // Converts logical pixels to physical pixels at the current scale. At 150 % scale, 1280
        // becomes 1920 and 900 becomes 1350. The work area then caps the result.
        int Fisicos(int logico) => (int)Math.Round(logico * escala);
        int ancho = Math.Min(Fisicos(AnchoInicial), area.Width);
        int alto = Math.Min(Fisicos(AltoInicial), area.Height);
        // Centring uses the capped size, so a window as large as the work area lands at its origin
        // rather than at a negative offset.
        AppWindow.MoveAndResize(new RectInt32(
            area.X + (area.Width - ancho) / 2,
            area.Y + (area.Height - alto) / 2,
            ancho,
            alto));

        _cascara.Empezar();
    }

    /// <summary>Una excepción que ningún try esperaba acaba en un aviso, no en el cierre del proceso.</summary>
    public void AvisarErrorInesperado(Exception error)
    {
        DateTime ahora = DateTime.UtcNow;
        // Errors arriving within ten seconds of the last notice are only logged by the caller, so
        // a burst shows a single notice.
        if (ahora - _ultimoAvisoInesperado < TimeSpan.FromSeconds(10)) return;
        _ultimoAvisoInesperado = ahora;
        try
        {
            // The notice is queued on the window's dispatcher, so it shows even when the error is
            // raised on another thread. TryEnqueue can throw once the queue is shutting down, and
            // that is caught below.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Sin el try dentro, una excepción mientras se enseña el aviso vuelve a entrar
                // por UnhandledException.
                try { _cascara.AvisoError(MensajesError.Inesperado(error, _cascara.Textos)); }
                catch (Exception e) when (e is not OutOfMemoryException) { App.AnotarError(e); }
            });
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException)
        { App.AnotarError(e); }
    }
}
