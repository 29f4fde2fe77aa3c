namespace Bisturi.Nucleo.Herramientas.Espacio;

/// <summary>
/// El resultado de llevarse a la papelera una ruta que el usuario ha marcado: qué se intentó,
/// si salió bien, y por qué no si no.
/// </summary>
public sealed record ResultadoPapelera(string Ruta, bool Ok, long Bytes, string Motivo);
