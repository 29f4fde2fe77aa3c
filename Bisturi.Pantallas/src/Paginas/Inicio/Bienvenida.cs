namespace Bisturi.Pantallas.Paginas.Inicio;

using System;
using System.Threading;
using System.Threading.Tasks;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// Empty-state de la primera vez: presenta los dos caminos (con el asistente o
/// eligiendo por tema). Cada pantalla lo muestra al abrirse si el flag de
/// bienvenida sigue puesto.
/// </summary>
public static class Bienvenida
{
    /// <summary>
    /// 1 while a welcome dialog is pending or open, 0 otherwise. This keeps page arrivals that
    /// follow each other from stacking dialogs.
    /// </summary>
    private static int _mostrando;

    /// <summary>Dispara la bienvenida si toca. Segura de llamar en cada OnAppeared.</summary>
    public static void MostrarSiHaceFalta(IHost host)
    {
        // Pages that are not FrameworkElements have no dispatcher to open the dialog on, so they
        // never show it.
        if (host is not FrameworkElement origen || !host.Servicios.Estado.NecesitaBienvenida)
        {
            return;
        }
        // Exchange returns the previous value. Only the caller that moved the flag from 0 to 1
        // goes on.
        if (Interlocked.Exchange(ref _mostrando, 1) == 1)
        {
            return;
        }
        // Diferido: el diálogo se abre en la cola del despachador, no en medio de
        // la llegada a la página.
        origen.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
        {
            // The task is discarded on purpose. MostrarAsync catches its own errors and always
            // clears the flag.
            _ = MostrarAsync(host, origen);
        });
    }

    private static async Task MostrarAsync(IHost host, FrameworkElement origen)
    {
        try
        {
            Textos t = host.Textos;
            EstadoApp estado = host.Servicios.Estado;

            Border optSimple = Opcion(0xE9CE,
                t.T("bienv.simple", "Con el asistente"),
                t.T("bienv.simpled3", "Te hago unas pocas preguntas y te armo tu plan ideal, ya listo para aplicar. No hace falta saber nada."),
                t.T("bienv.recomendado", "Recomendado"));
            Border optPorTema = Opcion(0xE8FD,
                t.T("bienv.portema", "Elegir yo, por tema"),
                t.T("bienv.portemad", "Rendimiento, privacidad, apps, Windows a tu gusto… En cada página, lo que más vale primero."),
                etiqueta: null);

            var cuerpo = new StackPanel { Spacing = 16, MinWidth = 320 };
            cuerpo.Children.Add(Ui.Texto(t.T("bienv.sub",
                "Bisturí deja tu Windows limpio, privado y rápido, sin romper nada: antes de tocar algo guarda el valor exacto, y todo se puede deshacer.")));
            cuerpo.Children.Add(optSimple);
            cuerpo.Children.Add(optPorTema);

            var dialogo = new ContentDialog
            {
                Title = t.T("bienv.titulo", "Bienvenido a Bisturí"),
                Content = cuerpo,
                PrimaryButtonText = t.T("bienv.simpleb2", "Usar el asistente"),
                SecondaryButtonText = t.T("bienv.portemab", "Ver los ajustes"),
                DefaultButton = ContentDialogButton.Primary,
            };
            Ui.Id(dialogo, "bienvenida");

            ContentDialogResult r = await Dialogos.Mostrar(origen, dialogo);
            // None means the dialog closed without either button. The mode and the welcome flag
            // stay as they were.
            if (r == ContentDialogResult.None)
            {
                return; // Cerrado sin decidir: reabre en la próxima llegada
            }
            estado.ElegirModo("unico"); // Ambos caminos llevan a un único Windows
            host.IrADestino(r == ContentDialogResult.Primary
                ? Destinos.Asistente
                : Destinos.PrimeraDeAjustes(estado.Navegacion, null));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // El diálogo de bienvenida no puede romperse por un error suyo: queda
            // en el registro de errores y se reabre en la próxima llegada (flag
            // sin tocar).
            ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "bienvenida", e);
        }
        finally
        {
            // Cleared in finally, so a cancel or an error lets a later arrival show the dialog
            // again.
            Interlocked.Exchange(ref _mostrando, 0);
        }
    }

    private static Border Opcion(int glifo, string titulo, string texto, string? etiqueta)
    {
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        cabecera.Children.Add(Ui.Fuerte(titulo));
        if (etiqueta != null)
        {
            cabecera.Children.Add(Ayudas.Chip(etiqueta, "info"));
        }

        // Ícono lateral + texto: el patrón de las fichas destacadas del Asistente.
        var zonaTexto = new StackPanel { Spacing = 2 };
        zonaTexto.Children.Add(cabecera);
        zonaTexto.Children.Add(Ui.Secundario(texto));

        FontIcon icono = Ayudas.IconoTono(glifo, "info", 22);
        icono.VerticalAlignment = VerticalAlignment.Top;

        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(icono);
        Grid.SetColumn(zonaTexto, 1);
        grid.Children.Add(zonaTexto);

        // Tarjeta de lectura sin recuadro anidado.
        return Ui.Tarjeta(grid);
    }
}
