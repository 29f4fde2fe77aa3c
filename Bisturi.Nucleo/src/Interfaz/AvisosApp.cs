namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Decisiones de avisos comunes a las apps: la presentación muestra el aviso; lo que se decide vive aquí.
/// </summary>
public static class AvisosApp
{
    /// <summary>¿El aviso nuevo reemplaza al abierto? Un error abierto solo lo reemplaza otro error.</summary>
    public static bool Reemplaza(NivelAviso? abierto, NivelAviso nuevo) =>
        abierto != NivelAviso.Error || nuevo == NivelAviso.Error;

    /// <summary>
    /// Búsqueda sin resultados del asistente: se avisa, pero no cuando eligió la línea informativa
    /// ni cuando lo escrito es demasiado corto para ser una pregunta real.
    /// </summary>
    public static bool AvisarSinResultados(string texto, int resultados, bool eligioLineaInformativa) =>
        !eligioLineaInformativa && resultados == 0 && (texto ?? "").Trim().Length >= 2;
}
