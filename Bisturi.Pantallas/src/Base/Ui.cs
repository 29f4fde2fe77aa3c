using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Base;

/// <summary>
/// Ayudas compartidas por todas las pantallas: crear texto, iconos, tarjetas y filas de ajustes
/// sin repetir los mismos estilos decenas de veces.
/// </summary>
public static class Ui
{
    /// <summary>
    /// The cast throws if the key is missing from the application resources or holds something
    /// other than a Style, so every key used here has to exist as a Style.
    /// </summary>
    public static Style Estilo(string clave) =>
        (Style)Application.Current.Resources[clave];

    /// <summary>
    /// Returns the same element so the call can wrap a constructor inline.
    /// </summary>
    public static T Id<T>(T elemento, string id) where T : FrameworkElement
    {
        AutomationProperties.SetAutomationId(elemento, id);
        return elemento;
    }

    public static TextBlock Titulo(string texto) =>
        new() { Text = texto, Style = Estilo("TextoTituloPagina") };

    public static TextBlock Subtitulo(string texto) =>
        new() { Text = texto, Style = Estilo("SubtitleTextBlockStyle"), Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };

    public static TextBlock Fuerte(string texto) =>
        new() { Text = texto, Style = Estilo("BodyStrongTextBlockStyle"), TextWrapping = TextWrapping.Wrap };

    public static TextBlock Texto(string texto) =>
        new() { Text = texto, TextWrapping = TextWrapping.Wrap };

    public static TextBlock Secundario(string texto) =>
        new() { Text = texto, Style = Estilo("TextoSecundario") };

    /// <summary>
    /// The glyph is a code point, not a char, so values above 0xFFFF become a surrogate pair.
    /// </summary>
    public static FontIcon Icono(int glifo, double tamanio = 16) =>
        new() { Glyph = char.ConvertFromUtf32(glifo), FontSize = tamanio };

    /// <summary>
    /// Children are added in argument order, which is the order they stack top to bottom.
    /// </summary>
    public static StackPanel Pila(double espacio, params UIElement[] hijos)
    {
        StackPanel pila = new() { Spacing = espacio };
        foreach (UIElement hijo in hijos)
        {
            pila.Children.Add(hijo);
        }
        return pila;
    }

    public static StackPanel Hilera(double espacio, params UIElement[] hijos)
    {
        StackPanel pila = new() { Spacing = espacio, Orientation = Orientation.Horizontal };
        foreach (UIElement hijo in hijos)
        {
            pila.Children.Add(hijo);
        }
        return pila;
    }

    /// <summary>
    /// Tarjeta de un ajuste; un texto suelto como contenido queda centrado en vertical.
    /// </summary>
    public static Border Tarjeta(UIElement contenido)
    {
        // Only a bare TextBlock is centred; any other content keeps its own alignment.
        if (contenido is TextBlock texto)
        {
            texto.VerticalAlignment = VerticalAlignment.Center;
        }
        return new Border { Style = Estilo("TarjetaAjuste"), Child = contenido };
    }

    /// <summary>
    /// Tarjeta del diseño "hero", con el estilo TarjetaHero.
    /// </summary>
    public static Border TarjetaHero(UIElement contenido) =>
        new() { Style = Estilo("TarjetaHero"), Child = contenido };

    /// <summary>
    /// Banda horizontal: el icono en su insignia y, a su lado,
    /// título + explicación en dos líneas, todo sobre una <see cref="TarjetaHero"/>.
    /// </summary>
    public static Border BannerHero(int glifo, string titulo, string descripcion, string tono = "info")
    {
        // Column 0 sizes to the badge and column 1 takes the rest, so long text wraps instead of
        // pushing the badge away.
        Grid banda = new() { ColumnSpacing = 14 };
        banda.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        banda.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        banda.Children.Add(InsigniaIcono(glifo, tono));
        StackPanel textos = Pila(2, Fuerte(titulo), Secundario(descripcion));
        textos.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(textos, 1);
        banda.Children.Add(textos);

        return TarjetaHero(banda);
    }

    /// <summary>
    /// Insignia con un icono centrado cuyos estilos dependen de <paramref name="tono"/>:
    /// "ok"/"exito", "aviso", "error" o informativo para cualquier otro valor.
    /// </summary>
    public static Border InsigniaIcono(int glifo, string tono = "info", double tamanio = 18)
    {
        string insignias;
        string iconos;
        // The match is exact and case-sensitive, so "OK" or "Error" fall through to the
        // informational styles.
        switch (tono)
        {
            case "ok":
            case "exito":
                insignias = "IconoBadgeExito";
                iconos = "IconoOk";
                break;
            case "aviso":
                insignias = "IconoBadgeAviso";
                iconos = "IconoAviso";
                break;
            case "error":
                insignias = "IconoBadgeError";
                iconos = "IconoError";
                break;
            default:
                insignias = "IconoBadge";
                iconos = "IconoInfo";
                break;
        }

        FontIcon icono = Icono(glifo, tamanio);
        icono.Style = Estilo(iconos);
        icono.HorizontalAlignment = HorizontalAlignment.Center;
        icono.VerticalAlignment = VerticalAlignment.Center;

        return new Border { Style = Estilo(insignias), Child = icono };
    }

