using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Herramientas.Debloat;

/// Un texto "Qué se rompe" en los dos idiomas: la traducción viene de la fuente.
public sealed record TextoRompe(string Es, string En);

/// Un grupo tildable, ya aplanado: el id del grupo, el id del nivel al que pertenece y las
/// rutas que lo programan más sus complementos.
public sealed record GrupoDebloat(string Id, string Nivel, JsonObject Titulo, TextoRompe? Rompe,
    IReadOnlyList<string> Items, IReadOnlyList<string> Complementos);

/// Los niveles y grupos de debloat.json, aplanados para listarlos y calcular los ids de un nivel
/// (acumulativo).
public sealed class DebloatNiveles(JsonNode datos)
{
    /// Los niveles en orden, de menor a mayor.
    public static readonly IReadOnlyList<string> OrdenNiveles = ["seguro", "recomendado", "fuerte"];

    public JsonNode Datos { get; } = datos;

    public static DebloatNiveles Cargar(string raiz, string? ruta = null) =>
        new(Json.LeerArchivo(ruta ?? Path.Combine(raiz, "data", "debloat.json")));

    /// <summary>
    /// Parsed again on every access; an absent or non-object entry is skipped.
    /// </summary>
    public IReadOnlyList<JsonObject> Niveles =>
        JsonExtensiones.Lista(Datos, "niveles").OfType<JsonObject>().ToList();

    public JsonObject? Nivel(string id) => Niveles.FirstOrDefault(n => n.Cad("id", "") == id);

    /// Todos los grupos, con su nivel. Un nivel con items propios produce una entrada para ellos,
    /// más una por cada uno de sus grupos.
    public IReadOnlyList<GrupoDebloat> Grupos()
    {
        var grupos = new List<GrupoDebloat>();
        foreach (JsonObject nv in Niveles)
        {
            var modulos = nv.ListaCad("items");
            // The level's own items form an entry whose id equals the level id and which carries
            // no "rompe" text and no complements.
            if (modulos.Count > 0) grupos.Add(new(nv.Cad("id", ""), nv.Cad("id", ""), nv, null, modulos, Array.Empty<string>()));
            foreach (JsonObject g in JsonExtensiones.Lista(nv, "grupos").OfType<JsonObject>())
            {
                // The English text falls back to the Spanish one; without Spanish text there is no
                // Rompe at all, even if English is present.
                TextoRompe? rompe = g.Cad("rompe_es", "").Length == 0 ? null
                    : new(g.Cad("rompe_es", ""), g.Cad("rompe_en", g.Cad("rompe_es", "")));
                grupos.Add(new(g.Cad("id", ""), nv.Cad("id", ""), g, rompe, g.ListaCad("items"), g.ListaCad("complementos")));
            }
        }
        return grupos;
    }

    /// Los ids de un nivel. Acumulativo: el nivel recomendado incluye lo de seguro; el fuerte
    /// incluye lo de ambos más sus grupos (sólo los elegidos, si se pasan grupos).
    public IReadOnlyList<string> Ids(string nivel, IReadOnlyCollection<string>? grupos = null)
    {
        // Position in OrdenNiveles gives the rank: "recomendado" is 1 and includes levels 0 and 1.
        int n = OrdenNiveles.ToList().IndexOf(nivel);
        if (n < 0) throw new ArgumentException($"Nivel desconocido: {nivel}", nameof(nivel));
        var ids = new List<string>();
        foreach (var g in Grupos())
        {
            // A level in the file but not in OrdenNiveles has rank -1, so it is always included.
            if (OrdenNiveles.ToList().IndexOf(g.Nivel) > n) continue;   // mayor nivel que el elegido
            // Filtering by chosen groups touches only "fuerte"; a null list takes every fuerte
            // group, while an empty list takes none of them. The fuerte level's own items entry is
            // filtered too, unless its level id is in the list.
            if (g.Nivel == "fuerte" && grupos is not null && !grupos.Contains(g.Id)) continue; // del fuerte, sólo los elegidos
            foreach (var id in g.Items.Concat(g.Complementos))
                if (!ids.Contains(id)) ids.Add(id);
        }
        return ids;
    }
}
