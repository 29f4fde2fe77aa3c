using Bisturi.Nucleo.Interfaz.Asistente;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Lo leído de la caché de chequeos: las lecturas por ítem, la última corrida completa, el sello
/// y los hechos del equipo.
/// </summary>
public sealed record CacheLeida(
    IReadOnlyDictionary<string, LecturaEstado> Items,
    string UltimaCompleta,
    string Sello,
    HechosEquipo Equipo);
