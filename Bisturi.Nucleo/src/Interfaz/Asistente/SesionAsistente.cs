using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Nodes;

#pragma warning disable CA1416, CA1812
namespace Bisturi.Nucleo.Interfaz.Asistente;

/// <summary>
/// Estado del asistente dentro de la ventana: la fase, las respuestas y el plan.
/// Vive en la ventana entre página y página; lo que vale entre sesiones va al config.json, nodo asistente.
/// </summary>
public sealed class SesionAsistente
{
    private readonly EstadoApp _app;
    private ExtrasPendientes? _extras;
    private ResultadoAplicar? _resultadoAjustes;
    private HashSet<string> _idsDelPlan = new(StringComparer.Ordinal);
    private readonly List<LineaResumen> _resExtras = [];

    /// <summary>Bloque que se está respondiendo: "base" o el id de una tarjeta.</summary>
    public string Bloque { get; private set; } = "base";

    /// <summary>Fase en curso.</summary>
    public FaseAsistente Fase { get; private set; }

    /// <summary>Índice de la pregunta que estás viendo.</summary>
    public int Indice { get; private set; }

    /// <summary>Si se recorren todas las tarjetas una tras otra.</summary>
    public bool Todo { get; private set; }

    /// <summary>Respuestas por id de pregunta.</summary>
    public Respuestas Respuestas { get; }

    /// <summary>Preguntas que el programa responde solo pero que se vuelven a hacer a mano.</summary>
    public HashSet<string> Corregir { get; } = new(StringComparer.Ordinal);

    /// <summary>El plan armado, o null si todavía no hay.</summary>
    public PlanRecomendado? Plan { get; private set; }

    /// <summary>Si el plan se armó mientras todavía se revalidaba el estado del equipo.</summary>
    public bool PlanProvisorio { get; private set; }

    /// <summary>Si ya se aplicó el plan.</summary>
    public bool Aplicado { get; private set; }

    /// <summary>Si te dejaron ver el porqué de todo o de un ajuste puntual.</summary>
    public bool VerPlan { get; set; }

    /// <summary>Si los ajustes están aplicándose a raíz del plan.</summary>
    public bool DesdeAsistente { get; private set; }

    /// <summary>Qué quedó, en el último plan aplicado.</summary>
    public IReadOnlyList<LineaResumen> UltimoResumen { get; private set; }

    /// <summary>Extras que el plan te puede agregar aparte: DNS, programas y limpieza de discos. Los ajustes del Windows sí se aplican solos; esto siempre se confirma aparte.</summary>
    public ExtrasPendientes? Extras => _extras;

    /// <summary>Salta cada vez que cambia algo que hay que repintar (respuesta, avance, plan listo).</summary>
    public event Action? Cambio;

    public SesionAsistente(EstadoApp app)
    {
        _app = app;
        Respuestas = [];
        // Each stored answer may be a scalar or an array. Both become a string array in
        // Respuestas.
        if (JsonExtensiones.Nodo(JsonExtensiones.Nodo(app.Config.Datos, "asistente"), "respuestas") is JsonObject rr)
        {
            foreach (var (id, valor) in rr)
            {
                if (valor is JsonArray arr)
                {
                    Respuestas[id] = [.. arr.Select(x => JsonExtensiones.ComoTexto(x))];
                }
                else
                {
                    Respuestas[id] = [JsonExtensiones.ComoTexto(valor)];
                }
            }
        }
    }

    /// <summary>Un motor de planificación armado con el estado actual y la fecha de hoy.</summary>
    public MotorDePlan NuevoMotor() => Motor();

    private MotorDePlan Motor() => new(
        _app.Datos,
        _app.Modelo,
        _app.Orden,
        _app.Equipo,
        JsonExtensiones.Nodo(_app.Config.Datos, "asistente").Cad("limpieza", ""),
        _app.Ahora);

    private Textos Textos => _app.Textos;

    /// <summary>Arranca de cero, con las respuestas dejadas (si hay) para ofrecerte las mismas.</summary>
    public void Empezar()
    {
        Fase = FaseAsistente.Preguntas;
        Bloque = "base";
        Indice = 0;
        Todo = false;
        Plan = null;
        Aplicado = false;
        Cambio?.Invoke();
    }

    /// <summary>Entra a una tarjeta de ajustes puntual sin pasar por las demás.</summary>
    public void AbrirTarjeta(string id, bool todo = false)
    {
        Fase = FaseAsistente.Preguntas;
        Bloque = id;
        Indice = 0;
        Todo = todo;
        Aplicado = false;
        TarjetasVistas.Add(id);
        Cambio?.Invoke();
    }

