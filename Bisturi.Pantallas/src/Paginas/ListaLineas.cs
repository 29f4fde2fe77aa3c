using Bisturi.Nucleo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Filas;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas;

/// <summary>Una línea para mostrar.</summary>
internal sealed record LineaUi(int Glifo, string Texto, string Detalle, string Tono, string Id = null)
{
    /// <summary>
    /// Active changes get one glyph and every other change type gets the other. The tone is
    /// converted to its display form here, so the row builder only ever receives the display tone.
    /// </summary>
    public static LineaUi De(LineaCambio l) => new(l.Tipo == TipoCambio.Activar ? 0xE710 : 0xE738, l.Texto, l.Detalle, Etiquetas.DeTono(l.Tono), l.Id);
}

/// <summary>La caja que muestra una lista de cosas a cambiar o instalar, y el
/// texto corto que la presenta.</summary>
internal static class ListaLineas
{
    /// <summary>Cada línea con su glifo y, si tiene detalle, con su
    /// detalle debajo. Si se da quitar, cada fila lleva su botón de quitar.</summary>
    public static StackPanel Construir(IEnumerable<LineaUi> lineas, Action<string> alQuitar = null, string ayudaQuitar = null)
    {
        // Rows keep the order of the incoming sequence. An empty sequence yields an empty panel,
        // not null.
        var filas = new StackPanel { Spacing = 10 };
        foreach (var l in lineas)
        {
            // The id is captured per row so each remove handler reports its own row, not the last
            // one seen in the loop.
            var id = l.Id;
            var fila = new Grid { ColumnSpacing = 12 };
            // Three columns: a fixed 20-wide column for the indicator, the text column taking the
            // remaining width, and an auto-sized column that stays empty unless there is a remove
            // button.
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var indicador = Etiquetas.Icono(l.Glifo, l.Tono, 14);
            indicador.VerticalAlignment = VerticalAlignment.Top;
            // The 3-unit top offset lines the icon up with the first line of text when the detail
            // wraps below it.
            indicador.Margin = new Thickness(0, 3, 0, 0);
            fila.Children.Add(indicador);

            var pila = new StackPanel { Spacing = 2 };
            pila.Children.Add(Ui.Texto(l.Texto));
            // Detalle must not be null, because Length is read directly. An empty string means the
            // row has no detail.
            if (l.Detalle.Length > 0) pila.Children.Add(Ui.Secundario(l.Detalle));
            Grid.SetColumn(pila, 1);
            fila.Children.Add(pila);

            // A row without an id never gets a button, even when alQuitar is given, because there
            // is nothing to report back.
            if (alQuitar is not null && id is not null)
            {
                var quitar = Ui.Id(new Button
                {
                    Content = Ui.Icono(0xE711, 12),
                    Padding = new Thickness(6),
                    VerticalAlignment = VerticalAlignment.Top,
                }, $"Quitar-{id}");
                if (ayudaQuitar is not null) ToolTipService.SetToolTip(quitar, ayudaQuitar);
                // The accessible name always includes the row text, so screen readers can tell
                // apart the remove buttons that share the same tooltip.
                AutomationProperties.SetName(quitar, ayudaQuitar is null ? l.Texto : $"{ayudaQuitar}: {l.Texto}");
                // The callback runs in a later dispatcher turn rather than inside Click. The
                // handler may rebuild or remove this same list while the button is still handling
                // its event.
                quitar.Click += (_, _) => quitar.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () => alQuitar(id));
                Grid.SetColumn(quitar, 2);
                fila.Children.Add(quitar);
            }
            filas.Children.Add(fila);
        }
        return filas;
    }

    /// <summary>El texto corto que precede a la lista, con la lista dentro de
    /// una caja que asoma si hay muchas.</summary>
    public static ScrollViewer ConMensaje(string mensaje, UIElement lista)
    {
        var contenido = new StackPanel { Spacing = 14 };
        if (!string.IsNullOrEmpty(mensaje)) contenido.Children.Add(Ui.Texto(mensaje));
        contenido.Children.Add(lista);
        // Above 420 units the list scrolls vertically. Horizontal scrolling is disabled so long
        // text wraps instead of widening the box.
        return new ScrollViewer { Content = contenido, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
    }
}
