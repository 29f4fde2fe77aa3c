/*
 * Immutable record naming a power plan by its GUID string, with two flags.
 */
using System;
using System.Runtime.InteropServices;

namespace Bisturi.Nucleo.Sistema;

public sealed record PlanEnergia(string Guid, string Nombre, bool Activo, bool Bisturi);