    /// <summary>La tarjeta ya se entró por lo menos una vez.</summary>
    public HashSet<string> TarjetasVistas { get; } = new(StringComparer.Ordinal);

    /// <summary>Las preguntas de lo que estás viendo: las que aplican según lo que ya contestaste.</summary>
    public FlujoPreguntas Flujo()
    {
        var est = Motor().Estado(Respuestas, _app.Equipo);
        var preguntas = MotorDePlan.PreguntasDeBloque(Bloque, est).ToList();
        // Only the base block hides deduced questions, and only if they were not asked to be
        // corrected. Cards show every question that applies.
        if (Bloque == "base")
        {
            // Las que el programa responde solo no se muestran; las que se piden corregir, en cambio, se ven.
            preguntas = [.. preguntas.Where(q => !est.Auto.ContainsKey(q.Cad("id")) || Corregir.Contains(q.Cad("id")))];
        }
        return new FlujoPreguntas(preguntas, est);
    }

    /// <summary>La pregunta que estás viendo ahora, o null si pasaste la última.</summary>
    public JsonNode? PreguntaActual(FlujoPreguntas? f = null)
    {
        f ??= Flujo();
        if (Indice < 0)
        {
            Indice = 0;
        }
        // Indice may sit past the end after the flow shrinks. In that case null is returned and
        // the index is not clamped.
        return Indice < f.Preguntas.Count ? f.Preguntas[Indice] : null;
    }

    /// <summary>Deja marcada la opción que el motor cree que te toca, sin tocar lo que ya elegiste o lo que dejaste salteado.</summary>
    public void Preseleccionar(JsonNode pregunta, EstadoPreguntas estado)
    {
        var id = pregunta.Cad("id");
        // An existing entry, even the empty placeholder, means the user already decided, so
        // nothing is overwritten.
        if (Respuestas.ContainsKey(id))
        {
            return;
        }
        var visibles = pregunta.Lista("opciones").Where(o => MotorDePlan.OpcionVisible(o, estado)).ToList();
        // A deduced answer takes priority over a suggested one. Either is used only if it names an
        // option still visible under the current answers. Otherwise it falls through to the
        // options flagged "recomendada".
        var det = estado.Auto.GetValueOrDefault(id) ?? estado.Sugeridas.GetValueOrDefault(id);
        if (det != null && visibles.Any(o => o.Cad("id") == det))
        {
            Respuestas[id] = [det];
            return;
        }
        var marcadas = visibles.Where(o => o.Bool("recomendada")).Select(o => o.Cad("id")).ToList();
        if (marcadas.Count == 0)
        {
            return;
        }
        if (pregunta.Cad("tipo", "una") == "varias")
        {
            // Multi-choice questions in the base block are never preselected. Only cards get their
            // recommended options ticked in advance.
            if (Bloque != "base")
            {
                Respuestas[id] = [.. marcadas];
            }
            return;
        }
        // For single-choice questions, only the first recommended visible option is taken, even if
        // several are flagged.
        Respuestas[id] = [marcadas[0]];
    }

    /// <summary>Elige una opción (varias) o reemplaza la respuesta (una sola).</summary>
    public void Elegir(string pregunta, string opcion, bool multi)
    {
        if (multi)
        {
            // The empty-string placeholder of a cleared answer is dropped here, so ticking an option
            // after clearing all gives ["x"] and not ["", "x"].
            var lista = (Respuestas.TryGetValue(pregunta, out var cur) ? cur : []).Where(s => s.Length > 0).ToList();
            if (lista.Contains(opcion))
            {
                lista.Remove(opcion);
            }
            else
            {
                lista.Add(opcion);
            }
            // A multi-choice answer with nothing ticked is stored as a single empty string rather
            // than removed. The id stays in Respuestas, so Preseleccionar will not re-mark the
            // recommended options over a deliberate "none".
            Respuestas[pregunta] = lista.Count == 0 ? [""] : [.. lista];
        }
        else
        {
            Respuestas[pregunta] = [opcion];
        }
        Cambio?.Invoke();
    }

    /// <summary>En la base hace falta contestarla para seguir; en las tarjetas se puede saltear.</summary>
    public bool PuedeSeguir(JsonNode pregunta) => Bloque != "base" || Respuestas.Contestada(pregunta.Cad("id"));

