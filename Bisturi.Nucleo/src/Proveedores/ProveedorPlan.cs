/*
 * Manages a power plan of the program's own, named by the action's "guid" and copied from the
 * "base" plan through the IEnergia service. Leer checks whether the plan exists, whether it is
 * active, and whether each listed setting has its declared ac and dc numbers. The strategy creates
 * the plan if missing, writes the settings the plan exposes, and then activates it. AJson records
 * whether the plan existed and which plan was active, replacing one of the program's own plans
 * with the one that preceded it. Restaurar switches away from the plan if it is active and deletes
 * it only if it did not exist before.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Un plan de energía propio, copiado de un plan que ya trae Windows.
/// Al restaurar se vuelve al plan de antes y se borra el propio si no existía.
/// </summary>
public sealed class ProveedorPlan : ProveedorBase<EstadoPlan>
{
    private Sesion _sesion;
    public ProveedorPlan(Sesion sesion)
    {
        _sesion = sesion;
    }
    private IEnergia E => _sesion.Sistema.Energia;

    public override string Tipo => "plan";

    /// <summary>
    /// Lowercased so that different casings of one guid give a single destination key. Leer and
    /// Restaurar compare it with PlanActivo using plain string equality.
    /// </summary>
    private static string Guid(Accion a) => a.Cad("guid", "").ToLowerInvariant();

    public override string Destino(Accion a) => $"plan|{Guid(a)}";

    public override string Descripcion(Accion a) => "plan de energía «" + a.Cad("nombre", "") + "» (lo crea Bisturí)";

    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
    {
        // With a saved original the step always applies so restore can run. Before that, it
        // applies only when the "base" plan to copy is present.
        if (original is not null) return null;
        return !E.PlanExiste(a.Cad("base", "")) ? "este equipo no tiene el plan Equilibrado de Windows para copiarlo" : null;
    }

    protected override EstadoPlan Leer(Accion a, Contexto c)
    {
        var g = Guid(a);
        var activo = E.PlanActivo();
        var existe = E.PlanExiste(g);
        // Starting from existe means a missing plan is never reported with correct values.
        var ok = existe;
        if (existe)
        {
            foreach (var ajuste in a.Datos.Lista("ajustes"))
            {
                var v = E.Valor(g, ajuste!.Cad("subgrupo", ""), ajuste!.Cad("ajuste", ""));
                // Settings the plan does not expose are skipped here, just as the strategy skips
                // writing them.
                if (!v.Existe) continue;
                // Missing numbers on either side compare as 0 through GetValueOrDefault. For
                // example, a plan AC of null against a declared ac of 0 counts as equal.
                if (v.AC.GetValueOrDefault() != ProveedorEnergia.Numero(ajuste!.Nodo("ac")).GetValueOrDefault()) { ok = false; break; }
                // Sin valor con batería declarado, solo cuenta el de enchufado.
                var dc = ProveedorEnergia.Numero(ajuste!.Nodo("dc"));
                if (dc is not null && v.DC.GetValueOrDefault() != dc) { ok = false; break; }
            }
        }
        // ActivoGuid keeps whichever plan is active, even a foreign one, for AJson to save.
        return new EstadoPlan(existe, activo == g, ok, activo);
    }

    protected override bool EstaEnDeseado(Accion a, EstadoPlan e) => e.Existe && e.Activo && e.ValoresOk;

    protected override string Formato(EstadoPlan e) => !e.Existe ? "(no está creado)"
        : !e.Activo ? "creado, sin activar"
        : !e.ValoresOk ? "activo, con ajustes cambiados"
        : "activo";

    public override string FormatoDeseado(Accion a) => "creado y activo";

    protected override JsonObject AJson(EstadoPlan e)
    {
        var activo = e.ActivoGuid ?? "";
        // Si el plan activo al mirar era el nuestro, se guarda el que había antes que él.
        if (Bisturi.Nucleo.Energia.PlanesEnergia.EsDeBisturi(activo))
        {
            var prev = "";
            // Originals are keyed by "plan|guid", the same shape as Destino. If reading fails, the
            // error is logged and prev stays "", which leads to the Balanced fallback.
            try { if (new Motor.Almacen(_sesion).LeerOriginales().Destinos.TryGetValue($"plan|{activo}", out var d)) prev = d.Original.Cad("Activo", ""); }
            catch (Exception ex) { _sesion.Log.Detalle("No se pudo leer el plan de energía original: " + ex.Message); }
            // Lo que hubiera antes del primero nuestro; si no se sabe, el Equilibrado de Windows.
            activo = prev.Length > 0 && !Bisturi.Nucleo.Energia.PlanesEnergia.EsDeBisturi(prev) ? prev : Bisturi.Nucleo.Energia.PlanesEnergia.Equilibrado;
        }
        // An Existia of false is what later tells Restaurar to delete the plan.
        return new JsonObject { ["Existia"] = e.Existe, ["Activo"] = activo };
    }

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) => [
        new("powercfg", (x, _) =>
        {
            var g = Guid(x);
            // A plan that already exists is reused, so a rerun only rewrites its settings and
            // activates it again.
            if (!E.PlanExiste(g))
                E.CrearPlan(x.Cad("base", ""), g, x.Cad("nombre", ""), x.Cad("detalle", ""));
            foreach (var ajuste in x.Datos.Lista("ajustes"))
            {
                var sub = ajuste!.Cad("subgrupo", ""); var ai = ajuste.Cad("ajuste", "");
                if (E.Valor(g, sub, ai).Existe)
                    E.PonerValorPowercfg(g, sub, ai, ProveedorEnergia.Numero(ajuste!.Nodo("ac")), ProveedorEnergia.Numero(ajuste!.Nodo("dc")));
            }
            // Activation comes after the settings are written, so the plan becomes active already
            // configured.
            E.ActivarPlan(g);
            return null;
        })];

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        var g = Guid(a);
        // If another plan is active, the active plan is left alone and only the deletion below may
        // happen.
        if (E.PlanActivo() == g)
        {
            // Se vuelve al plan que estaba; si era uno nuestro (o ya no existe) se va
            // al Equilibrado o, si no está, al primero de Windows que haya.
            var volver = original.Cad("Activo", "");
            // Example: a saved "Activo" that is empty, belongs to the program, or no longer exists
            // falls back to Balanced if present, otherwise to the first plan from Planes that is
            // not the program's. If none is found, the throw below fires before anything is
            // deleted.
            if (volver.Length == 0 || Bisturi.Nucleo.Energia.PlanesEnergia.EsDeBisturi(volver) || !E.PlanExiste(volver))
                volver = E.PlanExiste(Bisturi.Nucleo.Energia.PlanesEnergia.Equilibrado)
                    ? Bisturi.Nucleo.Energia.PlanesEnergia.Equilibrado
                    : (E.Planes().FirstOrDefault(p => !Bisturi.Nucleo.Energia.PlanesEnergia.EsDeBisturi(p)) ?? "");
            if (volver.Length == 0)
                throw new InvalidOperationException("no hay ningún plan de Windows para volver");
            // Switching comes before the delete below, so the plan being removed is no longer the
            // active one.
            E.ActivarPlan(volver);
        }
        // A missing "Existia" reads as false, so the plan is deleted.
        if (!original.Bool("Existia", false) && E.PlanExiste(g))
            E.BorrarPlan(g);
    }

    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoPlan estado)
    {
        if (estado.Activo) return false;  // el plan sigue mandando
        // This mirrors the delete condition in Restaurar.
        if (!original.Bool("Existia", false) && estado.Existe) return false;
        return true;
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        List<string> problemas = [];
        var g = a.Cad("guid", "");
        if (!Bisturi.Nucleo.Energia.PlanesEnergia.EsGuid(g))
            problemas.Add("'guid' tiene que ser un GUID");
        else if (!Bisturi.Nucleo.Energia.PlanesEnergia.EsDeBisturi(g))
            problemas.Add("'guid' tiene que ser de Bisturí (empezar con b157c0de-): nunca se toca un plan ajeno");
        if (!Bisturi.Nucleo.Energia.PlanesEnergia.EsGuid(a.Cad("base", ""))) problemas.Add("'base' tiene que ser un GUID");
        if (a.Cad("nombre", "").Length == 0) problemas.Add("falta 'nombre'");
        var lista = a.Datos.Lista("ajustes");
        if (lista.Count == 0) problemas.Add("falta 'ajustes'");
        // Each setting needs GUID "subgrupo" and "ajuste" values and an "ac" entry. "dc" is
        // optional, matching Leer, which checks it only when declared.
        foreach (var ajuste in lista)
        {
            foreach (var campo in new[] { "subgrupo", "ajuste" })
                if (!Bisturi.Nucleo.Energia.PlanesEnergia.EsGuid(ajuste!.Cad(campo, ""))) problemas.Add($"ajuste: '{campo}' tiene que ser un GUID");
            if (ajuste!.Nodo("ac") is null) problemas.Add("ajuste sin 'ac'");
        }
        // An empty list means the action is valid.
        return problemas;
    }
}
