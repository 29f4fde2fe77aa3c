/*
 * Reads, changes and restores one setting of the active power plan, or the hibernation switch, for
 * an action. MotivoNoAplica and Leer query the active plan through the session's power interface,
 * and EstaEnDeseado compares the read state with the action's ac and dc. Estrategias writes
 * through powercfg, with the plan's registry values as a second strategy. The state is saved
 * through AJson, and Completar can append other plans' values under Otros. Restaurar and
 * EstaRestaurado walk the same list from PlanesDelOriginal, so they write and check the same
 * plans.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;
using Bisturi.Nucleo.Energia;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Ajustes del plan de energía activo y la hibernación.
///
/// Destino: <c>pwr|&lt;subgrupo&gt;|&lt;ajuste&gt;</c>, en minúsculas, o <c>pwr|hibernacion</c>. Si entre medio se
/// activó otro plan, el original guarda también sus valores bajo <c>Otros.{guid del plan}.{AC, DC}</c> y
/// restaurar los devuelve en cada plan que siga existiendo.
/// </summary>
public sealed class ProveedorEnergia(Sesion sesion) : ProveedorBase<EstadoEnergia>
{
    Sesion _sesion = sesion;

    /// <summary>
    /// Resolved from the session on every use, so each call goes to whatever power interface the
    /// session holds at that moment.
    /// </summary>
    IEnergia E => _sesion.Sistema.Energia;

    public override string Tipo => "energia";

    /// <summary>
    /// Hibernation actions are marked by especial set to hibernacion; every other action is treated
    /// as a plan setting.
    /// </summary>
    static bool EsHibernacion(Accion a) => a.Cad("especial", "") == "hibernacion";

    /// <summary>
    /// Parses the node's text as a whole number with the invariant culture; a null node gives null,
    /// while text that is not an integer makes long.Parse throw.
    /// </summary>
    internal static long? Numero(JsonNode? n) => n == null ? null : long.Parse(n.ComoTexto(), NumberStyles.Integer, CultureInfo.InvariantCulture);

    /// <summary>
    /// Both parts are lowercased so the same setting gives one key whatever its case: subgrupo A1
    /// and ajuste B2 give pwr|a1|b2.
    /// </summary>
    public override string Destino(Accion a) => EsHibernacion(a) ? "pwr|hibernacion" : $"pwr|{a.Cad("subgrupo", "").ToLowerInvariant()}|{a.Cad("ajuste", "").ToLowerInvariant()}";

    public override string Descripcion(Accion a) => EsHibernacion(a) ? "energía: hibernación" : "energía (plan activo): " + (a.Cad("nombre", "").Length > 0 ? a.Cad("nombre", "") : a.Cad("ajuste", ""));

    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
    {
        if (EsHibernacion(a))
            return E.Hibernacion() == null ? "este equipo no informa si soporta hibernación" : null;
        var plan = E.PlanActivo();
        if (string.IsNullOrEmpty(plan))
            return "no se pudo leer el plan de energía activo";
        // Applies only when the active plan reports the setting as existing.
        return E.Valor(plan, a.Cad("subgrupo", ""), a.Cad("ajuste", "")).Existe ? null : "este equipo no tiene ese ajuste de energía";
    }

    protected override EstadoEnergia Leer(Accion a, Contexto c)
    {
        if (EsHibernacion(a))
            return new EstadoEnergia(true, null, null, null, E.Hibernacion());
        var plan = E.PlanActivo();
        // Unlike MotivoNoAplica, a missing active plan here is an error rather than a reason to
        // skip.
        if (string.IsNullOrEmpty(plan))
            throw new InvalidOperationException("no se pudo leer el plan de energía activo");
        var v = E.Valor(plan, a.Cad("subgrupo", ""), a.Cad("ajuste", ""));
        // Records the plan it read from, which Completar later compares with the original's plan.
        return new EstadoEnergia(v.Existe, plan, v.AC, v.DC, null);
    }

    protected override bool EstaEnDeseado(Accion a, EstadoEnergia e)
    {
        if (EsHibernacion(a))
            return e.Hibernacion == a.Bool("valor", false);
        if (!e.Existe)
            return false;                                                               // no verificable
        // A missing number on either side counts as 0, so a wanted ac of 0 matches an unread AC.
        if (e.AC.GetValueOrDefault() != Numero(a.Nodo("ac")).GetValueOrDefault())
            return false;
        var dc = Numero(a.Nodo("dc"));
        // Without dc in the action only AC is checked; with dc, DC must match too.
        return dc == null || e.DC.GetValueOrDefault() == dc;
    }

    protected override string Formato(EstadoEnergia e)
    {
        // A hibernation state from Leer has Existe true and no Plan, so it lands here even when
        // Hibernacion is null and shows as unknown.
        if (e.Hibernacion != null || (e.Plan == null && e.Existe))
            return e.Hibernacion == true ? "activada" : (e.Hibernacion != null ? "desactivada" : "(desconocido)");
        return e.Existe ? $"enchufado {e.AC} / batería {e.DC}" : "(no existe)";
    }

    public override string FormatoDeseado(Accion a)
    {
        if (EsHibernacion(a))
            return a.Bool("valor", false) ? "activada" : "desactivada";
        var dc = a.Nodo("dc");
        return "enchufado " + a.Cad("ac", "") + (dc != null ? " / batería " + dc.ComoTexto() : "");
    }

    /// <summary>
    /// These keys are the ones Restaurar, EstaRestaurado, Completar and PlanesDelOriginal read back
    /// from the saved original.
    /// </summary>
    protected override JsonObject AJson(EstadoEnergia e) => new()
    {
        ["Existe"] = e.Existe,
        ["Plan"] = e.Plan,
        ["AC"] = e.AC,
        ["DC"] = e.DC,
        ["Hibernacion"] = e.Hibernacion
    };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a)
    {
        if (EsHibernacion(a))
            return
            [
                new Estrategia("powercfg /hibernate", (x, _) => { E.PonerHibernacion(x.Bool("valor", false)); return null; })
            ];
        // Two strategies, listed with powercfg first and the direct registry write second; both
        // target the plan active when they run, through PlanObjetivo.
        return
        [
            new Estrategia("powercfg", (x, _) =>
            {
                E.PonerValorPowercfg(PlanObjetivo(), x.Cad("subgrupo", ""), x.Cad("ajuste", ""), Numero(x.Nodo("ac")), Numero(x.Nodo("dc")));
                return null;
            }),
            new Estrategia("registro del plan", (x, _) =>
            {
                E.PonerValorRegistro(PlanObjetivo(), x.Cad("subgrupo", ""), x.Cad("ajuste", ""), Numero(x.Nodo("ac")), Numero(x.Nodo("dc")));
                return new ResultadoEstrategia(null, true, false);
            })
        ];
    }

    protected override JsonObject? Completar(Accion a, JsonObject original, EstadoEnergia estado)
    {
        if (EsHibernacion(a))
            return null;
        var plan = estado.Plan ?? "";
        // Nothing is added when the state has no plan, the setting does not exist, or the active
        // plan is still the original's own plan, compared ignoring case.
        if (plan.Length == 0 || !estado.Existe || string.Equals(plan, original.Cad("Plan", ""), StringComparison.OrdinalIgnoreCase))
            return null;
        // A plan already recorded under Otros keeps its first values.
        if (original.Nodo("Otros") is JsonObject otros && otros.Any(k => string.Equals(k.Key, plan, StringComparison.OrdinalIgnoreCase)))
            return null;
        // Works on a deep copy so the original passed in is left unchanged. Example: original Plan
        // p1 and active plan p2 with AC 5 and DC 3 give a copy with Otros.p2 = {AC: 5, DC: 3}.
        var c = (JsonObject)original.DeepClone();
        var bajo = c["Otros"] as JsonObject ?? (JsonObject)(c["Otros"] = new JsonObject());
        bajo[plan] = new JsonObject { ["AC"] = estado.AC, ["DC"] = estado.DC };
        return c;
    }

    /// <summary>
    /// El plan del original y, bajo <c>Otros</c>, el resto de planes. Cada entrada: plan, AC, DC.
    /// </summary>
    static List<(string Plan, long? AC, long? DC)> PlanesDelOriginal(JsonObject original)
    {
        // The original's own plan always comes first, followed by the Otros entries in their
        // stored order.
        var planes = new List<(string, long?, long?)>([(original.Cad("Plan", ""), Numero(original.Nodo("AC")), Numero(original.Nodo("DC")))]);
        if (original.Nodo("Otros") is JsonObject bajo)
            foreach (var (plan, par) in bajo)
                planes.Add((plan, Numero(par.Nodo("AC")), Numero(par.Nodo("DC"))));
        return planes;
    }

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        if (EsHibernacion(a))
        {
            // Hibernation is only set back if the original recorded a value for it.
            if (original.Nodo("Hibernacion") != null)
                E.PonerHibernacion(original.Bool("Hibernacion", false));
            return;
        }
        if (!original.Bool("Existe", false))
            return;                                                                     // nada que devolver
        // DC is restored only when the action itself sets dc; otherwise null is passed for it.
        var dc = a.Nodo("dc") != null;
        var escritos = false;
        foreach (var (plan, ac, dcOriginal) in PlanesDelOriginal(original))
        {
            // The first entry, the original's own plan, is always written; later plans are written
            // only if they still exist.
            if (escritos && !E.PlanExiste(plan))
                continue;                                                               // plan borrado entre medio: se salta
            escritos = true;
            var valorDc = dc ? dcOriginal : null;
            // If powercfg throws, the failure is logged and the same values are written to the
            // plan's registry instead; an exception from that write is not caught.
            try
            {
                E.PonerValorPowercfg(plan, a.Cad("subgrupo", ""), a.Cad("ajuste", ""), ac, valorDc);
            }
            catch (Exception ex)
            {
                _sesion.Log.Detalle($"powercfg no pudo devolver el valor en {plan} ({ex.Message}); se escribe en el registro del plan");
                E.PonerValorRegistro(plan, a.Cad("subgrupo", ""), a.Cad("ajuste", ""), ac, valorDc);
            }
        }
    }

    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoEnergia estado)
    {
        if (EsHibernacion(a))
            return original.Nodo("Hibernacion") == null || estado.Hibernacion == original.Bool("Hibernacion", false);
        if (!original.Bool("Existe", false))
            return true;
        var escritos = false;
        foreach (var (plan, ac, dc) in PlanesDelOriginal(original))
        {
            // Same skipping as Restaurar, so only the plans that were written are checked.
            if (escritos && !E.PlanExiste(plan))
                continue;                                                               // no se comprobó lo que nunca se escribió
            escritos = true;
            var v = E.Valor(plan, a.Cad("subgrupo", ""), a.Cad("ajuste", ""));
            // Missing values count as 0, as in EstaEnDeseado.
            if (v.AC.GetValueOrDefault() != ac.GetValueOrDefault())
                return false;
            if (a.Nodo("dc") != null && v.DC.GetValueOrDefault() != dc.GetValueOrDefault())
                return false;
        }
        return true;
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        if (EsHibernacion(a))
        {
            if (a.Nodo("valor") == null)
                problemas.Add("hibernación sin 'valor'");
            return problemas;
        }
        foreach (var guid in new[] { "subgrupo", "ajuste" })
            if (!PlanesEnergia.EsGuid(a.Cad(guid, "")))
                problemas.Add($"'{guid}' tiene que ser un GUID");
        if (a.Nodo("ac") == null)
            problemas.Add("falta 'ac'");
        // Asking to choose a plan is rejected because writes always target the active plan.
        if (a.Bool("plan", false))
            problemas.Add("no se elige plan: Bisturí sólo cambia el plan activo");
        return problemas;
    }

    /// <summary>Plan de escritura: el activado. En esta versión no se elige plan.</summary>
    string PlanObjetivo() => E.PlanActivo() ?? throw new InvalidOperationException("no se pudo leer el plan de energía activo");
}
