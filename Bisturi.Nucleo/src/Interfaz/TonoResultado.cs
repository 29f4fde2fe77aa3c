namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Overall outcome of a run, from best to worst.
/// </summary>
public enum TonoResultado { Listo, Parcial, Muchos, NadaQuedo }

/// <summary>Cómo salió una aplicación, para el título del resultado.</summary>
public static class TituloResultado
{
    /// <summary>Sin errores, listo; sin nada hecho, nada quedó; con más errores que cambios hechos, muchos; si no, parcial.</summary>
    public static TonoResultado Clasificar(int hechos, int errores) =>
        errores == 0 ? TonoResultado.Listo
        : hechos == 0 ? TonoResultado.NadaQuedo
        : errores > hechos ? TonoResultado.Muchos
        : TonoResultado.Parcial;
}