    /// <summary>
    /// Enmarca un <see cref="SelectorBar"/> como barra de pestañas del diseño.
    /// </summary>
    public static Border BarraPestanas(SelectorBar barra) =>
        new() { Style = Estilo("ContenedorTabs"), Child = barra };

    /// <summary>
    /// Botón circular con el icono de información a tamaño 15; el tooltip es también su nombre accesible.
    /// </summary>
    public static Button BotonInfo(string id, string tooltip, System.Action alClic)
    {
        // 0xE946 is the glyph used for the information icon.
        FontIcon icono = Icono(0xE946, 15);
        icono.Style = Estilo("IconoSuave");
        Button boton = new() { Style = Estilo("BotonInfoCircular"), Content = icono };
        boton = Id(boton, id);
        AutomationProperties.SetName(boton, tooltip);
        ToolTipService.SetToolTip(boton, tooltip);
        // Goes through Seguro so a failing handler is reported under this id instead of escaping
        // the click.
        boton.Click += (_, _) => Seguro(id, alClic);
        return boton;
    }

    /// <summary>
    /// Tarjeta-botón: con el estilo de tarjeta seleccionada o el normal del Inicio. El contenido
    /// interior lo arma quien llama; aquí solo van el estilo, el nombre accesible y el evento.
    /// </summary>
    public static Button TarjetaSeleccion(string id, string nombreAccesible,
        bool seleccionada, UIElement contenido, System.Action alClic)
    {
        Button boton = new()
        {
            Style = Estilo(seleccionada ? "TarjetaSeleccionada" : "InicioBotonTarjeta"),
            Content = contenido,
        };
        boton = Id(boton, id);
        // An empty name is skipped so the accessible name falls back to what the content provides.
        if (nombreAccesible.Length > 0)
        {
            AutomationProperties.SetName(boton, nombreAccesible);
        }
        boton.Click += (_, _) => Seguro(id, alClic);
        return boton;
    }

