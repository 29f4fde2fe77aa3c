/*
 * Derives, without any view code, how each catalog row should look and behave: switch state, note
 * and tone, the change a toggle implies, the option shown, the summary and lines of pending
 * changes, search and state filters, sort keys and labels. Interruptor merges the InterruptorSolo
 * state of a row and its members, and CambioVista reuses InterruptorSolo to turn a wanted on/off
 * into a TipoCambio. Resumen and Lista read a change dictionary keyed by item id. The pro and
 * revalidation delegates are read on every access, so results follow their current values.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Decisiones de la interfaz que no dependen de la vista (y por eso se prueban).</summary>
public sealed class ModeloApp(Textos textos, CatalogoApp? catalogo = null,
    Func<bool>? proActivo = null, Func<bool>? revalidando = null)
{
    /// <summary>
    /// Missing delegates act as false, so without them pro is never active and nothing counts as
    /// revalidating.
    /// </summary>
    readonly Func<bool> _pro = proActivo ?? (() => false);
    readonly Func<bool> _revalidando = revalidando ?? (() => false);

    public Textos Textos { get; } = textos;
    public CatalogoApp? Catalogo { get; } = catalogo;

    /// <summary>
    /// Every user-facing text goes through Textos.T with a Spanish default, so a missing key still
    /// yields readable text.
    /// </summary>
    string T(string clave, string porDefecto, params object[] v) => Textos.T(clave, porDefecto, v);
    public bool ProActivo => _pro();
    public bool Revalidando => _revalidando();

    /// La primera opción (no de fábrica) cuyos valores coinciden uno a uno con los de las acciones
    /// del ítem.
    public static string? OpcionPorDefecto(Item item)
    {
        var acciones = item.Acciones;
        foreach (var o in item.Opciones)
        {
            if (o.Bool("fabrica")) continue;
            var valores = o.Lista("valores");
            // Values are compared by position with the item's actions, so an option with a
            // different count can never match.
            if (valores.Count != acciones.Count) continue;
            var igual = true;
            for (var i = 0; i < valores.Count; i++)
                if (valores[i].ComoTexto() != acciones[i].Cad("valor")) { igual = false; break; }
            // For example, option values ["1","0"] against action values "1","0" match, and the
            // first such option wins.
            if (igual) return o.Cad("id");
        }
        return null;
    }

    public EstadoInterruptor Interruptor(VistaItem vista, bool comoLaUltimaVez = false)
    {
        // A row without members is just its own state.
        if (vista.Miembros.Count == 0) return InterruptorSolo(vista, comoLaUltimaVez);
        // The row is prepended, so index 0 is always the row itself and its state is the fallback.
        var miembros = vista.Miembros.Prepend(vista).Select(v => (v, est: InterruptorSolo(v, comoLaUltimaVez))).ToList();
        var solo = miembros[0].est;
        // A single member still loading makes the whole row read as loading and disabled.
        if (miembros.Any(x => x.v.Estado == "cargando")) return new EstadoInterruptor(false, false, T("estado.cargando", "Leyendo…"), Tono.Suave, false, false);
        // A member counts if it is on or could be switched on or off.
        var marcados = miembros.Where(x => x.est.Encendido || x.est.Habilitado).ToList();
        /// Sin pago, lo bloqueado por pago no cuenta (salvo lo que ya aplicó Bisturí), si queda algo más.
        if (!ProActivo) { var aplicables = marcados.Where(x => x.v.Estado != "pro" || x.v.AplicadoPorBisturi).ToList(); if (aplicables.Count > 0) marcados = aplicables; }
        // Nothing actionable: the first note found, row first, is shown; a default tuple has a
        // null view, which means none had a note.
        if (marcados.Count == 0)
        {
            var conNota = miembros.FirstOrDefault(x => x.est.Nota.Length > 0);
            return conNota.v == null ? solo : conNota.est;
        }
        var encendidos = marcados.Where(x => x.est.Encendido).ToList();
        /// Lo que falta encender: la propia fila y los miembros que no son extras riesgosos del paquete.
        var extras = marcados.Where(x => !x.est.Encendido && (x.v.Id == vista.Id || !EsExtraPaquete(x.v))).ToList();
        /// Los encendidos que no venían así de Windows.
        var encendidosNoNativos = encendidos.Where(x => !x.est.Nativo).ToList();
        var todosEncendidos = extras.Count == 0;
        var algunoSePuedeApagar = encendidos.Any(x => x.est.PuedeApagar);
        /// Se puede tocar si algo se puede apagar o si algo de lo que falta se puede activar.
        var habilitado = algunoSePuedeApagar || extras.Any(x => x.est.Habilitado);
        // Nothing left to turn on and nothing that can be turned off means Windows already had it
        // so.
        var nativo = extras.Count == 0 && !algunoSePuedeApagar;
        string nota;
        Tono tono;
        // Example of the partial note: two non-native members on and one pending gives "2 de 3".
        if (nativo) { nota = T("estado.nativo", "Ya está así en tu Windows: no hace falta hacer nada."); tono = Tono.Suave; }
        else if (todosEncendidos) { nota = ""; tono = Tono.Ok; }
        else if (encendidosNoNativos.Count > 0) { nota = T("estado.paqueteparcial", "Hecho en parte ({0} de {1}): activalo para completarlo.", encendidosNoNativos.Count, extras.Count + encendidosNoNativos.Count); tono = Tono.Aviso; }
        else
        {
            // Otherwise the first pending element with a note lends both its note and its tone.
            var paraNota = extras.FirstOrDefault(x => x.est.Nota.Length > 0);
            nota = paraNota.v == null ? "" : paraNota.est.Nota;
            tono = paraNota.v == null ? Tono.Suave : paraNota.est.Tono;
        }
        return new EstadoInterruptor(todosEncendidos, habilitado, nota, tono, algunoSePuedeApagar, nativo);
    }

    /// <summary>
    /// Same risk rule that Resumen uses to flag risky activations.
    /// </summary>
    public static bool EsExtraPaquete(VistaItem v) =>
        v.Item.Veredicto is "evitar" or "preguntar" || v.Item.Tier == "experto";

    public EstadoInterruptor InterruptorSolo(VistaItem v, bool comoLaUltimaVez = false)
    {
        var encendido = false;
        var habilitado = false;
        var puedeApagar = false;
        var nativo = false;
        var nota = "";
        var tono = Tono.Suave;
        // Each known estado sets its own defaults; anything not set stays off, disabled, no note
        // and a soft tone.
        switch (v.Estado)
        {
            case "cargando":
                nota = T("estado.cargando", "Leyendo…"); break;
            case "na":
                nota = T("estado.na", "No aplica: {0}", Textos.Motor(v.Motivo)); break;
            case "bloqueado":
                nota = T("estado.bloqueado", "Protegido: Bisturí no toca esto."); tono = Tono.Aviso; break;
            case "pro":
                // A pro item is always offered; it only reads as on and removable when Bisturí
                // applied it.
                habilitado = true;
                if (!v.AplicadoPorBisturi) break;
                encendido = true; puedeApagar = true;
                tono = Tono.Ok;
                nota = T("estado.proaplicado", "Lo activó Bisturí PRO: lo podés apagar cuando quieras.");
                break;
            case "aplicado":
                encendido = true;
                /// Se puede apagar si lo aplicó Bisturí o si hay un valor de fábrica al que volver.
                if (v.AplicadoPorBisturi || v.FabricaPosible) { habilitado = true; puedeApagar = true; }
                tono = Tono.Ok;
                // Applied with no way back, but two or more options still leave the switch usable
                // to change the option; only when it stays disabled is it native.
                if (!habilitado && v.Item.Opciones.Count >= 2) habilitado = true;
                if (habilitado) break;
                nativo = true;
                nota = T("estado.nativo", "Ya está así en tu Windows: no hace falta hacer nada.");
                break;
            case "pendiente":
                habilitado = true;
                // Drift wins over novedad, which wins over parcial, so only one note is shown.
                if (v.Drift)
                {
                    nota = T("estado.drift", "Windows lo deshizo (¿una actualización?): activalo de nuevo.");
                    tono = Tono.Aviso;
                }
                else if (v.Novedad)
                    nota = T("estado.novedad", "Este ajuste ahora hace algo más: activalo de nuevo para completarlo.");
                else if (v.Parcial)
                {
                    // Lists at most two descriptions of actions neither in the desired state nor
                    // non-applicable.
                    var pendientes = v.Acciones.Where(a => a is { EnDeseado: false, Na: false }).Select(a => a.Descripcion).Take(2);
                    nota = T("estado.parcial", "Quedó a medias: {0}. Volvé a activarlo para reintentar.", string.Join(", ", pendientes));
                    tono = Tono.Aviso;
                }
                break;
            case "error":
                habilitado = true;
                nota = T("estado.error", "No se pudo leer: {0}", Textos.Motor(v.Motivo));
                tono = Tono.Error;
                break;
            default:
                // An unknown estado is shown raw as the note.
                nota = v.Estado; break;
        }
        /// Mientras se revalida, lo que viene de caché se muestra como estaba, pero bloqueado.
        if (!comoLaUltimaVez && v.DeCache && Revalidando)
        {
            habilitado = puedeApagar = false;
            nota = T("estado.comprobando", "Comprobando… (así estaba la última vez)");
            tono = Tono.Suave;
        }
        return new EstadoInterruptor(encendido, habilitado, nota, tono, puedeApagar, nativo);
    }

    /// Las categorías cuyos cambios se notan en el aspecto.
    static readonly string[] CategoriasAspecto = ["barra-tareas", "inicio", "explorador", "interfaz", "accesibilidad"];
    /// Los tipos de acción que tocan la red.
    static readonly string[] TiposRed = ["dns", "adaptador", "adaptador-energia", "adaptador-enlace"];

    /// ¿El cambio de esta vista toca el aspecto o la red?
    public static bool EsCambioDeAspecto(VistaItem? v) => v != null && CategoriasAspecto.Contains(v.Item.Categoria);
    /// <summary>
    /// Network covers the "red" category and any item with an action of a network type, whatever
    /// its category.
    /// </summary>
    public static bool EsCambioDeRed(VistaItem? v) => v is not null && (v.Item.Categoria == "red" || v.Item.Acciones.Any(a => TiposRed.Contains(a.Tipo)));

    /// <summary>
    /// Returns null when no change is needed or none is possible. During revalidation a cached item
    /// gives null, because InterruptorSolo disables it. Example: on, wanted off and removable gives
    /// Desactivar if Bisturí applied it, Fabrica otherwise.
    /// </summary>
    public TipoCambio? CambioVista(VistaItem v, bool deseado)
    {
        var est = InterruptorSolo(v);
        if (deseado == est.Encendido) return null;
        if (deseado) return est.Habilitado ? TipoCambio.Activar : null;
        if (!est.PuedeApagar) return null;
        return v.AplicadoPorBisturi ? TipoCambio.Desactivar : TipoCambio.Fabrica;
    }

    /// Los cambios de una fila entera (la fila y sus miembros), cada uno clasificado con CambioVista,
    /// por id.
    public Dictionary<string, TipoCambio> CambiosPaquete(VistaItem fila, bool deseado)
    {
        // Keyed by id, so a repeated id keeps the last classification.
        var resultado = new Dictionary<string, TipoCambio>();
        foreach (var v in fila.Miembros.Prepend(fila))
        {
            var cambio = CambioVista(v, deseado);
            if (cambio is { } c) resultado[v.Id] = c;
        }
        return resultado;
    }

    /// La opción que muestra la fila: con un cambio, la pedida (o la recomendada) si se activa y la de
    /// fábrica si no; sin cambio, la aplicada, la recomendada si está encendida o, si no, la de fábrica.
    public string? OpcionMostrada(VistaItem v, IReadOnlyDictionary<string, TipoCambio> cambios, IReadOnlyDictionary<string, string> opcionesElegidas)
    {
        var opciones = v.Item.Opciones;
        if (opciones.Count == 0) return null;
        // Empty string when no option is marked as factory.
        var fabrica = opciones.FirstOrDefault(o => o.Bool("fabrica"))?.Cad("id") ?? "";
        // A pending change decides first; an activation with no explicit choice falls back to
        // OpcionPorDefecto, which may be null.
        if (cambios.TryGetValue(v.Id, out var a))
            return a == TipoCambio.Activar
                ? (opcionesElegidas.TryGetValue(v.Id, out var pedida) && pedida.Length > 0 ? pedida : OpcionPorDefecto(v.Item))
                : fabrica;
        if (!string.IsNullOrEmpty(v.Opcion)) return v.Opcion;
        // The grouped state is used here, so a package row counts as on only when its members are
        // too.
        return Interruptor(v).Encendido ? OpcionPorDefecto(v.Item) : fabrica;
    }

    /// ¿Se puede ofrecer aplicar esta opción en la fila? No si ya es la que se muestra.
    public bool OpcionAplicable(VistaItem v, string opcion)
    {
        if (v == null) return false;
        var est = Interruptor(v);
        // Mirrors OpcionMostrada without pending changes, using "" where that method would return
        // null or the factory id.
        var mostrada = string.IsNullOrEmpty(v.Opcion) ? (est.Encendido ? OpcionPorDefecto(v.Item) ?? "" : "") : v.Opcion;
        if (opcion == mostrada) return false;
        if (est.Habilitado) return true;
        /// Los datos recordados no son un veredicto firme: revalidando, el botón aparece cuando llega
        /// el informe real y no antes.
        if (v.DeCache && Revalidando) return false;
        /// Ya aplicada (habilitado=false): si el botón queda oculto, la elección no se podría
        /// cambiar desde la interfaz.
        return v.Estado == "aplicado";
    }

    /// El cambio que tiene una fila (su acción propia o la de algún miembro del paquete);
    /// null si no tiene ninguno.
    public static TipoCambio? CambioDeFila(VistaItem fila, IReadOnlyDictionary<string, TipoCambio> cambios)
    {
        // Row first, then members in order; the first match is returned.
        foreach (var v in fila.Miembros.Prepend(fila))
            if (cambios.TryGetValue(v.Id, out var c)) return c;
        return null;
    }

    public ResumenCambios Resumen(IReadOnlyDictionary<string, TipoCambio> cambios, IReadOnlyDictionary<string, VistaItem> vistas)
    {
        var activar = new List<string>();
        var desactivar = new List<string>();
        var fabrica = new List<string>();
        var reinicio = 0;
        var riesgosos = new List<string>();
        // Sorting ids case-insensitively keeps the lists in a stable order. Ids without a view are
        // skipped and do not count in any total.
        foreach (var id in cambios.Keys.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (!vistas.TryGetValue(id, out var v)) continue;
            var tipo = cambios[id];
            (tipo == TipoCambio.Activar ? activar : tipo == TipoCambio.Fabrica ? fabrica : desactivar).Add(id);
            // Only whole-machine restarts are counted, for any kind of change, including
            // deactivations.
            if (v.Item.Reinicio == "equipo") reinicio++;
            if (tipo == TipoCambio.Activar &&
                (v.Item.Veredicto is "evitar" or "preguntar" || v.Item.Tier == "experto"))
                riesgosos.Add(id);
        }
        // The total is simply the sum of the three lists.
        return new ResumenCambios(activar, desactivar, fabrica, activar.Count + desactivar.Count + fabrica.Count, reinicio, riesgosos);
    }

    public ListaCambios Lista(IReadOnlyDictionary<string, TipoCambio> cambios, IReadOnlyDictionary<string, VistaItem> vistas, IReadOnlyDictionary<string, string> opciones)
    {
        // Resumen guarantees that every listed id has a view, so the indexers below do not miss.
        var resumen = Resumen(cambios, vistas);
        var lineas = new List<LineaCambio>();
        foreach (var id in resumen.Activar)
        {
            var item = vistas[id].Item;
            var titulo = TextoItem(item, "titulo");
            // Empty effects are dropped, so an item with no breakage and no restart gets an empty
            // detail.
            var efecto = new[] { TextoItem(item, "rompe"), TextoReinicio(item.Reinicio) }.Where(x => x.Length > 0);
            if (opciones.TryGetValue(id, out var opc) && opc.Length > 0)
            {
                var o = item.Opciones.FirstOrDefault(o => o.Cad("id") == opc);
                // The chosen option's label is appended only when the id matches a real option.
                if (o != null) titulo += ": " + Textos.DeIdioma(o);
            }
            lineas.Add(new LineaCambio(id, T("cambios.lactivar", "Activar: {0}", titulo), string.Join(" · ", efecto),
                resumen.Riesgosos.Contains(id) ? Tono.Aviso : Tono.Suave, TipoCambio.Activar));
        }
        // Deactivations and factory resets share a title text but explain different targets, both
        // in the error tone.
        foreach (var id in resumen.Desactivar)
            lineas.Add(new LineaCambio(id, T("cambios.ldesactivar", "Desactivar: {0}", TextoItem(vistas[id].Item, "titulo")),
                T("cambios.vuelve", "Vuelve al valor exacto que tenía antes de Bisturí."), Tono.Error, TipoCambio.Desactivar));
        foreach (var id in resumen.Fabrica)
            lineas.Add(new LineaCambio(id, T("cambios.ldesactivar", "Desactivar: {0}", TextoItem(vistas[id].Item, "titulo")),
                T("cambios.fabrica", "Vuelve a como viene Windows de fábrica (se puede deshacer desde Historial)."), Tono.Error, TipoCambio.Fabrica));
        return new ListaCambios(resumen, lineas);
    }

    /// El texto del catálogo en el idioma de la app; «tecnico» pide la versión completa.
    public string TextoItem(Item item, string campo, bool tecnico = false)
        => Catalogo is null ? TextoItemSinTitulos(item, campo) : Catalogo.TextoItem(item, campo, Textos, tecnico);
    /// Red de seguridad cuando todavía no hay catálogo.
    string TextoItemSinTitulos(Item item, string campo)
    {
        // For other languages, the language sub-node is tried first; blank values fall back to the
        // base field, which holds the Spanish text.
        if (Textos.Idioma != "es")
        {
            var traducido = item.Datos.Nodo(Textos.Idioma).Cad(campo);
            if (!string.IsNullOrWhiteSpace(traducido)) return traducido;
        }
        return item.Datos.Cad(campo);
    }

    public static string SinAcentos(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        var sb = new StringBuilder(texto.Length);
        // FormD splits "á" into "a" plus a combining mark, and dropping non-spacing marks leaves
        // "a"; for example, "Menú" ends as "menu".
        foreach (var c in texto.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().ToLowerInvariant();
    }

    public bool Filtra(VistaItem v, string? texto = null, FiltroEstado estado = FiltroEstado.Todos)
    {
        switch (estado)
        {
            case FiltroEstado.Activos when !Interruptor(v).Encendido || Interruptor(v).Nativo:
            case FiltroEstado.Inactivos when Interruptor(v).Encendido || !Interruptor(v).Habilitado:
            case FiltroEstado.Na when Interruptor(v).Habilitado || Interruptor(v).Encendido:
            case FiltroEstado.Aplicables when !Interruptor(v).Habilitado && !Interruptor(v).Encendido && v.Estado != "cargando":
            case FiltroEstado.Recomendados when !v.Item.PorDefecto:
            case FiltroEstado.Nuevos when !v.Nuevo:
                return false;
        }
        if (string.IsNullOrWhiteSpace(texto)) return true;
        // Member titles are searched in both the app language and the raw field.
        var hayMiembros = string.Join(" ", v.Miembros.Select(m => TextoItem(m.Item, "titulo") + " " + m.Item.Datos.Cad("titulo")));
        var hay = SinAcentos(TextoItem(v.Item, "titulo") + " " + TextoItem(v.Item, "descripcion") + " " + v.Id + " "
            + v.Item.Datos.Cad("titulo") + " " + Textos.DeIdioma(v.Item.Datos.Nodo("resumen")) + " " + hayMiembros);
        // Every whitespace-separated term must appear somewhere, ignoring accents and case; "barra
        // tareas" matches a row whose text holds both words in any order.
        return SinAcentos(texto).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(p => hay.Contains(p, StringComparison.Ordinal));
    }

    public string Orden(VistaItem v)
    {
        // A missing veredicto counts as "opcional" (1), and unknown values as 4. Being single
        // digits, the prefix sorts correctly as text: "0|…" before "1|…", then by title.
        var nivel = v.Item.Datos.Cad("veredicto", "opcional") switch { "seguro" => 0, "opcional" => 1, "preguntar" => 2, "evitar" => 3, _ => 4 };
        return $"{nivel}|{SinAcentos(TextoItem(v.Item, "titulo"))}";
    }

    public string TextoVeredicto(string veredicto) => veredicto switch
    {
        "seguro" => T("veredicto.seguro", "Seguro"),
        "opcional" => T("veredicto.opcional", "Opcional"),
        "preguntar" => T("veredicto.preguntar", "Según tu uso"),
        "evitar" => T("veredicto.evitar", "Desaconsejado"),
        _ => veredicto,
    };

    public string TextoPersistencia(string persistencia) => persistencia switch
    {
        "permanente" => T("persistencia.permanente", "Sobrevive a las actualizaciones."),
        "cu_puede_revertir" => T("persistencia.cu", "Una actualización acumulativa puede deshacerlo (la vigilancia lo detecta y te avisa)."),
        "reinstala_upgrade" => T("persistencia.upgrade", "Vuelve con una actualización de versión (24H2 → 25H2)."),
        _ => T("persistencia.desconocida", "No hay datos de si sobrevive a las actualizaciones."),
    };

    /// <summary>
    /// Unknown values give "", which Lista drops from the effects.
    /// </summary>
    public string TextoReinicio(string reinicio) => reinicio switch
    {
        "sesion" => T("reinicio.sesion", "Hace falta cerrar sesión."),
        "explorer" => T("reinicio.explorer", "Se reinicia el Explorador."),
        "equipo" => T("reinicio.equipo", "Hace falta reiniciar la PC."),
        _ => "",
    };

    public string? TextoEvidencia(Item item)
    {
        // Null when the item has no evidence node, so the caller can omit the label.
        if (item.Datos.Nodo("evidencia") is not { } ev) return null;
        return ev.Cad("tipo") switch
        {
            "medible" => T("evidencia.medible", "Efecto medido"),
            "documentado" => T("evidencia.documentado", "Documentado por Microsoft (sin medición de rendimiento)"),
            "placebo" => T("evidencia.placebo", "Sin efecto medible (mito)"),
            "controvertido" => T("evidencia.controvertido", "Controvertido"),
            _ => T("evidencia.sindatos", "Sin mediciones"),
        };
    }

    public string Hace(string fecha, DateTime? ahora = null)
    {
        // A date that does not parse yields an empty string rather than an error.
        if (!DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t))
            return "";
        // Calendar days are compared in local time, not elapsed hours; a date from last night at
        // 23:50 seen at 00:10 gives 1 ("ayer"). An ahora value is used by its date as given.
        var dias = (int)Math.Floor(((ahora ?? DateTime.Now).Date - t.ToLocalTime().Date).TotalDays);
        // Future dates also read as today.
        if (dias <= 0) return T("hace.hoy", "hoy");
        if (dias == 1) return T("hace.ayer", "ayer");
        return Textos.TN("hace.dias", dias, "hace {0} día", "hace {0} días");
    }
}
