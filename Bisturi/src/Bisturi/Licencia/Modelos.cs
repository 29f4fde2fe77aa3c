/*
 * Wire contracts for licence, request and review payloads. Each member's wire key is fixed by Name
 * and its position by Order, so renaming a .NET property leaves the serialized form unchanged,
 * while editing a Name or Order changes it.
 */
using System.Runtime.Serialization;

namespace Bisturi.Licencia;

// Snake_case en el cable, PascalCase en .NET → DataContract con Name explícito.
// Los campos opcionales llevan EmitDefaultValue=false.

[DataContract]
public sealed class DatosLicencia
{
    /// <summary>
    /// Name, not the property name, is what is written and read, so Version travels as v and the
    /// rest use their short keys.
    /// </summary>
    [DataMember(Name = "v", Order = 1)] public int Version { get; set; }
    [DataMember(Name = "id", Order = 2)] public string? Id { get; set; }
    [DataMember(Name = "nombre", Order = 3)] public string? Nombre { get; set; }
    [DataMember(Name = "email", Order = 4)] public string? Email { get; set; }
    [DataMember(Name = "plan", Order = 5)] public string? Plan { get; set; }
    [DataMember(Name = "emitida", Order = 6)] public string? Emitida { get; set; }
    /// <summary>
    /// With EmitDefaultValue false, a null Vence is left out entirely instead of being written as
    /// null. The same holds for act_hasta, equipo and n.
    /// </summary>
    [DataMember(Name = "vence", Order = 7, EmitDefaultValue = false)] public string? Vence { get; set; }
    [DataMember(Name = "act_hasta", Order = 8, EmitDefaultValue = false)] public string? ActualizacionesHasta { get; set; }
    /// <summary>
    /// Revisar sets no EmitDefaultValue, so a false value is still written out, unlike the optional
    /// strings.
    /// </summary>
    [DataMember(Name = "revisar", Order = 9)] public bool Revisar { get; set; }
    [DataMember(Name = "equipo", Order = 10, EmitDefaultValue = false)] public string? Equipo { get; set; }
    /// <summary>
    /// PcIds is always emitted, so a null array appears on the wire rather than being dropped.
    /// </summary>
    [DataMember(Name = "pc", Order = 11)] public string[]? PcIds { get; set; }
    /// <summary>
    /// Each element serializes as a nested object with its own i, j and c keys.
    /// </summary>
    [DataMember(Name = "kpro", Order = 12)] public Envoltura[]? ProductKeys { get; set; }
    [DataMember(Name = "kver", Order = 13)] public int KeyVersion { get; set; }
}

[DataContract]
public sealed class Envoltura
{
    [DataMember(Name = "i", Order = 1)] public int Index { get; set; }
    [DataMember(Name = "j", Order = 2)] public int Revision { get; set; }
    [DataMember(Name = "c", Order = 3)] public string? Code { get; set; }
}

[DataContract]
public sealed class DatosPedido
{
    [DataMember(Name = "v", Order = 1)] public int Version { get; set; }
    [DataMember(Name = "equipo", Order = 2, EmitDefaultValue = false)] public string? Equipo { get; set; }
    [DataMember(Name = "pc", Order = 3)] public string[]? PcIds { get; set; }
    /// <summary>
    /// Enabled travels under the key en, after pc.
    /// </summary>
    [DataMember(Name = "en", Order = 4)] public string[]? Enabled { get; set; }
}

[DataContract]
public sealed class DatosRevision
{
    [DataMember(Name = "v", Order = 1)] public int Version { get; set; }
    [DataMember(Name = "id", Order = 2)] public string? Id { get; set; }
    [DataMember(Name = "fecha", Order = 3)] public string? Fecha { get; set; }
    [DataMember(Name = "estado", Order = 4)] public string? Estado { get; set; }
    [DataMember(Name = "n", Order = 5, EmitDefaultValue = false)] public string? Note { get; set; }
}
