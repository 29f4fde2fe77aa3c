namespace Bisturi.Nucleo.Interfaz;

/// <summary>A dónde llevar al usuario: una página, y —si se puede— el ajuste, la sección y el filtro exactos.</summary>
public sealed record Destino(string Pagina, string? Ajuste = null, string? Seccion = null, FiltroEstado? Filtro = null);

/// <summary>Destinos de los botones y una revisión de que lleven a donde dicen.</summary>
public static class Destinos
{
    public static readonly Destino Asistente = new("asistente");
    public static readonly Destino Limpieza = new("limpieza");
    public static readonly Destino Programas = new("programas");
    public static readonly Destino Salud = new("salud");
    public static readonly Destino Apps = new("apps");
    /// <summary>
    /// Opens the health page scrolled to the disks section, which SeccionesPorPagina must list for
    /// Problemas to accept it.
    /// </summary>
    public static readonly Destino Discos = new("salud", Seccion: SeccionDiscos);
    /// <summary>
    /// Targets a single setting row, so the page must be of a type in TiposConFilas and hold that
    /// catalog item.
    /// </summary>
    public static readonly Destino Hibernacion = new("rendimiento", Ajuste: "energia.hibernacion-off");

    /// <summary>
    /// Button id to destination; keys are case-sensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, Destino> PorBoton { get; } = new Dictionary<string, Destino>(StringComparer.Ordinal)
    {
        ["inicio_asistente"] = Asistente,
        ["sig_asistente"] = Asistente,
        ["sig_discos"] = Discos,
        ["sig_programas"] = Programas,
        ["sig_limpieza"] = Limpieza,
        ["espacio_ir_limpieza"] = Limpieza,
        ["disco_limpieza"] = Limpieza,
        ["sig_salud"] = Salud,
        ["kpi_salud"] = Salud,
        ["kpi_salud_anillo"] = Salud,
        ["kpi_apps"] = Apps,
        ["espacio_ir_hibernacion"] = Hibernacion,
    };

    public const string SeccionDiscos = "discos";

    /// <summary>A qué tipos de página se les puede llevar a una fila de ajuste.</summary>
    public static readonly IReadOnlySet<string> TiposConFilas = new HashSet<string>(new[] { "catalogo", "apps", "red", "actualizaciones" }, StringComparer.Ordinal);

    /// <summary>Qué secciones tiene cada página.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> SeccionesPorPagina = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
    {
        ["salud"] = [SeccionDiscos]
    };

    /// <summary>Si una página de este tipo sabe abrir con ese filtro.</summary>
    public static bool SoportaFiltro(string tipoDePagina, FiltroEstado filtro) => tipoDePagina switch
    {
        "catalogo" => filtro is FiltroEstado.Todos or FiltroEstado.Activos or FiltroEstado.Inactivos or FiltroEstado.Na or FiltroEstado.Recomendados,
        "apps" => filtro is FiltroEstado.Todos or FiltroEstado.Activos or FiltroEstado.Aplicables,
        _ => false
    };

    /// <summary>Un destino a la página, con el filtro si la página lo soporta.</summary>
    public static Destino ParaFiltro(PaginaApp pagina, FiltroEstado filtro)
        => SoportaFiltro(pagina.Tipo, filtro) ? new Destino(pagina.Id, Filtro: filtro) : new Destino(pagina.Id);

    /// <summary>La primera página del grupo de ajustes (entre las de <paramref name="soloIds"/>, si se dan); si no hay, el inicio.</summary>
    public static Destino PrimeraDeAjustes(Navegacion nav, IReadOnlyList<string>? soloIds = null)
        => new(nav.Todas.FirstOrDefault(x => x.Grupo == "ajustes" && (soloIds is null || soloIds.Contains(x.Id)))?.Id ?? "inicio");

    /// <summary>Si el destino es un enlace web o de correo en vez de una página de la app.</summary>
    public static bool EsEnlaceWeb(string? destino)
        => destino is not null && (destino.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                   || destino.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                   || destino.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Por qué el destino no lleva a donde dice; vacía si está bien.</summary>
    public static List<string> Problemas(Destino d, Navegacion nav, CatalogoApp catalogo, IReadOnlyList<Catalogo.Item> items)
    {
        // Lists every fault found rather than stopping at the first, except when the page is
        // missing, since the other checks need its type.
        var lios = new List<string>();
        var pagina = nav.Buscar(d.Pagina);
        if (pagina is null)
        {
            lios.Add($"la página «{d.Pagina}» no está en el menú (paginas.json)");
            return lios;
        }
        if (d.Ajuste is not null)
        {
            var item = items.FirstOrDefault(i => i.Id == d.Ajuste);
            if (item is null)
                lios.Add($"el ajuste «{d.Ajuste}» no está en el catálogo");
            else if (catalogo.PaginaDe(item) != d.Pagina)
                lios.Add($"el ajuste «{d.Ajuste}» está en «{catalogo.PaginaDe(item)}», no en «{d.Pagina}»");
            // Checked even when the item was not found, so a wrong page type is reported too.
            if (!TiposConFilas.Contains(pagina.Tipo))
                lios.Add($"la página «{d.Pagina}» ({pagina.Tipo}) no sabe llevar a una fila");
        }
        if (d.Seccion is not null)
        {
            if (!SeccionesPorPagina.TryGetValue(d.Pagina, out var secciones) || !secciones.Contains(d.Seccion))
                lios.Add($"la página «{d.Pagina}» no tiene la sección «{d.Seccion}»");
        }
        // A destination without a filter passes this check.
        if (d.Filtro is { } filtro && !SoportaFiltro(pagina.Tipo, filtro))
            lios.Add($"la página «{d.Pagina}» ({pagina.Tipo}) no sabe abrir con el filtro {filtro}");
        return lios;
    }
}
