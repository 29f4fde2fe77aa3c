namespace Bisturi.Nucleo;

/// <summary>
/// Descriptor de progreso de un paso concreto. <c>Fase</c> vale <c>"step"</c> al inicio
/// de un paso y <c>"done"</c> al cerrarlo.
/// </summary>
public sealed record EventoProgreso(
    string Fase, int N, int Total, string Id, string Titulo
) : EventoApp;
