namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Overall outcome of a run, from best to worst.
/// </summary>
public enum TonoResultado { Listo, ConAlgunosProblemas, ConMuchosProblemas, NadaQuedo }
