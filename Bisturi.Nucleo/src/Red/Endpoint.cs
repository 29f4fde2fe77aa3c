namespace Bisturi.Nucleo.Red;

/// <summary>Endpoint conocido por identidad, con la categorización heredada.</summary>
/// <param name="Patron">Dominio o patrón de nombre de host (subdominios incluidos).</param>
/// <param name="Categoria">Categoría de seguridad asignada.</param>
/// <param name="Area">Área funcional asignada.</param>
/// <param name="Detalle">Detalle de aplicación del endpoint.</param>
/// <param name="AdGuard">True si sólo figura en listas AdGuard.</param>
/// <param name="Especificidad">Conteo de etiquetas del patrón; desempata el patrón que entrega más información.</param>
public sealed record Endpoint(
    string Patron,
    string Categoria,
    string Area,
    string Detalle,
    bool AdGuard,
    int Especificidad);
