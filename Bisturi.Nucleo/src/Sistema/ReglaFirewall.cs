namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// Una regla del Firewall reunida por <c>diagnosticar.ps1 -Json</c>.
/// </summary>
/// <param name="Nombre">Nombre a mostrar de la regla.</param>
/// <param name="Salida">Regla de dirección de salida, no de entrada.</param>
/// <param name="Bloquea">Acción Bloquear, no Permitir.</param>
/// <param name="Grupo">Grupo de reglas.</param>
public sealed record ReglaFirewall(string Nombre, bool Salida, bool Bloquea, string Grupo);
