/*
 * Builds and shows WinUI content dialogs that present a message followed by a list of rows, each
 * row an icon beside text with an optional detail line. ConstruirFila turns each FilaLista into a
 * two-column grid, Contenido stacks the message and rows inside a height-limited scroll viewer,
 * and Mostrar wraps that content in a ContentDialog shown through Dialogos.Mostrar. ConCuenta
 * shows a simpler question whose seconds label a one-second dispatcher timer counts down, hiding
 * the dialog at zero. EnCola queues an action on an element's dispatcher queue.
 */
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Inicio;

/// <summary>Elemento de pregunta con lista: fila con glifo de color junto al texto y detalle opcional debajo.</summary>
internal sealed record FilaLista(string Texto, string Glifo, string Tono, string Detalle = "");

/// <summary>Construcción del contenido y visores de la pregunta con lista.</summary>
internal static class DialogoLista
{
    public static Grid ConstruirFila(FilaLista f)
    {
        // The tones "Info", "Texto" and empty pass null to TextoTono, so their text gets no tone,
        // while any other tone is passed through unchanged.
        TextBlock bloque = Ayudas.TextoTono(f.Texto, f.Tono is "Info" or "Texto" or "" ? null : f.Tono);
        StackPanel textos = new() { Spacing = 0, Children = { bloque } };
        if (f.Detalle.Length > 0) textos.Children.Add(Ui.Secundario(f.Detalle));
        var icono = Ayudas.IconoTono(Ayudas.Glifo(f.Glifo, 0xE946), f.Tono, 16);
        // Top alignment plus a 3-pixel top margin keeps the icon beside the first line of text
        // when a detail line makes the row taller.
        icono.VerticalAlignment = VerticalAlignment.Top;
        icono.Margin = new Microsoft.UI.Xaml.Thickness(0, 3, 0, 0);
        Grid fila = new() { ColumnSpacing = 12 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The Auto column sizes to the icon and the star column takes all remaining width for the
        // text.
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.Children.Add(icono);
        Grid.SetColumn(textos, 1);
        fila.Children.Add(textos);
        return fila;
    }

    public static StackPanel Contenido(string mensaje, IEnumerable<UIElement> filas)
    {
        StackPanel panel = new() { Spacing = 10, MinWidth = 320 };
        if (!string.IsNullOrEmpty(mensaje)) panel.Children.Add(Ui.Texto(mensaje));
        StackPanel lista = new() { Spacing = 8 };
        foreach (UIElement fila in filas) lista.Children.Add(fila);
        // The scroll viewer is added only when at least one row exists; past 360 high the list
        // scrolls vertically, and horizontal scrolling is off.
        if (lista.Children.Count > 0) panel.Children.Add(new ScrollViewer
        {
            Content = lista,
            MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        });
        return panel;
    }

    /// <summary>Muestra la pregunta con lista de filas y devuelve el botón elegido.</summary>
    public static Task<ContentDialogResult> Mostrar(Microsoft.UI.Xaml.FrameworkElement origen,
        string titulo, string mensaje, IReadOnlyList<FilaLista> filas,
        string? primario = null, string cerrar = "Aceptar", string? secundario = null,
        bool porDefectoCerrar = false)
    {
        ContentDialog dialogo = new()
        {
            Title = titulo,
            Content = Contenido(mensaje, filas.Select(ConstruirFila)),
            CloseButtonText = cerrar,
            DefaultButton = primario != null && !porDefectoCerrar ? ContentDialogButton.Primary : ContentDialogButton.Close,
        };
        if (primario != null) dialogo.PrimaryButtonText = primario;
        if (secundario != null) dialogo.SecondaryButtonText = secundario;
        return Bisturi.Pantallas.Base.Dialogos.Mostrar(origen, dialogo);
    }

    /// <summary>Pregunta con cuenta atrás: se retira sola al cabo de los segundos dados; verdadero solo si se eligió el botón principal a tiempo.</summary>
    public static async Task<bool> ConCuenta(Microsoft.UI.Xaml.FrameworkElement origen,
        string titulo, string mensaje, string principal, string alternativo, int segundos)
    {
        int restante = segundos;
        Microsoft.UI.Xaml.Controls.TextBlock txt = Ui.Secundario(CuentaTexto(restante));
        ContentDialog dialogo = new()
        {
            Title = titulo,
            Content = Ui.Pila(10, Ui.Texto(mensaje), txt),
            PrimaryButtonText = principal,
            CloseButtonText = alternativo,
            DefaultButton = ContentDialogButton.Close,
        };
        var reloj = origen.DispatcherQueue.CreateTimer();
        reloj.Interval = TimeSpan.FromSeconds(1);
        reloj.IsRepeating = true;
        reloj.Tick += (_, _) =>
        {
            // Decrementing before the test means segundos 5 shows 4, 3, 2, 1 and the fifth tick
            // hides the dialog; segundos of 0 or less hides it at the first tick.
            if (--restante <= 0)
            {
                reloj.Stop();
                dialogo.Hide();
                return;
            }
            txt.Text = CuentaTexto(restante);
        };
        // The timer starts only once the dialog has opened, so time before display does not count.
        dialogo.Opened += (_, _) => reloj.Start();
        try
        {
            // The result is true only if the dialog returned Primary while time remained, so a
            // close after the count reached zero gives false.
            return await Bisturi.Pantallas.Base.Dialogos.Mostrar(origen, dialogo) == ContentDialogResult.Primary && restante > 0;
        }
        finally
        {
            // Stopping in finally ends the ticks however the dialog finished, including when
            // showing it throws.
            reloj.Stop();
        }
    }

    /// <summary>
    /// For example, 5 becomes "5 s".
    /// </summary>
    private static string CuentaTexto(int s) => s + " s";

    /// <summary>Pone la acción en la cola del hilo de la interfaz.</summary>
    public static void EnCola(Microsoft.UI.Xaml.FrameworkElement e, Action a) => e.DispatcherQueue.TryEnqueue(() => a());
}
