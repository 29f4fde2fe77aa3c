namespace Bisturi.Nucleo.Herramientas.Drivers;

/// <summary>Un paquete del almacén de drivers: su oemN.inf, el INF original, de quién es, si un dispositivo lo usa,
/// si hay otra versión más nueva de la misma familia, y lo que ocupa su carpeta.</summary>
public sealed record PaqueteDriver(string OemInf, string InfOriginal, string Proveedor, string Clase, string Version,
    string Fecha, bool EnUso, bool EsObsoleto, long Bytes, string Carpeta);

/// <summary>La lista de paquetes con lo que suman los que no se usan; <c>Error</c> si no se pudo leer.</summary>
public sealed record InformeDrivers(IReadOnlyList<PaqueteDriver> Drivers, int CantidadSinUso, int CantidadObsoletos,
    long BytesSinUso, string? Error);

/// <summary>Cuántos paquetes se borraron, cuántos no, lo que se liberó y el motivo de cada falla.</summary>
public sealed record ResultadoEliminarDrivers(int Eliminados, int Fallaron, long BytesLiberados, IReadOnlyList<string> Mensajes);
