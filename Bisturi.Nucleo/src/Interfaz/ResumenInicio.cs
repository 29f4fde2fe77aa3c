using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Lo que el Inicio resume en un número y la página Salud muestra completo.</summary>
public static class ResumenInicio
{
    /// <summary>
    /// La salud de los chequeos: los que no aplican ("na") no cuentan; "falla" y "error" son
    /// fallas, "aviso" son avisos y el porcentaje es la parte en "ok".
    /// </summary>
    public static SaludInicio Salud(IEnumerable<JsonObject> chequeos)
    {
        List<JsonObject> aplican = [.. chequeos.Where(c => c.Cad("estado") != "na")];
        int ok = aplican.Count(c => c.Cad("estado") == "ok");
        List<JsonObject> fallas = [.. aplican.Where(c => c.Cad("estado") is "falla" or "error")];
        List<JsonObject> avisos = [.. aplican.Where(c => c.Cad("estado") == "aviso")];
        // Rounded down, so 100 only shows when every check is ok: 19 of 20 gives 95, 199 of 200
        // gives 99. With nothing that applies there is nothing wrong either, so it is 100.
        int porcentaje = aplican.Count == 0 ? 100 : (int)(100L * ok / aplican.Count);
        return new SaludInicio(ok, aplican.Count, porcentaje, fallas, avisos);
    }
}
