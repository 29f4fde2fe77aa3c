namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// Lo que el motor necesita de la paginación de <c>diagnosticar.ps1 -Json</c>: si la administra
/// Windows y cuántos archivos de paginación hay configurados.
/// </summary>
/// <param name="Automatica">Si la administra Windows; <see langword="null"/> si no se pudo leer.</param>
/// <param name="Configuradas">Cuántos archivos de paginación hay configurados; <see langword="null"/> si no se pudo leer.</param>
public sealed record PaginacionRaw(bool? Automatica, int? Configuradas);
