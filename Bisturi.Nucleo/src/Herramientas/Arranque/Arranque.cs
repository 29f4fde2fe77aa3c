/*
 * Immutable records: one bundles startup entries, optional timing and items Bisturi switched off;
 * the other reports one change's outcome.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Herramientas.Arranque;

public sealed record InformeArranque(
    IReadOnlyList<EntradaArranque> Entradas,
    TiempoArranque? Tiempo,
    IReadOnlyList<ApagadoPorBisturi> Propios);

public sealed record CambioArranque(
    bool Ok,
    string Id,
    bool Prendido,
    string Error,
    string Detalle);
