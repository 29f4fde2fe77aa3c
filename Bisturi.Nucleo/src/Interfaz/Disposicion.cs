namespace Bisturi.Nucleo.Interfaz;

/// <summary>Cuánto menú cabe y cuántas columnas de cuadros corren, según el ancho de la ventana y del contenido.</summary>
public static class Disposicion
{
    /// <summary>
    /// The same thresholds serve the window width for the menu and the content width for
    /// MargenPagina.
    /// </summary>
    public const double UmbralCompacto = 641;   // debajo: menú mínimo
    public const double UmbralExpandido = 1008; // arriba: el menú se abre con su nombre

    /// <summary>Qué le toca al menú a este ancho de la ventana.</summary>
    public static ModoMenu ModoDelMenu(double anchoVentana) => anchoVentana switch
    {
        >= UmbralExpandido => ModoMenu.Expandido,
        >= UmbralCompacto => ModoMenu.Compacto,
        _ => ModoMenu.Minimo
    };

    /// <summary>Columnas que entran en un ancho de contenido: celdas de al menos <paramref name="minimoCelda"/> px con <paramref name="espacio"/> entre ellas, de 1 a <paramref name="maximo"/>.</summary>
    public static int Columnas(double ancho, int maximo, double minimoCelda, double espacio)
    {
        // A maximum below 1 is raised to 1, so at least one column is always returned.
        if (maximo < 1) maximo = 1;
        // Unknown or zero width gives the maximum rather than dividing into nothing.
        if (ancho <= 0 || minimoCelda <= 0) return maximo;
        // n cells need n*celda+(n-1)*espacio; adding one space to the width cancels the missing
        // gap. Example: 700 wide, 200 cells, 20 gap: floor(720/220)=3.
        var entran = (int)Math.Floor((ancho + espacio) / (minimoCelda + espacio));
        return Math.Clamp(entran, 1, maximo);
    }

    /// <summary>Margen lateral del contenido según el ancho disponible: 16 angosto, 24 normal, 36 ancho.</summary>
    public static double MargenPagina(double anchoContenido)
        => anchoContenido < UmbralCompacto ? 16 : anchoContenido < UmbralExpandido ? 24 : 36;

    /// <summary>Ancho del buscador de la barra de contenido: crece con la ventana, entre 120 y 380.</summary>
    public static double AnchoBuscador(double anchoVentana) => Math.Clamp(anchoVentana - 560, 120, 380);

    /// <summary>Si la ventana es más angosta que lo que pide la barra Pro en una sola fila.</summary>
    public static bool ProCorto(double anchoVentana) => anchoVentana < 900;
}
