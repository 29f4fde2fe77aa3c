/*
 * Declares immutable positional records with value equality that carry raw result data. Three of
 * them pair an Ok flag with an Error string. Nullable fields let a value be absent.
 */
using System;

namespace Bisturi.Nucleo.Sistema;

public sealed record HotfixRaw(string Id, DateTime Fecha);

public sealed record EventoScm(int Id, DateTime Fecha, string Servicio);

public sealed record BitLockerRaw(bool Ok, string Proteccion, int? Cifrado, System.Collections.Generic.IReadOnlyList<string> Protectores, string Error);

public sealed record DepRaw(bool Ok, bool? Disponible, bool? Drivers, int? Politica, string Error);

public sealed record CodeIntegrityRaw(bool Ok, uint Opciones, bool? KernelDebugger, bool? DmaGuard, string Error);

/// <summary>
/// Dns always holds a value, while Internet may be null.
/// </summary>
public sealed record ConectividadRaw(bool Dns, bool? Internet, string Error);

public sealed record EntradaHistorialWU(string Titulo, DateTime Fecha, int Resultado, int HResult, int Operacion);
