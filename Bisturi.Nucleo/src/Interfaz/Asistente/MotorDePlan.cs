using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz.AntesDespues;

namespace Bisturi.Nucleo.Interfaz.Asistente;

/// <summary>
/// Calcula el plan a partir de las respuestas: marca lo que corresponde en la base
/// cargada y deja un texto que explica cada cosa. No toca el sistema.
/// </summary>
public sealed partial class MotorDePlan
{
    private readonly DatosAsistente _datos;
    private readonly ModeloApp _modelo;

    /// <summary>El orden de los ítems del catálogo.</summary>
    private readonly IReadOnlyList<VistaItem> _orden;

    /// <summary>Búsqueda por <c>Id</c>.</summary>
    private readonly Dictionary<string, VistaItem> _vistas;

    /// <summary>Equipo por defecto cuando el llamador no le pasa otro a <see cref="Estado"/>.</summary>
    private readonly HechosEquipo _equipo;

    private readonly string? _ultimaLimpieza;
    private readonly DateTime _ahora;

    private Textos Textos => _modelo.Textos;
    private string T(string clave, string porDefecto, params object?[] v) => Textos.T(clave, porDefecto, v);

    public MotorDePlan(
        DatosAsistente datos,
        ModeloApp modelo,
        IReadOnlyList<VistaItem> orden,
        HechosEquipo equipo,
        string? ultimaLimpieza = null,
        DateTime? ahora = null)
    {
        _datos = datos;
        _modelo = modelo;
        _orden = orden;
        // ToDictionary throws on a repeated Id, so the order list must hold each catalog id once.
        _vistas = orden.ToDictionary(v => v.Id, StringComparer.Ordinal);
        _equipo = equipo;
        _ultimaLimpieza = ultimaLimpieza;
        // The clock can be injected so the seven-day cleanup window can be computed against a
        // fixed moment.
        _ahora = ahora ?? DateTime.Now;
    }

    /// <summary>¿Este ítem (id del catálogo) hoy está aplicado? Ids que no se conocen: "no aplicado".</summary>
    public bool CambiaItem(string id)
    {
        // Asks the model what toggling the item on would do; only when it would be an Activar
        // change is the id reported, so the unknown-id and not-applicable cases both give false.
        return _vistas.TryGetValue(id, out var v) && _modelo.CambioVista(v, true) == TipoCambio.Activar;
    }

    /// <summary>Contexto pelado (sin respuestas/tags/nivel) para evaluar condiciones en vivo: lo usan los chips.</summary>
    public ContextoCondicion NuevoContexto(HechosEquipo equipo) => new(equipo, CambiaItem);

    /// <summary>
    /// El id de la opción que corresponde a <paramref name="pregunta"/> según la detección
    /// del equipo (<c>detectar.hecho</c> + <c>detectar.mapa</c>) — o <c>null</c> si no hay
    /// detección, no hay valor o el mapa no lleva a una opción que exista.
    /// </summary>
    public static string? Deteccion(JsonNode pregunta, HechosEquipo? equipo)
    {
        var d = pregunta.Nodo("detectar");
        if (d is null) return null;
        var valor = equipo?.Hecho(d.Cad("hecho"));
        if (valor is null) return null;
        // Booleans become the lowercase keys "true"/"false" so they can be looked up in the JSON
        // map; other values go through Valores.ATexto.
        var clave = valor is bool b ? (b ? "true" : "false") : Valores.ATexto(valor);
        var op = d.Nodo("mapa").Cad(clave);
        if (op.Length == 0) return null;
        // A map entry pointing to an option id the question does not list gives null instead of an
        // unknown answer.
        if (!pregunta.Lista("opciones").Any(o => o.Cad("id") == op)) return null;
        return op;
    }

    /// <summary>Nivel según los tags de las respuestas: afondo, seguro o equilibrado por defecto.</summary>
    public static string NivelDeTags(IReadOnlyCollection<string> tags)
    {
        if (tags.Contains("nivel_afondo")) return "afondo";
        if (tags.Contains("nivel_seguro")) return "seguro";
        return "equilibrado"; // sin ninguna respuesta "pura seguro/afondo": neutra
    }

