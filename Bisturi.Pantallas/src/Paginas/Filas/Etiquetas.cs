using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Text;
using Bisturi.Nucleo.Interfaz;

namespace Bisturi.Pantallas.Paginas.Filas;

/// <summary>
/// Los chips y el color de tono que comparten las filas de ajuste, las de paquete y las
/// de ruta. El estilo se resuelve por nombre en tiempo de ejecución.
/// </summary>
internal static class Etiquetas
{
    #region Tonos con estilo + ícono + texto, no solo color
    /// <summary>
    /// Any unlisted tone falls back to "Suave". Each name must have matching "Texto", "Chip" and
    /// "Icono" style keys.
    /// </summary>
    public static string DeTono(Tono t) => t switch
    {
        Tono.Ok => "Ok", Tono.Aviso => "Aviso", Tono.Error => "Error", _ => "Suave"
    };

    /// <summary>
    /// Insignia de estado en pastilla, ya en SU tono.
    /// </summary>
    public static Border Chip(string texto, string tono = "Suave", int? glifo = null,
        string? ayuda = null)
    {
        var texto_chip = new TextBlock
        {
            Text = texto,
            Style = Ui.Estilo("Texto" + tono),
            VerticalAlignment = VerticalAlignment.Center
        };
        // With a glyph, a 10-size icon in the same tone goes before the text. Without one, the
        // text alone fills the chip.
        UIElement contenido = glifo is int chipGlifo
            ? Ui.Hilera(5, Icono(chipGlifo, tono, 10), texto_chip)
            : texto_chip;
        var borde = new Border
        {
            Style = Ui.Estilo("Chip" + tono),
            Child = contenido,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Si el chip se recorta en una fila chica, el tooltip muestra la ayuda.
        if (!string.IsNullOrEmpty(ayuda))
            ToolTipService.SetToolTip(borde, ayuda);
        return borde;
    }

    /// <summary>
    /// Ícono chico en el color del tono que acompaña a cada chip.
    /// </summary>
    public static FontIcon Icono(int glifo, string tono, double tamanio = 16)
    {
        FontIcon icono = Ui.Icono(glifo, tamanio);
        // The style is built from the tone name, so an unknown tone needs its own "Icono" style.
        icono.Style = Ui.Estilo("Icono" + tono);
        icono.VerticalAlignment = VerticalAlignment.Center;
        return icono;
    }

    /// <summary>
    /// La estrella que marca lo de Bisturí PRO, con el estilo de ícono que se pida.
    /// </summary>
    public static FontIcon EstrellaPro(double tamanio, string estilo)
    {
        // 0xE735 is the filled star glyph of Segoe Fluent Icons.
        FontIcon estrella = Ui.Icono(0xE735, tamanio);
        estrella.Style = Ui.Estilo(estilo);
        estrella.VerticalAlignment = VerticalAlignment.Center;
        return estrella;
    }
    #endregion
}
