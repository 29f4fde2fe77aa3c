namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Filters applied to the item list by state.
/// </summary>
public enum FiltroEstado { Todos, Activos, Inactivos, Na, Aplicables, Recomendados, Nuevos }