    public void Siguiente()
    {
        // The flow is recomputed after moving forward, because the answer just given can add or
        // remove later questions.
        Indice++;
        var f = Flujo();
        if (Indice >= f.Preguntas.Count)
        {
            CompletarBloque();
            return;
        }
        Cambio?.Invoke();
    }

    public void Anterior()
    {
        if (Indice > 0)
        {
            Indice--;
            Cambio?.Invoke();
            return;
        }
        if (Bloque == "base")
        {
            Fase = FaseAsistente.Intro;
            Cambio?.Invoke();
            return;
        }
        // Saliendo de una tarjeta se vuelve siempre al plan, no a la de antes.
        ArmarPlan();
    }

    /// <summary>Vuelve al plan desde una tarjeta.</summary>
    public void VolverAlPlan()
    {
        Todo = false;
        ArmarPlan();
    }

    /// <summary>Pasó el último paso de una tarjeta: a la siguiente, o a armar el plan.</summary>
    public void CompletarBloque()
    {
        // Las respuestas de la tarjeta actual ya están en Respuestas, así que el motor ya sabe cuáles quedan.
        if (Bloque != "base" && Todo)
        {
            var motor = Motor();
            var ids = motor.TarjetasConPreguntas(motor.Estado(Respuestas, _app.Equipo)).Select(t => t.Cad("id")).ToList();
            var i = ids.IndexOf(Bloque);
            // Moves to the card after the current one in the list recomputed with the new answers.
            // If the current card dropped out (i == -1) or was last, the plan is built.
            if (i >= 0 && i + 1 < ids.Count)
            {
                AbrirTarjeta(ids[i + 1], todo: true);
                return;
            }
        }
        Todo = false;
        ArmarPlan();
    }

    /// <summary>Las preguntas que el programa ya dedujo: primero muestra un aviso con cada una para que puedas corregirla, en vez de meterla escondida entre los ajustes que usted respondió.</summary>
    public IReadOnlyList<PreguntaAuto> PreguntasAuto()
    {
        var est = Motor().Estado(Respuestas, _app.Equipo);
        var lista = new List<PreguntaAuto>();
        foreach (var (id, op) in est.Auto)
        {
            // Only deduced questions from the base block that are currently visible and not
            // already under correction are offered.
            if (!est.Visibles.TryGetValue(id, out var pregunta) || pregunta.Cad("bloque", "base") != "base" || Corregir.Contains(id))
            {
                continue;
            }
            // Si ya se contestó a mano con otra opción, no se ofrece como deducida.
            if (Respuestas.ContainsKey(id) && Respuestas.Una(id) != op)
            {
                continue;
            }
            var opc = pregunta.Lista("opciones").FirstOrDefault(o => o.Cad("id") == op);
            if (opc != null)
            {
                lista.Add(new PreguntaAuto(pregunta, opc));
            }
        }
        return lista;
    }

    /// <summary>Vuelve a hacer a mano todas las preguntas que ahora suenan automáticas.</summary>
    public void CorregirAuto()
    {
        foreach (var a in PreguntasAuto())
        {
            Corregir.Add(a.Pregunta.Cad("id"));
        }
        // Restarting after marking questions for correction makes Flujo show them again from the
        // first question.
        Empezar();
    }

    /// <summary>Arma el plan sin aplicarlo nada todavía. Si veníamos de una tarjeta puntual se vuelve al plan con las respuestas ya cambiadas.</summary>
    public PlanRecomendado ArmarPlan()
    {
        Plan = Motor().Armar(Respuestas, _app.Equipo);
        // Records whether the device state was still being revalidated, so RearmarSiProvisorio can
        // rebuild once it finishes.
        PlanProvisorio = _app.Revalidando;
        Fase = FaseAsistente.Plan;
        Cambio?.Invoke();
        return Plan;
    }

    /// <summary>Vuelve a armar el plan si no hay ninguno o si el que hay se armó durante una revalidación que ya terminó. Devuelve true si lo rearmó.</summary>
    public bool RearmarSiProvisorio()
    {
        // This also builds a plan when none exists, for example after a run, where
        // ResultadoFinalAsync sets Plan to null.
        if (Plan is null || (PlanProvisorio && !_app.Revalidando))
        {
            ArmarPlan();
            return true;
        }
        return false;
    }

    /// <summary>Vuelve al plan rearmándolo con las respuestas actuales.</summary>
    public void VolverAMiPlan() => ArmarPlan();

    /// <summary>Hay un plan guardado de otra vez (fecha en config.json).</summary>
    public bool HayPlanGuardado => JsonExtensiones.Nodo(_app.Config.Datos, "asistente").Cad("fecha", "").Length > 0;

