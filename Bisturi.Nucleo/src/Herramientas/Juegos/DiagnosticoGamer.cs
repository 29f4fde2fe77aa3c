namespace Bisturi.Nucleo.Herramientas.Juegos;

/// <summary>Un punto del diagnostico con su estado y, si puede actuar solo, su id de accion.</summary>
public sealed record PuntoDiagnosticoGamer(
    string Id,
    string Titulo,
    string Valor,
    string Consejo,
    string Estado,
    string? AccionId = null);

/// <summary>
/// Ok and Avisos are stored totals, not computed from Puntos, so they must be kept consistent by
/// whoever builds the report.
/// </summary>
public sealed record DiagnosticoGamer(
    IReadOnlyList<PuntoDiagnosticoGamer> Puntos,
    int Ok,
    int Avisos,
    bool VentanaOptimizada);
