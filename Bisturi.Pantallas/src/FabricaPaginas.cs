using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas;
using Bisturi.Pantallas.Paginas.Actualizaciones;
using Bisturi.Pantallas.Paginas.Ajustes;
using Bisturi.Pantallas.Paginas.Apps;
using Bisturi.Pantallas.Paginas.Asistente;
using Bisturi.Pantallas.Paginas.Herramientas;
using Bisturi.Pantallas.Paginas.Inicio;
using Bisturi.Pantallas.Paginas.Red;

namespace Bisturi.Pantallas;

/// <summary>Cada página del manifiesto conoce su pantalla. Una página sin las
/// reglas todavía, muestra el aviso provisorio en lugar de romper la app.</summary>
public static class FabricaPaginas
{
    /// <summary>
    /// Maps the manifest page type to its screen. Matching is exact and case-sensitive, so an
    /// unknown or misspelled type falls through to PaginaProvisoria rather than throwing, and a new
    /// page type needs its own arm here to get a real screen.
    /// </summary>
    public static PaginaBase Crear(IHost host, PaginaApp p)
    {
        return p.Tipo switch
        {
            "catalogo" => new PaginaCatalogo(host, p),
            // El Inicio es el asistente: la misma página ("asistente" lleva al inicio en el menú).
            "inicio" => new PaginaAsistente(host, p),
            "asistente" => new PaginaAsistente(host, p),
            "apps" => new PaginaApps(host, p),
            "red" => new PaginaRed(host, p),
            "actualizaciones" => new PaginaActualizaciones(host, p),
            "ajustes" => new PaginaAjustes(host, p),
            "limpieza" => new PaginaLimpieza(host, p),
            "espacio" => new PaginaEspacio(host, p),
            "drivers" => new PaginaDrivers(host, p),
            "juegos" => new PaginaJuegos(host, p),
            "programas" => new PaginaProgramas(host, p),
            "arreglar" => new PaginaArreglar(host, p),
            "salud" => new PaginaSalud(host, p),
            "historial" => new PaginaHistorial(host, p),
            _ => new PaginaProvisoria(host, p),
        };
    }
}
