namespace Bisturi.Nucleo.Interfaz.Asistente;

/// <summary>Resultado textual de ejecutar un programa (ok / errores).</summary>
/// <param name="Id">Identificador del programa.</param>
/// <param name="Nombre">Nombre para mostrar.</param>
/// <param name="Ok">True si terminó sin error.</param>
/// <param name="Texto">Texto del resultado.</param>
public sealed record ResultadoPrograma(string Id, string Nombre, bool Ok, string Texto);

/// <summary>Resultado de limpiar la caché de un programa.</summary>
/// <param name="Id">Identificador del programa.</param>
/// <param name="Liberado">Bytes liberados.</param>
/// <param name="Ok">True si terminó sin error.</param>
public sealed record ResultadoLimpieza(string Id, long Liberado, bool Ok);
