namespace Bisturi.Nucleo;

/// <summary>
/// La corrida en curso: su id (el sello de inicio), el modo y el perfil, dónde deja sus respaldos
/// y qué claves y archivos de directivas ya respaldó, para no respaldarlos dos veces, y qué
/// directivas esperan un gpupdate.
/// </summary>
public sealed class CorridaActual(string id, string modo, string? perfil)
{
    public string Id { get; } = id;
    public string Modo { get; } = modo;
    public string? Perfil { get; } = perfil;
    public string Inicio { get; } = Reloj.Ahora();
    public string? DirRespaldo { get; set; }
    public HashSet<string> ClavesRespaldadas { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> PolRespaldados { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Los ámbitos de directiva local (Machine, User) que esta corrida cambió y esperan un gpupdate.</summary>
    public Dictionary<string, bool> GpUpdatePendiente { get; } = new(StringComparer.OrdinalIgnoreCase);
}
