using Bisturi.Nucleo.Interfaz.AntesDespues;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Qué pasó en la última aplicación solicitada desde la interfaz.
/// </summary>
public sealed class ResultadoAplicar
{
    public List<string> Activados { get; } = [];
    public List<string> Desactivados { get; } = [];
    public List<string> Errores { get; } = [];
    public List<string> Omitidos { get; } = [];
    public List<string> Regresiones { get; } = [];
    public List<string> Tocados { get; } = [];
    public List<string> Fallidos { get; } = [];
    public List<string> SinLicencia { get; } = [];

    public string? Corrida { get; set; }

    public bool Reiniciar { get; set; }

    /// <summary>
    /// Medición del objetivo antes de tocarlo.
    /// </summary>
    public MedicionRaw? Antes { get; set; }

    public string? Error { get; set; }

    public bool EsDeshacer { get; set; }

    public bool Cancelado { get; set; }

    public bool PuntoReciente { get; set; }

    /// <summary>
    /// Ids que ha resuelto la aplicación: todos los activados y desactivados y, si no hubo error ni
    /// cancelación, también los tocados que no fallaron ni se omitieron. Fallidos y omitidos quedan
    /// pendientes para otro intento.
    /// </summary>
    public IReadOnlyCollection<string> IdsResueltos()
    {
        var resueltos = Activados.Concat(Desactivados).ToHashSet(StringComparer.Ordinal);
        if (Error is not null || Cancelado) { return resueltos; }

        var quedan = Fallidos.Concat(Omitidos).ToHashSet(StringComparer.Ordinal);
        return Tocados.Where(id => !quedan.Contains(id)).Concat(resueltos).ToHashSet(StringComparer.Ordinal);
    }
}
