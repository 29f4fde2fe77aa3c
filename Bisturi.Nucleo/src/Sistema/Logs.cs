/*
 * Declares sealed records with value equality that carry named, dated, status and size fields
 * between parts of the system code.
 */
using System;
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema;

public sealed record LogMeasuredBoot(string Nombre, DateTime Fecha);
public sealed record ServicioAntiCheat(string Nombre, string Inicio, string Estado, string Ruta);
public sealed record ParticionEsp(int Disco, int TamMB, int LibreMB);
/// <summary>
/// Error is nullable, and nothing in the record ties its value to Ok or to the contents of
/// Particiones.
/// </summary>
public sealed record EspRaw(bool Ok, IReadOnlyList<ParticionEsp> Particiones, string? Error);
public sealed record ImpresoraRaw(string Nombre, string Puerto, string Driver);
public sealed record PnpRaw(string Clase, string Nombre);
