namespace Bisturi.Nucleo.Interfaz.Asistente;

using System.Text.Json.Nodes;

/// <summary>Estado de presentación de un programa, para decidir el chip y el botón de su tarjeta.</summary>
/// <param name="Tarjeta">Tarjeta del programa.</param>
/// <param name="Id">Identificador del programa.</param>
/// <param name="Titulo">Titulo del programa.</param>
/// <param name="Descripcion">Breve descripción del programa.</param>
/// <param name="Glifo">Glifo de cabecera.</param>
/// <param name="Preguntas">Nº de preguntas del programa.</param>
/// <param name="Contestadas">Cuántas están contestadas.</param>
/// <param name="Suma">Valor de orden de la tarjeta.</param>
/// <param name="Chip">Línea corta de estado.</param>
/// <param name="ChipOk">Si el chip debe verse como hecho.</param>
/// <param name="Boton">Etiqueta de acción del botón.</param>
public sealed record TarjetaPlan(JsonNode Tarjeta, string Id, string Titulo, string Descripcion, string Glifo, int Preguntas, int Contestadas, int Suma, string Chip, bool ChipOk, string Boton);
