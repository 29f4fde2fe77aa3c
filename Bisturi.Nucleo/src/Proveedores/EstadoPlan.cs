namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// El estado del plan de energía propio: si está creado, si está activo y si los
/// ajustes que lleva tienen los valores que deberían.
/// </summary>
/// <param name="Existe">si el plan está creado</param>
/// <param name="Activo">si es el plan que rige ahora</param>
/// <param name="ValoresOk">si tiene los valores de los ajustes que lleva</param>
/// <param name="ActivoGuid">el guid del plan que rige</param>
public sealed record EstadoPlan(bool Existe, bool Activo, bool ValoresOk, string ActivoGuid);