    /// <summary>
    /// La tarjeta de una opción: icono a la izquierda (si le das), título en negrita y la explicación
    /// debajo en texto secundario; el control queda a la derecha. Todo sobre una tarjeta.
    /// </summary>
    public static Border Fila(string titulo, string explicacion,
        FrameworkElement? control = null, int? icono = null, string? estiloIcono = null)
    {
        Grid columnas = new() { ColumnSpacing = 14 };
        if (icono is not null)
        {
            columnas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        columnas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columnas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // With an icon the texts move to column 1 and the control to column 2; without one they
        // sit in columns 0 and 1.
        int columna_textos = icono is not null ? 1 : 0;
        if (icono is not null)
        {
            // Both the tone style names and the plain icon style names map to the same badge, and
            // anything else, including null, becomes "info".
            string insignia = estiloIcono switch
            {
                "TonoIconoExito" or "IconoOk" => "ok",
                "TonoIconoAviso" or "IconoAviso" => "aviso",
                "TonoIconoError" or "IconoError" => "error",
                _ => "info",
            };
            columnas.Children.Add(InsigniaIcono(icono.Value, insignia, 17));
        }

        StackPanel textos = new() { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(Fuerte(titulo));
        // Only the secondary line is skipped when the text is empty, so the row keeps a single
        // line.
        if (!string.IsNullOrEmpty(explicacion))
        {
            textos.Children.Add(Secundario(explicacion));
        }
        Grid.SetColumn(textos, columna_textos);
        columnas.Children.Add(textos);

        if (control is not null)
        {
            // Todo control de un ajuste con título hereda ese título como nombre accesible, así no hay que recordarlo en cada creador.
            if (titulo.Length > 0 && (control is ToggleSwitch || control is ComboBox || control is Slider || control is NumberBox || control is TextBox)
                && string.IsNullOrEmpty(AutomationProperties.GetName(control)))
            {
                AutomationProperties.SetName(control, titulo);
            }
            // Grid.SetColumn only takes effect once the control is a child of this grid, which
            // happens next.
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, columna_textos + 1);
            columnas.Children.Add(control);
        }

        return Tarjeta(columnas);
    }

    public static ToggleSwitch Interruptor(string id, bool prendido, System.Action<bool>? alCambiar = null)
    {
        // Empty on and off texts with zero MinWidth shrink the switch to its toggle, and the
        // negative right margin pulls it flush with the card edge.
        var t = Id(new ToggleSwitch { IsOn = prendido, OnContent = "", OffContent = "", MinWidth = 0, Margin = new Thickness(0, 0, -12, 0) }, id);
        if (alCambiar is not null)
        {
            // Reads t.IsOn at the moment the event fires, so the callback receives the new state.
            t.Toggled += (_, _) => alCambiar(t.IsOn);
        }
        return t;
    }

    /// <summary>
    /// Dónde se cuenta un clic que falló. Sin cablear, el fallo vuelve a subir; cableado,
    /// cada fallo de una página se entrega aquí en vez de cerrar el programa entero.
    /// </summary>
    public static System.Action<string, System.Exception>? AlFallarClic { get; set; }

    public static void Seguro(string id, System.Action accion)
    {
        try
        {
            accion();
        }
        catch (System.Exception e) when (e is not System.OutOfMemoryException)
        {
            // With no handler wired, the original exception is rethrown with its stack intact.
            if (AlFallarClic is null)
            {
                throw;
            }
            AlFallarClic(id, e);
        }
    }

    public static Button Boton(string id, string texto, System.Action? alClic = null)
    {
        Button boton = Id(new Button { Content = texto }, id);
        // An empty text leaves the name unset rather than setting it to an empty string.
        if (texto.Length > 0)
        {
            AutomationProperties.SetName(boton, texto);
        }
        if (alClic is not null)
        {
            boton.Click += (_, _) => Seguro(id, alClic);
        }
        return boton;
    }

    public static Button BotonPrincipal(string id, string texto, System.Action? alClic = null)
    {
        // The style is set after the handler is wired, which replaces any default style on the
        // button.
        var b = Boton(id, texto, alClic);
        b.Style = Estilo("AccentButtonStyle");
        return b;
    }

    /// <summary>
    /// Botón de Bisturí PRO (comprar, renovar): el de siempre con el estilo BotonPro.
    /// </summary>
    public static Button BotonPro(string id, string texto, System.Action? alClic = null)
    {
        var b = Boton(id, texto, alClic);
        b.Style = Estilo("BotonPro");
        return b;
    }

    /// <summary>
    /// Barra de aviso ya abierta. <paramref name="cerrable"/>: si el usuario puede descartarla.
    /// </summary>
    public static InfoBar Aviso(string titulo, string mensaje,
        InfoBarSeverity severidad = InfoBarSeverity.Informational, bool cerrable = false)
        => new() { Title = titulo, Message = mensaje, Severity = severidad, IsOpen = true, IsClosable = cerrable };

    /// <summary>
    /// Ejecuta un cambio sobre <paramref name="elemento"/> en el hilo de su interfaz: directamente
    /// si ya está en él o encolándolo si no. Devuelve si lo logró.
    /// </summary>
    public static bool EnPantalla(FrameworkElement elemento, System.Action accion)
    {
        DispatcherQueue cola = elemento.DispatcherQueue;
        // Already on the UI thread, the action runs synchronously and has finished before the
        // method returns.
        if (cola.HasThreadAccess)
        {
            accion();
            return true;
        }
        // False means the queue refused the work, for example because it is shutting down, and the
        // action never runs.
        return cola.TryEnqueue(() => accion());
    }

    /// <summary>
    /// Agrupa un trabajo que llega a ráfagas: mientras haya uno encolado en el hilo de la
    /// interfaz con <paramref name="prioridad"/>, las llamadas siguientes se descartan.
    /// </summary>
    public static System.Action Agrupar(FrameworkElement elemento, System.Action accion,
        DispatcherQueuePriority prioridad = DispatcherQueuePriority.Normal)
    {
        // Each delegate gets its own flag, shared by all of its calls on any thread.
        int pendiente = 0;
        return () =>
        {
            // The exchange is atomic, so of concurrent callers only the first to flip the flag
            // from 0 to 1 enqueues; the rest return.
            if (Interlocked.Exchange(ref pendiente, 1) == 1)
            {
                return;
            }
            // If TryEnqueue fails the flag stays at 1, and every later call is dropped.
            elemento.DispatcherQueue.TryEnqueue(prioridad, () =>
            {
                // The flag is cleared before the action runs, so a call made during the action
                // schedules one more run instead of being lost.
                Volatile.Write(ref pendiente, 0);
                accion();
            });
        };
    }
}
