namespace Bisturi.Nucleo.Proveedores;

using Bisturi.Nucleo.Catalogo;

/// <summary>Una forma con nombre de llevar una acción a su estado deseado.</summary>
public sealed record Estrategia(string Nombre, Func<Accion, Contexto, ResultadoEstrategia> Ejecutar);
