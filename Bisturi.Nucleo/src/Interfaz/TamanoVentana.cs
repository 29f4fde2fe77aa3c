namespace Bisturi.Nucleo.Interfaz;

/// <summary>El tamaño mínimo de la ventana: la interfaz lo piensa en píxeles lógicos y Windows lo pide en físicos.</summary>
public static class TamanoVentana
{
    /// <summary>
    /// El mínimo en píxeles físicos: el lógico por la escala, redondeado hacia arriba para no quedar
    /// por debajo de lo pedido, y nunca más grande que el área de trabajo del monitor.
    /// </summary>
    /// <param name="anchoMinimo">Ancho mínimo en píxeles lógicos.</param>
    /// <param name="altoMinimo">Alto mínimo en píxeles lógicos.</param>
    /// <param name="escala">Escala del monitor (1 = 100 %, 1.5 = 150 %).</param>
    /// <param name="anchoArea">Ancho del área de trabajo en píxeles físicos.</param>
    /// <param name="altoArea">Alto del área de trabajo en píxeles físicos.</param>
    public static (int Ancho, int Alto) MinimoFisico(int anchoMinimo, int altoMinimo, double escala, int anchoArea, int altoArea)
    {
        // A scale that is not a positive number (not read yet) counts as 100 %.
        if (!double.IsFinite(escala) || escala <= 0) escala = 1;
        // An area of zero or less is unknown and caps nothing. Example: 500 x 450 at 150 % gives
        // 750 x 675; in a 1280 x 600 work area it becomes 750 x 600.
        int Fisico(int logico, int area)
        {
            // The small tolerance keeps float noise from rounding up a whole pixel: 450 x 1.1 is
            // 495.00000000000006 in doubles and must stay 495.
            int fisico = (int)Math.Ceiling(Math.Max(0, logico) * escala - 1e-6);
            return area > 0 ? Math.Min(fisico, area) : fisico;
        }

        return (Fisico(anchoMinimo, anchoArea), Fisico(altoMinimo, altoArea));
    }
}
