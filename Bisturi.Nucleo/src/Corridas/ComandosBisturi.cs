using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Motor;
using Json = Bisturi.Nucleo.Json;

namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Los gestos, sin interfaz. Cada uno arma su propio <see cref="Contexto"/>: entre
/// comandos se cambia de perfil o de dispositivo y lo cacheado de la sesión anterior
/// sería mentira.
///
/// Convenciones:
/// – lo que sólo informa (salud, planes, listas) no cambia nada y devuelve su dato;
/// – lo que cambia el sistema es `null` si no hay nada que hacer, o un resultado;
/// – confirmar es un <see cref="Func{T, TResult}"/> que pregunta y devuelve si; sin él, no se
///   cambia nada (nunca se asume un sí).
/// </summary>
public sealed class ComandosBisturi
{
    public ComandosBisturi(Sesion sesion, DependenciasCorrida? dependencias = null)
    {
        _sesion = sesion;
        Dependencias = dependencias ?? new DependenciasCorrida();
        Motor = new MotorBisturi(sesion);
        Corridas = new GestorCorridas(sesion, Dependencias);
        Fabrica = new FabricaBisturi(sesion, Motor.Almacen);
    }

    private readonly Sesion _sesion;
    public Sesion Sesion => _sesion;
    public DependenciasCorrida Dependencias { get; }
    public MotorBisturi Motor { get; }
    public GestorCorridas Corridas { get; }
    public FabricaBisturi Fabrica { get; }
    private Bitacora Log => _sesion.Log;

    /// <summary>Carga el catálogo oficial y los opcionales, con la clave del proveedor.</summary>
    private CatalogoCargado CargarCatalogo(string? directorio)
    {
        var cargador = new Bisturi.Nucleo.Catalogo.Cargador(_sesion.Guardas, _sesion.Proveedores)
        { AbrirCifrado = Dependencias.Licencia.AbrirCifrado };
        return cargador.Cargar(directorio ?? Path.Combine(_sesion.Raiz, "catalog"));
    }

    /// <summary>
    /// Arma el escenario: qué perfil aplica, qué ítems entran, con qué valor y a quién.
    /// </summary>
    public Escenario ArmarEscenario(string? perfil,
        IReadOnlyList<string>? ids = null,
        IReadOnlyList<string>? categorias = null,
        IReadOnlyList<string>? excluir = null,
        bool todo = false,
        bool ignorarEdicion = false,
        string? dirCatalogo = null,
        IReadOnlyDictionary<string, string>? opciones = null)
    {
        var contexto = Detector.Armar(_sesion.Sistema, Log, ignorarEdicion: ignorarEdicion);
        var catalogo = CargarCatalogo(dirCatalogo);
        JsonNode? estado = null;
        if (!todo && !string.IsNullOrEmpty(perfil))
            estado = Bisturi.Nucleo.Catalogo.Cargador.ImportarPerfil(_sesion.Raiz, perfil!);
        var sel = Bisturi.Nucleo.Catalogo.Cargador.Seleccionar(catalogo.Items, estado, ids, categorias, excluir, todo);

        // Si lo aplicado tiene varias alternativas, cada ítem va con la suya resuelta:
        // la que pidió la persona, la de la última vez o la de fábrica, en ese orden.
        AplicadosArchivo? aplicados = null;
        var trabajo = new List<Item>();
        foreach (var it in sel)
        {
            // Items with no options pass through unchanged. For the rest, the option is chosen in
            // this order: the one requested, then the last applied (the file is read lazily,
            // once), then "" for ResolverOpcion to resolve, which per the comment above means
            // factory.
            if (it.Opciones.Count == 0) { trabajo.Add(it); continue; }
            string pedida;
            if (opciones != null && opciones.TryGetValue(it.Id, out var p0)) pedida = p0;
            else
            {
                aplicados ??= Motor.Almacen.LeerAplicados();
                pedida = aplicados.Items.GetValueOrDefault(it.Id)?.Opcion ?? "";
            }
            trabajo.Add(Bisturi.Nucleo.Catalogo.Cargador.ResolverOpcion(it, pedida));
        }
        return new Escenario(contexto, catalogo, estado, trabajo);
    }

    /// <summary>
    /// Drift contra lo que Bisturí aplicó antes: con un registro y un plan pendiente,
    /// <c>Drift</c> es "algún destino ya no es el que dejamos" y <c>Novedad</c> es
    /// "aparecieron destinos que no registramos".
    /// Pura: vocabulario de corridas, ni motor ni UI (igual que <see cref="MarcarPlan"/>).
    /// </summary>
    public static (bool Drift, bool Novedad) DriftItem(PlanItem plan, RegistroAplicado? registro)
    {
        // A record that is still "parcial" or "deshaciendo" is left to the partial-run flow.
        // Reporting drift on it would double-flag the same item.
        if (registro == null || registro.Estado == "parcial" || registro.Estado == RegistroAplicado.Deshaciendo)
            return (false, false);                                  // sin registro o incompleto: lo cubre el flujo 'parcial'
        // Only items that still need changes, or failed to read, can show drift. Applied, blocked
        // and N/A items return no flags.
        if (plan.Estado != "pendiente" && plan.Estado != "error")
            return (false, false);                                  // aplicado, bloqueado o na: no hay drift
        bool drift = false, novedad = false;
        foreach (var acc in plan.Acciones)
        {
            // Actions that are N/A, already at the desired value, or failed to read are skipped. A
            // failed read is not proof that the value moved.
            if (acc.Na || acc.EnDeseado || !string.IsNullOrEmpty(acc.Error))
                continue;                                           // sólo cambios pendientes bien leídos
            // A pending change on a target recorded at apply time means someone changed it back. A
            // pending change on an unrecorded target is a new target, not drift.
            if (registro.Destinos.Contains(acc.Destino ?? "", StringComparer.OrdinalIgnoreCase))
                drift = true;                                       // tocamos este destino y ya no es el que dejamos
            else
                novedad = true;                                     // destino que Bisturí no registró al aplicar
        }
        return (drift, novedad);
    }

    /// <summary>
    /// Marca sobre un plan si cada ítem figura en la selección actual y el drift (contra
    /// lo que quedó registrado, <see cref="DriftItem"/>).
    /// </summary>
    public static void MarcarPlan(IEnumerable<PlanItem> plan, IEnumerable<Item> seleccion, AplicadosArchivo aplicados)
    {
        var ids = new HashSet<string>(seleccion.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var x in plan)
        {
            x.EnPerfil = ids.Contains(x.Id);
            (x.Drift, x.Novedad) = DriftItem(x, aplicados.Items.GetValueOrDefault(x.Id));
        }
    }