    /// <summary>
    /// Qué preguntas corresponden ante este equipo, en su orden, + lo que detectó
    /// (<c>Auto</c>/<c>Sugeridas</c>). Lo detectado en modo auto cuenta como respuesta.
    /// <para>
    /// Si el llamador ya trae una respuesta para la pregunta detectada, gana lo del llamador.
    /// </para>
    /// </summary>
    public EstadoPreguntas Estado(Respuestas? respuestas, HechosEquipo? equipo = null)
    {
        equipo ??= _equipo;
        respuestas ??= new Respuestas();
        var ctx = NuevoContexto(equipo);
        var visibles = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        var orden = new List<string>();
        var auto = new Dictionary<string, string>(StringComparer.Ordinal);
        var sugeridas = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var q in _datos.Preguntas)
        {
            if (q is null) continue;
            // Questions are evaluated in order against a context that only holds answers from
            // questions before them, so a condition can only depend on earlier questions.
            if (!Condiciones.Cumple(q.Nodo("si"), ctx)) continue;
            var id = q.Cad("id");
            visibles[id] = q;
            orden.Add(id);
            var det = Deteccion(q, equipo);
            if (det is not null)
            {
                // Detection mode defaults to "sugerir": only an explicit "auto" makes the detected
                // option count as an answer.
                if (q.Nodo("detectar").Cad("modo", "sugerir") == "auto") auto[id] = det;
                else sugeridas[id] = det;
            }

            // A caller's answer takes precedence over an auto detection, even when that answer
            // turns out invalid and is dropped below.
            string[]? elegido = null;
            if (respuestas.Contestada(id)) elegido = respuestas[id];
            else if (auto.TryGetValue(id, out var a)) elegido = [a];
            if (elegido is null) continue;

            var validos = q.Lista("opciones")
                .Where(o => elegido.Contains(o.Cad("id")) && Condiciones.Cumple(o.Nodo("si"), ctx))
                .ToList();
            // When every chosen id is filtered out by its own condition, the question counts as
            // unanswered: its tags are not added and later questions see no answer for it.
            if (validos.Count == 0) continue;

            // A single-choice question keeps only the first valid option even if the caller sent
            // several ids; a multi-choice one keeps every valid id in catalog order, not in the
            // order they were sent.
            ctx.Respuestas[id] = q.Cad("tipo", "una") == "varias"
                ? validos.Select(o => o.Cad("id")).ToArray()
                : [validos[0].Cad("id")];
            foreach (var o in validos)
                foreach (var t in o.ListaCad("tags")) ctx.Tags.Add(t);
            // The level is recomputed after each answered question so that conditions of later
            // questions already see the level implied by earlier answers; "afondo" wins over
            // "seguro" when both tags are present.
            ctx.Nivel = NivelDeTags(ctx.Tags);
        }

        // Anti-cheat detectado: su tag cuenta aunque no haya pregunta que contestar.
        if ((equipo?.Bool("anticheat")).GetValueOrDefault()) ctx.Tags.Add("anticheat");
        // Notebook: ídem el anticheat, el tag cuenta igual.
        if ((equipo?.Bool("portatil")).GetValueOrDefault()) ctx.Tags.Add("notebook");

