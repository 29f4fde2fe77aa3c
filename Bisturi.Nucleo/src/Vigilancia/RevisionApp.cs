using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Vigilancia;

/// <summary>
/// Resultado de una pasada del vigilante de app: qué ha hecho y el
/// estado que ha dejado escrito.
/// </summary>
/// <param name="Resultado">Qué ha pasado en la pasada.</param>
/// <param name="Aviso">Aviso de app nueva disponible, o <see
/// langword="null"/> si no hubiera nada nuevo.</param>
/// <param name="Reaplicados">Rutas que se han vuelto a aplicar, o lista vacía
/// si no se reaplicó ninguna.</param>
/// <param name="Estado">Estado de vigilancia que queda tras la pasada.</param>
public sealed record RevisionApp(
	string Resultado,
	JsonObject? Aviso,
	IReadOnlyList<string> Reaplicados,
	EstadoVigilancia Estado);