    /// <summary>
    /// Qué variante de un ítem con opciones está aplicada, leyéndola del estado real del
    /// equipo: la primera cuyas acciones ya están en deseado, de la que haya al menos una
    /// leída. <c>null</c> si no hay ninguna, que es lo normal en un equipo fresco.
    /// </summary>
    public string? OpcionActual(Item item, PlanItem plan)
    {
        foreach (var op in item.Opciones)
        {
            if (op.Bool("fabrica")) continue;   // vuelta a fábrica no es una forma 'aplicada'
            var acciones = Bisturi.Nucleo.Catalogo.Cargador.ResolverOpcion(item, op.Cad("id")).Acciones;
            bool todas = true;
            bool alguna = false;
            // The option's actions and the plan's actions are matched by position, and only as far
            // as the shorter list goes. This assumes an option keeps the same action order as the
            // plan built for the item.
            for (int i = 0; i < acciones.Count && i < plan.Acciones.Count; i++)
            {
                var c = plan.Acciones[i];
                if (c.Na) continue;
                // An action that was not read cannot confirm the option, so the option is
                // rejected. Requiring "alguna" stops an option made only of N/A actions from
                // matching by default.
                if (c.Estado == null) { todas = false; break; }
                alguna = true;
                if (!_sesion.Proveedores.Obtener(acciones[i].Tipo).EnDeseado(acciones[i], c.Estado)) { todas = false; break; }
            }
            if (todas && alguna) return op.Cad("id");
        }
        return null;
    }

    /// <summary>
    /// Pinta un plan en el registro: pendientes y errores primero, después por categoría
    /// e id. El detalle de cada cambio va bajo su ítem, indentado: es donde la persona
    /// ve el valor que hay y el deseado.
    /// </summary>
    private void MostrarPlan(IEnumerable<PlanItem> plan, bool soloPendientes = false)
    {
        var orden = new Dictionary<string, int>
        {
            ["pendiente"] = 0, ["error"] = 1, ["bloqueado"] = 2, ["aplicado"] = 3,
            ["na"] = 4, ["pro"] = 5
        };
        foreach (var x in plan
                     .OrderBy(x => orden.GetValueOrDefault(x.Estado, -1))
                     .ThenBy(x => x.Categoria, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase))
        {
            // Filtering happens after sorting, so the pending items keep the category and id
            // order.
            if (soloPendientes && x.Estado != "pendiente") continue;
            _sesion.Emitir(new EventoLineaPlan(x.Estado, x.Id, x.Titulo));
            if (x.Estado is "pendiente" or "error")
            {
                foreach (var r in x.Acciones)
                {
                    if (r.Na) continue;
                    if (!string.IsNullOrEmpty(r.Error)) Log.Detalle($"{r.Descripcion}: {r.Error}");
                    else if (!r.EnDeseado) Log.Detalle($"{r.Descripcion}: {r.Actual} -> {r.Deseado}");
                }
            }
            else if (x.Estado == "na" && !string.IsNullOrEmpty(x.Motivo)) Log.Detalle($"N/A: {x.Motivo}");
        }
    }

    /// <summary>Pinta los chequeos de salud: ok verde, aviso ámbar, falla rojo, na atenuado.</summary>
    private void ResumenSalud(IReadOnlyList<JsonObject> checks, string titulo = "Salud")
    {
        if (checks.Count == 0) return;
        Log.Paso(titulo);
        foreach (var c in checks)
        {
            var estado = c.Cad("estado");
            var nivel = estado switch
            {
                "ok" => NivelLog.Ok,
                "aviso" => NivelLog.Aviso,
                "falla" or "error" => NivelLog.Error,
                "na" => NivelLog.Detalle,
                _ => NivelLog.Info
            };
            Log.Escribir(nivel, $"{c.Cad("titulo")}: {c.Cad("valor")}");
        }
    }

    /// <summary>Contexto nuevo: cada comando detecta de cero, la interfaz cachea adentro el suyo.</summary>
    private Contexto ContextoNuevo(bool ignorarEdicion = false) =>
        Detector.Armar(_sesion.Sistema, Log, ignorarEdicion: ignorarEdicion);

    /// <summary>Se pregunta siempre antes de cambiar algo. Sin quien confirme: no se cambia.</summary>
    private static bool Preguntar(Func<string, bool>? confirmar, string pregunta) =>
        confirmar != null && confirmar(pregunta);

    // ================================================================ punto de restauración

