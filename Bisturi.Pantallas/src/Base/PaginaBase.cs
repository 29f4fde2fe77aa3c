using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bisturi.Nucleo.Interfaz;
namespace Bisturi.Pantallas.Base;
/// <summary>
/// Lo que comparten todas las páginas de la app nueva: título, lugar para el cuerpo, acceso a los
/// textos y a los servicios, manejo de fallas y sus propias ventanas de diálogo.
/// </summary>
public abstract class PaginaBase : UserControl
{
    private readonly StackPanel _pila;
    private readonly TextBlock _titulo;
    private readonly TextBlock? _desc;

    /// <summary>El contrato por el que la página habla con la ventana.</summary>
    protected IHost Host { get; }

    /// <summary>El registro de la página.</summary>
    protected PaginaApp Pagina { get; }

    /// <summary>Los textos de los recursos.</summary>
    protected Textos Tx => Host.Textos;

    /// <summary>Los servicios.</summary>
    protected ServiciosApp Sv => Host.Servicios;

    /// <summary>El lugar donde cada página arma su contenido.</summary>
    protected StackPanel Cuerpo { get; }

    protected PaginaBase(IHost host, PaginaApp pagina)
    {
        Host = host;
        Pagina = pagina;
        _titulo = Ui.Titulo(pagina.Titulo);
        _pila = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(32, 24, 32, 36),
            MaxWidth = 1080,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _pila.Children.Add(_titulo);
        // La descripción de la página acompaña al título: un texto solo cuando existe, no un cuadro vacío.
        if (pagina.Descripcion.Length > 0)
        {
            _desc = Ui.Secundario(pagina.Descripcion);
            _pila.Children.Add(_desc);
        }
        Cuerpo = new StackPanel { Spacing = 10 };
        _pila.Children.Add(Cuerpo);

        var scroll = new ScrollViewer
        {
            Content = _pila,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Content = scroll;
        // El margen se adapta al ancho de la página.
        SizeChanged += (_, a) =>
        {
            // Once Embeber has replaced the ScrollViewer with the bare stack, the page margin
            // stays at zero and no longer follows the width.
            if (Content is not ScrollViewer) return;
            double margen = Disposicion.MargenPagina(a.NewSize.Width);
            // The half-pixel tolerance skips reassigning Padding when the margin has not really
            // changed, so an extra layout pass is not triggered on every resize.
            if (Math.Abs(_pila.Padding.Left - margen) > 0.5)
                _pila.Padding = new Thickness(margen, 24, margen, 36);
        };
    }

    /// <summary>
    /// Se usa cuando esta página se muestra dentro de un hub con pestañas: saca su título y su marco para
    /// que no se repitan.
    /// </summary>
    public void Embeber()
    {
        // This is idempotent: a second call finds no ScrollViewer and leaves the page as it is.
        if (Content is not ScrollViewer) return;
        _titulo.Visibility = Visibility.Collapsed;
        _pila.Padding = new Thickness(0);
        // Inside a hub the width cap belongs to the hub's own container, so the embedded stack is
        // not capped a second time.
        _pila.MaxWidth = double.PositiveInfinity;
        // The stack must be detached from the old ScrollViewer before it becomes Content, because
        // a WinUI element can have only one parent.
        if (Content is ScrollViewer viejo) viejo.Content = null;
        Content = _pila;
    }

    /// <summary>Se avisa cuando la página vuelve a ser la visible.</summary>
    public virtual void AlMostrar() { }

    /// <summary>Se avisa cuando la página deja de ser la visible.</summary>
    public virtual void AlOcultar() { }

    /// <summary>
    /// Corre una tarea async colgada de un evento de la página y, si falla, la deja en el registro y muestra
    /// lo que salió mal en un diálogo.
    /// </summary>
    protected async void Lanzar(Func<Task> tarea, string dondeFallo)
    {
        try { await tarea(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, dondeFallo, e);
            // Showing the dialog can also fail, for example when another dialog is already open or
            // the page is not in the tree. Only those two exception types are caught here.
            try { await Dialogos.Avisar(this, Tx.T("error.titulo", "Algo salió mal"), MensajesError.Traducir(e, Tx)); }
            catch (Exception e2) when (e2 is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                // No se pudo mostrar el diálogo: queda esa falla en el registro y el mensaje pasa al aviso de la ventana.
                ErroresApp.Registrar(Sv.Sesion.Rutas, dondeFallo + " (aviso)", e2);
                Host.AvisoError(MensajesError.Traducir(e, Tx));
            }
        }
    }
}