    /// <summary>Cuándo se hizo el último plan (config.json asistente.fecha), vacío si todavía no hay ninguno.</summary>
    public string FechaPlanGuardado => JsonExtensiones.Nodo(_app.Config.Datos, "asistente").Cad("fecha", "");

    /// <summary>Las tarjetas del plan, con cuántas preguntas tiene y cuántas ya respondiste.</summary>
    public IReadOnlyList<TarjetaPlan> Tarjetas(PlanRecomendado? plan = null)
    {
        plan ??= Plan;
        var m = Motor();
        var est = plan?.Estado ?? m.Estado(Respuestas, _app.Equipo);
        var lista = new List<TarjetaPlan>();
        foreach (var t in m.TarjetasConPreguntas(est))
        {
            var id = t.Cad("id");
            var preguntas = MotorDePlan.PreguntasDeBloque(id, est);
            var contestadas = preguntas.Count(q => est.Respuestas.ContainsKey(q.Cad("id")));
            var cambios = MotorDePlan.ConteoTarjeta(plan, id);
            // The card text shows a change count when answered with changes, "Contestada" when
            // answered without, and the question count when unanswered.
            var cambiosTxt = contestadas > 0 && cambios > 0
                ? Textos.TN("plan.tarjsuma", cambios, "+{0} cambio", "+{0} cambios")
                : contestadas > 0
                    ? Textos.T("plan.tarjlista", "Contestada")
                    : Textos.TN("plan.tarjn", preguntas.Count, "{0} pregunta", "{0} preguntas");
            lista.Add(new TarjetaPlan(
                t, id,
                Textos.DeIdioma(JsonExtensiones.Nodo(t, "titulo"), ""),
                Textos.DeIdioma(JsonExtensiones.Nodo(t, "descripcion"), ""),
                t.Cad("glifo", "E9CE"),
                preguntas.Count, contestadas, cambios, cambiosTxt,
                contestadas > 0,
                contestadas > 0 ? Textos.T("plan.revisar", "Revisar") : Textos.T("plan.afinarb", "Afinar")));
        }
        return lista;
    }

    /// <summary>Cuántas preguntas hay en total entre todas las tarjetas del plan (sin contar las comunes, que siempre se responden).</summary>
    public int PreguntasEnTarjetas(PlanRecomendado plan)
        => Motor().TarjetasConPreguntas(plan.Estado).Sum(t => MotorDePlan.PreguntasDeBloque(t.Cad("id"), plan.Estado).Count);

    /// <summary>Entra a la primera tarjeta saltando las comunes. Si no hay, queda en el plan: ahí igual está todo.</summary>
    public void ResponderTodo()
    {
        var m = Motor();
        var tarjetas = m.TarjetasConPreguntas(m.Estado(Respuestas, _app.Equipo));
        // With no cards to answer, the session does not change phase or raise Cambio.
        if (tarjetas.Count > 0)
        {
            AbrirTarjeta(tarjetas[0].Cad("id"), todo: true);
        }
    }

    /// <summary>Los ajustes que el plan elige, ya armados por categoría y con lo que cada uno hace.</summary>
    public IReadOnlyList<(string Nombre, IReadOnlyList<(VistaItem Item, string Detalle, string Por)> Items)> DetallePlan(PlanRecomendado plan)
    {
        var grupos = new List<(string Nombre, List<(VistaItem Item, string Detalle, string Por)> Items)>();
        foreach (var id in plan.Ids)
        {
            var v = _app.Vista(id);
            if (v is null)
            {
                continue;
            }
            var cat = _app.Paginas.NombreCategoria(v.Item.Datos.Cad("categoria", "otros"), Textos);
            var det = _app.Modelo.TextoItem(v.Item, "titulo");
            if (plan.Opciones.TryGetValue(id, out var op))
            {
                var o = v.Item.Opciones.FirstOrDefault(x => x.Cad("id") == op);
                if (o is not null)
                {
                    det += ": " + Textos.DeIdioma(o, "");
                }
            }
            var por = plan.Por.GetValueOrDefault(id, "");
            // An item that Windows reverted shows the drift reason in place of the plan's reason.
            if (v.Drift)
            {
                por = Textos.T("plan.por.drift", "Windows lo había deshecho: vuelve a ponerse.");
            }
            var grupo = grupos.FirstOrDefault(g => g.Nombre == cat);
            // FirstOrDefault on a list of tuples returns a default tuple with null Items when the
            // category is new. The tuple copy shares the same List, so the Add below reaches
            // the stored group.
            if (grupo.Items is null)
            {
                grupo = (cat, []);
                grupos.Add(grupo);
            }
            grupo.Items.Add((v, det, por));
        }
        return [.. grupos.Select(g => (g.Nombre, (IReadOnlyList<(VistaItem Item, string Detalle, string Por)>)g.Items))];
    }

