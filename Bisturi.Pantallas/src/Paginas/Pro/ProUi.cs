using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Licencia;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Ajustes;
using Bisturi.Pantallas.Paginas.Filas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace Bisturi.Pantallas.Paginas.Pro;

// Todo lo de la versión PRO en la capa de Aplicación: la insignia, la ficha dorada, la oferta
// ("Esto es de Bisturí PRO"), el abrir-o-mostrar-el-link, comprar, renovar y activar la clave.
public static class ProUi
{
    // La página de la cuenta del comprador.
    public const string UrlCuenta = "https://cuenta.example/cuenta.html";

    // Avisa que la licencia pudo cambiar, para que lo que depende del plan se actualice.
    public static event Action? LicenciaCambio;

    public static Border Insignia(IHost host, string texto = "PRO", string? ayuda = null)
    {
        var insignia = new Border { Style = Ui.Estilo("InsigniaPro") };
        insignia.Child = new TextBlock { Text = texto, Style = Ui.Estilo("TextoInsigniaPro") };
        // A custom tooltip replaces the default text entirely when given.
        ToolTipService.SetToolTip(insignia, ayuda ?? host.Textos.T("pro.insignia", "Esto es de Bisturí PRO"));
        return insignia;
    }

    public static Border TarjetaDorada(string titulo, string texto, FrameworkElement? accion = null)
    {
        var izq = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        izq.Children.Add(Ui.Hilera(8, Etiquetas.EstrellaPro(18, "IconoPro"), new TextBlock { Text = titulo, Style = Ui.Estilo("TextoTituloPro") }));
        izq.Children.Add(Ui.Texto(texto));
        var fila = new Grid { ColumnSpacing = 20 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.Children.Add(izq);
        // The action sits in the auto-width second column while the text takes the remaining star
        // width and wraps.
        if (accion is not null) { Grid.SetColumn(accion, 1); fila.Children.Add(accion); }
        return new Border { Style = Ui.Estilo("TarjetaPro"), Child = fila };
    }

    public static bool EsPro(IHost host) => host.Servicios.Estado.ProActivo;
    public static bool EsDePro(IHost host, string funcion) => host.Servicios.Licencia.Reglas.FuncionEsPro(funcion);
    /// <summary>
    /// Locked means the feature is marked PRO by the rules and the plan is not active; a non-PRO
    /// feature is never locked.
    /// </summary>
    public static bool Bloqueada(IHost host, string funcion) => host.Servicios.Licencia.Reglas.FuncionEsPro(funcion) && !EsPro(host);
    /// <summary>
    /// Counts top-level entries only (those with no package), treating one as PRO when it or any of
    /// its members is PRO, so a group with one PRO member counts once.
    /// </summary>
    public static int CantidadPro(IHost host)
        => host.Servicios.Estado.Orden.Count(v => v.EnPaquete.Length == 0
            && (v.Pro || v.Miembros.Any(m => m.Pro)));

    // La "oferta" de Bisturí PRO: si la función elegida es PRO, un mensaje claro; si no, uno general. "Ver Bisturí PRO" lleva a la página PRO.
    public static async Task Oferta(FrameworkElement origen, IHost host, string? que = null)
    {
        var t = host.Textos;
        // A null or empty name picks the general message, which does not mention a specific
        // feature.
        var msj = !string.IsNullOrEmpty(que)
            ? t.T("pro.oferta.msj", "\"{0}\" es de Bisturí PRO. Con PRO desbloqueás todo: rendimiento completo, privacidad máxima, debloat completo (también Edge y OneDrive), sistema y red, Windows Update, lo que tiene riesgo (como apagar la Integridad de memoria) y volver a fábrica.", que)
            : t.T("pro.oferta.msjgeneral", "Con Bisturí PRO desbloqueás todo: rendimiento completo, privacidad máxima, debloat completo (también Edge y OneDrive), sistema y red, Windows Update, lo que tiene riesgo (como apagar la Integridad de memoria) y volver a fábrica.");
        var dlg = new ContentDialog
        {
            Title = t.T("pro.oferta.titulo", "Esto es de Bisturí PRO"),
            Content = Ui.Texto(msj),
            PrimaryButtonText = t.T("pro.ver", "Ver Bisturí PRO"),
            CloseButtonText = t.T("pro.ahorano", "Ahora no"),
            PrimaryButtonStyle = Ui.Estilo("BotonPro"),
        };
        var r = await Dialogos.Mostrar(origen, dlg);
        if (r == ContentDialogResult.Primary) host.IrA("pro");
    }

    // Abrir un link; si no se puede, se muestra la dirección para copiarla.
    public static async Task AbrirOMostrar(FrameworkElement origen, IHost host, string destino)
    {
        // When the link opens normally no dialog is shown at all; the copy dialog is only the
        // fallback.
        if (AyudasDePagina.Abrir(host, destino)) return;
        var t = host.Textos;
        var caja = new TextBox { Text = destino, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinWidth = 380 };
        var dlg = new ContentDialog
        {
            Title = t.T("abrir.nopudo", "No se pudo abrir"),
            Content = Ui.Pila(10, Ui.Texto(t.T("abrir.manual", "No se pudo abrir desde acá. Copiá esta dirección y pegala en el navegador (o en el Explorador de archivos):")), caja),
            PrimaryButtonText = t.T("abrir.copiar", "Copiar"),
            CloseButtonText = t.T("boton.cerrar", "Cerrar"),
            DefaultButton = ContentDialogButton.Primary,
        };
        var r = await Dialogos.Mostrar(origen, dlg);
        if (r != ContentDialogResult.Primary) return;
        try
        {
            var paquete = new DataPackage();
            paquete.SetText(destino);
            Clipboard.SetContent(paquete);
            host.AvisoBreve(t.T("abrir.copiado", "Copiado."));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            // El portapapeles no estaba disponible: la dirección queda seleccionada para copiarla a mano.
            host.Servicios.Sesion.Log.Detalle("No se pudo copiar al portapapeles: " + ex.Message);
            // The dialog has already closed by this point, so selecting the text only matters if
            // the same box is shown again.
            caja.SelectAll();
        }
    }

    // Abrir la tienda. Si todavía no hay link de compra, dice que abre pronto.
    public static async Task Comprar(FrameworkElement origen, IHost host)
    {
        var t = host.Textos;
        var url = host.Servicios.Licencia.Reglas.TiendaUrl;
        // An empty store URL means no purchase link is configured yet; a brief notice replaces the
        // open-or-copy dialog.
        if (url.Length == 0)
        {
            host.AvisoBreve(t.T("pro.tiendapronto", "La tienda abre muy pronto. ¡Gracias por el interés!"));
            return;
        }
        await AbrirOMostrar(origen, host, url);
    }

    // La página de la cuenta del comprador.
    public static Task MiCuenta(FrameworkElement origen, IHost host) => AbrirOMostrar(origen, host, UrlCuenta);

    // Renovar: un plan nuevo y una clave nueva que se suma a los días que le quedan; ofrece comprar o activar directo.
    public static async Task Renovar(FrameworkElement origen, IHost host)
    {
        var t = host.Textos;
        var dlg = new ContentDialog
        {
            Title = t.T("pro.renovar", "Renovar Bisturí PRO"),
            Content = Ui.Texto(t.T("pro.renovarmsj", "Para renovar, comprás otro plan en la tienda y pegás acá la clave nueva que te llega por mail. Los días que te quedaban se suman a los del plan nuevo, y lo que aplicaste y tus ajustes quedan como están.")),
            PrimaryButtonText = t.T("pro.irtienda", "Ir a la tienda"),
            SecondaryButtonText = t.T("pro.tengoclave", "Ya tengo la clave"),
            CloseButtonText = t.T("boton.cancelar", "Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
        };
        var r = await Dialogos.Mostrar(origen, dlg);
        if (r == ContentDialogResult.Primary) await Comprar(origen, host);
        else if (r == ContentDialogResult.Secondary) await ActivarLicencia(origen, host);
    }

    // Un panel para pegar la clave y activar.
    public static async Task ActivarLicencia(FrameworkElement origen, IHost host)
    {
        var t = host.Textos;
        // MaxLength caps pasted text at 4000 characters so a stray huge paste is not sent to
        // validation.
        var campo = new TextBox { PlaceholderText = t.T("lic.campoclave", "Tu clave (BIS-XXXX-XXXX-XXXX)"), MinWidth = 340, MaxLength = 4000 };
        Ui.Id(campo, "pro_clave");
        // The placeholder disappears once text is typed, so the same text is set as the accessible
        // name for screen readers.
        AutomationProperties.SetName(campo, t.T("lic.campoclave", "Tu clave (BIS-XXXX-XXXX-XXXX)"));
        var panel = Ui.Pila(12, Ui.Texto(t.T("lic.activarclave", "Pegá la clave que te llegó por mail al comprar. Queda activada en esta computadora (hace falta internet sólo esta vez).")), campo);
        var dlg = new ContentDialog { Title = t.T("pro.activar", "Activar Bisturí PRO"), Content = panel, PrimaryButtonText = t.T("lic.activarb", "Activar"), CloseButtonText = t.T("boton.cancelar", "Cancelar"), DefaultButton = ContentDialogButton.Primary };
        // Cancel, closing the dialog or any non-primary result ends here without validating; an
        // empty key is still passed on when Activar is pressed.
        if (await Dialogos.Mostrar(origen, dlg) != ContentDialogResult.Primary) return;
        await Activar(origen, host, campo.Text);
    }

    // Validar la clave (en segundo plano) y avisar del resultado.
    private static async Task Activar(FrameworkElement origen, IHost host, string texto)
    {
        var t = host.Textos;
        var sv = host.Servicios;
        LicenciaApp lic;
        // Activation runs on a worker thread with 25 as its argument so the dialog-closed UI stays
        // responsive; a thrown error becomes a short notice, while a returned non-PRO license goes
        // to the explanatory dialog instead.
        try { lic = await Task.Run(() => sv.Licencia.Activar(texto, 25)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ErroresApp.Registrar(sv.Sesion.Rutas, "Activar la licencia", ex); host.AvisoBreve(t.T("lic.noactivada", "No se pudo activar")); return; }
        // The state is refreshed before the thank-you notice so anything reacting to the plan is
        // already updated when the user sees it.
        if (lic.Pro) { await sv.Estado.CambioLaLicenciaAsync(); host.AvisoBreve(t.T("lic.activada", "Licencia activada. ¡Gracias por la compra!")); return; }
        await NoSeActivo(origen, host, lic);
    }

    // Revisar la licencia al abrir Bisturí cuando hace falta, en segundo plano; después se avisa del cambio.
    public static async Task RevisarAlAbrir(FrameworkElement origen, IHost host)
    {
        var sv = host.Servicios;
        var antes = sv.Licencia.Actual;
        // Only runs the network check when the current license asks for it or its code is
        // "sin-revision" or "reloj"; otherwise startup does no background work and listeners are
        // not notified.
        if (!antes.HayQueRevisar && antes.Codigo is not ("sin-revision" or "reloj")) return;
        // Captured before the check so the comparison below sees the plan as it was, since Revisar
        // may replace what Licencia.Actual returns.
        bool estabaPro = antes.Pro;
        LicenciaApp actual;
        // The check runs off the UI thread with 15 as its argument; any failure except running out
        // of memory is logged and the method returns silently, leaving the plan unchanged and
        // LicenciaCambio unraised.
        try { actual = await Task.Run(() => sv.Licencia.Revisar(15)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ErroresApp.Registrar(sv.Sesion.Rutas, "Revisión de la licencia", ex); return; }
        // The state is rebuilt only when PRO flips on or off; other changes in the license still
        // reach listeners through the event below.
        if (actual.Pro != estabaPro) await sv.Estado.CambioLaLicenciaAsync();
        // The event is raised through the screen of origen so handlers touching controls run on
        // the UI thread, after the await has resumed elsewhere.
        Ui.EnPantalla(origen, () => LicenciaCambio?.Invoke());
    }

    // Avisa que no se pudo activar la licencia y, si corresponde, ofrece ir a Mi cuenta.
    private static async Task NoSeActivo(FrameworkElement origen, IHost host, LicenciaApp lic)
    {
        var t = host.Textos;
        var dlg = new ContentDialog { Title = t.T("lic.noactivada", "No se pudo activar"), Content = Ui.Texto(lic.Texto(new TextoApp(t.T))), CloseButtonText = t.T("boton.aceptar", "Aceptar"), DefaultButton = ContentDialogButton.Close };
        // The primary button exists only when the license suggests the account page; otherwise
        // Close stays the default and no result can be Primary.
        if (lic.SugiereMiCuenta) { dlg.PrimaryButtonText = t.T("pro.irmicuenta", "Ir a Mi cuenta"); dlg.DefaultButton = ContentDialogButton.Primary; }
        if (await Dialogos.Mostrar(origen, dlg) == ContentDialogResult.Primary) await MiCuenta(origen, host);
    }
}
