using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Salud;

/// <summary>
/// Implementación de <see cref="IPrevios"/> sobre el sistema real: evalúa las firmas de
/// <c>data/firmas.json</c> con las comprobaciones conocidas y reporta los desvíos de la
/// salud del sistema contra la referencia de fábrica del cliente.
/// </summary>
public sealed partial class PreviosBisturi : IPrevios
{
    private readonly Sesion _sesion;
    private readonly LectorFirmas _lector;
    private readonly Func<IReadOnlyList<JsonNode?>> _firmas;
    private readonly IReadOnlyDictionary<string, Func<LectorFirmas, bool?>> _comprobaciones;

    public PreviosBisturi(
        Sesion sesion,
        ISaludSistema salud,
        Func<IReadOnlyList<JsonNode?>>? firmas = null,
        IReadOnlyDictionary<string, Func<LectorFirmas, bool?>>? comprobaciones = null)
    {
        _sesion = sesion;
        _lector = new LectorFirmas(sesion.Sistema, salud);
        // The default reloads firmas.json on every Buscar call, because _firmas is invoked each
        // time rather than cached.
        _firmas = firmas ?? (() => Importar(sesion.Raiz));
        _comprobaciones = comprobaciones ?? ComprobacionesFirmas.PorId;
    }

    /// <summary>Firmas de <c>data/firmas.json</c>; vacío si el archivo no existe.</summary>
    public static IReadOnlyList<JsonNode?> Importar(string raiz)
    {
        string ruta = Path.Combine(raiz, "data", "firmas.json");
        if (!File.Exists(ruta))
        {
            return Array.Empty<JsonNode?>();
        }
        return Json.LeerArchivo(ruta).Lista("firmas").OfType<JsonNode?>().ToList();
    }

    public IReadOnlyList<JsonObject> Buscar(Contexto contexto)
    {
        var halladas = new List<JsonObject>();
        // Only signatures whose check runs and returns exactly true become findings.
        foreach (JsonNode? firma in _firmas())
        {
            // Las firmas de registro de arranque (tipo "bcd") no se evalúan desde el nucleo.
            if (firma.Cad("tipo", "") == "bcd")
            {
                continue;
            }
            // A signature whose id has no registered check is skipped without logging.
            if (!_comprobaciones.TryGetValue(firma.Cad("id", ""), out Func<LectorFirmas, bool?>? comprueba))
            {
                continue;
            }
            // Both false and null (a check that could not be evaluated) are excluded, so an
            // unreadable source never counts as evidence.
            if (Evaluar(firma.Cad("id", ""), comprueba) != true)
            {
                continue;
            }
            // A missing especificidad defaults to "weak", the value that gives the lowest
            // severity.
            string especificidad = firma.Cad("especificidad", "weak");
            string implica = firma.Cad("implica", "");
            // Tema matches a substring anywhere in implica, case-insensitively, so any mention of
            // a listed defense makes the signature thematic.
            bool tematica = Tema().IsMatch(implica);
            // Temática y no débil es crítico; temática o única, aviso; el resto informa.
            string gravedad = tematica && especificidad != "weak" ? "critico" : tematica || especificidad == "unique" ? "aviso" : "info";
            halladas.Add(new JsonObject
            {
                ["herramienta"] = firma.Cad("herramienta", ""),
                ["firma"] = firma.Cad("id", ""),
                ["evidencia"] = firma.Cad("que", ""),
                ["implica"] = implica,
                ["especificidad"] = especificidad,
                ["gravedad"] = gravedad,
            });
        }
        return halladas;
    }

    /// <summary>Una comprobación que falla (archivo ilegible, registro denegado) queda sin valor (null): un instrumento sin información, no una información falsa.</summary>
    private bool? Evaluar(string id, Func<LectorFirmas, bool?> comprueba)
    {
        try
        {
            return comprueba(_lector);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
                                        or Win32Exception or FormatException or TimeoutException)
        {
            _sesion.Log.Detalle($"No se pudo evaluar la firma {id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Desvíos contra la referencia de fábrica del cliente: cada ítem de
    /// <paramref name="salud"/> con estado "falla" en uno de los grupos conocidos, con su
    /// valor actual y el esperado; "reparable" marca los ids que se pueden reparar.
    /// </summary>
    public IReadOnlyList<JsonObject> DesviosFabrica(Contexto contexto, IReadOnlyList<JsonObject> salud)
    {
        string[] gruposDefinitivos = { "seguridad", "actualizaciones", "arranque", "anticheat", "audio", "sistema" };
        string[] opcionalesReparacion = { "actualizaciones.servicios", "actualizaciones.politicas", "seguridad.certificados-raiz", "seguridad.blocklist-drivers", "arranque.tareas-criticas", "sistema.hora", "audio.permiso-microfono" };
        var desvios = new List<JsonObject>();
        // A null salud list is treated as empty and gives no deviations.
        foreach (JsonObject? item in salud ?? Array.Empty<JsonObject>())
        {
            // Null items, items not in "falla" state, and items outside the known groups are
            // ignored; the group must match exactly, including case.
            if (item == null
                || item.Cad("estado", "") != "falla"
                || !gruposDefinitivos.Contains(item.Cad("grupo", "")))
            {
                continue;
            }
            desvios.Add(new JsonObject
            {
                ["id"] = item.Cad("id", ""),
                ["titulo"] = item.Cad("titulo", ""),
                ["actual"] = item.Cad("valor", ""),
                ["fabrica"] = item.Cad("esperado", ""),
                ["regla"] = "",
                ["reparable"] = opcionalesReparacion.Contains(item.Cad("id", "")),
            });
        }
        return desvios;
    }

    /// <summary>Léxico de defensas de Windows que marca una firma como temática.</summary>
    [GeneratedRegex("4\\.[1-7]|defender|windows update|hosts|smartscreen|mitigac|vbs|hvci", RegexOptions.IgnoreCase)]
    private static partial Regex Tema();
}