    /// <summary>
    /// Punto de restauración. Si no se puede crear, el error vuelve como resultado
    /// "error" y se sigue. Nunca lanza.
    /// </summary>
    public ResultadoPuntoRestauracion CrearPunto(string descripcion)
    {
        // Any failure other than out of memory becomes an "error" result, so a missing restore
        // point never stops the caller.
        try { return Dependencias.PuntoRestauracion.Crear(descripcion); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { return new ResultadoPuntoRestauracion("error", ex.Message); }
    }

    // ================================================================ plan

    private static string EfectivoPerfil(string? perfil, IReadOnlyList<string> ids) =>
        perfil ?? (ids.Count > 0 ? "" : "recomendado");

    /// <summary>Lo que va a cambiar y lo que ya está — sin tocar nada. No pide admin.</summary>
    public ResultadoPlan Plan(OpcionesPlan o)
    {
        var perfil = EfectivoPerfil(o.Perfil, o.Ids);
        Corridas.Iniciar("plan", perfil);
        try
        {
            var esc = ArmarEscenario(perfil, o.Ids, o.Categorias, o.Excluir, o.Todo, o.IgnorarEdicion, o.DirCatalogo);
            var plan = Motor.Plan(esc.Seleccion, esc.Contexto);
            MarcarPlan(plan, esc.Seleccion, Motor.Almacen.LeerAplicados());
            MostrarPlan(plan);
            var resumen = Informes.ResumenPlan(plan);
            Log.Ok($"Plan: {resumen.Cad("pendiente")} cambiarían · {resumen.Cad("aplicado")} ya están · {resumen.Cad("na")} N/A · {resumen.Cad("error")} con error");
            var informe = Corridas.NuevoInforme(esc.Contexto,
                Informes.ItemsInforme(plan, esc.Seleccion),
                resumen,
                catalogo: Informes.CatalogoInforme(esc.Catalogo));
            Corridas.Guardar(informe, o.CopiarA);
            return new ResultadoPlan(informe, plan);
        }
        finally { Corridas.Terminar(); }
    }

    // ================================================================ auditar

    /// <summary>
    /// Estado del sistema + plan + salud, y además actualizaciones. No cambia nada:
    /// agrega al historial.
    /// </summary>
    public JsonObject Auditar(OpcionesAuditoria o)
    {
        var perfil = o.Perfil ?? "recomendado";
        Corridas.Iniciar("audit", perfil);
        try
        {
            var esc = ArmarEscenario(perfil, null, null, null, false, o.IgnorarEdicion, o.DirCatalogo);
            var ctx = esc.Contexto;
            Log.Info($"{ctx.Equipo} · {ctx.EditionID} {ctx.Edicion.DisplayVersion} · build {ctx.BuildCompleto} · admin: {ctx.Admin}");
            if (!ctx.EsLTSC) Log.Aviso($"La edición {ctx.EditionID} no es LTSC: los ítems marcados sólo para LTSC van a figurar como N/A.");
            if (!ctx.Admin) Log.Aviso("Sin permisos de administrador: algunas lecturas (TPM, Secure Boot, Appx de todos los usuarios) pueden quedar incompletas.");
            if (ctx.ReinicioPendiente.Hay) Log.Aviso($"Hay un reinicio pendiente: {string.Join(", ", ctx.ReinicioPendiente.Motivos)}");
            foreach (var err in esc.Catalogo.Errores) Log.Error($"Catálogo {err.Archivo} / {err.Id}: {string.Join("; ", err.Errores)}");

            // The audit plans the whole catalogue, not just the selection. MarcarPlan still marks
            // which items belong to the profile.
            var plan = Motor.Plan(esc.Catalogo.Items, ctx);
            MarcarPlan(plan, esc.Seleccion, Motor.Almacen.LeerAplicados());
            MostrarPlan(plan);

            JsonObject? salud = null;
            if (!o.SinSalud)
            {
                var checks = Dependencias.Salud.Leer(ctx, null, o.Profundo);
                salud = Informes.SaludInforme(checks);
                ResumenSalud(checks);
            }

            // Estado de actualizaciones: si no se puede leer, se avisa y se sigue.
            JsonNode? actualizaciones = null;
            try { actualizaciones = Dependencias.Actualizaciones.Leer(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { Log.Aviso("Estado de actualizaciones: " + ex.Message); }

            var resumen = Informes.ResumenPlan(plan);
            var informe = Corridas.NuevoInforme(ctx,
                Informes.ItemsInforme(plan, esc.Catalogo.Items),
                resumen, salud, actualizaciones: actualizaciones,
                catalogo: Informes.CatalogoInforme(esc.Catalogo));
            Corridas.AgregarHistorial(informe);
            var ruta = Corridas.Guardar(informe, o.CopiarA);
            Log.Ok($"Auditoría lista: {resumen.Cad("aplicado")} aplicados · {resumen.Cad("pendiente")} pendientes · {resumen.Cad("na")} N/A · {resumen.Cad("error")} con error · {resumen.Cad("drift")} drift");
            Log.Info("Reporte: " + ruta);
            return informe;
        }
        finally { Corridas.Terminar(); }
    }

    // ================================================================ verificar

    /// <summary>
    /// Releer lo seleccionado y lo que está aplicado (según el estado local) y avisar si
    /// algo se volvió a mover (drift). Ni cambia ni pregunta.
    /// </summary>
    public JsonObject Verificar(OpcionesVerificacion o)
    {
        var perfil = o.Perfil ?? "recomendado";
        Corridas.Iniciar("verify", perfil);
        try
        {
            var esc = ArmarEscenario(perfil, null, null, null, false, o.IgnorarEdicion, o.DirCatalogo);
            var ctx = esc.Contexto;
            var aplicadosArchivo = Motor.Almacen.LeerAplicados();
            var ids = new HashSet<string>(esc.Seleccion.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            // Verification also rereads everything recorded as applied, even outside the current
            // profile, so drift on earlier runs still shows up.
            foreach (var r in aplicadosArchivo.Items.Keys) ids.Add(r);
            var itemsLeer = esc.Catalogo.Items.Where(i => ids.Contains(i.Id)).ToList();
            var plan = Motor.Plan(itemsLeer, ctx);
            MarcarPlan(plan, esc.Seleccion, aplicadosArchivo);
            var drift = plan.Where(p => p.Drift).ToList();
            foreach (var p in drift)
            {
                var detalle = string.Join("; ", p.Acciones.Where(a => !a.EnDeseado && !a.Na).Select(a => $"{a.Descripcion}: {a.Actual}"));
                Log.Error($"DRIFT: {p.Id} ya no está como lo dejó Bisturí ({detalle})");
            }
            foreach (var p in plan)
            {
                foreach (var r in p.Acciones)
                {
                    // Only policy values already at the desired value are checked here, to confirm
                    // they also appear in the local directive.
                    if (r.Tipo != "politica" || !r.EnDeseado || r.Estado == null) continue;
                    if (!Dependencias.Directivas.FiguraEnDirectiva(r.Estado))
                        Log.Aviso($"{p.Id}: el valor está, pero no figura en la directiva local (no aparece en gpedit)");
                }
            }
            var checks = Dependencias.Salud.Leer(ctx, null, o.Profundo);
            ResumenSalud(checks);
            var resumen = Informes.ResumenPlan(plan);
            var informe = Corridas.NuevoInforme(ctx,
                Informes.ItemsInforme(plan, itemsLeer),
                resumen,
                salud: Informes.SaludInforme(checks),
                catalogo: Informes.CatalogoInforme(esc.Catalogo));
            Corridas.AgregarHistorial(informe);
            Corridas.Guardar(informe, o.CopiarA);
            // Only health failures flagged as critical count against the result. Warnings and
            // non-critical failures still pass.
            int fallasCriticas = checks.Count(c => c.Cad("estado") == "falla" && c.Bool("critico"));
            if (drift.Count == 0 && fallasCriticas == 0)
                Log.Ok($"Verificación OK: {resumen.Cad("aplicado")} aplicados, sin drift, salud en verde.");
            else
                Log.Error($"Verificación con problemas: {drift.Count} con drift, {fallasCriticas} chequeos críticos en falla.");
            return informe;
        }
        finally { Corridas.Terminar(); }
    }

    // ================================================================ aplicar

    /// <summary>
    /// Aplica el plan. Pregunta antes (salvo <see cref="OpcionesAplicar.WhatIf"/>), respalda
    /// antes, verifica después y ofrece revertir si la salud empeoró.
    /// </summary>
    public JsonObject? Aplicar(OpcionesAplicar o)
    {
        var perfil = EfectivoPerfil(o.Perfil, o.Ids);
        Corridas.Iniciar("apply", perfil);
        bool bloqueo = false;
        bool defaultMontado = false;
        try
        {
            // --- todo lo previo: sin cambiar nada del equipo ---
            var ctxAdmin = ContextoNuevo(o.IgnorarEdicion);
            // Checks that have no side effects come first. The lock is taken only after confirming
            // admin rights, and bloqueo is set right after it is taken, so the finally block
            // releases only a lock this run actually holds.
            if (!ctxAdmin.Admin) throw new InvalidOperationException("Para aplicar cambios hay que ejecutar Bisturí como administrador.");
            if (!Corridas.EntrarBloqueo())
                throw new InvalidOperationException("Ya hay otro Bisturí trabajando (¿la vigilancia?). Esperá unos segundos y probá de nuevo.");
            bloqueo = true;
            // AplicandoAhora lets a nested revert see that it runs inside this apply. It is
            // cleared in finally whatever the outcome.
            Corridas.AplicandoAhora = true;

            var esc = ArmarEscenario(perfil, o.Ids, o.Categorias, o.Excluir, false, o.IgnorarEdicion, o.DirCatalogo, o.Opciones);
            var ctx = esc.Contexto;
            // If the catalogue has any error, the whole run is aborted before anything is changed.
            if (esc.Catalogo.Errores.Count > 0)
            {
                foreach (var err in esc.Catalogo.Errores) Log.Error($"Catálogo {err.Archivo} / {err.Id}: {string.Join("; ", err.Errores)}");
                throw new InvalidOperationException("El catálogo tiene errores: no se aplica nada hasta corregirlos.");
            }
            // Cambios de componentes bajo un CBS en curso no se pueden: se omiten con aviso
            // (no se abortan los demás).
            bool cbsPendiente = !o.Forzar && ctx.ReinicioPendiente.Motivos.Contains("servicing (CBS)");
            if (ctx.ReinicioPendiente.Hay)
                Log.Aviso($"Hay un reinicio pendiente ({string.Join(", ", ctx.ReinicioPendiente.Motivos)}). Se aplica igual; " +
                          (cbsPendiente ? "los cambios de componentes de Windows quedan para después de reiniciar." : "conviene reiniciar cuando puedas."));

            var items = esc.Seleccion.ToList();
            // Bisturí PRO solo con licencia: sin ella, los ítems PRO se filtran antes y se avisa.
            if (!Dependencias.Licencia.EsPro)
            {
                var pro = items.Where(Dependencias.Licencia.ItemEsPro).ToList();
                if (pro.Count > 0)
                {
                    Log.Aviso($"{pro.Count} ajustes son de Bisturí PRO y no se aplican sin licencia: "
                              + string.Join(", ", pro.Select(x => x.Id).Take(8)));
                    // PRO items are filtered out before the empty check, so a selection made only
                    // of PRO items ends as "nothing to apply".
                    items = items.Where(x => !Dependencias.Licencia.ItemEsPro(x)).ToList();
                }
            }
            if (items.Count == 0) { Log.Aviso("No queda nada para aplicar con lo que elegiste."); return null; }
            // The gpedit check runs only when some item writes a policy.
            if (items.Any(i => i.Acciones.Any(a => a.Tipo == "politica")) && Dependencias.Directivas.GpeditAbierto())
                throw new InvalidOperationException("El Editor de directivas de grupo (gpedit) está abierto: cerralo antes de aplicar (al cerrarse pisa lo que escribe Bisturí).");
            // The profile expansion and the Default mount happen before planning, so the plan
            // reads the hive. defaultMontado is set only after a successful mount.
            if (o.IncluirPerfilDefault)
            {
                items = Bisturi.Nucleo.Catalogo.Cargador.ExpandirPerfilDefault(items);
                _sesion.Sistema.Registro.MontarPerfilDefault();
                defaultMontado = true;
            }

            // --- tiempos: del plan/respaldo/ejecución/verificación/informe ---
            Corridas.IniciarCronos();

            var plan = Corridas.Medir("plan", () => Motor.Plan(items, ctx));
            MarcarPlan(plan, items, Motor.Almacen.LeerAplicados());
            var pendientes = plan.Where(p => p.Estado == "pendiente").ToList();
            MostrarPlan(plan, soloPendientes: true);

            if (pendientes.Count == 0)
            {
                Log.Ok("No hay nada para cambiar: todo lo elegido ya está aplicado (o no aplica a este sistema).");
                var invac = Corridas.NuevoInforme(ctx, Informes.ItemsInforme(plan, items), Informes.ResumenPlan(plan));
                Corridas.Guardar(invac, o.CopiarA);
                return invac;
            }

            int reinic = pendientes.Count(p => p.Reinicio == "equipo");
            string resumenPlan = $"{pendientes.Count} ítems con cambios ({reinic} piden reiniciar)";
            // WhatIf returns after the plan is shown and before health checks, backup or restore
            // point, so it leaves no backup folder.
            if (o.WhatIf) { Log.Info("WhatIf: no se cambió nada."); return null; }
            if (!o.Si && !Preguntar(o.Confirmar, $"¿Aplicar {resumenPlan}?"))
            { Log.Aviso("Cancelado: no se cambió nada."); return null; }

            // --- salud antes de tocar nada ---
            IReadOnlyList<JsonObject> saludAntes = Array.Empty<JsonObject>();
            if (!o.SinSalud)
            {
                saludAntes = Corridas.Medir<IReadOnlyList<JsonObject>>("salud antes", () =>
                    Dependencias.Salud.Leer(ctx, fase: "salud"));
                ResumenSalud(saludAntes, "Salud ANTES");
            }

            // --- respaldo del plan y punto de restauración ---
            string dirResp = Corridas.NuevoDirRespaldo();
            // The plan snapshot is written before any change is made.
            Corridas.Medir("respaldo", () =>
                Json.EscribirArchivo(Path.Combine(dirResp, "snapshot.json"), new JsonObject
                {
                    ["fecha"] = Reloj.Ahora(),
                    ["sistema"] = Corridas.SistemaInforme(ctx),
                    ["plan"] = System.Text.Json.JsonSerializer.SerializeToNode(plan, Json.Lindo)
                }));
            var puntoCorrida = o.PuntoPrevio
                ?? new ResultadoPuntoRestauracion("omitido", "pedido con -SinPuntoRestauracion");
            // A restore point supplied by the caller is reused. Without one and without the
            // opt-out, a new one is made, and its failure only lowers the log level.
            if (o.PuntoPrevio == null && !o.SinPuntoRestauracion)
            {
                Log.Info("Creando punto de restauración...");
                puntoCorrida = Corridas.Medir("punto de restauración", () =>
                    CrearPunto("Bisturí " + Corridas.Actual!.Id));
                NivelLog nivel = puntoCorrida.Estado switch {
                    "creado" => NivelLog.Ok, "reciente" => NivelLog.Info, _ => NivelLog.Aviso };
                Log.Escribir(nivel, $"Punto de restauración: {puntoCorrida.Estado} — {puntoCorrida.Detalle}");
            }
            var orig = Motor.Almacen.LeerOriginales();
            var aplicados = Motor.Almacen.LeerAplicados();
            var porId = items.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);
            var sw = Stopwatch.StartNew();
            var resultados = new List<ResultadoItem>();
            int n = 0;

            // Originales de cada ítem pendiente: se capturan una sola vez para toda la
            // tanda, antes del primer cambio. Si no se puede adelantar, se captura al aplicar.
            Motor.Almacen.CapturadosTanda.Clear();
            Corridas.Medir("capturar originales", () =>
            {
                foreach (var planItem in pendientes)
                {
                    if (!porId.TryGetValue(planItem.Id, out var it1)) continue;
                    // Items skipped because of pending servicing need no original, since they are
                    // not touched.
                    if (cbsPendiente && TocaComponentes(it1)) continue; // se omite al aplicar: no hace falta el original
                    try { Motor.CapturarOriginalesTanda(it1, planItem, ctx, orig, Corridas.Actual!.Id); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    { Log.Detalle($"No se pudo adelantar el original de {it1.Id} (se captura al aplicar): {ex.Message}"); }
                }
                // All originals are saved before the first change, so a run that stops midway can
                // still be reverted.
                Motor.Almacen.GuardarOriginales(orig, true);
            });

            Motor.Almacen.IniciarTanda();
            try
            {
            foreach (var p in pendientes)
            {
                n++;
                _sesion.Emitir(new EventoProgreso("aplicar", n, pendientes.Count, p.Id, p.Titulo));
                Log.Paso($"{p.Id} — {p.Titulo}");
                // Every pending id comes from items, so this lookup cannot fail.
                var it = porId[p.Id];
                if (cbsPendiente && TocaComponentes(it))
                {
                    resultados.Add(new ResultadoItem(p.Id, p.Titulo, "omitido",
                        new[] { new ResultadoAccion(null, "omitido", "Windows tiene un cambio de componentes esperando reinicio: esto se aplica después de reiniciar.") }, false, "ninguno"));
                    Log.Aviso($"omitido: Windows tiene un cambio de componentes esperando reinicio (se aplica después de reiniciar).");
                    continue;
                }
                ResultadoItem r;
                // A failure on one item is recorded as its error and the loop goes on to the rest.
                try { r = Motor.AplicarItem(it, p, ctx, orig, aplicados, Corridas.Actual!.Id); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { r = new ResultadoItem(p.Id, p.Titulo, "error", new[] { new ResultadoAccion(null, "error", ex.Message) }, false, "ninguno"); }
                foreach (var res in r.Resultados)
                {
                    NivelLog lvl = res.Resultado switch { "ok" => NivelLog.Ok, "ya-estaba" or "na" => NivelLog.Detalle, "error" or "bloqueado" => NivelLog.Error, _ => NivelLog.Info };
                    Log.Escribir(lvl, $"{res.Resultado}: {res.Detalle}");
                }
                resultados.Add(r);
            }
            }
            finally
            {
                // TerminarTanda always runs, even if the loop throws.
                Motor.Almacen.TerminarTanda();
            }
            Corridas.Cronometrar("aplicar (total)", sw.Elapsed.TotalMilliseconds);

            // --- verificación posterior: releer con el mismo plan ---
            _sesion.Emitir(new EventoProgreso("verificar", 0, pendientes.Count, "", ""));
            // The pending policy refresh runs before rereading, so policy values are checked after
            // they take effect.
            Corridas.Medir("gpupdate", Corridas.GpUpdatePendiente);
            Log.Info("Comprobando que cada cambio quedó…");
            var plan2 = Corridas.Medir("verificar", () => Motor.Plan(items, ctx, fase: "verificar"));
            if (defaultMontado)
            {
                // The Default hive is released early once verification is done. A failure here
                // leaves the flag set, so finally tries again.
                try { _sesion.Sistema.Registro.DesmontarPerfilDefault(); defaultMontado = false; }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { Log.Aviso("No se pudo soltar el perfil Default todavía (se reintenta al terminar): " + ex.Message); }
            }
            MarcarPlan(plan2, items, Motor.Almacen.LeerAplicados());

            IReadOnlyList<JsonObject> saludDesp = Array.Empty<JsonObject>();
            IReadOnlyList<string> comparacion = Array.Empty<string>();
            if (!o.SinSalud)
            {
                Log.Info("Revisando la salud del sistema (para compararla con la de antes)…");
                saludDesp = Corridas.Medir("salud después", () =>
                    Dependencias.Salud.Leer(ContextoNuevo(ignorarEdicion: ctx.IgnorarEdicion), fase: "salud"));
                ResumenSalud(saludDesp, "Salud DESPUÉS");
                comparacion = Dependencias.Salud.Comparar(saludAntes, saludDesp);
            }

            // --- informe + resumen final ---
            int okCount = resultados.Count(x => x.Estado == "aplicado");
            // Anything not "aplicado", including skipped items, counts as a problem.
            int conProblemas = resultados.Count(x => x.Estado != "aplicado");
            bool hayReinicio = resultados.Any(x => x.Reinicio);
            var itemsInforme = Informes.ItemsInforme(plan2, items, resultados);
            var informe = Corridas.NuevoInforme(ctx, itemsInforme,
                Informes.ResumenPlan(plan2), Informes.SaludInforme(saludAntes, saludDesp, comparacion),
                respaldos: new JsonObject
                { ["carpeta"] = dirResp, ["puntoRestauracion"] = new JsonObject
                  { ["estado"] = puntoCorrida.Estado, ["detalle"] = puntoCorrida.Detalle } });

            sw = Stopwatch.StartNew();
            Corridas.AgregarHistorial(informe);
            var ruta = Corridas.Guardar(informe, o.CopiarA);
            Corridas.Cronometrar("informe", sw.Elapsed.TotalMilliseconds);
            Corridas.EscribirCronos();
            Log.Ok($"Listo: {okCount} aplicados, {conProblemas} con problemas. Respaldo: {dirResp}");

            if (hayReinicio) Log.Aviso("Algunos cambios terminan de aplicarse al REINICIAR. Después corré \"verificar\".");

            // --- si la salud empeoró de verdad, ofrecer revertir TODO ---
            if (comparacion.Count > 0)
            {
                Log.Error($"⛔ La salud EMPEORÓ en: {string.Join(", ", comparacion)}");
                // The revert needs explicit confirmation even when Si is set. Si=true in the
                // nested call only skips its own prompt, which the propia path already bypasses.
                if (Preguntar(o.Confirmar, "¿Revertir TODO lo aplicado en esta corrida?"))
                    RevertirNucleo(new OpcionesRevertir { Corrida = Corridas.Actual!.Id, Si = true });
            }
            Log.Info("Reporte: " + ruta);
            return informe;
        }
        finally
        {
            if (defaultMontado)
            {
                try { _sesion.Sistema.Registro.DesmontarPerfilDefault(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { Log.Error("El perfil Default quedó montado: " + ex.Message); }
            }
            if (bloqueo) Corridas.SalirBloqueo();
            Corridas.AplicandoAhora = false;
            Corridas.Terminar();
        }
    }

    private static bool TocaComponentes(Item it) =>
        it.Acciones.Any(a => a.Tipo is "capability" or "feature");

    // ================================================================ revertir

    /// <summary>Revierte y devuelve el informe.</summary>
    public JsonObject? Revertir(OpcionesRevertir o) => RevertirNucleo(o).Informe;

    /// <param name="Informe">null si no hay nada que revertir (o no se confirmó).</param>
    private sealed record SalidaReversion(JsonObject? Informe, List<ResultadoReversion>? Lista);

    private SalidaReversion RevertirNucleo(OpcionesRevertir o)
    {
        // Una corrida de Bisturí hecha con vuelta a fábrica se revierte en bloque.
        if (!string.IsNullOrEmpty(o.Corrida) && !o.Todo && o.Ids.Count == 0
            && Fabrica.RespaldoDe(o.Corrida!) != null)
        {
            if (o.WhatIf) return new SalidaReversion(null, null);
            if (!o.Si && !Preguntar(o.Confirmar, "¿Deshacer la vuelta a fábrica " + o.Corrida + "?"))
            { Log.Aviso("Cancelado."); return new SalidaReversion(null, null); }
            return new SalidaReversion(DeshacerFabricaCorrida(o.Corrida!, o.CopiarA), null);
        }
        // When called from Aplicar (health got worse), this flag is already true: the caller holds
        // the lock, is admin, and owns the open run, so starting a run, locking, asking or writing
        // a report here would collide with it.
        bool propia = Corridas.AplicandoAhora;   // desde aplicar: ya llegan admin y con lock
        if (!propia) Corridas.Iniciar("revert");
        bool bloqueo = false;
        bool defaultMontado = false;
        try
        {
            var ctx = ContextoNuevo();
            if (!ctx.Admin) throw new InvalidOperationException("Para revertir hay que ejecutar Bisturí como administrador.");
            if (!propia)
            {
                if (!Corridas.EntrarBloqueo()) throw new InvalidOperationException("Ya hay otro Bisturí trabajando. Esperá unos segundos y probá de nuevo.");
                bloqueo = true;
            }

            var original = Motor.Almacen.LeerOriginales();
            var aplicados = Motor.Almacen.LeerAplicados();

            // --- qué ítems revertir (y, con -Todo, los cambios sueltos) ---
            List<string> ids;
            if (o.Todo) ids = aplicados.Items.Keys.ToList();
            else if (!string.IsNullOrEmpty(o.Corrida))
                ids = aplicados.Items.Where(kv => kv.Value.Corrida == o.Corrida).Select(kv => kv.Key).ToList();
            else if (o.Ids.Count > 0) ids = o.Ids.ToList();
            else throw new InvalidOperationException("Indicá qué revertir: -Ids, -Corrida o -Todo.");
            // Más nuevo primero: se deshacen antes las corridas más recientes.
            ids = ids.OrderByDescending(id =>
                aplicados.Items.TryGetValue(id, out var ap) ? ap.Aplicado : "",
                StringComparer.Ordinal).ToList();
            var sueltos = new List<string>();
            if (o.Todo)
            {
                var cubiertos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var id in ids) foreach (var d in aplicados.Items[id].Destinos) cubiertos.Add(d);
                sueltos = original.Destinos.Keys.Where(k => !cubiertos.Contains(k)).ToList();
            }
            // With no item ids and no loose targets, nothing is asked, locked state is left
            // untouched, and a null report is returned, which matches the class rule of null when
            // there is nothing to do.
            if (ids.Count == 0 && sueltos.Count == 0)
            { Log.Ok("No hay nada que revertir."); return new SalidaReversion(null, null); }

            Log.Paso($"Se van a revertir {ids.Count} ítems{(sueltos.Count > 0 ? $" y {sueltos.Count} cambios sueltos" : "")}:");
            foreach (var id in ids) Log.Detalle(id);
            if (!propia)
            {
                if (o.WhatIf) return new SalidaReversion(null, null);
                if (!o.Si && !Preguntar(o.Confirmar, "¿Revertir?")) { Log.Aviso("Cancelado."); return new SalidaReversion(null, null); }
            }

            // --- los destinos que se van a tocar: los de cada ítem y los sueltos ---
            var aReleer = new List<string>(sueltos);
            foreach (var id in ids)
            {
                if (aplicados.Items.TryGetValue(id, out var ap)) aReleer.AddRange(ap.Destinos);
                aReleer.AddRange(original.Destinos.Where(kv => kv.Value.Items.Contains(id, StringComparer.OrdinalIgnoreCase)).Select(kv => kv.Key));
            }
            // The Default profile is mounted only if it is not mounted already. Only a mount made
            // here sets defaultMontado, so the finally block never unmounts a hive that Aplicar
            // still has mounted.
            if (!_sesion.Sistema.Registro.DefaultMontado
                && aReleer.Any(d => d.StartsWith("reg|DEFAULT|", StringComparison.OrdinalIgnoreCase)))
            {
                try { _sesion.Sistema.Registro.MontarPerfilDefault(); defaultMontado = true; }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { Log.Aviso("No se pudo montar el perfil de usuarios nuevos: " + ex.Message); }
            }

            // --- salud antes ---
            IReadOnlyList<JsonObject> saludAntes = Array.Empty<JsonObject>();
            if (!o.SinSalud && !propia) saludAntes = Dependencias.Salud.Leer(ctx);

            if (!propia) Corridas.NuevoDirRespaldo();
            var resultados = new List<ResultadoReversion>();
            int n = 0;
            // Si no viene ya dentro de una tanda (desde aplicar), se abre una propia.
            bool tandaLocal = !Motor.Almacen.HayTanda;
            if (tandaLocal) Motor.Almacen.IniciarTanda();
            try
            {
            foreach (var id in ids)
            {
                n++;
                _sesion.Emitir(new EventoProgreso("revertir", n, ids.Count, id, id));
                var r = Motor.RevertirItem(id, original, aplicados, ctx, Corridas.Actual!.Id, ids);
                foreach (var res in r.Resultados)
                {
                    NivelLog lvl = res.Resultado switch { "ok" => NivelLog.Ok, "sin-original" => NivelLog.Detalle, "compartido" => NivelLog.Info, "error" => NivelLog.Error, _ => NivelLog.Info };
                    Log.Escribir(lvl, $"{id} · {res.Resultado}: {res.Detalle}");
                }
                resultados.Add(r);
            }
            foreach (var destino in sueltos)
            {
                var res = Motor.RevertirDestino(destino, "(suelto)", original, aplicados, ctx, Corridas.Actual!.Id, Array.Empty<string>());
                Log.Escribir(res.Resultado == "ok" ? NivelLog.Ok : NivelLog.Aviso, $"{destino}: {res.Detalle}");
                // A loose target with no saved original still counts as reverted, because there
                // was nothing to restore.
                resultados.Add(new ResultadoReversion("(suelto) " + destino, res.Resultado is "ok" or "sin-original" ? "revertido" : "error", new[] { res }));
            }
            }
            finally
            {
                if (tandaLocal) Motor.Almacen.TerminarTanda();
            }

            Corridas.GpUpdatePendiente();
            int revertidos = resultados.Count(x => x.Estado == "revertido");
            Log.Ok($"Revertidos {revertidos} de {resultados.Count}.");

            // The nested call returns the raw list and no report. Aplicar already records this
            // run, and a second history entry would duplicate it.
            if (propia) return new SalidaReversion(null, resultados);   // aplicar lo informa en su propio informe

            // --- salud después ---
            IReadOnlyList<JsonObject> saludDesp = Array.Empty<JsonObject>();
            IReadOnlyList<string> comparacion = Array.Empty<string>();
            if (!o.SinSalud)
            {
                saludDesp = Dependencias.Salud.Leer(ContextoNuevo());
                comparacion = Dependencias.Salud.Comparar(saludAntes, saludDesp);
            }

            var itemsInforme = new JsonArray(resultados.Select(r =>
                Informes.ItemSimple(r.Id, r.Id, r.Estado, r.Resultados)).ToArray());
            var informe = Corridas.NuevoInforme(ctx, itemsInforme,
                Informes.ResumenSimple(resultados.Count, resultados.Count(r => r.Estado != "revertido"), "revertido", revertidos),
                Informes.SaludInforme(saludAntes, saludDesp, comparacion));
            Corridas.AgregarHistorial(informe);
            Corridas.Guardar(informe, o.CopiarA);
            return new SalidaReversion(informe, null);
        }
        finally
        {
            if (defaultMontado)
            {
                try { _sesion.Sistema.Registro.DesmontarPerfilDefault(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { Log.Error("El perfil Default quedó montado: " + ex.Message); }
            }
            if (!propia) { if (bloqueo) Corridas.SalirBloqueo(); Corridas.Terminar(); }
        }
    }

    /// <summary>
    /// Revertir una vuelta a fábrica corrida por Bisturí: cada pieza vuelve a su estado
    /// guardado. Bajo el mismo lock; queda en el historial.
    /// </summary>
    private JsonObject DeshacerFabricaCorrida(string corrida, string? copiarA)
    {
        Corridas.Iniciar("revert");
        bool bloqueo = false;
        try
        {
            var ctx = ContextoNuevo();
            if (!ctx.Admin) throw new InvalidOperationException("Para revertir hay que ejecutar Bisturí como administrador.");
            if (!Corridas.EntrarBloqueo())
                throw new InvalidOperationException("Ya hay otro Bisturí trabajando. Esperá unos segundos y probá de nuevo.");
            bloqueo = true;
            Log.Paso("Deshaciendo la vuelta a fábrica " + corrida);

            var resultados = Fabrica.Deshacer(corrida, ctx);
            foreach (var r in resultados)
                foreach (var res in r.Resultados)
                    Log.Escribir(res.Resultado == "ok" ? NivelLog.Ok : NivelLog.Aviso, $"{r.Id} · {res.Resultado}: {res.Detalle}");
            Corridas.GpUpdatePendiente();
            int revertidos = resultados.Count(x => x.Estado == "revertido");
            Log.Ok($"Revertidos {revertidos} de {resultados.Count}.");
            // The factory backup is renamed only when every piece was restored. A partial undo
            // keeps it so the undo can be retried.
            if (revertidos == resultados.Count)   // el respaldo ya no se necesita
            {
                var rut = Fabrica.RutaRespaldo(corrida);
                File.Move(rut, rut + ".deshecho", overwrite: true);
            }

            var itemsInforme = new JsonArray(resultados.Select(r =>
                Informes.ItemSimple(r.Id, r.Id, r.Estado, r.Resultados)).ToArray());
            var informe = Corridas.NuevoInforme(ctx, itemsInforme,
                Informes.ResumenSimple(resultados.Count, resultados.Count(r => r.Estado != "revertido"), "revertido", revertidos));
            Corridas.AgregarHistorial(informe);
            Corridas.Guardar(informe, copiarA);
            return informe;
        }
        finally { if (bloqueo) Corridas.SalirBloqueo(); Corridas.Terminar(); }
    }

    // ================================================================ fábrica

    /// <summary>
    /// Llevar lo elegido a fábrica. Con -Todo, primero se revierte todo lo que Bisturí
    /// aplicó y después se lleva todo a fábrica; con ítems sueltos, sólo esos. Deja un
    /// respaldo para deshacer.
    /// </summary>
    public JsonObject? VolverAFabrica(OpcionesFabrica o)
    {
        if (!o.Todo && o.Ids.Count == 0) throw new InvalidOperationException("Indicá qué volver a fábrica: -Ids o -Todo.");
        bool confirmado = o.Si;
        if (o.Todo && !confirmado)
        {
            if (!Preguntar(o.Confirmar, "¿Volver TODO a fábrica? Primero se deshace todo lo que aplicó Bisturí."))
            { Log.Aviso("Cancelado."); return null; }
            confirmado = true;
        }

        // Primero: todo lo que aplicó Bisturí vuelve a su estado de antes.
        var reversiones = new List<JsonNode>();
        if (o.Todo)
        {
            // Reverting is attempted when anything is recorded, either items or loose originals.
            var haySuyoAplicado = Motor.Almacen.LeerAplicados().Items.Count > 0
                               || Motor.Almacen.LeerOriginales().Destinos.Count > 0;
            if (haySuyoAplicado)
            {
                // Revert takes and releases its own lock and run before this command starts its
                // own, so the two never nest.
                var rev = Revertir(new OpcionesRevertir
                {
                    Todo = true, Si = true, SinSalud = true, CopiarA = o.CopiarA
                });
                // Sólo lo que no se pudo deshacer sigue a "llevar a fábrica".
                reversiones = rev.Lista("items").Where(x => x.Cad("estado") != "revertido").ToList();
            }
        }

        Corridas.Iniciar("fabrica");
        bool bloqueo = false;
        try
        {
            var ctx = ContextoNuevo();
            if (!ctx.Admin) throw new InvalidOperationException("Para volver a fábrica hay que ejecutar Bisturí como administrador.");
            if (!Corridas.EntrarBloqueo())
                throw new InvalidOperationException("Ya hay otro Bisturí trabajando. Esperá unos segundos y probá de nuevo.");
            bloqueo = true;
            var catalogo = CargarCatalogo(o.DirCatalogo);
            var items = catalogo.Items.ToList();
            // Explicit ids are matched with the list's default comparison, which is
            // case-sensitive, unlike the ignore-case matching used elsewhere.
            if (!o.Todo) items = items.Where(i => o.Ids.Contains(i.Id)).ToList();
            if (!confirmado && !Preguntar(o.Confirmar, $"¿Volver a fábrica {items.Count} ajustes?")) { Log.Aviso("Cancelado."); return null; }

            IReadOnlyList<JsonObject> saludAntes = Array.Empty<JsonObject>();
            if (!o.SinSalud) saludAntes = Dependencias.Salud.Leer(ctx);

            var dirResp = Corridas.NuevoDirRespaldo();
            if (o.PuntoPrevio == null && !o.SinPuntoRestauracion)
                try { var pt = Dependencias.PuntoRestauracion.Crear("Bisturí fábrica " + Corridas.Actual!.Id); Log.Info("Punto de restauración: " + pt.Estado); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Aviso("Punto de restauración: " + ex.Message); }

            // Respaldo de fábrica por incrementos: se guarda al terminar cada ítem (a disco)
            // por si la corrida se corta a la mitad.
            var orig = Motor.Almacen.LeerOriginales();
            var respaldo = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
            var rutaResp = Path.Combine(dirResp, "fabrica.json");

            var resultados = new List<ResultadoFabrica>();
            int n = 0;
            foreach (var it in items)
            {
                n++;
                _sesion.Emitir(new EventoProgreso("fabrica", n, items.Count, it.Id, it.Id));
                // The backup is rewritten after each item through the callback, so an interrupted
                // run still leaves data for undoing what was done.
                var r = Fabrica.LlevarItem(it, ctx, respaldo, orig, persistirRespaldo: () =>
                    Json.EscribirArchivo(rutaResp, RespaldoJson(respaldo)));
                if (r.Estado is "fabrica" or "parcial" or "error")
                    Log.Escribir(r.Estado == "fabrica" ? NivelLog.Ok : NivelLog.Aviso, $"{it.Id}: {string.Join(" · ", r.Resultados.Select(x => x.Resultado + " (" + x.Detalle + ")"))}");
                resultados.Add(r);
            }
            Json.EscribirArchivo(rutaResp, RespaldoJson(respaldo));   // respaldo final de fábrica
            if (o.Todo) Fabrica.CerrarRespaldos();

            Corridas.GpUpdatePendiente();
            int okCount = resultados.Count(x => x.Estado == "fabrica");
            int conProblemas = resultados.Count(x => x.Estado is "parcial" or "error");
            Log.Ok($"Volvieron a fábrica {okCount} ajustes ({resultados.Count(x => x.Estado == "ya-estaba")} ya estaban como vienen, {conProblemas} con problemas). Respaldo para deshacer: {dirResp}");

            IReadOnlyList<JsonObject> saludDesp = Array.Empty<JsonObject>();
            IReadOnlyList<string> comparacion = Array.Empty<string>();
            if (!o.SinSalud) { saludDesp = Dependencias.Salud.Leer(ContextoNuevo()); comparacion = Dependencias.Salud.Comparar(saludAntes, saludDesp); }
            // El informe registra los ítems y lo que no se pudo revertir antes ("reversiones").
            var itemsInforme = new JsonArray();
            foreach (var x in resultados)
                if (x.Estado is not ("ya-estaba" or "sin-dato"))
                    itemsInforme.Add(Informes.ItemSimple(x.Id, x.Titulo, x.Estado, x.Resultados));
            foreach (var rv in reversiones)
                itemsInforme.Add(new JsonObject { ["id"] = rv.Cad("id"), ["titulo"] = rv.Cad("titulo"),
                    ["estado"] = "error", ["resultado"] = "error",
                    ["acciones"] = new JsonArray(rv.Lista("acciones").Select(a => (JsonNode)new JsonObject
                    { ["tipo"] = "", ["descripcion"] = a.Cad("descripcion"),
                      ["resultado"] = a.Cad("resultado") == "ok" ? "ok" : "error",
                      ["detalle"] = "no se pudo deshacer: " + a.Cad("detalle") }).ToArray()) });
            if (reversiones.Count > 0)
            {
                Log.Error("No se pudo deshacer: " + string.Join(", ", reversiones.Select(x => x.Cad("id"))) + " (siguen en Historial para reintentar).");
                conProblemas += reversiones.Count;
            }
            var informe = Corridas.NuevoInforme(ctx, itemsInforme,
                Informes.ResumenSimple(resultados.Count, conProblemas, "fabrica", okCount),
                Informes.SaludInforme(saludAntes, saludDesp, comparacion));
            Corridas.AgregarHistorial(informe);
            Corridas.Guardar(informe, o.CopiarA);
            return informe;
        }
        finally
        {
            if (bloqueo) Corridas.SalirBloqueo();
            Corridas.Terminar();
        }
    }

    private static JsonObject RespaldoJson(Dictionary<string, JsonObject> respaldo)
    {
        var o = new JsonObject();
        // Deep copies are needed because a JsonNode can have only one parent, and the backup
        // dictionary is written more than once.
        foreach (var (k, v) in respaldo) o[k] = v.DeepClone();
        return o;
    }

    // ================================================================ info

    /// <summary>Datos de la cabecera y del estado general para la ventana.</summary>
    public InfoBisturi Info()
    {
        var ctx = ContextoNuevo();
        return new InfoBisturi(_sesion.Version, ctx.EditionID, ctx.Edicion.DisplayVersion,
            ctx.BuildCompleto, ctx.EsLTSC, ctx.Admin, ctx.ReinicioPendiente.Hay);
    }

    /// <summary>El catálogo con su estado propuesto en este sistema. No cambia nada.</summary>
    public List<FilaCatalogo> Catalogo(string? dirCatalogo = null)
    {
        var ctx = ContextoNuevo();
        var catalogo = CargarCatalogo(dirCatalogo);
        return Motor.Plan(catalogo.Items, ctx)
            .Select(p => new FilaCatalogo(p.Id, p.Estado, p.Veredicto, p.Nivel, p.Categoria, p.Titulo, p.PorDefecto))
            .ToList();
    }

    /// <summary>Id de la corrida aplicada más reciente.</summary>
    public string? UltimaCorrida() =>
        Motor.Almacen.LeerAplicados().Items.Values
            .OrderByDescending(r => r.Aplicado, StringComparer.Ordinal)
            .FirstOrDefault()?.Corrida;
}
