using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Herramientas.Arreglos;

/// <summary>Un arreglo: lo que se muestra, si hace falta reiniciar y lo que se hace.</summary>
public sealed class Arreglo(JsonObject datos)
{
    /// <summary>
    /// Every property reads this object on each access, so later edits to it show up at once.
    /// </summary>
    public JsonObject Datos { get; } = datos;
    public string Id => Datos.Cad("id");
    public JsonNode? Titulo => Datos.Nodo("titulo");
    public JsonNode? Problema => Datos.Nodo("problema");
    public JsonNode? Hace => Datos.Nodo("hace");
    public bool Reinicio => Datos.Bool("reinicio");
    public JsonNode? Confirmar => Datos.Nodo("confirmar");
}

/// <summary>Un grupo de arreglos con su icono.</summary>
public sealed class CategoriaArreglos(JsonObject datos)
{
    public JsonObject Datos { get; } = datos;
    public string Id => Datos.Cad("id");
    public JsonNode? Titulo => Datos.Nodo("titulo");
    /// <summary>
    /// With no "icono" field, the icon falls back to the code E90F.
    /// </summary>
    public string Icono => Datos.Cad("icono", "E90F");
    /// <summary>
    /// A new list is built on every read; entries under "fixes" that are not objects are skipped.
    /// </summary>
    public IReadOnlyList<Arreglo> Arreglos => Datos.Lista("fixes").OfType<JsonObject>().Select(o => new Arreglo(o)).ToList();
}
