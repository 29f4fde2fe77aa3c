/*
 * Builds the Inicio page's before-and-after card from the result of `Logica.Tarjeta()` and turns
 * the card's share click into a PNG share. The share button does not run `CompartirAsync` itself:
 * it hands an async delegate and a label to the `lanzar` callback supplied by the caller.
 * `CompartirAsync` renders the image from the current measurement and passes it to
 * `host.CompartirPngAsync`. It returns true only when that call succeeds. All state is the three
 * constructor values, and the logic object is looked up on each use.
 */
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Interfaz.AntesDespues;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Inicio;

/// <summary>
/// La tarjeta de antes y después de la página de Inicio: los números y los botones de compartir y de
/// ocultarla. La orquesta <see cref="Asistente.PaginaAsistente"/> (el Inicio), que le pasa el lanzador de tareas.
/// </summary>
internal sealed class AntesDespuesVista
{
    private readonly IHost host;
    private readonly FrameworkElement origen;
    /// <summary>
    /// Receives the work to run and a descriptive label, so the caller decides how the share task
    /// is started and how its failures are handled.
    /// </summary>
    private readonly Action<Func<Task>, string> lanzar;

    public AntesDespuesVista(IHost host, FrameworkElement origen, Action<Func<Task>, string> lanzar)
    {
        this.host = host;
        this.origen = origen;
        this.lanzar = lanzar;
    }

    /// <summary>
    /// Read through the host on every access rather than cached, so each build and each share sees
    /// the current state object.
    /// </summary>
    private AntesDespuesApp Logica => host.Servicios.Estado.AntesDespues;
    private Nucleo.Interfaz.Textos Tx => host.Textos;

    /// <summary>Null cuando la tarjeta está oculta: no hay nada que mostrar.</summary>
    public UIElement? Tarjeta()
    {
        // A null card means the card is hidden, and the caller gets null instead of an empty
        // element.
        var tarjeta = Logica.Tarjeta();
        if (tarjeta is null)
            return null;

        var encabezado = new StackPanel { Spacing = 4 };
        var check = Ayudas.IconoTono(0xE9D9, "exito", 18);
        check.VerticalAlignment = VerticalAlignment.Center;
        encabezado.Children.Add(Ui.Hilera(10, check, new TextBlock
        {
            Text = tarjeta.Titulo,
            Style = Ui.Estilo("SubtitleTextBlockStyle"),
        }));
        encabezado.Children.Add(Ui.Secundario(tarjeta.Subtitulo));

        var compartir = Ui.BotonPrincipal("inicio_ad_compartir", Tx.T("ad.compartir", "Compartir"),
            () => lanzar(async () => await CompartirAsync(false), "antes y después: compartir"));
        compartir.Content = Ui.Hilera(8, Ui.Icono(0xE72D, 14),
            new TextBlock { Text = Tx.T("ad.compartir", "Compartir"), VerticalAlignment = VerticalAlignment.Center });

        // The label is empty because the content is replaced by an icon. The accessible name and
        // tooltip below are what give the button its text.
        var ocultar = Ui.Boton("inicio_ad_ocultar", "", () => Logica.Ocultar());
        ocultar.Content = Ui.Icono(0xE711, 12);
        AutomationProperties.SetName(ocultar, Tx.T("ad.ocultar", "Ocultar esta tarjeta"));
        ToolTipService.SetToolTip(ocultar, Tx.T("ad.ocultar", "Ocultar esta tarjeta"));

        var acciones = Ui.Hilera(6, compartir, ocultar);
        acciones.VerticalAlignment = VerticalAlignment.Top;

        // The star column lets the heading take the remaining width, while the Auto column keeps
        // the actions at their natural size on the right.
        var fila = new Grid { ColumnSpacing = 16 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.Children.Add(encabezado);
        Grid.SetColumn(acciones, 1);
        fila.Children.Add(acciones);

        var celdas = new List<UIElement>();
        foreach (var f in tarjeta.Filas)
        {
            var celda = new StackPanel { Spacing = 2 };
            // Only a Mejora equal to true gets the success tone; any other value falls back to the
            // normal tone.
            celda.Children.Add(new TextBlock
            {
                Text = f.TxtAntes + " → " + f.TxtDespues,
                Style = Ui.Estilo(f.Mejora == true ? "TonoNumeroExito" : "TonoNumeroNormal"),
                TextWrapping = TextWrapping.Wrap,
            });
            celda.Children.Add(Ui.Secundario(f.Etiqueta));
            // The percentage chip is added only when there is percentage text, so rows without it
            // show just the numbers and the label.
            if (f.TxtPct.Length > 0)
            {
                var chip = Ayudas.Chip(f.TxtPct, f.Mejora == true ? "ok" : "suave");
                chip.Margin = new Thickness(0, 4, 0, 0);
                celda.Children.Add(chip);
            }
            celdas.Add(celda);
        }
        var cartillas = new StackPanel { Spacing = 14 };
        cartillas.Children.Add(fila);
        // The column count is clamped to between 1 and 5. For example, 0 rows gives 1 column, 3
        // rows give 3, and 8 rows give 5.
        cartillas.Children.Add(Ayudas.Rejilla(Math.Min(5, Math.Max(1, tarjeta.Filas.Count)), 16, celdas, 120));
        if (tarjeta.FaltaReiniciar)
            cartillas.Children.Add(Ui.Secundario(Logica.TextoReiniciar()));

        return Ui.Id(Ui.Tarjeta(cartillas), "inicio_antesdespues");
    }

    /// <summary>
    /// Arma la imagen del antes y después y abre la hoja de compartir de Windows. Si Windows no la ofrece,
    /// la imagen queda en el portapapeles y lo avisa. Con <paramref name="conDialogo"/> los avisos salen en
    /// un diálogo.
    /// </summary>
    public async Task<bool> CompartirAsync(bool conDialogo)
    {
        const string Titulo = "Bisturi: antes y después";
        const string Texto = "Estas son las mejoras que le hizo Bisturí a mi PC.";

        // With `conDialogo`, every notice goes to a dialog whatever its tone; otherwise the tone
        // picks an error, warning or brief notice.
        async Task Avisa(string texto, Tono tono)
        {
            if (conDialogo)
                await Dialogos.Avisar(origen, Tx.T("ad.compartirtit", "Compartir el antes y después"), texto);
            else if (tono == Tono.Error)
                host.AvisoError(texto);
            else if (tono == Tono.Aviso)
                host.AvisoAdvertencia(texto);
            else
                host.AvisoBreve(texto);
        }

        byte[] datos;
        try
        {
            // The measurement is read once, so the rows and the image texts come from the same
            // snapshot.
            var medicion = Logica.Medicion;
            datos = await ImagenAntesDespues.PngAsync(origen, Logica.Filas(medicion), Logica.TextosImagen(medicion));
        }
        catch (InvalidOperationException ex)
        {
            // Only `InvalidOperationException` is handled here; any other exception from rendering
            // propagates to the caller.
            ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "antes y después: compartir", ex);
            await Avisa(Tx.T("ad.compartirerror",
                "No se pudo compartir la tarjeta. Mirá el registro de errores si sigue pasando."), Tono.Error);
            return false;
        }

        if (await host.CompartirPngAsync("bisturi-antes-despues", Titulo, Texto, datos))
            return true;

        await Avisa(Tx.T("ad.compartirportapapeles",
            "La tarjeta quedó copiada al portapapeles: pegala (Ctrl + V) en el correo, el chat o donde quieras."), Tono.Suave);
        // Returns false even though the clipboard notice was shown, because the share itself did
        // not succeed.
        return false;
    }
}
