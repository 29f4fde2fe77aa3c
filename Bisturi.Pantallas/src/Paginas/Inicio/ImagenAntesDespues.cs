/*
 * Builds a fixed-width, light-themed XAML layout of before/after rows, renders it off screen into
 * PNG bytes, and can place those bytes on the clipboard. PngAsync calls Armar to build the element
 * tree and mounts it in a Popup far off screen on the caller's XamlRoot. It waits for Loaded or a
 * 3-second timeout, then renders at the requested scale and encodes the BGRA pixels, with Leer
 * copying out the encoded bytes. CopiarAlPortapapelesAsync takes the bytes PngAsync returns and
 * must run on the UI thread.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Bisturi.Nucleo.Interfaz.AntesDespues;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Bisturi.Pantallas.Paginas.Inicio;

// Genera la imagen "Antes y después": encabezado, tarjeta con las filas
// etiqueta | antes -> después | mejora% y pie.
internal static class ImagenAntesDespues
{
    /// <summary>
    /// Layout width in device-independent units; the rendered pixel width is this times escala, so
    /// 760 × 2 gives 1520.
    /// </summary>
    private const double Ancho = 760;

    /// <summary>
    /// Single-line text uses NoWrap; pass unaLinea false for text that should wrap within its
    /// column.
    /// </summary>
    private static TextBlock Texto(string texto, string estilo, bool unaLinea = true) => new()
    {
        Text = texto,
        Style = Ui.Estilo(estilo),
        TextWrapping = unaLinea ? TextWrapping.NoWrap : TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Stacks the header, a card holding one Grid per row, and the footer in a StackPanel, wrapped
    /// in a Border of width Ancho. Forcing the Light theme keeps the image colours independent of
    /// the app theme. An empty filas still yields the header, an empty card and the footer.
    /// </summary>
    private static Border Armar(IReadOnlyList<FilaAntesDespues> filas, TextosImagenAntesDespues t)
    {
        StackPanel raiz = new();

        StackPanel encabezado = new() { Orientation = Orientation.Horizontal, Spacing = 18 };
        FontIcon icono = Ui.Icono(0xE9D9, 56);
        icono.Style = Ui.Estilo("AntesDespuesIcono");
        icono.VerticalAlignment = VerticalAlignment.Center;
        encabezado.Children.Add(icono);
        StackPanel textos = new() { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(Texto(t.Titulo, "AntesDespuesTitulo"));
        textos.Children.Add(Texto(t.Subtitulo, "AntesDespuesSuave"));
        encabezado.Children.Add(textos);
        raiz.Children.Add(encabezado);

        StackPanel tabla = new();
        foreach (FilaAntesDespues fila in filas)
        {
            Grid grilla = new() { Margin = new Thickness(0, 0, 0, 16), ColumnSpacing = 12 };
            grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The label takes the leftover width and the values size to their content. The fixed
            // 104-wide chip column keeps chips aligned across rows.
            grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });

            TextBlock etiqueta = Texto(fila.Etiqueta, "SubtitleTextBlockStyle", unaLinea: false);
            etiqueta.FontWeight = Microsoft.UI.Text.FontWeights.Normal;
            grilla.Children.Add(etiqueta);

            TextBlock valores = Texto(fila.TxtAntes + "  →  " + fila.TxtDespues, "TitleTextBlockStyle");
            Grid.SetColumn(valores, 1);
            grilla.Children.Add(valores);

            // An empty percentage leaves column 2 blank. Mejora true picks the "ok" chip style,
            // while false or null picks "suave".
            if (fila.TxtPct.Length > 0)
            {
                Border chip = Ayudas.Chip(fila.TxtPct, fila.Mejora is true ? "ok" : "suave");
                chip.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(chip, 2);
                grilla.Children.Add(chip);
            }
            tabla.Children.Add(grilla);
        }
        Border tarjeta = new()
        {
            Style = Ui.Estilo("AntesDespuesPanel"),
            Child = tabla,
            Margin = new Thickness(0, 28, 0, 0),
        };
        raiz.Children.Add(tarjeta);

        // The star column pushes t.Web to the right edge of the footer.
        Grid pie = new() { Margin = new Thickness(0, 22, 0, 0) };
        pie.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pie.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pie.Children.Add(Texto(t.Pie, "AntesDespuesSuave"));
        TextBlock web = Texto(t.Web, "AntesDespuesTitulo");
        Grid.SetColumn(web, 1);
        pie.Children.Add(web);
        raiz.Children.Add(pie);

        return new Border
        {
            Width = Ancho,
            Style = Ui.Estilo("AntesDespuesFondo"),
            Child = raiz,
            RequestedTheme = ElementTheme.Light,
        };
    }

    // Renderiza la imagen fuera de pantalla y devuelve sus bytes PNG. `escala` 2 da una imagen
    // de 1520 px de ancho.
    public static async Task<byte[]> PngAsync(FrameworkElement origen, IReadOnlyList<FilaAntesDespues> filas,
        TextosImagenAntesDespues textos, double escala = 2)
    {
        Border diseno = Armar(filas, textos);

        // El árbol sin conectar no recibe layout: se monta en un Popup fuera de pantalla y se espera
        // a su primer layout antes de renderizar.
        TaskCompletionSource cargada = new();
        // TrySetResult, unlike SetResult, does not throw if Loaded fires more than once.
        diseno.Loaded += (_, _) => cargada.TrySetResult();
        // origen is used only for its XamlRoot. The -20000 offset keeps the popup out of view
        // while it still gets layout.
        Popup montura = new()
        {
            XamlRoot = origen.XamlRoot,
            Child = diseno,
            HorizontalOffset = -20000,
            VerticalOffset = 0,
            IsOpen = true
        };
        try
        {
            // Waits at most 3 seconds; if Loaded never fires, UpdateLayout forces a layout pass
            // and rendering goes ahead anyway.
            await Task.WhenAny(cargada.Task, Task.Delay(3000));
            diseno.UpdateLayout();

            // Sizes are rounded up and clamped to at least 1 so the render size is never zero,
            // e.g. an ActualHeight of 0 becomes 1.
            int ancho = Math.Max(1, (int)Math.Ceiling(diseno.ActualWidth));
            int alto = Math.Max(1, (int)Math.Ceiling(diseno.ActualHeight));

            RenderTargetBitmap objetivo = new();
            await objetivo.RenderAsync(diseno, (int)(ancho * escala), (int)(alto * escala));
            IBuffer bufer = await objetivo.GetPixelsAsync();
            // The pixels come back as BGRA8 premultiplied, matching the format given to
            // SetPixelData below.
            byte[] pixeles = new byte[(int)bufer.Length];
            DataReader.FromBuffer(bufer).ReadBytes(pixeles);

            using InMemoryRandomAccessStream flujo = new();
            BitmapEncoder codificador = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, flujo);
            // Uses the bitmap's actual PixelWidth and PixelHeight, not the requested size, so the
            // dimensions match the pixel buffer.
            codificador.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)objetivo.PixelWidth, (uint)objetivo.PixelHeight, 96, 96, pixeles);
            await codificador.FlushAsync();
            return await Leer(flujo);
        }
        finally
        {
            // Closing the popup in finally removes the off-screen layout even when rendering or
            // encoding throws.
            montura.IsOpen = false;
        }
    }

    /// <summary>
    /// Reads the whole stream from position 0 into an array sized by flujo.Size; after FlushAsync
    /// the stream holds the complete PNG.
    /// </summary>
    private static async Task<byte[]> Leer(InMemoryRandomAccessStream flujo)
    {
        byte[] datos = new byte[flujo.Size];
        using (Windows.Storage.Streams.DataReader lector = new(flujo.GetInputStreamAt(0)))
        {
            await lector.LoadAsync((uint)flujo.Size);
            lector.ReadBytes(datos);
        }
        return datos;
    }

    // Solo desde la UI: DataPackage requiere STA. Pone la imagen como bitmap y como PNG.
    public static async Task<bool> CopiarAlPortapapelesAsync(byte[] png)
    {
        try
        {
            // The bitmap and the "PNG" format each get their own stream, so each reference reads
            // from position 0 independently.
            InMemoryRandomAccessStream flujo = new();
            await flujo.WriteAsync(png.AsBuffer());
            flujo.Seek(0);

            Windows.ApplicationModel.DataTransfer.DataPackage paquete = new() { RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy };
            paquete.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromStream(flujo));

            InMemoryRandomAccessStream flujoPng = new();
            await flujoPng.WriteAsync(png.AsBuffer());
            flujoPng.Seek(0);
            paquete.SetData("PNG", Windows.Storage.Streams.RandomAccessStreamReference.CreateFromStream(flujoPng));

            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(paquete);
            // Flush keeps the content on the clipboard after the app closes.
            Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            return true;
        }
        catch
        {
            // Any failure is reported as false instead of propagating.
            return false;
        }
    }
}
