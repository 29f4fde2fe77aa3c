namespace Bisturi.Nucleo.Red;

/// <summary>Categorización devuelta por el servicio para un dominio: categoría, área, detalle,
/// patrón y procedencia.</summary>
/// <param name="Categoria">Categoría de seguridad asignada.</param>
/// <param name="Area">Área funcional asignada.</param>
/// <param name="Detalle">Detalle de aplicación del endpoint.</param>
/// <param name="Patron">Dominio o patrón del endpoint que categorizó.</param>
/// <param name="AdGuard">True si sólo figura en listas AdGuard.</param>
public sealed record CategoriaDominio(
    string Categoria,
    string Area,
    string Detalle,
    string Patron,
    bool AdGuard);
