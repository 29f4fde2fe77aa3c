namespace Bisturi.Nucleo.Herramientas.Programas;

/// <summary>Un programa que la <i>winget</i> dice que tiene una versión más nueva.</summary>
/// <param name="Nombre">El nombre del programa.</param>
/// <param name="Id">Su identificador en la <i>winget</i>.</param>
/// <param name="Version">La versión instalada.</param>
/// <param name="Disponible">La versión disponible.</param>
/// <param name="Origen">De dónde viene.</param>
/// <param name="Truncado">Si alguno de los textos venía cortado.</param>
public sealed record ProgramaViejo(string Nombre, string Id, string Version, string Disponible, string Origen, bool Truncado);

/// <summary>La lista de programas viejos que escupe la <i>winget</i>, ya partida.</summary>
/// <param name="Programas">Los programas, ya partidos.</param>
/// <param name="Total">Los que <i>winget</i> dice que hay en total, si lo dice.</param>
/// <param name="Tabla">Si la salida venía en forma de tabla.</param>
public sealed record TablaWinget(System.Collections.Generic.IReadOnlyList<ProgramaViejo> Programas, int? Total, bool Tabla);

/// <param name="Ok"><c>false</c> si la búsqueda no se ha podido terminar; y entonces <see cref="Error"/> dice por qué.</param>
/// <param name="SinWinget"><c>true</c> cuando la <i>winget</i> no está en el equipo.</param>
/// <param name="Error">Por qué no se ha podido.</param>
/// <param name="Programas">Lo que la <i>winget</i> dice que hay viejo.</param>
/// <param name="Fecha">Cuándo se ha buscado, como texto.</param>
public sealed record BusquedaActualizaciones(bool Ok, bool SinWinget, string? Error,
                                             System.Collections.Generic.IReadOnlyList<ProgramaViejo> Programas, string? Fecha);

/// <summary>
/// Qué pasó al lanzar la actualización con la <i>winget</i>.
/// </summary>
/// <param name="Ok"><c>true</c> si salió bien; <c>false</c> si no.</param>
/// <param name="Codigo">El código de salida de lo que se lanzó.</param>
/// <param name="Texto">El texto que acompaña al resultado, si lo hay.</param>
/// <param name="Reinicio">Si lo que ha hecho <i>pide</i> un reinicio.</param>
public sealed record ResultadoActualizacion(bool Ok, int Codigo, string? Texto, bool Reinicio);
