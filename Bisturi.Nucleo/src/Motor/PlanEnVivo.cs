/*
 * Plan data: each PlanItem carries fixed descriptive fields, set once when it is built, plus
 * mutable status flags and a list of PlanAccion entries that pair a target's current and desired
 * state.
 */
using System.Text.Json.Serialization;

namespace Bisturi.Nucleo.Motor;

/// <summary>Una acción del plan sobre un destino: su estado actual y el deseado.</summary>
public sealed class PlanAccion
{
    public required string Tipo { get; init; }
    public string? Destino { get; set; }
    public string? Descripcion { get; set; }
    public string? Actual { get; set; }
    public string? Deseado { get; set; }
    public bool EnDeseado { get; set; }
    public bool Na { get; set; }
    public string? MotivoNa { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// JsonIgnore keeps this out of JSON, so it lives only in memory and is lost on a serialize and
    /// deserialize round trip.
    /// </summary>
    [JsonIgnore] public object? Estado { get; set; }
}

/// <summary>Una entrada del plan con sus acciones.</summary>
public sealed class PlanItem
{
    public required string Id { get; init; }
    public required string Titulo { get; init; }
    public required string Categoria { get; init; }
    public required string Nivel { get; init; }
    public required string Veredicto { get; init; }
    public required string Riesgo { get; init; }
    public required string Reinicio { get; init; }
    public required string Persistencia { get; init; }
    public required bool PorDefecto { get; init; }
    public string? Motivo { get; set; }
    public bool EnPerfil { get; set; }
    public bool Drift { get; set; }
    public bool Novedad { get; set; }
    /// <summary>
    /// A new item starts as "pendiente" unless it is set otherwise.
    /// </summary>
    public string Estado { get; set; } = "pendiente";
    /// <summary>
    /// Starts empty, so a new item never has a null list unless a caller assigns one.
    /// </summary>
    public List<PlanAccion> Acciones { get; set; } = [];
}
