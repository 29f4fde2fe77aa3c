namespace Bisturi.Nucleo.Interfaz;

/// <summary>Lo que la sesión de la app toma de su entorno y que una prueba puede reemplazar.</summary>
public sealed class DependenciasApp
{
    /// <summary>El medidor de la sesión.</summary>
    public IMedidor? Medidor { get; init; }

    /// <summary>Los pasos extra del asistente.</summary>
    public Asistente.IPasosExtras? Pasos { get; init; }

    /// <summary>La medición del arranque.</summary>
    public Func<AntesDespues.ArranqueMedido>? Arranque { get; init; }

    /// <summary>El diagnóstico del equipo.</summary>
    public Func<Contexto, Asistente.HechosEquipo>? DetectarEquipo { get; init; }

    /// <summary>La hora de ahora.</summary>
    public Func<DateTime>? Ahora { get; init; }
}

/// <summary>Un paso de la lectura del sistema: el número, el total y el Id que se lee.</summary>
public sealed record ProgresoLectura(int N, int Total, string Id);
