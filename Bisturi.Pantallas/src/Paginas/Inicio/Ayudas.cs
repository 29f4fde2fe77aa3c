namespace Bisturi.Pantallas.Paginas.Inicio;

using System;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// Piezas compartidas de la pantalla de Inicio: una tarjeta accionable, un chip
/// y pequeños mensajes. Viven aparte de la página para que se lean rápido.
/// </summary>
internal static class Ayudas
{
    /// <summary>
    /// Código hex de un glifo → entero; <paramref name="porDefecto"/> si falla.
    /// </summary>
    public static int Glifo(string hex, int porDefecto = 0xE946)
    {
        // HexNumber takes bare hex digits with no "0x" prefix, so "E73E" gives 59198. A null,
        // empty or invalid code falls back to porDefecto.
        return int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out int v)
            ? v : porDefecto;
    }

    /// <summary>Nombre canónico de un tono semántico (las mayúsculas se ignoran).</summary>
    public static string Tono(string? t) => (t ?? "").ToLowerInvariant() switch
    {
        "exito" or "ok" => "exito",
        "aviso" => "aviso",
        "error" => "error",
        "info" or "primario" => "info",
        _ => "normal",
    };

    /// <summary>
    /// Icono pequeño del color de un tono (⚪ normal · 🟢 éxito · 🟠 aviso ·
    /// 🔴 error · 🔵 info). El color sale del tema, así el icono no se degrada en
    /// alto contraste.
    /// </summary>
    public static FontIcon IconoTono(int glifo, string? tono, double tamanio = 16)
    {
        FontIcon icono = Ui.Icono(glifo, tamanio);
        // The "normal" tone sets no style and keeps whatever Ui.Icono gave the icon.
        switch (Tono(tono))
        {
            case "exito": icono.Style = Ui.Estilo("TonoIconoExito"); break;
            case "aviso": icono.Style = Ui.Estilo("TonoIconoAviso"); break;
            case "error": icono.Style = Ui.Estilo("TonoIconoError"); break;
            case "info": icono.Style = Ui.Estilo("TonoIconoAcento"); break;
        }
        return icono;
    }

    /// <summary>
    /// Hilera de texto del color de un tono (chips y avisos). El color lo
    /// resuelve el tema —así en alto contraste el error sale amarillo sobre
    /// negro—; "normal" deja el texto secundario.
    /// </summary>
    public static TextBlock TextoTono(string texto, string? tono)
    {
        TextBlock t = Ui.Texto(texto);
        switch (Tono(tono))
        {
            case "exito": t.Style = Ui.Estilo("TonoTextoExito"); break;
            case "aviso": t.Style = Ui.Estilo("TonoTextoAviso"); break;
            case "error": t.Style = Ui.Estilo("TonoTextoError"); break;
            case "info": t.Style = Ui.Estilo("TonoTextoAcento"); break;
        }
        // Wrap so long warnings and chips flow onto more lines instead of being cut off.
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// Chip coloreado para etiquetar restos y hallazgos ("Seguro", "Ya está así"…).
    /// El tono sale de los recursos de tema y el contenido es secundario, según
    /// las reglas de diseño.
    /// </summary>
    public static Border Chip(string texto, string? tono = "suave", int? glifo = null)
    {
        // Only three tones have their own chip resource. "error" and "normal" both fall through to
        // TonoChipSuave.
        string recurso = Tono(tono) switch
        {
            "exito" => "TonoChipOk",
            "aviso" => "TonoChipAviso",
            "info" => "TonoChipInfo",
            _ => "TonoChipSuave",
        };
        var cuerpo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (glifo.HasValue)
        {
            FontIcon icono = Ui.Icono(glifo.Value, 12);
            icono.VerticalAlignment = VerticalAlignment.Center;
            cuerpo.Children.Add(icono);
        }
        cuerpo.Children.Add(new TextBlock { Text = texto, Style = Ui.Estilo("TonoTextoChip") });
        return new Border
        {
            Style = Ui.Estilo(recurso),
            Child = cuerpo,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Hilera de etiquetas compacta: los chips dejan respirar su alto (sin fila
    /// con altura fija partiendo las letras).
    /// </summary>
    public static FrameworkElement Etiquetas(System.Collections.Generic.IEnumerable<UIElement> chips)
    {
        // A wrapping panel rather than a fixed-height row, so tall chips keep their full height
        // and move to the next line.
        var envuelto = new Paginas.Filas.PanelEnvuelto { EspacioH = 6, EspacioV = 6 };
        foreach (UIElement chip in chips)
        {
            envuelto.Children.Add(chip);
        }
        return envuelto;
    }

    /// <summary>
    /// Rejilla que adapta sus columnas al ancho del contenedor.
    /// </summary>
    public static Grid Rejilla(int columnas, double espacio,
        System.Collections.Generic.IEnumerable<UIElement> hijos, double minimoCelda = 200)
    {
        var g = new Grid { ColumnSpacing = espacio, RowSpacing = espacio };
        // The list is built once because layout runs again on every resize. Cast throws if a child
        // is not a FrameworkElement.
        var lista = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Cast<FrameworkElement>(hijos));
        foreach (FrameworkElement hijo in lista)
        {
            g.Children.Add(hijo);
        }
        // Starts at 0, so the first Acomodar builds the definitions unless Columnas also returns
        // 0.
        int actuales = 0;
        void Acomodar(double ancho)
        {
            int nuevas = Nucleo.Interfaz.Disposicion.Columnas(
                ancho, columnas, minimoCelda, espacio);
            // Most resizes keep the same column count. Returning early avoids rebuilding the grid
            // on each pixel of change.
            if (nuevas == actuales)
            {
                return;
            }
            actuales = nuevas;
            g.ColumnDefinitions.Clear();
            g.RowDefinitions.Clear();
            for (int c = 0; c < nuevas; c++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            // Rounds the row count up: 7 children in 3 columns gives (7+2)/3 = 3 rows, and the
            // last row holds one child.
            int filas = (lista.Count + nuevas - 1) / nuevas;
            for (int f = 0; f < filas; f++)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int i = 0; i < lista.Count; i++)
            {
                // Fills row by row, left to right: child 4 of 3 columns goes to row 1, column 1.
                Grid.SetRow(lista[i], i / nuevas);
                Grid.SetColumn(lista[i], i % nuevas);
            }
        }
        // First layout at width 0, before any SizeChanged arrives, so the grid is never shown
        // without definitions.
        Acomodar(0);
        g.SizeChanged += (_, e) => Acomodar(e.NewSize.Width);
        return g;
    }

    /// <summary>Tarjeta accionable con el estilo de botón de Inicio.</summary>
    public static Button TarjetaBoton(string id, string nombreAccesible, UIElement contenido,
        Action alClic)
    {
        var boton = Ui.Id(new Button { Style = Ui.Estilo("InicioBotonTarjeta"), Content = contenido }, id);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(boton, nombreAccesible);
        // The action runs through Ui.Seguro with the card's id, so a failing click is handled
        // there and does not reach the XAML handler.
        boton.Click += (_, _) => Ui.Seguro(id, alClic);
        return boton;
    }

    /// <summary>
    /// Mini-enlace accionable (texto + flecha): la pista visual de toda tarjeta
    /// clicable. El color lo toma del estilo de acento del tema, asi conserva el
    /// contraste por tema (claro, oscuro y alto contraste) sin hex cableado.
    /// </summary>
    public static StackPanel EnlaceChico(string texto)
    {
        var t = new TextBlock { Text = texto, Style = Ui.Estilo("TonoTextoAcento") };
        FontIcon flecha = Ui.Icono(0xE76C, 10); // Chevron→ de Segoe MDL2
        flecha.Style = Ui.Estilo("TonoIconoAcento");
        flecha.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Hilera(6, t, flecha);
    }

    /// <summary>
    /// Abre una ruta del disco como si lo tocara el usuario: via explorer.exe y
    /// con ArgumentList. Acepta un enlace web (http/https) o un archivo/carpeta
    /// local. false si no hay nada que abrir (archivo inexistente y no es un
    /// enlace) o fallo.
    /// </summary>
    public static bool AbrirComoUsuario(string destino)
    {
        // Checked up front so a missing local path returns false before any process starts. Web
        // links skip the disk check.
        if (!(Destinos.EsEnlaceWeb(destino) || System.IO.File.Exists(destino)
            || System.IO.Directory.Exists(destino)))
        {
            return false;
        }
        try
        {
            var explorer = System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.Windows), "explorer.exe");
            // With ArgumentList and no shell, the destination reaches explorer.exe as one
            // argument, even if it has spaces. The Process handle is disposed at once, and
            // explorer keeps running on its own.
            using var _ = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(explorer)
                {
                    UseShellExecute = false,
                    ArgumentList = { destino },
                });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or System.IO.IOException)
        {
            // Si explorer.exe no arranca, ShellExecute directo; mejor no abrir que
            // tumbar la app. Si tambien falla, false.
            try
            {
                // Fallback: the shell opens the destination with its associated program.
                using var _ = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(destino) { UseShellExecute = true });
                return true;
            }
            catch (Exception e2) when (e2 is System.ComponentModel.Win32Exception
                or InvalidOperationException or System.IO.IOException)
            {
                return false;
            }
        }
    }

    /// <summary>Muestra el archivo seleccionado en su carpeta. false si falta o no se pudo abrir.</summary>
    public static bool MostrarEnExplorador(string archivo)
    {
        // A missing file returns false before explorer starts.
        if (!System.IO.File.Exists(archivo))
        {
            return false;
        }
        try
        {
            var explorer = System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.Windows), "explorer.exe");
            using var _ = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(explorer)
                {
                    UseShellExecute = false,
                    ArgumentList = { "/select," + archivo },
                });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or System.IO.IOException)
        {
            return false;
        }
    }
}
