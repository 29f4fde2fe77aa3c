/*
 * Holds loaded catalog items, the load errors and the source files.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Catalogo;

public sealed record CatalogoCargado(
    IReadOnlyList<Item> Items,
    IReadOnlyList<ErrorCatalogo> Errores,
    IReadOnlyList<string> Archivos);