    /// <summary>Lo que el plan puede aplicar además de los toggles: DNS, programas y limpieza. Usa el plan dado o, si no hay, los extras pendientes.</summary>
    public IReadOnlyList<ExtraPlan> ListaExtras(PlanRecomendado? plan = null)
    {
        var m = Motor();
        if (plan is not null)
        {
            return m.ListaExtras(plan.Dns, plan.Programas, plan.Limpiar);
        }
        if (_extras is not null)
        {
            return m.ListaExtras(_extras.Dns, _extras.Programas, _extras.Limpiar);
        }
        // With neither a plan nor pending extras, an empty list is returned.
        return [];
    }

    /// <summary>Quita un extra del plan: el id "__dns", "__prog:&lt;id&gt;" o "__limp:&lt;id&gt;".</summary>
    public void QuitarExtra(string id)
    {
        if (_extras is null)
        {
            return;
        }
        if (id == "__dns")
        {
            _extras.Dns = null;
        }
        else if (id.StartsWith("__prog:", StringComparison.Ordinal))
        {
            // 7 is the length of "__prog:" and of "__limp:". For example, "__prog:abc" removes
            // "abc".
            _extras.Programas.Remove(id[7..]);
        }
        else if (id.StartsWith("__limp:", StringComparison.Ordinal))
        {
            _extras.Limpiar.Remove(id[7..]);
        }
    }

    /// <summary>Hay extras pendientes de un plan que se está aplicando.</summary>
    public bool ExtrasPendientes()
    {
        // Extras count as pending only during a plan-driven run, and only when there is at least
        // one.
        return DesdeAsistente && _extras is { Hay: true };
    }

    /// <summary>Los ajustes del plan que de verdad cambian algo, con su tipo de cambio.</summary>
    public Dictionary<string, TipoCambio> CambiosDelPlan(PlanRecomendado? plan = null)
    {
        plan ??= Plan;
        var cambios = new Dictionary<string, TipoCambio>();
        if (plan is null)
        {
            return cambios;
        }
        foreach (var id in plan.Ids)
        {
            var v = _app.Vista(id);
            // Pro items are left out while Pro is not active, so they never reach the applier.
            if (v is null || (v.Pro && !_app.ProActivo))
            {
                continue;
            }
            // An item with a chosen option counts only if that option is applicable. Otherwise it
            // counts only when switching it on would be an activation, so items already in place
            // are not listed.
            if (plan.Opciones.TryGetValue(id, out var op) && op.Length > 0)
            {
                if (_app.Modelo.OpcionAplicable(v, op))
                {
                    cambios[id] = TipoCambio.Activar;
                }
                continue;
            }
            if (_app.Modelo.CambioVista(v, true) == TipoCambio.Activar)
            {
                cambios[id] = TipoCambio.Activar;
            }
        }
        return cambios;
    }

    /// <summary>Pasa los cambios del plan a la selección del aplicador, conservando los que se marcaron a mano, y deja los extras pendientes. Devuelve true si hay algo que aplicar.</summary>
    public bool PrepararAplicacion()
    {
        if (Plan is null)
        {
            return false;
        }
        return PrepararAplicacion(Plan);
    }

