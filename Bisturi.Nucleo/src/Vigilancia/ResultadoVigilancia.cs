using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Vigilancia;

/// <summary>
/// Resultado de <see cref="IVigilanciaSistema.Comprobar"/>.
/// </summary>
/// <param name="Resultado">Lo que ha ocurrido durante la comprobación.</param>
/// <param name="BuildAnterior">Compilación vigente antes de actualizar, o <see
/// langword="null"/>.</param>
/// <param name="BuildActual">Compilación del sistema tras la comprobación, o <see
/// langword="null"/>.</param>
/// <param name="Auditoria">Si se reinspeccionó Windows Update en vez de fiarse
/// del registro.</param>
/// <param name="Drift">Sustratos afectados por deriva atribuida a una
/// actualización oficial.</param>
/// <param name="WindowsUpdate">Lo que devolvió la API de Windows Update, o <see
/// langword="null"/> si no se llegó a consultar.</param>
/// <param name="Reaplicacion">Qué rutas persistentes se reaplicaron y cuáles no,
/// o <see langword="null"/>.</param>
/// <param name="Aviso">Aviso de app nueva disponible durante la comprobación,
/// o <see langword="null"/> si no hubiera ninguno.</param>
/// <param name="Evento">Evento remoto anunciado por el servidor, o <see
/// langword="null"/> si no hubiera ninguno.</param>
public sealed record ResultadoVigilancia(
	string Resultado,
	string? BuildAnterior,
	string? BuildActual,
	bool Auditoria,
	IReadOnlyList<string> Drift,
	JsonObject? WindowsUpdate,
	JsonObject? Reaplicacion,
	JsonObject? Aviso,
	JsonObject? Evento);
