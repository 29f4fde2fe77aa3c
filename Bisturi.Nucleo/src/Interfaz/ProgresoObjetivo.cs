namespace Bisturi.Nucleo.Interfaz;

/// <summary>Cuánto falta para cumplir los objetivos previstos.</summary>
/// <param name="Hechos">Objetivos cumplidos.</param>
/// <param name="Total">Objetivos previstos.</param>
public sealed record ProgresoObjetivo(int Hechos, int Total)
{
    /// <summary>Fracción cumplida entre 0 y 1, para el aro circular; cero si no hay nada previsto todavía.</summary>
    public double Fraccion => Total <= 0 ? 0 : (double)Hechos / Total;
}
