using Bisturi.Nucleo.Proveedores;

namespace Bisturi.Nucleo.Motor;

/// <summary>Resultado de ejecutar una única <see cref="AccionLimpieza"/>.</summary>
public sealed record ResultadoAccion(
    string Destino,
    string Resultado,
    string Detalle,
    string? Estrategia = null,
    IReadOnlyList<string>? Intentos = null);

/// <summary>Resultado agregado de una opción limpiable (todas sus acciones).</summary>
public sealed record ResultadoItem(
    string Id,
    string Titulo,
    string Estado,
    IReadOnlyList<ResultadoAccion> Resultados,
    bool Reinicio,
    string TipoReinicio);

/// <summary>Resultado de ejecutar un script de reversión (tweaks reversibles).</summary>
public sealed record ResultadoReversion(string Id, string Estado, IReadOnlyList<ResultadoAccion> Resultados);

/// <summary>Resultado de ejecutar una cadena de estrategias sobre un destino.</summary>
internal sealed record ResultadoCadena(
    bool Ok,
    string Estrategia,
    ResultadoEstrategia Extra,
    object Estado,
    IReadOnlyList<string> Intentos);
