/*
 * Sets an optional Windows feature to enabled or disabled, disabled by default, and returns it to
 * its saved state on undo. The Habilitados and Deshabilitados groups decide whether a state counts
 * as done, and pending states are included in both. Both strategies honour the requested target
 * and report that a reboot is needed. Restaurar tries the DISM command first and falls back to the
 * native API.
 */
namespace Bisturi.Nucleo.Proveedores;

using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

public sealed record EstadoCaracteristica(bool Existe, string? Estado);

public sealed class ProveedorCaracteristica(Sesion sesion) : ProveedorComponenteBase<EstadoCaracteristica>(sesion)
{
    /// <summary>
    /// The lists are compared case-insensitively by En, so a pending change counts as already
    /// reaching its target.
    /// </summary>
    private static readonly string[] Habilitados = ["Enabled", "EnablePending"];
    private static readonly string[] Deshabilitados = ["Disabled", "DisablePending", "DisabledWithPayloadRemoved"];
    public override string Tipo => "feature";
    public override string Destino(Accion a) => "feat|" + a.Cad("nombre").ToLowerInvariant();
    public override string Descripcion(Accion a) => "característica " + a.Cad("nombre");
    protected override EstadoCaracteristica Leer(Accion a, Contexto c)
    {
        var raw = Componentes.LeerCaracteristica(a.Cad("nombre"));
        return raw is not null ? new EstadoCaracteristica(true, raw.Estado) : new EstadoCaracteristica(false, null);
    }

    // Una característica que la edición de Windows no contiene no se puede tocar: lo decimos en vez de tratarla como un error.
    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
    {
        // Unlike the other component providers this ignores the saved original, so an undo is also
        // skipped once the feature no longer exists.
        if (Componentes.LeerCaracteristica(a.Cad("nombre")) is not null) return null;
        return "la característica " + a.Cad("nombre") + " no existe en esta build";
    }

    // El campo "estado" pide la característica habilitada o deshabilitada; sin el campo, deshabilitada.
    private static bool QuiereHabilitada(Accion a) => a.Cad("estado", "Deshabilitada") == "Habilitada";
    protected override bool EstaEnDeseado(Accion a, EstadoCaracteristica e)
    {
        // A missing feature is never in the desired state, even when the target is disabled.
        if (!e.Existe) return false;
        return QuiereHabilitada(a) ? En(e.Estado, Habilitados) : En(e.Estado, Deshabilitados);
    }
    protected override string Formato(EstadoCaracteristica e) => e.Existe ? e.Estado ?? "" : "(no existe)";
    public override string FormatoDeseado(Accion a) => QuiereHabilitada(a) ? "Enabled" : "Disabled";
    protected override JsonObject AJson(EstadoCaracteristica e) => new() { ["Existe"] = e.Existe, ["Estado"] = e.Estado };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) => [
        new("DISM /Disable-Feature", (x, _) => { Componentes.PonerCaracteristica(x.Cad("nombre"), QuiereHabilitada(x)); return PideReinicio; }),
        new("API nativa de DISM", (x, _) => { Componentes.PonerCaracteristicaConApi(x.Cad("nombre"), QuiereHabilitada(x)); return PideReinicio; }),
    ];

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        if (!original.Bool("Existe")) return;
        // Example: saved "EnablePending" restores to enabled; "DisabledWithPayloadRemoved" or any
        // unknown state restores to disabled.
        var habilitar = En(original.Cad("Estado"), Habilitados);
        var nombre = a.Cad("nombre");
        try { Componentes.PonerCaracteristica(nombre, habilitar); }
        catch (Exception ex) { Sesion.Log.Detalle(nombre + ": " + ex.Message + "; se prueba con la API nativa de DISM."); Componentes.PonerCaracteristicaConApi(nombre, habilitar); }
    }
    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoCaracteristica e)
    {
        if (!original.Bool("Existe")) return true;
        // Uses the same grouping as Restaurar, so a saved "EnablePending" is satisfied by a
        // current "Enabled".
        return En(original.Cad("Estado"), Habilitados) ? En(e.Estado, Habilitados) : En(e.Estado, Deshabilitados);
    }
    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        if (a.Cad("nombre").Length == 0) problemas.Add("falta 'nombre'");
        var estado = a.Cad("estado", "Deshabilitada");
        // Exactly the two Spanish values are accepted, compared case-sensitively, so "habilitada"
        // is reported as invalid.
        if (estado is not ("Deshabilitada" or "Habilitada")) problemas.Add("estado inválido: " + estado);
        return problemas;
    }
}