    /// <inheritdoc cref="PrepararAplicacion()"/>
    public bool PrepararAplicacion(PlanRecomendado plan)
    {
        var cambios = CambiosDelPlan(plan);
        var opcionesElegidas = new Dictionary<string, string>();
        foreach (var id in cambios.Keys)
        {
            if (plan.Opciones.TryGetValue(id, out var o) && o.Length > 0)
            {
                opcionesElegidas[id] = o;
            }
        }
        var opcionesActuales = _app.Opciones;
        var aMano = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, t) in _app.Cambios)
        {
            // Ids placed by a previous plan preparation are skipped. Only changes marked by hand
            // outside the plan are kept.
            if (_idsDelPlan.Contains(id))
            {
                continue;
            }
            aMano.Add(id);
            if (!cambios.ContainsKey(id))
            {
                // A manual change is added only when the plan has none for that id, so the plan's
                // option wins on overlap. The id still counts as manual via aMano.
                cambios[id] = t;
                if (opcionesActuales.TryGetValue(id, out var o))
                {
                    opcionesElegidas[id] = o;
                }
            }
        }
        // Remembers which selected ids came from the plan and not from manual marking. On the next
        // preparation, those ids are not mistaken for manual picks and carried over after the plan
        // no longer includes them.
        _idsDelPlan = [.. cambios.Keys.Where(k => !aMano.Contains(k))];
        _app.ReemplazarCambios(cambios, opcionesElegidas);
        _extras = new ExtrasPendientes(plan.Dns, plan.Programas, plan.Limpiar);
        _resExtras.Clear();
        _resultadoAjustes = null;
        // When there is nothing to apply, DesdeAsistente is left as it was and the selection has
        // still been replaced.
        if (cambios.Count == 0 && !_extras.Hay)
        {
            return false;
        }
        DesdeAsistente = true;
        return true;
    }

    /// <summary>Deja todo como estaba antes de arrancar el plan, sin haber corrido nada.</summary>
    public void CancelarAplicacion()
    {
        _extras = null;
        _resExtras.Clear();
        _resultadoAjustes = null;
        DesdeAsistente = false;
    }

    /// <summary>Lo que vale entre sesiones: cuándo, con qué versión, lo que marcó y cuándo se limpió por última vez. Va al config.json, nodo asistente.</summary>
    public void GuardarRespuestas()
    {
        var resp = new JsonObject();
        foreach (var (id, v) in Respuestas.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // A single answer is written as a plain string and several as an array. The
            // constructor accepts both shapes when reading back.
            resp[id] = v.Length == 1
                ? (JsonNode)v[0]
                : new JsonArray([.. v.Select(x => (JsonNode)x)]);
        }
        // Read before the node is replaced, so saving the answers keeps the last clean-up date
        // instead of wiping it.
        var ultimaLimpieza = JsonExtensiones.Nodo(_app.Config.Datos, "asistente").Cad("limpieza", "");
        _app.Config.Poner("asistente", new JsonObject
        {
            ["fecha"] = _app.Ahora.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            ["version"] = _app.Sesion.Version,
            ["respuestas"] = resp,
            ["limpieza"] = ultimaLimpieza,
        });
        _app.Config.Guardar();
    }

    // ---- aplicación paso a paso: DNS, programas y limpieza ----

    private void AgregarResultado(string texto, bool ok, string detalle = "")
    {
        _resExtras.Add(new LineaResumen(texto, ok ? "E73E" : "E7BA", ok ? "Exito" : "Aviso", detalle));
    }

    /// <summary>Qué hacer con el DNS del plan según la prueba de velocidad.</summary>
    public (Bisturi.Nucleo.Red.FilaPruebaDns? Usar, string? Aviso, bool Ok) DecidirDns(string perfil, IReadOnlyList<Bisturi.Nucleo.Red.FilaPruebaDns> filas)
    {
        // Takes the first row in the given order that answered, belongs to the profile and is not
        // the current DNS.
        var mejorDelPerfil = filas.FirstOrDefault(f => f.Ok && f.Perfil == perfil && f.Id != "actual");
        var mejorGeneral = filas.FirstOrDefault(f => f.EsMejor);
        // Only the "sin-bloqueo" profile keeps the current DNS when it is fastest. Other profiles
        // still switch to their own best entry.
        if (perfil == "sin-bloqueo" && mejorGeneral?.EsActual == true)
        {
            return (null, Textos.T("plan.rdnsya", "DNS: el que ya tenías es el más rápido desde tu conexión. No lo cambié."), true);
        }
        if (mejorDelPerfil is null)
        {
            return (null, Textos.T("plan.rdnsninguno", "DNS: ninguno de ese tipo contestó bien desde tu conexión. No se cambió nada."), false);
        }
        return (mejorDelPerfil, null, true);
    }

    /// <summary>Corre todo lo elegido (DNS, programas, limpieza), vuelve al plan con lo que quedó y arma el resumen.</summary>
    public async Task<ResumenPlan> TerminarPlanAsync(ResultadoAplicar? ajustes, CancellationToken ct = default)
    {
        _resultadoAjustes = ajustes;
        // Cleared once the plan run starts. Everything selected afterwards counts as manual in a
        // later PrepararAplicacion.
        _idsDelPlan = [];
        var extras = _extras ?? new ExtrasPendientes(null, [], []);
        var pasos = _app.Deps.Pasos;
        // The busy state covers all three steps and the final measurement, and is released even if
        // a step throws.
        using var _ = _app.Trabajando();
        if (extras.Dns is not null)
        {
            await PasoDnsAsync(extras.Dns, pasos, ct).ConfigureAwait(false);
        }
        if (extras.Programas.Count > 0)
        {
            await PasoProgramasAsync(extras.Programas, pasos, ct).ConfigureAwait(false);
        }
        if (extras.Limpiar.Count > 0)
        {
            await PasoLimpiezaAsync(extras.Limpiar, pasos, ct).ConfigureAwait(false);
        }
        return await ResultadoFinalAsync(ct).ConfigureAwait(false);
    }

    private async Task PasoDnsAsync(string perfil, IPasosExtras? pasos, CancellationToken ct)
    {
        if (pasos is null)
        {
            // With no step provider, the DNS step still leaves a failure line, while programs and
            // clean-up are skipped with no line at all.
            AgregarResultado(Textos.T("plan.rdnsfallo", "DNS: no se pudo probar ({0}). No se cambió nada.", "—"), false);
            return;
        }
        IReadOnlyList<Bisturi.Nucleo.Red.FilaPruebaDns> filas;
        try
        {
            filas = await pasos.ProbarDnsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or HttpRequestException)
        {
            AgregarResultado(Textos.T("plan.rdnsfallo", "DNS: no se pudo probar ({0}). No se cambió nada.", e.Message), false);
            return;
        }
        var (usar, aviso, ok) = DecidirDns(perfil, filas);
        if (usar is null)
        {
            AgregarResultado(aviso!, ok);
            return;
        }
        try
        {
            await pasos.UsarDnsAsync(usar.Id, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            AgregarResultado(Textos.T("plan.rdnserror", "DNS: no se pudo cambiar ({0}).", e.Message), false);
            return;
        }
        // After switching, connectivity is checked. Without internet the previous DNS is restored
        // and the choice is not saved to the device state.
        if (await pasos.HayInternetAsync(ct).ConfigureAwait(false))
        {
            _app.Equipo?.Poner("dnsElegido", usar.Id);
            AgregarResultado(Textos.T("plan.rdnsok", "DNS: ahora usás {0} ({1} ms).", usar.Nombre, usar.MedianaMs is { } m ? Math.Round(m).ToString(CultureInfo.InvariantCulture) : "?"), true);
        }
        else
        {
            await pasos.VolverDnsAsync(ct).ConfigureAwait(false);
            AgregarResultado(Textos.T("plan.rdnsvolvio", "DNS: con {0} no había internet, así que volvió solo al de antes.", usar.Nombre), false);
        }
    }

    private async Task PasoProgramasAsync(List<string> ids, IPasosExtras? pasos, CancellationToken ct)
    {
        if (pasos is null)
        {
            return;
        }
        try
        {
            var resultados = await pasos.InstalarProgramasAsync([.. ids], ct).ConfigureAwait(false);
            var eq = _app.Equipo;
            if (eq is not null)
            {
                // Only successful installs are appended to "instalados". Ids already in the list
                // are not deduplicated.
                eq.Poner("instalados", eq.Lista("instalados").Concat(resultados.Where(r => r.Ok).Select(r => r.Id)).ToArray());
            }
            foreach (var r in resultados)
            {
                AgregarResultado(Textos.T("plan.rprog", "Programa {0}: {1}", r.Nombre, r.Texto), r.Ok);
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            AgregarResultado(Textos.T("plan.rprogerror", "Programas: no se pudieron instalar ({0}). Probá desde la página Programas.", e.Message), false);
        }
    }

    private async Task PasoLimpiezaAsync(List<string> ids, IPasosExtras? pasos, CancellationToken ct)
    {
        if (pasos is null)
        {
            return;
        }
        try
        {
            var resultados = await pasos.LimpiarAsync([.. ids], ct).ConfigureAwait(false);
            long liberado = 0;
            var conError = 0;
            foreach (var r in resultados)
            {
                liberado += r.Liberado;
                if (!r.Ok)
                {
                    conError++;
                }
            }
            // Freed space is summed over every result, including failed ones. The line is marked
            // as a success only when none failed.
            AgregarResultado(Textos.T("plan.rlimp", "Limpieza: se liberaron {0}.", FormatoApp.Tamano(liberado)), conError == 0);
            // Queda guardado cuándo se limpió por última vez.
            _app.Config.Poner("asistente", NodoAsistenteConLimpieza());
            _app.Config.Guardar();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            AgregarResultado(Textos.T("plan.rlimperror", "Limpieza: no se pudo ({0}).", e.Message), false);
        }
    }

    private JsonNode NodoAsistenteConLimpieza()
    {
        // The existing node is deep-cloned so the answers, date and version survive. Only
        // "limpieza" is overwritten.
        var cur = JsonExtensiones.Nodo(_app.Config.Datos, "asistente") as JsonObject;
        var nuevo = cur is null
            ? new JsonObject()
            : (JsonObject)cur.DeepClone()!;
        // This date uses yyyy-MM-dd, while "fecha" in GuardarRespuestas uses dd/MM/yyyy. Code
        // reading either value must expect its own format.
        nuevo["limpieza"] = _app.Ahora.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return nuevo;
    }

    private async Task<ResumenPlan> ResultadoFinalAsync(CancellationToken ct)
    {
        var ra = _resultadoAjustes;
        AntesDespues.MedicionRaw? despues = null;
        // The after-measurement is taken only when an earlier before-measurement exists. If it
        // fails, it stays null and the summary is still built.
        if (ra?.Antes is not null)
        {
            try
            {
                despues = await _app.MedirAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or InvalidOperationException)
            {
                _app.Sesion.Log.Error("No se pudo medir el después: " + e.Message);
            }
        }
        var lineas = new List<LineaResumen>();
        var reiniciar = false;
        var errores = 0;
        if (ra is not null)
        {
            lineas.AddRange(LineasDeAjustes(ra));
            reiniciar = ra.Reiniciar;
            // The error count adds failed ids, one for a general error, and the regressions.
            errores += ra.Errores.Count + (ra.Error is null ? 0 : 1) + ra.Regresiones.Count;
        }
        // Lo de DNS, programas y limpieza que no salió bien también cuenta como error.
        foreach (var l in _resExtras)
        {
            lineas.Add(l);
            // Any extras line whose tone is not "Exito", including warnings such as a DNS that was
            // reverted, adds one error.
            if (l.Tono != "Exito")
            {
                errores++;
            }
        }
        if (ra?.Antes is not null)
        {
            // Lo medido antes/después del plan se muestra junto al resto de lo aplicado.
            lineas.AddRange(Motor().LineasMedicion(ra.Antes, despues));
        }
        // The before/after pair is saved only when a before-measurement exists. guardado is false
        // otherwise.
        var guardado = ra?.Antes is not null && _app.AntesDespues.GuardarPlan(ra.Antes, despues);
        UltimoResumen = lineas;
        _extras = null;
        _resExtras.Clear();
        _resultadoAjustes = null;
        DesdeAsistente = false;
        Aplicado = true;
        Fase = FaseAsistente.Plan;
        // The applied plan is dropped. The next visit builds a fresh one from the current state,
        // and UltimoResumen keeps what happened.
        Plan = null;
        Cambio?.Invoke();
        return new ResumenPlan(lineas, reiniciar, errores, guardado);
    }

    /// <summary>Las líneas del resumen para los ajustes que se aplicaron.</summary>
    public IReadOnlyList<LineaResumen> LineasDeAjustes(ResultadoAplicar r)
    {
        var lineas = new List<LineaResumen>();
        if (r.Activados.Count > 0)
        {
            lineas.Add(new LineaResumen(Textos.TN("res.activados", r.Activados.Count, "{0} activado y verificado", "{0} activados y verificados"), "E73E", "Exito", ""));
        }
        if (r.Desactivados.Count > 0)
        {
            lineas.Add(new LineaResumen(Textos.TN("res.desactivados", r.Desactivados.Count, "{0} desactivado (volvió a su valor anterior)", "{0} desactivados (volvieron a su valor anterior)"), "E73E", "Exito", ""));
        }
        foreach (var id in r.Errores)
        {
            lineas.Add(new LineaResumen(id, "E783", "Error", ""));
        }
        foreach (var id in r.Omitidos)
        {
            var v = _app.Vista(id);
            var nombre = v is null ? id : _app.Modelo.TextoItem(v.Item, "titulo");
            lineas.Add(new LineaResumen(Textos.T("res.omitido", "{0}: queda para después de reiniciar (Windows tiene un cambio de componentes esperando reinicio).", nombre), "E777", "Aviso", ""));
        }
        if (r.Reiniciar)
        {
            lineas.Add(new LineaResumen(Textos.T("res.reiniciar", "Algunos cambios terminan de aplicarse al reiniciar la PC."), "E777", "Aviso", ""));
        }
        if (r.Error is not null)
        {
            lineas.Add(new LineaResumen(r.Error, "E783", "Error", ""));
        }
        return lineas;
    }
}
