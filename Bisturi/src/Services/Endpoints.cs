/*
 * Holds the fixed service URLs and the two key lists. It also declares the contracts for an update
 * manifest and an activation reply, whose wire keys are Spanish or short while the properties are
 * English.
 */
namespace Services;

[System.Runtime.Serialization.DataContract]
internal sealed class UpdateManifest
{
    [System.Runtime.Serialization.DataMember(Name = "v", Order = 1)] public int Version { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "canal", Order = 2)] public string? Channel { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "version", Order = 3)] public string? VersionText { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "fecha", Order = 4)] public string? Date { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "url", Order = 5)] public string? Url { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "sha256", Order = 6)] public string? Sha256 { get; set; }
    /// <summary>
    /// tamano is a long, so sizes beyond the int range still deserialize.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "tamano", Order = 7)] public long Size { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "notas", Order = 8, EmitDefaultValue = false)] public string? Notes { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "notas_en", Order = 9, EmitDefaultValue = false)] public string? NotesEn { get; set; }
}

/// <summary>
/// No Order is given here, so member order falls back to the serializer's default rather than a
/// declared sequence.
/// </summary>
[System.Runtime.Serialization.DataContract]
internal sealed class ActivationResponse
{
    [System.Runtime.Serialization.DataMember(Name = "ok")] public bool Ok { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "licencia")] public string? License { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "error")] public string? Error { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "vence")] public string? Expires { get; set; }
    [System.Runtime.Serialization.DataMember(Name = "renovada_por")] public string? RenewedBy { get; set; }
}

internal static class Endpoints
{
    internal const string ReviewUrl = "https://licencias.example/api/revisar";
    internal const string ActivateUrl = "https://licencias.example/api/activar";
    /// <summary>
    /// The single {0} slot takes one argument: string.Format(UpdatesUrlFormat, x) yields the v3
    /// path ending in x.txt.
    /// </summary>
    internal const string UpdatesUrlFormat = "https://licencias.example/actualizaciones/v3/{0}.txt";
    /// <summary>
    /// Firma.VerificarConConfiables reads this array by index, so order matters. Entry 0 is always
    /// tried, and entry 1 only when Firma.ConfiarEnLlavesDePrueba is set. An entry that does not
    /// decode to 64 bytes never verifies anything.
    /// </summary>
    internal static readonly string[] TrustedKeys = [App.Strings.StringTable.Literal36(), App.Strings.StringTable.Literal37()];
    internal static readonly string[] TestKeys = [App.Strings.StringTable.Literal38(), App.Strings.StringTable.Literal39()];
}
