using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema;

/// <summary>Estado físico de una interfaz de red.</summary>
public sealed record PlacaFisicaEstado(string Nombre, int IfIndex, string Estado);

/// <summary>Salida cruda de Secure Boot.</summary>
public sealed record SecureBootRaw(bool Ok, bool? Activo, string Error);

/// <summary>Salida cruda de TPM.</summary>
public sealed record TpmRaw(bool Ok, bool? Presente, bool? Listo, bool? Habilitado, string Error);

/// <summary>Salida cruda de Device Guard + Credential Guard.</summary>
public sealed record DeviceGuardRaw(
    bool Ok, int? VbsEstado,
    IReadOnlyList<int> Corriendo, IReadOnlyList<int> Configurados, IReadOnlyList<int> Disponibles,
    string Error);

/// <summary>Salud de Microsoft Defender.</summary>
public sealed record DefenderSalud(
    bool Ok, bool? Antivirus, bool? TiempoReal, bool? Servicio, bool? Tamper,
    string Modo, IReadOnlyList<string> Otros, string Error);

/// <summary>Salida cruda de licencia de Windows.</summary>
public sealed record ActivacionRaw(bool Ok, int? Estado, string Nombre, string Error);
