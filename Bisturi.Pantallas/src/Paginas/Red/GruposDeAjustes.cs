/*
 * Prepares a page's settings to be switched on or off together. The state first prepares the
 * group; if it reports risky settings, a dialog lists each one with its title and verdict, and the
 * group is prepared again with or without them according to the answer, while cancelling stops
 * everything. A brief notice then reports how many changes were prepared, or that there was
 * nothing to do.
 */
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Red;

/// <summary>"Activar todo" de una página: prepara los ajustes que todavía no
/// tienen ese estado, y —antes de eso— pregunta
/// qué hacer con los que están desaconsejados o que dependen de cómo usa la PC:
/// marcarlos todos sin aviso es apagarle cosas al usuario.</summary>
public static class GruposDeAjustes
{
    public static async Task Preparar(FrameworkElement origen, IHost host,
        IEnumerable<VistaItem> vistas, bool encender, string textoNada = null)
    {
        var t = host.Textos;
        // Materialised once because the same list is passed to PrepararGrupo up to twice.
        var lista = vistas.ToList();
        var a = host.Servicios.Estado.PrepararGrupo(lista, encender);

        if (a.Riesgosos.Count > 0)
        {
            var desglose = Ui.Pila(8,
                Ui.Texto(t.T("todo.riesgososd", "Están desaconsejados o dependen de cómo uses la PC. Podés activar todo lo demás y dejarlos afuera, o incluirlos igual.")));
            foreach (var id in a.Riesgosos)
            {
                var v = host.Servicios.Estado.Vista(id);
                // Ids that no longer resolve to a view are skipped without a line in the list.
                if (v is null) continue;
                desglose.Children.Add(Ui.Fuerte(host.Servicios.Estado.Modelo.TextoItem(v.Item, "titulo")));
                desglose.Children.Add(Ui.Secundario(host.Servicios.Estado.Modelo.TextoVeredicto(v.Item.Veredicto)));
            }
            var r = await Dialogos.Mostrar(origen, new ContentDialog
            {
                Title = t.TN("todo.riesgosos", a.Riesgosos.Count, "{0} de estos ajustes no es para todos", "{0} de estos ajustes no son para todos"),
                Content = new ScrollViewer { Content = desglose, MaxHeight = 360 },
                PrimaryButtonText = t.T("todo.incluir", "Incluirlos también"),
                SecondaryButtonText = t.T("todo.sinesos", "Todo menos esos"),
                CloseButtonText = t.T("boton.cancelar", "Cancelar"),
                DefaultButton = ContentDialogButton.Secondary,
            });
            // Cancel or closing the dialog gives None and returns without any notice.
            if (r == ContentDialogResult.None) return;
            // Primary includes the risky settings; Secondary, the default button, passes false and
            // leaves them out.
            a = host.Servicios.Estado.PrepararGrupo(lista, encender, r == ContentDialogResult.Primary);
        }

        var d = a.Nuevos.Count;
        if (d == 0)
        {
            // A non-empty textoNada from the caller wins; otherwise the message depends on whether
            // this was turning on or off.
            host.AvisoBreve(!string.IsNullOrEmpty(textoNada) ? textoNada
                : encender ? t.T("todo.yaactivo", "Ya está todo activado en esta sección (lo que aplica a tu Windows).")
                : t.T("todo.yaapagado", "No hay nada para desactivar en esta sección."));
            return;
        }
        // TN picks the form by d: with d = 1 the singular text, with d = 3 "3 cambios preparados".
        host.AvisoBreve(t.TN("perfil.preparado", d,
            "{0} cambio preparado: revisalo y tocá \"Aplicar cambios\".",
            "{0} cambios preparados: revisalos y tocá \"Aplicar cambios\"."));
    }
}
