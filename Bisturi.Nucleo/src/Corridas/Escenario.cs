using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;

namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Lo que quedo de una corrida valida: el catalogo, el perfil activo y la
/// seleccion resuelta (con las ediciones de uso ya aplicadas encima del perfil).
/// </summary>
public sealed record Escenario(Contexto Contexto, CatalogoCargado Catalogo,
    JsonNode? Perfil, IReadOnlyList<Item> Seleccion);

/// <summary>Plan y su informe.</summary>
public sealed record ResultadoPlan(JsonObject Informe, IReadOnlyList<Motor.PlanItem> Plan);
