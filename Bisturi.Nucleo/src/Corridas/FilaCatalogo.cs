namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Una fila del catálogo de opciones.
/// </summary>
/// <param name="Id">Identificador de la opción.</param>
/// <param name="Estado">Estado de la opción tal como lo presenta la consola.</param>
/// <param name="Veredicto">Lectura visible ya presentada para la consola.</param>
/// <param name="Nivel">Nivel de confianza tal como viene en el archivo.</param>
/// <param name="Categoria">Categoría ya presentada para la consola.</param>
/// <param name="Titulo">Título técnico del catálogo.</param>
/// <param name="PorDefecto">Si la opción viene marcada por defecto.</param>
public sealed record FilaCatalogo(string Id, string Estado, string Veredicto,
    string Nivel, string Categoria, string Titulo, bool PorDefecto);
