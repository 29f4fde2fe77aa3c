namespace Bisturi.Nucleo.Interfaz.Asistente;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Presentación de preguntas con el estado que acumula sus respuestas.</summary>
/// <param name="Preguntas">Preguntas iniciales.</param>
/// <param name="Estado">Estado que acumula las respuestas.</param>
public sealed record FlujoPreguntas(IReadOnlyList<JsonNode> Preguntas, EstadoPreguntas Estado);

/// <summary>Pregunta y opción elegidas automáticamente.</summary>
/// <param name="Pregunta">Pregunta elegida.</param>
/// <param name="Opcion">Opción correspondiente de esa pregunta.</param>
public sealed record PreguntaAuto(JsonNode Pregunta, JsonNode Opcion);
