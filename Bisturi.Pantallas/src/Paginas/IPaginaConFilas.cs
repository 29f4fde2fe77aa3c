using Bisturi.Nucleo.Interfaz;

namespace Bisturi.Pantallas.Paginas;

/// <summary>Una página con filas de ajustes a las que se puede saltar.</summary>
public interface IPaginaConFilas
{
    /// <summary>
    /// Jumps to the row of a setting; false when this page has no row with that id.
    /// </summary>
    bool IrAFila(string idAjuste);

    /// <summary>Aplica un filtro de estado a las filas.</summary>
    bool AplicarFiltro(FiltroEstado filtro);
}

/// <summary>
/// Una página dividida en secciones que se pueden abrir desde fuera.
/// </summary>
public interface IPaginaConSecciones
{
    /// <summary>
    /// Pasa a ser la sección abierta. Devuelve false si esta página no tiene esa sección.
    /// </summary>
    bool IrASeccion(string seccion);
}
