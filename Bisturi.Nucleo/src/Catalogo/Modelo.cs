/*
 * Typed views over catalog JSON objects. Accion and Item read each field from the wrapped
 * JsonObject on every access, with defaults, and keep no copies, so edits to Datos show at once.
 * ErrorCatalogo pairs a file and item id with their error messages.
 */
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Catalogo;

/// <summary>
/// Tipo selects which check Guardas applies; a missing key reads as the default, empty unless
/// another is given.
/// </summary>
public sealed class Accion(JsonObject datos)
{
    public JsonObject Datos { get; } = datos;
    public string Tipo => Datos.Cad("tipo");
    public string Cad(string clave, string porDefecto = "") => Datos.Cad(clave, porDefecto);
    public bool Bool(string clave, bool porDefecto = false) => Datos.Bool(clave, porDefecto);
    public JsonNode? Nodo(string clave) => Datos.Nodo(clave);
    public bool Tiene(string clave) => Datos.Tiene(clave);
    public List<string> Lista(string clave) => Datos.ListaCad(clave);
    /// <summary>
    /// Deep clone, so edits to the copy leave the original JSON untouched.
    /// </summary>
    public Accion Copia() => new((JsonObject)Datos.DeepClone());
}

public sealed class Item(JsonObject datos)
{
    public JsonObject Datos { get; } = datos;
    public string Id => Datos.Cad("id");
    /// <summary>
    /// Falls back to the id when no title is set.
    /// </summary>
    public string Titulo => Datos.Cad("titulo", Id);
    public string Categoria => Datos.Cad("categoria");
    public string Nivel => Datos.Cad("nivel");
    public string Veredicto => Datos.Cad("veredicto");
    public string Riesgo => Datos.Cad("riesgo");
    public string Reinicio => Datos.Cad("reinicio", "ninguno");
    public string Persistencia => Datos.Cad("persistencia", "desconocida");
    public bool PorDefecto => Datos.Bool("por_defecto");
    /// <summary>normal o pro, según el tier del que venga el paquete del catálogo.</summary>
    public string Tier => Datos.Cad("tier", "normal");

    /// <summary>Casilla que corresponde al item dentro de una misma técnica (técnicas multi-opción).</summary>
    public string Opcion => Datos.Cad("_opcion");

    public bool ProBloqueado => Datos.Bool("_proBloqueado");
    public string Archivo => Datos.Cad("_archivo");
    public JsonNode? Aplica => Datos.Nodo("aplica");
    /// <summary>
    /// Builds a new list on each access and skips non-object entries; each Accion wraps the item's
    /// own node, so changes through it alter this item's data.
    /// </summary>
    public IReadOnlyList<Accion> Acciones => Datos.Lista("acciones").OfType<JsonObject>().Select(x => new Accion(x)).ToList();

    /// <summary>Valores que puede tomar la técnica (técnicas multi-opción).</summary>
    public IReadOnlyList<JsonObject> Opciones => Datos.Lista("opciones").OfType<JsonObject>().ToList();
}

public sealed record ErrorCatalogo(string Archivo, string Id, IReadOnlyList<string> Errores);
