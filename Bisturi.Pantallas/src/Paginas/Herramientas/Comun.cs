using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Bisturi.Pantallas.Base;
using Bisturi.Nucleo.Interfaz;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Bisturi.Pantallas.Paginas.Herramientas;

/// <summary>Una línea de un resultado agrupado: título, detalle y gravedad.</summary>
internal sealed record LineaResultado(string Titulo, string Detalle, InfoBarSeverity Gravedad);

/// <summary>Fragmentos de interfaz que repiten las pantallas de Herramientas.</summary>
internal static partial class Comun
{
    /// <summary>Convierte un texto de la interfaz en un identificador simple: cada signo que no sea
    /// letra o número pasa a ser un guion bajo.</summary>
    public static string IdAuto(string texto) => NoAlfanumerico().Replace(texto, "_");

    [GeneratedRegex("[^A-Za-z0-9]")]
    private static partial Regex NoAlfanumerico();

    /// <summary>Si esta app corre con derechos de administrador. Lee el del contexto del estado y,
    /// si todavía no lo hay, lo pide a los comandos.</summary>
    public static bool EsAdmin(ServiciosApp sv) => sv.Estado.Contexto?.Admin
        ?? sv.Comandos.Info().Admin;

    /// <summary>Si no se tienen permisos de administrador, pide que se reinicie; <c>false</c> si falta.</summary>
    public static async Task<bool> PedirAdmin(FrameworkElement origen, Textos tx, ServiciosApp sv,
        string? mensaje = null)
    {
        // Already elevated, so go on without showing anything.
        if (EsAdmin(sv)) { return true; }
        await Dialogos.Avisar(origen, tx.T("admin.titulo", "Abrí Bisturí como administrador"),
            mensaje ?? tx.T("admin.msj", "Para hacer esto hacen falta permisos de administrador. " +
                "Cerrá Bisturí y abrilo con clic derecho, "
              + "\"Ejecutar como administrador\"."));
        // The caller must stop here; the app does not relaunch itself.
        return false;
    }

    /// <summary>Fila con casilla a la izquierda, textos y, opcional, un control a la derecha.</summary>
    public static Border FilaCheck(CheckBox casilla, UIElement textos, UIElement? derecha = null)
    {
        var g = new Grid { ColumnSpacing = 12 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // MinWidth is cleared so the Auto column fits the box alone, with no reserved width for a
        // label it does not have.
        casilla.VerticalAlignment = VerticalAlignment.Center; casilla.MinWidth = 0;
        g.Children.Add(casilla);
        // The texts must be a FrameworkElement, or the cast throws before anything is shown.
        Grid.SetColumn((FrameworkElement)textos, 1); g.Children.Add(textos);
        if (derecha is FrameworkElement f)
        { f.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(f, 2); g.Children.Add(f); }
        return Ui.Tarjeta(g);
    }

    /// <summary>Fila sin casilla, con icono opcional, textos al centro y control a la derecha.</summary>
    public static Border FilaTextos(UIElement textos, FrameworkElement? derecha = null, int? icono = null)
    {
        var g = new Grid { ColumnSpacing = 16 };
        if (icono is not null) { g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); }
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column of the texts: 0 without an icon, 1 with one, because the icon column is only
        // added when there is an icon; the right control always goes one column after the texts.
        var c = icono is null ? 0 : 1;
        if (icono is { } ic)
        {
            var i = Ui.Icono(ic, 20); i.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(i);
        }
        Grid.SetColumn((FrameworkElement)textos, c); g.Children.Add(textos);
        if (derecha is not null)
        { derecha.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(derecha, c + 1); g.Children.Add(derecha); }
        return Ui.Tarjeta(g);
    }

