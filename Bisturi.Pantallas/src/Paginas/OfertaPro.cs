/*
 * Shows a modal offer when a locked feature is touched. It builds a localized message, shows it in
 * a ContentDialog through Dialogos.Mostrar anchored to the calling element, and sends the host to
 * the "pro" page only when the user presses the primary button.
 */
using System.Threading.Tasks;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas;

/// <summary>Oferta al tocar una función PRO: explica que su acceso es de Bisturí PRO y por qué
/// vale la pena, y lleva a Bisturí PRO para más detalle.</summary>
public static class OfertaPro
{
    public static async Task Mostrar(IHost host, FrameworkElement origen, string? que = null)
    {
        Textos t = host.Textos;
        // A null or empty que picks the general message. Otherwise the feature name fills the {0}
        // slot of the specific message.
        string msj = string.IsNullOrEmpty(que)
            ? t.T("pro.oferta.msjgeneral", "Con Bisturí PRO desbloqueás todo: rendimiento completo, privacidad máxima, debloat completo (también Edge y OneDrive), sistema y red, Windows Update, lo que tiene riesgo (como apagar la Integridad de memoria) y volver a fábrica.")
            : t.T("pro.oferta.msj", "\"{0}\" es de Bisturí PRO. Con PRO desbloqueás todo: rendimiento completo, privacidad máxima, debloat completo (también Edge y OneDrive), sistema y red, Windows Update, lo que tiene riesgo (como apagar la Integridad de memoria) y volver a fábrica.", que);
        var dialogo = new ContentDialog
        {
            Title = t.T("pro.oferta.titulo", "Esto es de Bisturí PRO"),
            Content = Ui.Texto(msj),
            PrimaryButtonText = t.T("pro.ver", "Ver Bisturí PRO"),
            CloseButtonText = t.T("pro.ahorano", "Ahora no"),
            PrimaryButtonStyle = Ui.Estilo("BotonPro"),
        };
        // Any result other than Primary, such as the close button, leaves the host where it is.
        if (await Dialogos.Mostrar(origen, dialogo) == ContentDialogResult.Primary)
            host.IrA("pro");
    }
}