        return new EstadoPreguntas
        {
            Visibles = new OrdenadoLectura(visibles, orden),
            Ctx = ctx,
            Auto = auto,
            Sugeridas = sugeridas
        };
    }

    /// <summary>
    /// Diccionario de sólo lectura que recorre las claves en el orden en que se agregaron.
    /// </summary>
    private sealed class OrdenadoLectura(
        Dictionary<string, JsonNode> d, List<string> orden) : IReadOnlyDictionary<string, JsonNode>
    {
        public JsonNode this[string key] => d[key];
        /// <summary>
        /// Keys, values and enumeration follow the insertion order list, while lookups go to the
        /// dictionary; both must hold the same keys.
        /// </summary>
        public IEnumerable<string> Keys => orden;
        public IEnumerable<JsonNode> Values => orden.Select(k => d[k]);
        public int Count => orden.Count;
        public bool ContainsKey(string key) => d.ContainsKey(key);
        public bool TryGetValue(string key, out JsonNode value) => d.TryGetValue(key, out value!);
        public IEnumerator<KeyValuePair<string, JsonNode>> GetEnumerator()
            => orden.Select(k => KeyValuePair.Create(k, d[k])).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Sólo las visibles de un bloque.</summary>
    public static IReadOnlyList<JsonNode> PreguntasDeBloque(string bloque, EstadoPreguntas estado)
        => estado.Visibles.Values.Where(q => q.Cad("bloque", "base") == bloque).ToList();

    /// <summary>Si la opción pasa sus condiciones (sin <c>si</c> → siempre).</summary>
    public static bool OpcionVisible(JsonNode opcion, EstadoPreguntas estado)
        => Condiciones.Cumple(opcion.Nodo("si"), estado.Ctx);

    /// <summary>Las tarjetas que quedan con alguna pregunta visible, en su orden.</summary>
    public IReadOnlyList<JsonNode> TarjetasConPreguntas(EstadoPreguntas estado)
        => _datos.Tarjetas.Where(t => t is not null
            && PreguntasDeBloque(t.Cad("id"), estado).Count > 0).Select(t => t!).ToList();

    /// <summary>
    /// Rutas del registro que guardan los permisos de las apps.
    /// </summary>
    [GeneratedRegex(@"\\AppPrivacy(\\|$)|\\CapabilityAccessManager\\ConsentStore", RegexOptions.IgnoreCase)]
    private static partial Regex RutaPermisosApps();

    /// <summary>
    /// Matches when any action's registry path contains an AppPrivacy segment or the ConsentStore
    /// key, compared case-insensitively.
    /// </summary>
    public static bool TocaPermisosApps(Item item) => item.Acciones.Any(a => RutaPermisosApps().IsMatch(a.Cad("ruta")));

    /// <summary>
    /// ¿Un id del catálogo está excluido por los patrones? Exacto, o prefijo con <c>*</c> al
    /// final (<c>"svc-Spooler*"</c> cubre a <c>"svc-Spooler-2"</c>).
    /// </summary>
    public static bool CoincideExcluir(string id, IEnumerable<string> patrones)
    {
        foreach (var p in patrones)
        {
            // Empty patterns are skipped so they never match an empty id.
            if (p.Length == 0) continue;
            if (p.EndsWith('*'))
            {
                // A bare "*" has an empty prefix and therefore matches every id; matching is
                // ordinal and case-sensitive.
                if (id.StartsWith(p[..^1], StringComparison.Ordinal)) return true;
            }
            else if (id == p) return true;
        }
        return false;
    }

    /// <summary>
    /// La explicación de por qué entra un ítem, según su categoría y su evidencia.
    /// </summary>
    public string PorCategoria(string categoria, string evidencia)
    {
        switch (categoria)
        {
            case "telemetria":
                return T("plan.por.telemetria", "Para que Windows no mande datos de cómo usás la PC.");
            case "publicidad":
                return T("plan.por.publicidad", "Saca publicidad y sugerencias de Windows.");
            case "notificaciones":
                return T("plan.por.molestias", "Pediste que Windows deje de molestar.");
            case "busqueda":
                return T("plan.por.busqueda", "Pediste privacidad: la búsqueda no manda lo que escribís a internet.");
            case "ia":
                return T("plan.por.ia", "Pediste privacidad: menos IA de Windows mirando lo que hacés.");
            case "privacidad":
                return T("plan.por.privacidad", "Pediste más privacidad.");
        }

        // Categories not listed above get a speed explanation chosen only by whether evidence is
        // "medible".
        return evidencia == "medible"
            ? T("plan.por.medido", "Pediste más velocidad: su efecto está medido.")
            : T("plan.por.documentado", "Pediste más velocidad: lo documenta Microsoft y es seguro.");
    }

    /// <summary>App AppX, capacidad, característica o plan: va por la lista de apps a desinstalar, no por el bloque base.</summary>
    private static bool EsApp(Item it) => it.Acciones.Any(a => a.Tipo is "appx" or "capability" or "feature" or "plan");

    /// <summary>Pro activo para poder agregarla.</summary>
    private bool Permitida(VistaItem v) => !v.Pro || _modelo.ProActivo;

    /// <summary>
    /// El plan: nombre + razones + ids aplicables + explicación por cada uno + su origen
    /// (base o la tarjeta) + cuánto quedó afuera por Pro. Calcula con el equipo que se le
    /// pase o, si no, con el del motor.
    /// </summary>
    public PlanRecomendado Armar(Respuestas? respuestas, HechosEquipo? equipo = null)
    {
        equipo ??= _equipo;
        var estado = Estado(respuestas, equipo);
        // Tags include the anti-cheat and notebook tags that Estado adds from detection, so
        // detected hardware steers the plan even with no question about it.
        var tags = estado.Tags;
        var perf = tags.Contains("perf") || tags.Contains("juegos");
        var privacidad = tags.Contains("privacidad");
        var limpiar = tags.Contains("limpiar");
        var molestias = tags.Contains("molestias");
        var bateria = tags.Contains("bateria") || tags.Contains("notebook");
        var juegos = tags.Contains("juegos");
        var anticheat = tags.Contains("anticheat");
        // "Varios usuarios" = la PC se comparte: no tocar lo que otro puede estar usando
        var varios = tags.Contains("varios");
        // "Estable es lo que me importa" = de los ajustes, sólo los seguros (salvo nivel afondo).
        var estable = tags.Contains("estable");
        var nivel = estado.Nivel;

        // Telemetry and advertising are always considered, whatever was answered.
        var categorias = new HashSet<string> { "telemetria", "publicidad" };
        if (privacidad) categorias.UnionWith(["privacidad", "busqueda", "ia"]);
        if (perf) categorias.UnionWith(
            ["rendimiento", "energia", "juegos", "memoria", "almacenamiento", "latencia", "servicios"]);
        if (limpiar) categorias.UnionWith(["servicios", "tareas", "interfaz"]);
        if (molestias) categorias.UnionWith(["publicidad", "notificaciones", "interfaz", "busqueda"]);

        // Categorías de privacidad y molestias: no piden evidencia medida; lo opcional sólo entra a fondo.
        var telemetriaPub = new HashSet<string>
            { "telemetria", "publicidad", "notificaciones", "privacidad", "busqueda", "ia" };

        var ids = new List<string>();
        var por = new Dictionary<string, string>();
        var soloOpcion = new Dictionary<string, string>();
        var origen = new Dictionary<string, string>();
        var proFuera = 0;

        foreach (var vista in _orden)
        {
            var item = vista.Item;
            if (EsApp(item)) continue;
            var cat = item.Categoria;
            if (!categorias.Contains(cat)) continue;
            var veredicto = item.Veredicto;
            // Only "seguro" and "opcional" verdicts are candidates for the base block; any other
            // verdict never enters from here.
            if (veredicto is not ("seguro" or "opcional")) continue;
            var evidencia = item.Datos.Nodo("evidencia").Cad("tipo");

            if (telemetriaPub.Contains(cat))
            {
                // For privacy and nuisance categories evidence does not matter; an optional item
                // needs level "afondo".
                if (veredicto == "opcional" && nivel != "afondo") continue;
            }
            else
            {
                // El resto (velocidad, limpieza): sólo lo medido, o lo documentado si es seguro.
                // Lo opcional no entra en nivel seguro ni, salvo a fondo, si se pidió estabilidad.
                if (evidencia != "medible" && !(evidencia == "documentado" && veredicto == "seguro")) continue;
                if (veredicto == "opcional" && nivel == "seguro") continue;
                // Asking for stability drops optional items unless the level is "afondo", on top
                // of the "seguro" level rule above.
                if (veredicto == "opcional" && estable && nivel != "afondo") continue;
            }

            // "Varios usuarios": no tocamos lo que otro puede estar usando
            // (servicios, tareas ni los permisos de las apps).
            if (varios && (cat == "servicios" || cat == "tareas" || TocaPermisosApps(item))) continue;

            // Anti-cheat detectado: no tocamos lo que los anti-cheats miran (arranque y drivers).
            if (anticheat && item.Datos.Cad("anticheat", "ninguno") != "ninguno") continue;

            // Notebook: no tocamos la energía.
            if (bateria && cat is "energia" or "planes") continue;

            // Items whose activation would not be a change, such as those already applied, are
            // skipped before the Pro check so they do not inflate ProFuera.
            if (_modelo.CambioVista(vista, true) != TipoCambio.Activar) continue;
            // Sin Pro no entra al plan: se cuenta aparte.
            if (!Permitida(vista)) { proFuera++; continue; }
            ids.Add(vista.Id);
            por[vista.Id] = PorCategoria(cat, evidencia);
            origen[vista.Id] = "base";
        }

        // Apps a desinstalar: las seguras, o las recomendadas en nivel afondo.
        var nivelDebloat = nivel == "afondo" ? "recomendado" : "seguro";
        foreach (var id in _datos.IdsDebloat(nivelDebloat, null))
        {
            if (!_vistas.TryGetValue(id, out var dv)) continue;
            // Apps already placed by the base loop keep their base explanation.
            if (ids.Contains(id)) continue;
            var vered = dv.Item.Veredicto;
            if (vered is not ("seguro" or "opcional")) continue;
            if (_modelo.CambioVista(dv, true) != TipoCambio.Activar) continue;
            // Sin Pro no entra al plan: se cuenta aparte.
            if (!Permitida(dv)) { proFuera++; continue; }
            ids.Add(id);
            por[id] = T("plan.por.app", "Viene con Windows y casi nadie la usa (se reinstala desde la Store).");
            origen[id] = "base";
        }

        // Respuestas de las tarjetas: cada opción elegida suma sus ítems con su explicación.
        // origen[id] es "base" o el bloque de la tarjeta de donde vino.
        var dns = null as string;
        var programas = new List<string>();
        var limpiarCat = new List<string>();
        var excluir = new List<string>();
        // Programs the machine already reports as installed are never proposed again.
        var instalados = equipo?.Lista("instalados") ?? [];
        foreach (var (preg, elegidos) in estado.Respuestas)
        {
            if (!estado.Visibles.TryGetValue(preg, out var q)) continue;
            var tarjeta = q.Cad("bloque", "base");
            foreach (var o in q.Lista("opciones").Where(o => elegidos.Contains(o.Cad("id"))))
            {
                var txt = Textos.DeIdioma(o.Nodo("por"));
                if (txt.Length == 0) txt = T("plan.por.elegiste", "Lo elegiste en el asistente.");
                // An include from a card accepts any verdict except "evitar" and any tier except
                // "experto", so it can bring in optional items that the base block filtered out by
                // evidence or level.
                foreach (var id in o.ListaCad("incluir"))
                    if (!ids.Contains(id)
                        && _vistas.TryGetValue(id, out var vi)
                        && vi.Item.Veredicto != "evitar"
                        && vi.Item.Tier != "experto"
                        // Misma guarda que el bloque base: nada que pueda tocar un anti-cheat
                        // entra por una respuesta de tarjeta.
                        && !(anticheat && vi.Item.Datos.Cad("anticheat", "ninguno") != "ninguno")
                        // Misma guarda que el bloque base: nada de energía entra en notebook.
                        && !(bateria && vi.Item.Categoria is "energia" or "planes")
                        && _modelo.CambioVista(vi, true) == TipoCambio.Activar)
                    {
                        if (!Permitida(vi)) { proFuera++; continue; }
                        ids.Add(id);
                        por[id] = txt;
                        origen[id] = tarjeta;
                    }
                // opcion = {id_item: id_opcion}: elige una opción concreta del ítem.
                if (o.Nodo("opcion") is JsonObject sub)
                    foreach (var (id, det) in sub)
                    {
                        var opElegida = det.ComoTexto();
                        if (!_vistas.TryGetValue(id, out var visHija)) continue;
                        var def = visHija.Item.Opciones
                            .FirstOrDefault(x => x.Cad("id") == opElegida);
                        // An option marked fabrica is never added, and an unknown option id yields
                        // a null definition and is skipped too.
                        if (def is null || def.Bool("fabrica", false) || !_modelo.OpcionAplicable(visHija, opElegida)
                            || visHija.Item.Veredicto == "evitar") continue;
                        // Sin Pro no entra al plan: se cuenta aparte.
                        if (!Permitida(visHija)) { proFuera++; continue; }
                        // Si el ítem ya estaba en el plan, la opción elegida gana igual.
                        if (!ids.Contains(id)) ids.Add(id);
                        por[id] = txt;
                        soloOpcion[id] = opElegida;
                        origen[id] = tarjeta;
                    }
                excluir.AddRange(o.ListaCad("excluir"));
                var d = o.Cad("dns");
                // When several chosen options set a DNS profile, the last one processed wins.
                if (d.Length > 0) dns = d;
                foreach (var id in o.ListaCad("programas"))
                    if (!instalados.Contains(id) && !programas.Contains(id)) programas.Add(id);
                foreach (var id in o.ListaCad("limpiar"))
                {
                    if (limpiarCat.Contains(id)) continue;
                    var cat = _datos.CategoriaLimpieza(id);
                    if (cat is null) continue;
                    // A Pro-only cleanup category without Pro is counted in ProFuera and left out;
                    // unknown categories are silently ignored.
                    if (cat.Bool("pro", false) && !_modelo.ProActivo) proFuera++;
                    else limpiarCat.Add(id);
                }
            }
        }

        // Exclusion runs after every card has been processed, so a pattern chosen in one card also
        // removes ids that base or other cards added; ToList is needed because ids is modified
        // while the matches are walked.
        if (excluir.Count > 0)
            foreach (var id in ids.Where(id => CoincideExcluir(id, excluir)).ToList())
            {
                ids.Remove(id);
                por.Remove(id);
                soloOpcion.Remove(id);
                origen.Remove(id);
            }

        // Paquetes: si entra un ítem de un paquete, entran también el padre y los demás
        // miembros que pasan los mismos filtros, con la explicación y el origen del que los trajo.
        foreach (var id in ids.ToList())
        {
            if (!_vistas.TryGetValue(id, out var vis)) continue;
            // A member points at its package through EnPaquete; an item with an empty EnPaquete is
            // treated as the package head itself, so a head that made it into the plan pulls in
            // its members the same way a member pulls in its head and siblings.
            var padre = vis.EnPaquete.Length > 0 ? _vistas.GetValueOrDefault(vis.EnPaquete) : vis;
            if (padre is null || padre.Miembros.Count == 0) continue;
            foreach (var vm in new[] { padre }.Concat(padre.Miembros))
            {
                if (ids.Contains(vm.Id)) continue;
                var it = vm.Item;
                if (EsApp(it)) continue;
                var categoria = it.Categoria;
                if (!(it.Veredicto is "seguro" or "opcional") || it.Tier == "experto") continue;
                if (anticheat && it.Datos.Cad("anticheat", "ninguno") != "ninguno") continue;
                // Notebook: mismo criterio que el bloque base.
                if (bateria && categoria is "energia" or "planes") continue;
                // "Varios usuarios": mismo criterio que el bloque base.
                if (varios && (categoria is "servicios" or "tareas" || TocaPermisosApps(it))) continue;
                // Lo que se pidió excluir tampoco vuelve a entrar por su paquete.
                if (excluir.Count > 0 && CoincideExcluir(vm.Id, excluir)) continue;
                if (_modelo.CambioVista(vm, true) != TipoCambio.Activar) continue;
                if (!Permitida(vm)) continue;
                ids.Add(vm.Id);
                // The package newcomer inherits the explanation and origin of the id that brought
                // it in, so it is counted under the same card in ConteoTarjeta and DeTarjetas.
                por[vm.Id] = por.GetValueOrDefault(id, "");
                origen[vm.Id] = origen.GetValueOrDefault(id, "base");
            }
        }

        // Con VPN el DNS no se toca; tampoco si el que ya está puesto es del perfil elegido.
        if (dns is not null && equipo?.Bool("vpn") is true) dns = null;
        var dnsHoy = equipo?.Texto("dnsElegido") ?? "";
        if (dns is not null && dnsHoy.Length > 0)
        {
            var proveedor = _datos.ProveedoresDns.FirstOrDefault(p => p.Cad("id") == dnsHoy);
            // The current DNS is stored by provider id while the plan chooses a profile; the
            // provider's profile is compared to avoid proposing the profile already in use.
            if (proveedor is not null && proveedor.Cad("perfil") == dns) dns = null;
        }

        // "Limpiar lo que me sobra" ya limpio (<7 días): no se repite.
        if (limpiarCat.Count > 0 && !string.IsNullOrEmpty(_ultimaLimpieza)
            && DateTime.TryParseExact(_ultimaLimpieza, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var ultima)
            && (_ahora - ultima).TotalDays < 7)
            limpiarCat.Clear();

        // Nombre del plan
        var nombre = juegos && anticheat ? T("plan.n.gamerac", "Gamer competitivo (anti-cheat seguro)")
            : juegos ? T("plan.n.gamer", "Gamer")
            : perf && privacidad ? T("plan.n.rapidapriv", "Rápida y privada")
            : perf ? T("plan.n.rapida", "Más rápida")
            : privacidad && nivel == "afondo" ? T("plan.n.privfondo", "Privacidad a fondo")
            : privacidad ? T("plan.n.privada", "Privada y limpia")
            : limpiar ? T("plan.n.limpia", "Limpia y liviana")
            : molestias ? T("plan.n.tranquila", "Sin distracciones")
            : T("plan.n.equilibrada", "Equilibrada");

        // Razones legibles (una línea cada una)
        var razones = new List<string>();
        var acs = equipo?.Lista("antiCheats") ?? [];
        // A named detected anti-cheat gives the specific reason; the generic one appears only when
        // the tag came from an answer without detection.
        if (acs.Count > 0) razones.Add(T("plan.r.detectoac",
            "Detecté {0} en tu PC: no tocamos nada que lo pueda afectar.", string.Join(", ", acs)));
        else if (anticheat) razones.Add(T("plan.r.anticheat",
            "No tocamos nada que pueda afectar tu anti-cheat (Secure Boot, VBS ni los drivers)."));
        if ((equipo?.Bool("portatil")).GetValueOrDefault()) razones.Add(T("plan.r.detectonotebook",
            "Detecté que es una notebook: no tocamos la energía, así dura la batería."));
        razones.Add(T("plan.r.apps",
            "Lo que más se nota: sacamos las apps que trae Windows y no usás (menos procesos y menos RAM)."));
        razones.Add(privacidad ? T("plan.r.priv",
            "Cortamos la telemetría, la publicidad y lo que las apps pueden ver de vos.")
            : T("plan.r.base", "Bajamos la telemetría y la publicidad de Windows, que es seguro y se nota."));
        if (molestias) razones.Add(T("plan.r.molestias",
            "Menos avisos, sugerencias y publicidad por todos lados."));
        if (perf) razones.Add(T("plan.r.perf2",
            "De los ajustes de velocidad, sólo los medidos o documentados por Microsoft. Nada de \"tweaks\" sin probar."));
        if (varios) razones.Add(T("plan.r.compartida2",
            "Como la comparten, no apagamos servicios ni tareas de Windows por nuestra cuenta, ni cambiamos lo que pueden usar las apps: sólo lo que nos digas en \"Afiná tu plan\"."));
        if (estable && perf && nivel != "afondo") razones.Add(T("plan.r.estable",
            "Como es para trabajar, crear o la usa la familia, de los ajustes de velocidad van sólo los seguros."));

        // Lo que Windows deshizo y vuelve a entrar se avisa primero.
        var deshecho = ids.Count(i => _vistas.TryGetValue(i, out var vi) && vi.Drift);
        if (deshecho > 0) razones.Insert(0, Textos.TN("plan.r.drift", deshecho,
            "Windows deshizo {0} cambio que ya tenías (¿una actualización?): está incluido para volver a ponerlo.",
            "Windows deshizo {0} cambios que ya tenías (¿una actualización?): están incluidos para volver a ponerlos."));
        // Lo que entró por las tarjetas se cuenta aparte.
        var deTarjetas = origen.Values.Count(o => o != "base");
        if (deTarjetas > 0) razones.Add(Textos.TN("plan.r.tarjetas", deTarjetas,
            "Con lo que contestaste para afinarlo, suma {0} cambio más.",
            "Con lo que contestaste para afinarlo, suman {0} cambios más."));
        razones.Add(T("plan.r.deshace", "Revisás todo antes de aplicar y se deshace cuando quieras."));

        return new PlanRecomendado
        {
            Nombre = nombre,
            Razones = razones,
            Ids = ids,
            ProFuera = proFuera,
            Nivel = nivel,
            Por = por,
            Opciones = soloOpcion,
            Origen = origen,
            Dns = dns,
            Programas = programas,
            Limpiar = limpiarCat,
            Estado = estado,
            DeTarjetas = deTarjetas,
            Deshecho = deshecho
        };
    }

    /// <summary>
    /// Cuántos cambios suma una tarjeta: los ítems que vienen de ella, más el DNS, los
    /// programas o la limpieza según cuál sea.
    /// </summary>
    public static int ConteoTarjeta(PlanRecomendado? plan, string tarjeta)
    {
        if (plan is null) return 0;
        var n = plan.Origen.Values.Count(o => o == tarjeta);
        // The DNS, program and cleanup extras are not catalog ids, so they are added to the fixed
        // card ids "internet", "programas" and "limpieza".
        if (tarjeta == "internet" && plan.Dns is not null) n++;
        if (tarjeta == "programas") n += plan.Programas.Count;
        if (tarjeta == "limpieza") n += plan.Limpiar.Count;
        return n;
    }

    /// <summary>
    /// Un texto por cada cosa que se detectó del equipo, con su glifo y su tono, para
    /// mostrarle al usuario lo que tiene su PC.
    /// </summary>
    public IReadOnlyList<TextoEquipo> TextosEquipo(HechosEquipo? equipo)
    {
        var o = new List<TextoEquipo>();
        if (equipo is null) return o;
        var portatil = equipo.Bool("portatil");
        // Bool returns a nullable value; when the fact is unknown neither the notebook nor the
        // desktop line is shown.
        if (portatil == true) Agregar(T("eq.notebook", "Notebook"), "EBC0", "suave", o);
        else if (portatil == false) Agregar(T("eq.escritorio", "PC de escritorio"), "E977", "suave", o);
        if (equipo.Hecho("ramGB") is { } r)
        {
            var t = Valores.ATexto(r);
            // A RAM value rendered as "0" or empty is treated as unknown and not shown.
            if (t.Length > 0 && t != "0") Agregar(T("eq.ram", "{0} GB de RAM", t), "E964", "suave", o);
        }
        if (equipo.Bool("ssd") is true) Agregar(T("eq.ssd", "Disco SSD"), "EDA2", "suave", o);
        else if (equipo.Bool("ssd") is false) Agregar(T("eq.hdd", "Disco rígido (HDD)"), "EDA2", "suave", o);
        var gpus = equipo.Lista("gpu");
        if (gpus.Count > 0)
        {
            var marcas = gpus.Select(x => x switch
            {
                "nvidia" => "NVIDIA",
                "amd" => "AMD",
                "intel" => "Intel",
                _ => ""
            });
            Agregar(T("eq.gpu", "Video: {0}", string.Join(" + ", marcas)), "E7F4", "suave", o);
        }
        var nav = equipo.Texto("navegador");
        if (nav.Length > 0)
        {
            var n = nav switch
            {
                "edge" => "Edge",
                "chrome" => "Chrome",
                "firefox" => "Firefox",
                "brave" => "Brave",
                "opera" => "Opera",
                "vivaldi" => "Vivaldi",
                _ => ""
            };
            if (n.Length == 0) n = T("eq.navotro", "otro");
            Agregar(T("eq.navegador", "Tu navegador: {0}", n), "E774", "suave", o);
        }
        var acs = equipo.Lista("antiCheats");
        if (acs.Count > 0) Agregar(T("eq.anticheat", "Anti-cheat: {0}", string.Join(", ", acs)), "EA18", "aviso", o);
        var lanz = equipo.Lista("lanzadores");
        if (lanz.Count > 0) Agregar(T("eq.juegos", "Juegos: {0}", string.Join(", ", lanz)), "E7FC", "suave", o);
        if (equipo.Bool("bluetooth") is true) Agregar(T("eq.bluetooth", "Bluetooth"), "E702", "suave", o);
        if (equipo.Bool("impresora") is true) Agregar(T("eq.impresora", "Impresora instalada"), "E749", "suave", o);
        else if (equipo.Bool("impresora") is false) Agregar(T("eq.sinimpresora", "Sin impresora"), "E749", "suave", o);
        if (equipo.Bool("biometria") is true) Agregar(
            T("eq.biometria", "Huella o cara (Windows Hello)"), "E928", "suave", o);
        if (equipo.Bool("npu") is true) Agregar(T("eq.npu", "Chip de IA (PC Copilot+)"), "E945", "suave", o);
        if (equipo.Bool("onedriveCuenta") is true) Agregar(
            T("eq.onedrive", "OneDrive con tu cuenta"), "E753", "suave", o);
        if (equipo.Bool("vpn") is true) Agregar(
            T("eq.vpn", "VPN (el DNS no se toca)"), "E705", "suave", o);
        if (equipo.Bool("variasCuentas") is true) Agregar(
            T("eq.cuentas", "Varias cuentas de usuario"), "E716", "suave", o);
        if (equipo.Bool("escritorioRemoto") is true) Agregar(
            T("eq.remoto", "Escritorio remoto activado"), "E8AF", "suave", o);
        if (equipo.Bool("compartidas") is true) Agregar(
            T("eq.compartidas", "Carpetas compartidas en red"), "E8F1", "suave", o);
        return o;
    }

    /// <summary>
    /// Lo que el plan agrega y no es un ítem del catálogo: el DNS, los programas a instalar
    /// y las categorías de limpieza, cada uno con su id propio (<c>__dns</c>, <c>__prog:</c>, <c>__limp:</c>).
    /// </summary>
    public IReadOnlyList<ExtraPlan> ListaExtras(
        string? dns, IReadOnlyList<string> programas, IReadOnlyList<string> limpiar)
    {
        var o = new List<ExtraPlan>();
        if (dns is not null)
            o.Add(new ExtraPlan("__dns", T("plan.xdns", "DNS: {0} (el más rápido de ese tipo desde tu conexión)",
                    _datos.NombrePerfilDns(dns, Textos)),
                T("plan.xdnsd", "Si después no hay internet, vuelve solo al de antes."), "E774", "Info"));
        foreach (var id in programas)
        {
            // A program without a name falls back to its id so the line is never blank.
            var n = _datos.Programa(id).Cad("nombre");
            if (n.Length == 0) n = id;
            o.Add(new ExtraPlan("__prog:" + id, T("plan.xprog", "Instalar: {0}", n),
                T("plan.xprogd", "Con winget, desde su fuente oficial. Se desinstala como cualquier programa."),
                "E896", "Info"));
        }
        foreach (var id in limpiar)
        {
            var c = _datos.CategoriaLimpieza(id);
            // An unknown cleanup category is shown by its id, with no specific warning and the
            // generic irreversible-deletion text.
            var n = c is not null ? Textos.DeIdioma(c) : id;
            var aviso = c is not null ? Textos.DeIdioma(c, "aviso_") : "";
            // Si la categoría trae aviso propio va como aviso; si no, como información.
            o.Add(new ExtraPlan("__limp:" + id, T("plan.xlimp", "Limpiar: {0}", n),
                aviso.Length > 0 ? aviso
                                  : T("plan.xlimpd", "Se borra y no se puede deshacer (Windows lo vuelve a crear)."),
                "E74D", aviso.Length > 0 ? "Aviso" : "Info"));
        }
        return o;
    }

    /// <summary>
    /// Las líneas del antes y el después de aplicar, a partir de dos mediciones: apps,
    /// servicios automáticos, tareas y espacio libre ganado. Sin alguna de las dos
    /// mediciones, o sin nada que contar, no hay líneas.
    /// </summary>
    public IReadOnlyList<LineaResumen> LineasMedicion(MedicionRaw? antes, MedicionRaw? despues)
    {
        if (antes is null || despues is null) return [];
        var o = new List<LineaResumen>();
        var cambio = false;
        // Counts are shown only when both measurements have the value; any difference marks that
        // something changed.
        void AgregarConteo(long? a, long? f, string clave, string texto)
        {
            if (a is null || f is null) return;
            if (f != a) cambio = true;
            o.Add(new LineaResumen(T(clave, texto, a.Value, f.Value), "E9D9", "Info", ""));
        }

        AgregarConteo(antes.Apps, despues.Apps, "med.apps", "Apps de Windows instaladas: {0} → {1}");
        AgregarConteo(antes.ServiciosAuto, despues.ServiciosAuto, "med.servicios",
            "Servicios que arrancan solos con Windows: {0} → {1}");
        AgregarConteo(antes.Tareas, despues.Tareas, "med.tareas", "Tareas programadas activas: {0} → {1}");
        // Free space is shown only when it grew by at least 50 MiB (52,428,800 bytes); smaller
        // gains or losses produce no line.
        if (antes.LibreBytes is { } b && despues.LibreBytes is { } f && f - b >= 50L * 1024 * 1024)
        {
            cambio = true;
            o.Add(
                new LineaResumen(
                    T("med.libre", "Espacio libre en el disco: {0} → {1}", FormatoApp.Tamano(b), FormatoApp.Tamano(f)),
                    "EDA2", "Info", "")
            );
        }

        // Without any line the closing message is also omitted, so an empty list means nothing
        // could be compared.
        if (o.Count == 0) return [];
        o.Add(cambio
            ? new LineaResumen(T("med.reiniciar", "La memoria y los procesos se notan mejor después de reiniciar."),
                "E946", "Info", "")
            : new LineaResumen(T("med.nada", "Casi no cambió nada que se pueda contar: tu Windows ya estaba bastante limpio."),
                "E946", "Info", ""));
        return o;
    }

    /// <summary>Agrega una fila de lo que se detectó del equipo: texto, glifo y tono.</summary>
    private static void Agregar(string texto, string glifo, string tono, List<TextoEquipo> a)
        => a.Add(new TextoEquipo(texto,
            glifo,
                tono));
}