    /// <summary>Título en negrita y explicación debajo, los dos del tamaño normal.</summary>
    public static StackPanel TituloYExplicacion(string titulo, string? explicacion = null)
    {
        var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Ui.Fuerte(titulo));
        // A null or empty explanation adds no second line, so the title stands alone.
        if (!string.IsNullOrEmpty(explicacion)) { p.Children.Add(Ui.Secundario(explicacion)); }
        return p;
    }

    /// <summary>Chip de texto con el color del estado.</summary>
    public static TextBlock Estado(string texto, string tono) => new()
    {
        Text = texto,
        Style = Ui.Estilo(tono switch
        {
            "error" => "TextoError", "aviso" => "TextoAviso", "ok" => "TextoExito", _ => "TextoSecundario",
        }),
    };

    /// <summary>Icono de fuente con el color del estado y su tamaño.</summary>
    public static TextBlock Glifo(int punto, string tono, double tamano = 16) => new()
    {
        Text = char.ConvertFromUtf32(punto),
        FontFamily = new FontFamily("Segoe Fluent Icons"),
        Style = Ui.Estilo(tono switch
        {
            "error" => "TextoError", "aviso" => "TextoAviso", "ok" => "TextoExito", _ => "TextoSecundario",
        }),
        FontSize = tamano,
        VerticalAlignment = VerticalAlignment.Top,
    };

    public static ProgressBar Barra(double porcentaje, string tono, string? id = null)
    {
        var p = new ProgressBar
        {
            Minimum = 0, Maximum = 100, Value = Math.Max(0, Math.Min(100, porcentaje)),
            ShowError = tono == "error", ShowPaused = tono == "aviso",
            Margin = new Thickness(0, 6, 0, 0),
        };
        // With no id the bar is returned without going through Ui.Id.
        return id is null ? p : Ui.Id(p, id);
    }

    /// <summary>Confirmación con la lista de lo que se va a hacer debajo del mensaje.</summary>
    public static async Task<bool> ConfirmarLista(FrameworkElement? origen, string titulo, string mensaje,
        IEnumerable<string> lineas, string si, string no)
    {
        var d = new ContentDialog
        {
            Title = titulo,
            Content = ContenidoLista(mensaje, lineas.Select(l => new LineaResultado(l, "", InfoBarSeverity.Informational)), false),
            PrimaryButtonText = si, CloseButtonText = no,
            PrimaryButtonStyle = Ui.Estilo("AccentButtonStyle"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary button counts as yes; closing the dialog in any other way gives false.
        return await Dialogos.Mostrar(origen, d) == ContentDialogResult.Primary;
    }

    /// <summary>Resultado agrupado por gravedad (InfoBar).</summary>
    public static Task<ContentDialogResult> Resultados(FrameworkElement? origen, string titulo, string mensaje,
        IEnumerable<LineaResultado> lineas, string cerrar, string? primario = null)
    {
        var d = new ContentDialog
        {
            Title = titulo,
            Content = ContenidoLista(mensaje, lineas, conIconos: true),
            CloseButtonText = cerrar,
            DefaultButton = primario is null ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        if (primario is not null)
        {
            d.PrimaryButtonText = primario; d.PrimaryButtonStyle = Ui.Estilo("AccentButtonStyle");
        }
        return Dialogos.Mostrar(origen, d);
    }

    private static UIElement ContenidoLista(string mensaje, IEnumerable<LineaResultado> lineas, bool conIconos)
    {
        // The minimum width keeps the dialog from shrinking to a short message.
        var pila = new StackPanel { Spacing = 10, MinWidth = 380 };
        // An empty message adds no text block, so the list starts at the top.
        if (mensaje.Length > 0) { pila.Children.Add(Ui.Texto(mensaje)); }
        var lista = new StackPanel { Spacing = conIconos ? 6 : 2 };
        foreach (var l in lineas)
        {
            if (conIconos)
            {
                lista.Children.Add(new InfoBar
                {
                    Title = l.Titulo, Message = l.Detalle, Severity = l.Gravedad,
                    IsOpen = true, IsClosable = false,
                });
            }
            else
            {
                var fila = Ui.Pila(0, Ui.Fuerte(l.Titulo));
                if (l.Detalle.Length > 0) { fila.Children.Add(Ui.Secundario(l.Detalle)); }
                lista.Children.Add(fila);
            }
        }
        // Long lists scroll inside the dialog past 320 pixels instead of making it grow.
        pila.Children.Add(new ScrollViewer { Content = lista, MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return pila;
    }

    /// <summary>Abre la ruta en el Explorador (con la selección si es un archivo); <c>false</c> si
    /// no existe o no se pudo, y quien llama avisa.</summary>
    public static bool AbrirEnExplorador(string? ruta)
    {
        // Nothing is started unless the path exists as a file or a folder right now; a null path
        // fails both checks and returns false.
        if (!File.Exists(ruta) && !Directory.Exists(ruta)) { return false; }
        try
        {
            // Explorer is started from the Windows folder by full path and without the shell, so
            // the path is passed only as an argument and is never run itself.
            var exp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // A file gets "/select," so Explorer opens its folder with the file highlighted; a
            // folder is opened directly. The quotes keep paths with spaces as one argument.
            var arg = File.Exists(ruta) ? $"/select,\"{ruta}\"" : $"\"{ruta}\"";
            // The Process handle is disposed at once; Explorer keeps running on its own and
            // nothing waits for it.
            using var p = Process.Start(new ProcessStartInfo(exp, arg) { UseShellExecute = false });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
            or FileNotFoundException) { return false; }
    }

    /// <summary>Igual que <see cref="AbrirEnExplorador"/>, y si falla avisa con el motivo.</summary>
    public static void AbrirEnExploradorOAvisar(IHost host, string? ruta)
    {
        if (AbrirEnExplorador(ruta)) { return; }
        // The existence check runs again, so a path that vanished in between gets the "no longer
        // there" message and any other failure gets the generic one.
        host.AvisoError(!File.Exists(ruta) && !Directory.Exists(ruta)
            ? host.Textos.T("esp.yanoesta", "«{0}» ya no está: puede que se haya movido o borrado.", ruta)
            : host.Textos.T("esp.noabre", "No se pudo abrir el Explorador."));
    }

    /// <summary>Abre la ruta como si la abriera el usuario.</summary>
    public static bool Abrir(string? ruta) => Paginas.Inicio.Ayudas.AbrirComoUsuario(ruta);
}
