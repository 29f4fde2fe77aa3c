namespace Bisturi.Nucleo.Interfaz;

/// <summary>Conteo del resumen de arriba de Inicio.</summary>
/// <param name="Activos">Chequeos que aplican a esta máquina.</param>
/// <param name="Disponibles">Chequeos listos para arreglar.</param>
/// <param name="NoAplican">Chequeos que esta máquina no necesita.</param>
/// <param name="Drift">Chequeos con cambio pendiente.</param>
/// <param name="Novedad">Chequeos nuevos.</param>
/// <param name="Apps">Chequeos de aplicaciones.</param>
public sealed record CuentaInicio(int Activos, int Disponibles, int NoAplican, int Drift, int Novedad, int Apps);
