namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>
/// El resultado de mirar si hay una versión nueva: el trozo de la ficha que le
/// cuenta al resto que versión hay en el canal, cuándo, qué trae, dónde bajarla
/// y qué huella de control tiene. <c>Hay</c> dice si hay algo más nuevo; si la
/// lectura falla, viene con <c>Hay</c> apagado y <c>Error</c> con el motivo.
/// </summary>
public sealed record FichaActualizacion(
    bool Hay, string Canal, string Version, string Fecha, string Notas,
    string NotasEn, string Url, string Sha256, long Tamano, string Error,
    string? TipoError = null)
{
    /// <summary>
    /// La misma ficha en el tipo de la biblioteca de licencias.
    /// </summary>
    internal Bisturi.Licencia.Actualizacion ALib() => new()
    {
        Hay = Hay, Canal = Canal, Version = Version, Fecha = Fecha, Notas = Notas,
        NotasEn = NotasEn, Url = Url, Sha256 = Sha256, Tamano = Tamano, Error = Error,
        TipoError = TipoError
    };

    /// <summary>
    /// Null text fields from the library become empty strings, so callers can test Length without
    /// checking for null. Error and TipoError pass through unchanged.
    /// </summary>
    internal static FichaActualizacion De(Bisturi.Licencia.Actualizacion a) => new(
        a.Hay, a.Canal ?? "", a.Version ?? "", a.Fecha ?? "", a.Notas ?? "",
        a.NotasEn ?? "", a.Url ?? "", a.Sha256 ?? "", a.Tamano, a.Error, a.TipoError);

    /// <summary>
    /// Las notas de la versión en el idioma pedido: NotasEn si se pide inglés y
    /// está; si no, las del idioma base — una ficha vieja o hecha a mano no
    /// siempre las trae.
    /// </summary>
    public string NotasIdioma(string idioma)
        => idioma == "en" && NotasEn.Length > 0
            ? NotasEn
            : Notas;
}
