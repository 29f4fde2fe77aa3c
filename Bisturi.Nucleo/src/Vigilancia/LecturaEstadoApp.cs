namespace Bisturi.Nucleo.Vigilancia;

/// <summary>
/// Resultado de leer el estado de vigilancia de la app, junto con el
/// problema de registro que haya impedido leerlo.
/// </summary>
/// <param name="Estado">Estado vigente, o <see langword="null"/> si no hay
/// ninguno o no se ha podido leer.</param>
/// <param name="ErrorRegistro">Código de error de la lectura del registro, o
/// <see langword="null"/> si la lectura ha ido bien.</param>
public sealed record LecturaEstadoApp(EstadoVigilancia? Estado, string? ErrorRegistro);
