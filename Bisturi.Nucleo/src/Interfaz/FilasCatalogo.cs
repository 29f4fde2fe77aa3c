namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Lo que hay que decirle al usuario antes de ejecutar un cambio.
/// </summary>
public sealed record PedidoConfirmacion(
    string Titulo,
    string Mensaje,
    IReadOnlyList<LineaCambio> Lineas);

public sealed record MovimientoFila(ResultadoMover Resultado, PedidoConfirmacion? Confirmar = null);

/// <summary>Las filas de un subgrupo, con su título y su explicación opcional.</summary>
public sealed record GrupoFilas(
    Subgrupo Grupo,
    string Titulo,
    string? Explicacion,
    IReadOnlyList<VistaItem> Filas);

/// <summary>Un grupo de coincidencias acotado a una página, listo para pintarlo.</summary>
/// <param name="Pagina">Página a la que pertenecen las coincidencias.</param>
/// <param name="Titulo">Título del grupo dentro de esa página.</param>
/// <param name="Filas">Coincidencias de ese grupo.</param>
public sealed record GrupoBusqueda(string Pagina, string Titulo, IReadOnlyList<VistaItem> Filas);

/// <summary>
/// Resultado de escribir en el cuadro de búsqueda: cuántas filas casan, en qué páginas, y hasta <see cref="Maximo"/>.
/// </summary>
/// <param name="Texto">Lo escrito tal cual.</param>
/// <param name="Total">Todas las filas que casan, aunque <paramref name="Grupos"/> traiga
/// solo <see cref="Maximo"/> de ellas.</param>
/// <param name="Grupos">Coincidencias agrupadas por página.</param>
/// <param name="Mas">Filas que casan y no salen, para decir «muestro N de M» en lugar de fingir que son todas.</param>
public sealed record ResultadoBusqueda(
    string Texto,
    int Total,
    IReadOnlyList<GrupoBusqueda> Grupos,
    int Mas)
{
    /// <summary>
    /// Número máximo de filas que se muestran en la respuesta a la búsqueda.
    /// </summary>
    public const int Maximo = 80;
}

/// <param name="Nuevos">Entradas nuevas que se escribirían.</param>
/// <param name="Riesgosos">De <paramref name="Nuevos"/>, las que se consideran riesgosas.</param>
/// <param name="SinCambio">Entradas que ya están escritas tal como quedarían.</param>
public sealed record PreparadoGrupo(
    IReadOnlyList<string> Nuevos,
    IReadOnlyList<string> Riesgosos,
    int Pro,
    int SinCambio);
