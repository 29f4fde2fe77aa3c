using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Una página del Bisturi tal como declara <c>paginas.json</c>: de qué tipo es, qué ícono lleva,
/// el título y la descripción del idioma pedido, y bajo qué fila de navegación va.</summary>
public sealed record PaginaApp(string Id, string Tipo, int Icono, string Titulo, string Descripcion, string Grupo);

/// <summary>Una fila del menú de la izquierda: su nombre en el idioma pedido y, en orden, las páginas que la
/// componen.</summary>
public sealed record GrupoNavegacion(string Id, string Titulo, IReadOnlyList<PaginaApp> Paginas);

/// <summary>Lo que <c>paginas.json</c> dice de la app: las filas del menú y las páginas al pie.</summary>
public sealed class Navegacion
{
    public const string GrupoPie = "pie";

    public IReadOnlyList<GrupoNavegacion> Grupos { get; }

    public IReadOnlyList<PaginaApp> Pie { get; }

    private Navegacion(IReadOnlyList<GrupoNavegacion> grupos, IReadOnlyList<PaginaApp> pie)
    {
        Grupos = grupos;
        Pie = pie;
    }

    /// <summary>Todas las páginas, las de las filas primero y las del pie al final, en el orden del manifiesto.</summary>
    public IEnumerable<PaginaApp> Todas => Grupos.SelectMany(g => g.Paginas).Concat(Pie);

    /// <returns>La página de identificador <paramref name="id"/>, o <c>null</c> si no existe.</returns>
    public PaginaApp? Buscar(string id) => Todas.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <returns>La navegación de <c>paginas.json</c>, con títulos y descripciones según <paramref name="idioma"/>
    /// y respaldo en español.</returns>
    public static Navegacion Cargar(string dirApp, string idioma)
    {
        JsonNode doc = Json.LeerArchivo(Path.Combine(dirApp, "paginas.json")) ?? throw new InvalidDataException("paginas.json está vacío.");
        // Same fallback rule as Novedades.TextoIdioma, but here languages are key suffixes
        // ("desc_pt") on one object rather than nested keys.
        string TextoEnIdioma(JsonNode n, string prefijo)
        {
            string segun = n.Cad(prefijo + idioma);
            return segun.Length > 0 ? segun : n.Cad(prefijo + "es");
        }

        // Every page is read, whichever group it names; pages whose "nav" matches no group and is
        // not "pie" appear in no list, nor in Todas.
        List<PaginaApp> paginas = [.. doc.Lista("paginas").Select(p => new PaginaApp(
            p.Cad("id"),
            p.Cad("tipo"),
            int.Parse(p.Cad("icono"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            TextoEnIdioma(p, ""),
            TextoEnIdioma(p, "desc_"),
            p.Cad("nav")))];

        List<GrupoNavegacion> grupos = [.. doc.Lista("grupos_nav").Select(g =>
        {
            string id = g.Cad("id");
            List<PaginaApp> enEste = [.. paginas.Where(p => p.Grupo == id)];
            // Only the "empezar" group accepts an explicit order; others keep manifest order.
            List<string> orden = id == "empezar" ? doc.ListaCad("orden_empezar") : [];
            if (orden.Count > 0)
            {
                // Pages absent from orden_empezar get int.MaxValue and go last; OrderBy is stable,
                // so among themselves they keep manifest order.
                enEste = [.. enEste.OrderBy(p => { int i = orden.IndexOf(p.Id); return i >= 0 ? i : int.MaxValue; })];
            }

            return new GrupoNavegacion(id, TextoEnIdioma(g, ""), enEste);
        })];
        // The footer is not a group in grupos_nav; its pages are picked by the reserved "pie"
        // value.
        return new Navegacion(grupos, [.. paginas.Where(p => p.Grupo == GrupoPie)]);
    }
}
