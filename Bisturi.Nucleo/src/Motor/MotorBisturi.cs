/*
 * Plans and applies catalog items against the system through per-type providers taken from the
 * session. Plan resolves each item's stored option, emits progress and calls PlanDeItem.
 * PlanDeItem checks edition, expert tier, build range and requirements, then reads each action's
 * current state. AplicarItem takes that plan, whose actions must be in the same order as
 * item.Acciones, and saves the original before any write. It then logs start and end transactions,
 * runs the provider's strategies through Cadena until a reread confirms the change, and registers
 * the item in aplicados. CapturarOriginalesTanda can capture originals before a batch, and
 * Almacen.CapturadosTanda tells AplicarItem which originals it may discard.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Proveedores;

namespace Bisturi.Nucleo.Motor;

public sealed partial class MotorBisturi(Sesion sesion)
{
    private readonly Sesion sesion = sesion;

    public Almacen Almacen { get; } = new(sesion);

    /// <summary>
    /// The provider is looked up from the session by type string on every call.
    /// </summary>
    private IProveedor Prov(string tipo) => sesion.Proveedores.Obtener(tipo);
    /// <summary>
    /// Expert handling needs both the item's "experto" tier and expert mode enabled in the context.
    /// </summary>
    private static bool EsExperto(Item item, Contexto c)
        => item.Tier == "experto" && c.ModoExperto;

    public bool ProbarRequisito(JsonNode req)
    {
        var nombre = req.Cad("nombre");
        var s = sesion.Sistema;
        // Any unknown type throws; MotivoNoAplica catches that and turns it into a reason. For
        // "tarea" the name is split at its last backslash into folder and task, so "\A\B" gives
        // "\A\" and "B". For "clave" it is split at the first backslash into root and path, with
        // an empty path if there is none. "capability" needs Estado "Installed", and
        // "tamper-apagado" needs a successful read with Tamper exactly false.
        return req.Cad("tipo") switch
        {
            "servicio" => s.Servicios.Leer(nombre) is not null,
            "tarea" => s.Tareas.Leer(nombre[..(nombre.LastIndexOf('\\') + 1)], nombre[(nombre.LastIndexOf('\\') + 1)..]) is not null,
            "appx" => s.Componentes.LeerAppx(nombre).Count > 0,
            "capability" => s.Componentes.LeerCapacidad(nombre)?.Estado == "Installed",
            "feature" => s.Componentes.LeerCaracteristica(nombre) is not null,
            "clave" => nombre.Split('\\', 2) is var partes && s.Registro.ExisteClave(partes[0], partes.Length > 1 ? partes[1] : ""),
            "archivo" => s.Equipo.ExisteRuta(s.Equipo.ExpandirVariables(nombre)),
            "tamper-apagado" => s.Componentes.LeerDefender() is { Ok: true } d && d.Tamper == false,
            var t => throw new InvalidOperationException("Tipo de requisito desconocido: " + t)
        };
    }

    /// <summary>
    /// Checks run in order and the first reason found is returned; null means the item applies.
    /// </summary>
    public string? MotivoNoAplica(Item item, Contexto c, OriginalesArchivo? originales)
    {
        JsonNode a = item.Aplica;
        var ed = a.ListaCad("ediciones");
        if (ed.Count > 0 && !c.IgnorarEdicion && !Ediciones.Esta(ed, c)) return "en esta edición de Windows (" + c.EditionID + ") no tiene efecto";
        if (item.Tier == "experto" && !c.ModoExperto) return "es del modo experto (activalo en Ajustes)";
        // A missing or 0 build_min or build_max means no limit. Example: with build_min 22000 and
        // Build 19045, the result is "requiere build 22000 o superior (hay 19045)".
        if (a.Entero("build_min") is { } bmin and not 0 && c.Build < bmin) return $"requiere build {bmin} o superior (hay {c.Build})";
        if (a.Entero("build_max") is { } bmax and not 0 && c.Build > bmax) return $"sólo hasta la build {bmax} (hay {c.Build})";
        foreach (var rq in a.Lista("requiere"))
        {
            var tipo = rq.Cad("tipo");
            var nombre = rq.Cad("nombre");
            bool presente;
            try { presente = ProbarRequisito(rq); }
            catch (Exception ex) { return $"no se pudo comprobar {tipo} '{nombre}': {ex.Message}"; }
            // A missing appx, capability or feature is tolerated when an action of the same type
            // has its destination in originales, which AplicarItem writes before changing it, so
            // the item still plans and can be undone.
            if (!presente && originales is not null && tipo is "appx" or "capability" or "feature")
            {
                var estaba = item.Acciones.Where(x => x.Tipo == tipo).Any(x =>
                {
                    string? destino = null;
                    // If the provider fails to give a destination, that action counts as having no
                    // recorded original.
                    try { destino = Prov(x.Tipo).Destino(x); } catch (Exception ex2) { sesion.Log.Detalle("No se pudo leer el destino del cambio: " + ex2.Message); }
                    return destino is not null && originales.Destinos.ContainsKey(destino);
                });
                if (estaba) continue;
            }
            // Tamper Protection gets its own reason and is never changed by the code, only
            // reported.
            if (!presente && tipo == "tamper-apagado") return "la Protección contra alteraciones (Tamper Protection) está prendida: si de verdad querés esto, apagala vos en Seguridad de Windows > Protección antivirus y contra amenazas. Bisturí nunca la saltea.";
            if (!presente) return $"no está presente: {tipo} '{nombre}'";
        }
        return null;
    }

    public PlanItem PlanDeItem(Item item, Contexto c, OriginalesArchivo? originales)
    {
        var pi = new PlanItem
        {
            Id = item.Id, Titulo = item.Titulo, Categoria = item.Categoria, Nivel = item.Nivel,
            Veredicto = item.Veredicto, Riesgo = item.Riesgo, Reinicio = item.Reinicio,
            Persistencia = item.Persistencia, PorDefecto = item.PorDefecto
        };
        // Pro-locked and non-applicable items return before any provider call, so their Acciones
        // list stays empty.
        if (item.ProBloqueado) { pi.Estado = "pro"; pi.Motivo = "Bisturí PRO"; return pi; }
        if (MotivoNoAplica(item, c, originales) is { } motivo) { pi.Estado = "na"; pi.Motivo = motivo; return pi; }
        foreach (var a in item.Acciones)
        {
            var pa = new PlanAccion { Tipo = a.Tipo };
            // The entry is added before the provider calls so that an exception still leaves one
            // PlanAccion per action. AplicarItem and CapturarOriginalesTanda index plan.Acciones
            // by the same position.
            pi.Acciones.Add(pa);
            try
            {
                var p = Prov(a.Tipo);
                pa.Destino = p.Destino(a);
                pa.Descripcion = p.Descripcion(a);
                pa.Deseado = p.FormatoDeseado(a);
                var eds = a.Lista("ediciones");
                // Editions can also be set per action: only that action becomes Na, and the other
                // actions of the item can still apply.
                if (eds.Count > 0 && !c.IgnorarEdicion && !Ediciones.Esta(eds, c))
                {
                    pa.Na = true; pa.MotivoNa = "en esta edición (" + c.EditionID + ") se usa otro método";
                    continue;
                }
                if (sesion.Guardas.Revisar(a, EsExperto(item, c)) is { } g) { pa.Error = "BLOQUEADO por guarda: " + g; continue; }
                JsonObject? orig = null;
                // The recorded original, if any, is passed so the provider can judge applicability
                // from the state before Bisturí's change.
                if (originales is not null && originales.Destinos.TryGetValue(pa.Destino!, out var ro)) orig = ro.Original;
                var motNa = p.MotivoNoAplica(a, c, orig);
                if (motNa is not null) { pa.Na = true; pa.MotivoNa = motNa; continue; }
                var estado = p.LeerEstado(a, c);
                pa.Estado = estado;
                pa.Actual = p.FormatoEstado(estado);
                pa.EnDeseado = p.EnDeseado(a, estado);
            }
            catch (Exception ex) { pa.Error = ex.Message; }
        }
        // Precedence is guard block, then any other error, then all actions Na, then "aplicado" or
        // "pendiente"; Motivo takes the first action error in order. Example: one Na action and
        // two in the desired state gives "aplicado"; if either of the two is not in it, the result
        // is "pendiente".
        List<PlanAccion> aplicables = [.. pi.Acciones.Where(x => !x.Na)];
        var err = pi.Acciones.FirstOrDefault(x => x.Error is not null);
        if (pi.Acciones.Any(x => x.Error is not null && x.Error.StartsWith("BLOQUEADO", StringComparison.OrdinalIgnoreCase)))
        { pi.Estado = "bloqueado"; pi.Motivo = err!.Error; }
        else if (err is not null) { pi.Estado = "error"; pi.Motivo = err.Error; }
        else if (aplicables.Count == 0) { pi.Estado = "na"; pi.Motivo = pi.Acciones.FirstOrDefault()?.MotivoNa; }
        else pi.Estado = aplicables.All(x => x.EnDeseado) ? "aplicado" : "pendiente";
        return pi;
    }

    public List<PlanItem> Plan(IReadOnlyList<Item> items, Contexto c, string? fase = null)
    {
        // Originals are read once for the whole plan; aplicados is read lazily, only when some
        // item has options but none chosen.
        var originales = Almacen.LeerOriginales();
        var plan = new List<PlanItem>(items.Count);
        AplicadosArchivo? aplicados = null;
        var n = 0;
        foreach (var it in items)
        {
            n++;
            var itemEf = it;
            // The option stored for this item in aplicados decides which variant is planned.
            if (it.Opcion.Length == 0 && it.Opciones.Count > 0)
            {
                aplicados ??= Almacen.LeerAplicados();
                itemEf = Cargador.ResolverOpcion(it, aplicados.Items.GetValueOrDefault(it.Id)?.Opcion);
            }
            // Progress events and slow-read warnings happen only when a phase name is given; n is
            // 1-based.
            if (fase is not null) sesion.Emitir(new EventoProgreso(fase, n, items.Count, itemEf.Id, itemEf.Titulo));
            var sw = Stopwatch.StartNew();
            plan.Add(PlanDeItem(itemEf, c, originales));
            if (fase is not null && sw.Elapsed.TotalSeconds >= 10) sesion.Log.Aviso($"Leer «{itemEf.Id}» tardó {sw.Elapsed.TotalSeconds:N0} s");
        }
        return plan;
    }

    /// <summary>
    /// Strategies are tried in the provider's order. One succeeds only if it runs without throwing
    /// and a reread through LeerEstado and EnDeseado confirms the desired state. The first
    /// confirmed strategy wins and every failed try adds a line to intentos. With no strategies, or
    /// all failing, Ok is false and the strategy and state are null.
    /// </summary>
    private ResultadoCadena Cadena(IProveedor p, Accion a, Contexto c)
    {
        var intentos = new List<string>();
        foreach (var e in p.Estrategias(a))
        {
            ResultadoEstrategia r;
            try { r = e.Ejecutar(a, c); }
            catch (Exception ex) { intentos.Add(e.Nombre + ": " + ex.Message); continue; }
            object? leido; bool ok;
            try { leido = p.LeerEstado(a, c); ok = p.EnDeseado(a, leido); }
            catch (Exception ex) { intentos.Add(e.Nombre + ": no se pudo releer (" + ex.Message + ")"); continue; }
            if (ok) return new ResultadoCadena(true, e.Nombre, r, leido, intentos);
            intentos.Add(e.Nombre + ": escribió pero al releer no quedó como se pidió");
        }
        return new ResultadoCadena(false, null, null, null, intentos);
    }

    // Adelanta la captura de la tanda SIN escribir nada en el sistema: deja en los originales
    // la copia fiel del estado de antes y marca el destino como capturado en esta tanda.
    public void CapturarOriginalesTanda(Item item, PlanItem plan, Contexto c, OriginalesArchivo originales, string corrida)
    {
        var accs = item.Acciones;
        for (var i = 0; i < accs.Count; i++)
        {
            var a = accs[i];
            // A plan with fewer actions than the item yields null here, and that action is
            // skipped.
            var pa = i < plan.Acciones.Count ? plan.Acciones[i] : null;
            // Only actions the plan shows as needing a change, with a known destination and not
            // blocked by a guard, are captured.
            if (pa is null || pa.Na || pa.EnDeseado || pa.Destino is null) continue;
            if (sesion.Guardas.Revisar(a, EsExperto(item, c)) is not null) continue;
            // An existing original is never overwritten, only its owner list grows; this method
            // saves nothing, so changes stay in originales in memory.
            if (originales.Destinos.TryGetValue(pa.Destino, out var yaOriginal))
            {
                if (!yaOriginal.Items.Contains(item.Id, StringComparer.OrdinalIgnoreCase)) yaOriginal.Items.Add(item.Id);
                continue;
            }
            var p = Prov(a.Tipo);
            object? est;
            // Any read failure other than OutOfMemoryException skips the capture here, and
            // AplicarItem captures that original when it applies the action.
            try { est = p.LeerEstado(a, c); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { sesion.Log.Detalle("No se pudo adelantar el original de " + pa.Destino + " (se captura al aplicar): " + ex.Message); continue; }
            originales.Destinos[pa.Destino] = new RegistroOriginal
            {
                Capturado = Reloj.Ahora(), Corrida = corrida, Tipo = a.Tipo,
                Accion = (JsonObject)a.Datos.DeepClone(), Original = p.AOriginal(est), Items = [item.Id]
            };
            // The mark allows AplicarItem to drop this original if the change fails and the
            // destination is left unchanged.
            Almacen.CapturadosTanda.Add(pa.Destino);
        }
    }

    public ResultadoItem AplicarItem(Item item, PlanItem plan, Contexto c, OriginalesArchivo originales,
        AplicadosArchivo aplicados, string corrida)
    {
        var accs = item.Acciones;
        var resultadoAcc = new List<ResultadoAccion>();
        var destinos = new List<string>();
        var reinicioPedido = false;
        for (var i = 0; i < accs.Count; i++)
        {
            var a = accs[i];
            // Direct indexing: a plan with fewer actions than the item throws here.
            var pa = plan.Acciones[i];
            if (pa.Na) { resultadoAcc.Add(new ResultadoAccion(pa.Destino, "na", pa.MotivoNa)); continue; }
            // A non-Na action with no destination, left that way by a provider error during
            // planning, aborts the whole item, and later actions are not attempted.
            var destino = pa.Destino ?? throw new InvalidOperationException($"La acción {i} de {item.Id} no tiene destino: {pa.Error}");
            destinos.Add(destino);
            // An action already in the desired state counts as done, and its destination stays in
            // the item's register.
            if (pa.EnDeseado) { resultadoAcc.Add(new ResultadoAccion(destino, "ya-estaba", pa.Actual)); continue; }
            if (sesion.Guardas.Revisar(a, EsExperto(item, c)) is { } guarda)
            { resultadoAcc.Add(new ResultadoAccion(destino, "bloqueado", guarda)); continue; }

            var p = Prov(a.Tipo);
            object? estado;
            try { estado = p.LeerEstado(a, c); }
            catch (Exception ex) { resultadoAcc.Add(new ResultadoAccion(destino, "error", "no se pudo leer el estado actual: " + ex.Message)); continue; }

            // Sólo un original capturado en esta tanda (aquí mismo o vía CapturarOriginalesTanda)
            // puede descartarse si el cambio falla y el destino quedó como estaba; uno de una
            // corrida anterior se conserva para no perder el Deshacer.
            var capturadoEnTanda = Almacen.CapturadosTanda.Contains(destino);
            // The immediate save makes the original durable before Respaldar and the strategies
            // touch the system.
            if (!originales.Destinos.TryGetValue(destino, out var orig))
            {
                // Nunca se había tocado: el estado actual ES el original y se guarda ANTES de modificar
                capturadoEnTanda = true;
                orig = new RegistroOriginal { Capturado = Reloj.Ahora(), Corrida = corrida, Tipo = a.Tipo, Accion = (JsonObject)a.Datos.DeepClone(), Original = p.AOriginal(estado), Items = [item.Id] };
                originales.Destinos[destino] = orig;
                Almacen.GuardarOriginales(originales, inmediato: true);
            }
            else
            {
                // Original ya guardado: se completa lo que le falte sin borrar lo que ya había
                JsonObject? completado = null;
                // A null result means there is nothing to add, and the stored original is kept
                // unchanged.
                try { completado = p.CompletarOriginal(a, orig.Original, estado); }
                catch (Exception ex) { sesion.Log.Detalle("No se pudo completar el original guardado: " + ex.Message); }
                if (completado is not null) { orig.Original = completado; Almacen.GuardarOriginales(originales, inmediato: true); }
                if (!orig.Items.Contains(item.Id, StringComparer.OrdinalIgnoreCase)) { orig.Items.Add(item.Id); Almacen.GuardarOriginales(originales, inmediato: false); }
            }
            p.Respaldar(a, c);
            Almacen.AgregarTransaccion(new JsonObject { ["corrida"] = corrida, ["fase"] = "aplicar", ["paso"] = "inicio", ["item"] = item.Id, ["destino"] = destino, ["antes"] = pa.Actual, ["deseado"] = pa.Deseado });
            // Claves y valores que todavía no existían: anotarlo ANTES del cambio,
            // para que Deshacer los borre y no sólo reescriba lo previo
            IReadOnlyList<string> faltantes = [];
            // These must be read before the change, because after the write the keys would already
            // exist.
            try { faltantes = p.ClavesFaltantes(a); }
            catch (Exception ex) { sesion.Log.Detalle("No se pudieron leer las claves faltantes: " + ex.Message); }

            // Reset before running the strategies, so a true value afterwards comes from this
            // action's attempts.
            sesion.Sistema.ComoSistema.Incierto = false;
            var cad = Cadena(p, a, c);
            var actualStr = cad.Estado is null ? null : p.FormatoEstado(cad.Estado);
            if (cad.Ok)
            {
                // Anotar en el original capturado en esta corrida qué claves creó esta acción,
                // para que Deshacer las borre.
                IReadOnlyList<string> claves = faltantes.Count > 0 ? faltantes : cad.Extra?.ClavesCreadas ?? [];
                // Keys are recorded only on an original captured in this same corrida, since an
                // older original may already have had those keys.
                if (claves.Count > 0 && orig.Corrida == corrida && !orig.Original.Bool("ClavesCreadas", false))
                {
                    orig.Original["ClavesCreadas"] = new JsonArray([.. claves.Select(x => (JsonNode)JsonValue.Create(x)!)]);
                    Almacen.GuardarOriginales(originales, inmediato: false);
                }
                if (cad.Extra?.RequiereReinicio == true) reinicioPedido = true;
                resultadoAcc.Add(new ResultadoAccion(destino, "ok", $"{pa.Actual} → {actualStr} (vía {cad.Estrategia})", cad.Estrategia, cad.Intentos));
            }
            else
            {
                resultadoAcc.Add(new ResultadoAccion(destino, "error", string.Join(" | ", cad.Intentos), null, cad.Intentos));
                // When it is unknown whether SYSTEM wrote, the original is kept. Otherwise an
                // original captured in this batch is dropped only if a reread still matches it,
                // and originals from earlier runs are always kept.
                if (capturadoEnTanda && sesion.Sistema.ComoSistema.Incierto)
                    sesion.Log.Aviso(destino + ": no se sabe si SYSTEM llegó a cambiarlo; se conserva el original para poder deshacer.");
                else if (capturadoEnTanda)
                {
                    var sigueComoOriginal = false;
                    try { sigueComoOriginal = p.Restaurado(a, orig.Original, p.LeerEstado(a, c)); }
                    catch (Exception ex) { sesion.Log.Detalle("No se pudo comparar el estado actual con el original: " + ex.Message); }
                    if (sigueComoOriginal) { originales.Destinos.Remove(destino); Almacen.GuardarOriginales(originales, inmediato: false); }
                }
            }
            // The end entry is logged for every action that reached the strategies, whether it
            // succeeded or not.
            Almacen.AgregarTransaccion(new JsonObject { ["corrida"] = corrida, ["fase"] = "aplicar", ["paso"] = "fin", ["item"] = item.Id, ["destino"] = destino, ["ok"] = cad.Ok, ["estrategia"] = cad.Estrategia, ["despues"] = actualStr, ["intentos"] = new JsonArray([.. cad.Intentos.Select(x => (JsonNode)JsonValue.Create(x)!)]) });
        }
        var hechos = resultadoAcc.Count(x => x.Resultado is "ok" or "ya-estaba");
        var fallos = resultadoAcc.Count(x => x.Resultado is "error" or "bloqueado");
        // Estado final: "na" sólo si no hubo ni cambios hechos ni fallos.
        var final = fallos == 0 && hechos > 0 ? "aplicado" : fallos > 0 && hechos > 0 ? "parcial" : fallos > 0 ? "error" : "na";
        // The register is written only when something was done, so an item where everything failed
        // keeps any earlier record untouched.
        if (hechos > 0)
        {
            // Los destinos de registros anteriores que siguen con original guardado no se
            // olvidan: siguen ligados a este item y así se pueden deshacer.
            var anteriores = aplicados.Items.TryGetValue(item.Id, out var viejo)
                ? [.. viejo.Destinos.Where(originales.Destinos.ContainsKey)] : new List<string>();
            // New destinations come first, then earlier ones that still have an original, with
            // duplicates removed ignoring case. RevertirItem walks this order backwards.
            aplicados.Items[item.Id] = new RegistroAplicado { Aplicado = Reloj.Ahora(), Corrida = corrida, Destinos = [.. destinos.Concat(anteriores).Distinct(StringComparer.OrdinalIgnoreCase)], Estado = final, Opcion = item.Opcion.Length > 0 ? item.Opcion : null };
            Almacen.GuardarAplicados(aplicados, inmediato: false);
        }
        // A restart is reported when a strategy asks for one, or when the item declares one and at
        // least one action actually changed; "ya-estaba" does not count.
        var necesitaReinicio = item.Reinicio != "ninguno" && resultadoAcc.Any(x => x.Resultado == "ok");
        return new ResultadoItem(item.Id, item.Titulo, final, resultadoAcc, reinicioPedido || necesitaReinicio, item.Reinicio);
    }

    private static List<string> DestinosDe(string itemId, OriginalesArchivo originales, AplicadosArchivo aplicados)
    {
        // The destinations are the registered ones in their stored order, followed by originals
        // that list this item but are missing from the register.
        var destinos = aplicados.Items.TryGetValue(itemId, out var reg) ? [.. reg.Destinos] : new List<string>();
        destinos.AddRange(originales.Destinos.Where(kv => kv.Value.Items.Contains(itemId, StringComparer.OrdinalIgnoreCase) && !destinos.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList());
        return destinos;
    }
}
