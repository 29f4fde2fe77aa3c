using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Valor de una placa: el GUID que entrega el sistema, su nombre y el valor del campo.
/// </summary>
public sealed record ValorPlaca<T>(string Guid, string Nombre, T Valor);
