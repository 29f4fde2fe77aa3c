/*
 * Defines immutable positional records with value equality that carry collected system readings
 * and a command result (success flag, exit code, output text) between callers; they hold no logic
 * of their own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Bisturi.Nucleo.Sistema;

public sealed record AppxRaw(string Nombre, bool Instalado, bool Provisionado,
    IReadOnlyList<string> Completos, IReadOnlyList<string> Provisiones, IReadOnlyList<string> Ubicaciones, bool SinRemover);

public sealed record ComponenteRaw(string Nombre, string Estado);

/// <summary>
/// Tamper is nullable, so a reading with no value stays distinct from false.
/// </summary>
public sealed record DefenderRaw(bool Ok, bool? Tamper);

public sealed record ResultadoWinget(bool Ok, int Codigo, string Texto);

public sealed record AdaptadorDnsRaw(string Alias, int Indice, string Guid, string Descripcion, bool Hardware,
    bool Tiene6, bool Dhcp4, bool Dhcp6, IReadOnlyList<string> Ipv4, IReadOnlyList<string> Ipv6);
