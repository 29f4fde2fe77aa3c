namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Opciones de la corrida de fabricacion.
/// </summary>
public sealed record OpcionesFabrica
{
    /// <summary>
    /// Apps a instalar, en orden.
    /// </summary>
    public IReadOnlyList<string> Ids { get; init; } = [];
    /// <summary>
    /// Without this flag, only the items listed in Ids are chosen; the order of Ids is kept as the
    /// install order.
    /// </summary>
    public bool Todo { get; init; }
    public bool Si { get; init; }
    public bool SinSalud { get; init; }
    /// <summary>
    /// No crear el punto de restauracion.
    /// </summary>
    public bool SinPuntoRestauracion { get; init; }
    /// <summary>
    /// Punto previo ya creado por la CLI antes de elevar a admin.
    /// </summary>
    public ResultadoPuntoRestauracion? PuntoPrevio { get; init; }
    /// <summary>
    /// Catalogo que resolvio la CLI antes de elevar a admin.
    /// </summary>
    public string? DirCatalogo { get; init; }
    /// <summary>
    /// Null leaves the catalogue where it was resolved; a path is used together with Confirmar,
    /// whose answer of true allows the copy.
    /// </summary>
    public string? CopiarA { get; init; }
    /// <summary>
    /// Confirmacion de copiar el catalogo (texto del aviso + respuesta si=true).
    /// </summary>
    public Func<string, bool>? Confirmar { get; init; }
}

/// <summary>
/// Opciones de la corrida del auditor.
/// </summary>
public sealed record OpcionesAuditoria
{
    /// <summary>
    /// Perfil activo.
    /// </summary>
    public string? Perfil { get; init; }
    public bool SinSalud { get; init; }
    /// <summary>
    /// Profundo and IgnorarEdicion are read together with Perfil; IgnorarEdicion leaves out the
    /// usage edits that Escenario would otherwise layer over the profile.
    /// </summary>
    public bool Profundo { get; init; }
    /// <summary>Ignora las ediciones registradas en el manifiesto.</summary>
    public bool IgnorarEdicion { get; init; }
    public string? CopiarA { get; init; }
    public string? DirCatalogo { get; init; }
}

/// <summary>
/// Opciones de la corrida del verificador.
/// </summary>
public sealed record OpcionesVerificacion
{
    /// <summary>
    /// Same meaning as in OpcionesAuditoria, so a verification can rerun an audit's settings.
    /// </summary>
    public string? Perfil { get; init; }
    public bool Profundo { get; init; }
    /// <summary>Ignora las ediciones registradas en el manifiesto.</summary>
    public bool IgnorarEdicion { get; init; }
    public string? DirCatalogo { get; init; }
    public string? CopiarA { get; init; }
}
