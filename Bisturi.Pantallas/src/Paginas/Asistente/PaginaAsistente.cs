/*
 * Drives the assistant page through three phases kept in the shared session (intro, blocks of
 * questions, recommended plan), and rebuilds the whole body from scratch on every redraw. Showing
 * the page subscribes to the load, cache, data-change and progress events of the app state, and
 * hiding it unsubscribes them; each event ends in the same grouped redraw delegate, which only
 * rebuilds while the page is visible. Armar reads the phase from the session and fills Cuerpo, and
 * button handlers change the session and then call Redibujar. Applying a plan runs these steps in
 * order: confirm, apply, optional Explorer restart, finish the plan, summary and post-apply tests.
 * The host is blocked around the long steps. A background read of the platform watch state feeds
 * the post-plan switches.
 */
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Interfaz.Asistente;
using Bisturi.Nucleo.Motor;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Inicio;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Bisturi.Pantallas.Paginas.Asistente;

/// <summary>
/// El asistente inteligente: pregunta pocas cosas que no se detectan (usos, gustos y apps
/// que usa); todo lo demás lo mide la lectura de plataforma. Primero hay una intro,
/// después las preguntas por bloque, y por último el plan recomendado.
/// </summary>
public sealed class PaginaAsistente : PaginaBase
{
    /// <summary>
    /// App state taken from the host services: source of the assistant session, the readings, the
    /// admin flag and the apply, undo and factory-reset operations used throughout the page.
    /// </summary>
    private readonly EstadoApp _estado;
    /// <summary>
    /// Before/after helper built with this page and Lanzar; the final summary dialog uses it to
    /// share what was just applied.
    /// </summary>
    private readonly AntesDespuesVista _antesDespues;
    /// <summary>
    /// Grouped redraw delegate built once in the constructor; every rebuild request goes through
    /// it, including those from state events and button handlers.
    /// </summary>
    private readonly Action _redibujar;
    /// <summary>
    /// _visible gates redraws and progress updates after the page is hidden; _armando stops Armar
    /// from re-entering while a build is in progress.
    /// </summary>
    private bool _visible, _armando;
    // Vigilancia de plataforma: si Windows deshizo algo (¿una actualización?) y
    // la tarea de revisión está activa, el asistente lo avisa y deja volver a ponerlo con
    // un clic; también ofrece los interruptores del post-plan.
    private Bisturi.Nucleo.Vigilancia.EstadoVigilancia? _vigilancia;
    /// <summary>
    /// True while a background read of the watch state is running, so a second AlMostrar does not
    /// start another read; the continuation resets it whatever the outcome.
    /// </summary>
    private bool _leyendoVigilancia;
    // Leyenda de "todavía estoy leyendo…" en la intro (se va completando mientras carga).
    private TextBlock? _txtLeyendo;
    // Botones de la intro y del plan (se bloquean mientras se lee o se prepara el plan).
    private Button? _btnEmpezar, _btnMiPlan, _btnFabrica;

    public PaginaAsistente(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        _estado = host.Servicios.Estado;
        _antesDespues = new AntesDespuesVista(host, this, Lanzar);
        // The lambda checks _visible when it runs, not when it is created, so redraws requested
        // after AlOcultar leave the hidden page untouched.
        _redibujar = Ui.Agrupar(this, () => { if (_visible) Armar(); });
    }

    /// <summary>
    /// Read through _estado on each access, so the page always works on whatever session the state
    /// holds at that moment.
    /// </summary>
    private SesionAsistente S => _estado.Asistente;

    public override void AlMostrar()
    {
        // Unsubscribing first means showing the page twice does not attach each handler twice; in
        // C#, removing a delegate that is not attached does nothing.
        AlOcultar();
        _visible = true;
        _estado.CargaTerminada += AlTerminarCarga;
        _estado.CacheMostrada += AlCambiarAlgo;
        _estado.DatosCambio += AlCambiarAlgo;
        _estado.Progreso += AlProgresar;
        // The page is drawn immediately with what is known; the watch read finishes later and
        // triggers another redraw only in the plan phase.
        Redibujar();
        LeerVigilancia();
    }

    public override void AlOcultar()
    {
        // Clearing the flag before unsubscribing makes any redraw or progress update that is
        // already queued return without touching the page.
        _visible = false;
        _estado.CargaTerminada -= AlTerminarCarga;
        _estado.CacheMostrada -= AlCambiarAlgo;
        _estado.DatosCambio -= AlCambiarAlgo;
        _estado.Progreso -= AlProgresar;
    }

    /// <summary>
    /// The string argument of the load-finished event is ignored; any finished load simply rebuilds
    /// the page.
    /// </summary>
    private void AlTerminarCarga(string _) => Redibujar();
    private void AlCambiarAlgo() => Redibujar();

    /// <summary>
    /// Avance de cada lectura: va actualizando la leyenda de la intro ("leyendo tu
    /// Windows… (3 de 12)") y, al terminar la última, rearma el asistente (recién
    /// ahí se permite armar el plan y los botones se destraban).
    /// </summary>
    private void AlProgresar(ProgresoLectura p)
    {
        // The update goes through Ui.EnPantalla and stops early if the page is hidden or the intro
        // legend is not on screen; Armar sets _txtLeyendo to null, and only Intro fills it again.
        Ui.EnPantalla(this, () =>
        {
            if (!_visible || _txtLeyendo == null) return;
            // Counts the readings still in state "cargando"; with 12 readings and 9 still loading,
            // the legend reads "3 de 12".
            int quedan = _estado.Orden.Count(v => v.Estado == "cargando");
            _txtLeyendo.Text = Tx.T("asis.m.leyendo", "Leyendo tu Windows… ({0} de {1})", _estado.Orden.Count - quedan, _estado.Orden.Count);
            // Only when nothing is left loading is the whole page rebuilt, which is what enables
            // Empezar, "Volver a mi plan" and the factory button.
            if (quedan == 0) Redibujar();
        });
    }

    /// <summary>
    /// Single entry point for rebuilding; handlers call it right after changing the session so the
    /// page shows the new phase.
    /// </summary>
    internal void Redibujar() => _redibujar();

    private void LeerVigilancia()
    {
        // A read is already running; its continuation will store the result.
        if (_leyendoVigilancia) return;
        _leyendoVigilancia = true;
        // The state is read off the calling thread. IO, invalid-operation and access errors are
        // logged and become a null result. Any other exception leaves the task faulted, and the
        // continuation treats that like null.
        Task.Run(() =>
        {
            try { return Sv.Vigilancia.Estado(); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            { ErroresApp.Registrar(Sv.Sesion.Rutas, "asistente: vigilancia", ex); return null; }
        }).ContinueWith(t =>
        {
            _leyendoVigilancia = false;
            // A faulted task or a null result keeps the previous _vigilancia, so switches that
            // were already drawn keep their last known state.
            if (t.Status != TaskStatus.RanToCompletion || t.Result == null) return;
            _vigilancia = t.Result;
            // The watch switches only appear in the plan phase, so other phases do not need a
            // rebuild when the state arrives.
            if (S.Fase == FaseAsistente.Plan) Redibujar();
        }, TaskScheduler.Default);
    }

    // ====================== Armado de las pantallas ======================

    private void Armar()
    {
        // Handlers that call Redibujar while the body is still being built land here and return,
        // instead of starting a second build that would clear the half-built one.
        if (_armando) return; // no rearmar sin que nadie lo pida (y no recursar)
        _armando = true;
        try
        {
            // Up to four passes. Preguntas returns true when the current block had nothing left to
            // ask and it completed that block, so the loop draws the block or phase the session
            // moved to. For example, a base block whose index is already past the end moves on,
            // and the second pass draws the next block or the plan.
            for (int i = 0; i < 4; i++)
            {
                Cuerpo.Children.Clear();
                Cuerpo.Spacing = 8;
                // Each pass forgets the intro widgets, so AlProgresar and later code never write
                // into controls that were removed from the page.
                _txtLeyendo = null; _btnEmpezar = null; _btnMiPlan = null; _btnFabrica = null;
                bool repetir = false;
                switch (S.Fase)
                {
                    case FaseAsistente.Preguntas: repetir = Preguntas(); break;
                    case FaseAsistente.Plan: Plan(); break;
                    // Any phase other than Preguntas and Plan falls back to the intro.
                    default: Intro(); break;
                }
                if (!repetir) break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Cualquier excepción inesperada al armar la página se registra en el log de
            // errores y se muestra como aviso, en vez de dejar la página en blanco.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "asistente", ex);
            // Clears whatever the failed pass had already added, so only the error notice is
            // shown.
            Cuerpo.Children.Clear();
            Cuerpo.Children.Add(Ui.Aviso(Tx.T("error.titulo", "Algo salió mal"), MensajesError.Traducir(ex, Tx), InfoBarSeverity.Error));
        }
        finally { _armando = false; }
    }

    /// <summary>
    /// Replaces every character outside ASCII letters, digits and underscore with "_", for example
    /// "uso.juegos-pc" becomes "uso_juegos_pc", so the value can be part of an automation id.
    /// </summary>
    private static string IdAuto(string s) => Regex.Replace(s, "[^A-Za-z0-9_]", "_");

    /// <summary>Fila de pie: lo de la izquierda alineado a la izquierda, lo de la derecha a la derecha.</summary>
    private static Grid FilaBotones(IEnumerable<UIElement> izquierda, IEnumerable<UIElement> derecha)
    {
        // Two columns: the star column takes all leftover width for the left row, and the auto
        // column is sized to the right-hand buttons, which keeps them against the right edge.
        var fila = new Grid { Margin = new Thickness(0, 12, 0, 0), ColumnSpacing = 8 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var izq = Ui.Hilera(8);
        foreach (UIElement e in izquierda) izq.Children.Add(e);
        var der = Ui.Hilera(8);
        foreach (UIElement e in derecha) der.Children.Add(e);
        // Only the right row needs a column; the left row stays in column 0 by default.
        Grid.SetColumn(der, 1);
        fila.Children.Add(izq);
        fila.Children.Add(der);
        return fila;
    }

    /// <summary>Icono + texto junto a un botón existente.</summary>
    private static Button ConIcono(Button b, int glifo, string texto)
    {
        // Replaces any content the button was created with, which is why callers pass an empty
        // text when they build it.
        b.Content = Ui.Hilera(8, Ui.Icono(glifo, 14), new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
        // The content is now a panel, so the accessible name is set explicitly to the visible
        // text.
        AutomationProperties.SetName(b, texto);
        return b;
    }

    // ---------------- Intro ----------------

    private void Intro()
    {
        // Same "cargando" count that AlProgresar uses, so the first draw agrees with later
        // progress updates.
        int pendientes = _estado.Orden.Count(v => v.Estado == "cargando");
        bool hayPlan = S.HayPlanGuardado;

        // Lo único que se ACTUALIZA mientras sigue la lectura: la leyenda de abajo y el
        // habilitado de los botones (los demás, desde el primer momento).
        string leyenda = pendientes > 0
            ? Tx.T("asis.m.leyendo", "Leyendo tu Windows… ({0} de {1})", _estado.Orden.Count - pendientes, _estado.Orden.Count)
            : Tx.T("asis.sub6", "Te hago unas pocas preguntas fáciles (lo que tu PC ya me dice, no te lo pregunto) y te armo tu plan ideal, explicado. Nada se toca hasta que aplicás.");
        // Kept in a field so AlProgresar can change only this text while readings arrive, without
        // rebuilding the intro.
        _txtLeyendo = Ui.Secundario(leyenda);

        // Each step is numbered from its index plus one: "1  Contestás…", "2  Revisás…", "3
        // Aplicás…".
        var pasos = new[]
        {
            Tx.T("asis.paso1", "Contestás unas preguntas"),
            Tx.T("asis.paso2", "Revisás tu plan"),
            Tx.T("asis.paso3", "Aplicás: todo se deshace"),
        }.Select((p, i) => Ayudas.Chip($"{i + 1}  {p}", "info")).Cast<UIElement>().ToList();

        _btnEmpezar = ConIcono(Ui.BotonPrincipal("asis_empezar", "", () =>
        {
            // Moves the session into the questions phase; the redraw then shows the first
            // question.
            S.Empezar();
            Redibujar();
        }), 0xE768, Tx.T("asis.empezar", "Empezar"));
        // Disabled until every reading has finished; the rebuild that AlProgresar requests when
        // the count reaches zero brings the enabled version.
        _btnEmpezar.IsEnabled = pendientes == 0;

        var col = new StackPanel { Spacing = 8 };
        col.Children.Add(new TextBlock { Text = Tx.T("asis.titulo3", "El asistente inteligente"), Style = Ui.Estilo("SubtitleTextBlockStyle") });
        col.Children.Add(_txtLeyendo);
        col.Children.Add(Ayudas.Etiquetas(pasos));

        var grilla = new Grid { ColumnSpacing = 24 };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grilla.Children.Add(col);
        _btnEmpezar.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_btnEmpezar, 1);
        grilla.Children.Add(_btnEmpezar);
        Cuerpo.Children.Add(Ui.Tarjeta(grilla));

        // The "Mi plan" row only appears when the session reports a saved plan; its text includes
        // the date the session stored.
        if (hayPlan)
        {
            _btnMiPlan = Ui.BotonPrincipal("asis_miplan", Tx.T("asis.vermiplan", "Volver a mi plan"), () =>
            {
                S.VolverAMiPlan();
                Redibujar();
            });
            // Like Empezar, reopening the plan waits for the readings to finish.
            _btnMiPlan.IsEnabled = pendientes == 0;
            Cuerpo.Children.Add(Ui.Fila(Tx.T("asis.miplan", "Mi plan"),
                Tx.T("asis.miland", "Lo armaste el {0}. Volvé a verlo: si Windows deshizo algo (¿una actualización?), te lo marco para volver a ponerlo, y lo podés seguir afinando.", S.FechaPlanGuardado),
                _btnMiPlan, 0xE71C));
        }

        _btnFabrica = Ui.Boton("asis_fabrica", Tx.T("asis.fabricab", "Volver a fábrica…"), FabricaTodo);
        // Factory reset needs admin rights and a finished reading; FabricaTodo also checks admin
        // again when it runs.
        _btnFabrica.IsEnabled = _estado.EsAdmin && pendientes == 0;
        Cuerpo.Children.Add(Ui.Fila(Tx.T("asis.fabrica", "Empezar de cero"),
            Tx.T("asis.fabricad", "¿Usaste antes otros programas de optimización? Volvé todo lo que Bisturí conoce a como viene Windows y empezá de cero."),
            _btnFabrica, 0xE777));

        // The full variant with the explanatory line; the plan view uses the compact one.
        TarjetaEquipo(false); // se reactualiza sola cuando termina la lectura

        // Recordatorio del Windows que detectó.
        var sis = _estado.Sistema;
        // While the system reading is missing, the card shows the generic loading text instead of
        // product and build.
        Cuerpo.Children.Add(Ui.Tarjeta(Ui.Secundario(sis != null
            ? Tx.T("asis.edicion", "Tu Windows: {0} ({1}). El asistente sólo mete lo que funciona en esta edición.",
                sis.Cad("producto"), sis.Cad("build"))
            : Tx.T("estado.cargando", "Leyendo…"))));
    }

    /// <summary>"Esto ya sé de tu PC": lo que el asistente YA midió solo,
    /// presentado con chips de color y glifo, con un botón para corregir lo que
    /// contestó por vos.</summary>
    private void TarjetaEquipo(bool compacta)
    {
        // A new motor from the session turns the equipment readings into chip texts; with none, no
        // card is added at all.
        var textos = S.NuevoMotor().TextosEquipo(_estado.Equipo);
        if (textos.Count == 0) return;
        var cuerpo = new StackPanel { Spacing = 8 };
        var glifo = Ayudas.IconoTono(0xE9D9, "info", 16);
        glifo.VerticalAlignment = VerticalAlignment.Center;
        cuerpo.Children.Add(Ui.Hilera(8, glifo, Ui.Fuerte(Tx.T("asis.yase", "Esto ya sé de tu PC"))));
        if (!compacta) cuerpo.Children.Add(Ui.Secundario(Tx.T("asis.yased", "Lo leí de tu Windows, así no te lo pregunto. Si algo no es así, corregilo.")));
        cuerpo.Children.Add(Ayudas.Etiquetas(textos.Select(x => Ayudas.Chip(x.Texto, x.Tono,
            Ayudas.Glifo(x.Glifo, 0xE946)))));
        // Questions the session answered on its own. With at least one, their answers are listed
        // and a Corregir button lets the user answer them again.
        var auto = S.PreguntasAuto();
        if (auto.Count > 0)
        {
            // Joins the text of each chosen option with " · ", for example "Casa · Juegos".
            var respuestas = string.Join(" · ", auto.Select(a => Tx.DeIdioma(a.Opcion.Nodo("texto"))));
            var corregir = Ui.Boton("asis_corregir", "", () =>
            {
                // The session handles the correction; the redraw shows whatever phase it leaves.
                S.CorregirAuto();
                Redibujar();
            });
            ConIcono(corregir, 0xE70F, Tx.T("asis.corregir", "Corregir"));
            cuerpo.Children.Add(Ui.Hilera(10, new TextBlock { Text = Tx.T("asis.contestesolo", "Contesté por vos: {0}.", respuestas), Style = Ui.Estilo("TextoSecundario"), VerticalAlignment = VerticalAlignment.Center }, corregir));
        }
        Cuerpo.Children.Add(Ui.Tarjeta(cuerpo));
    }

    // ---------------- Bloque de preguntas ----------------

    /// <summary>Devuelve true si avanzó de bloque sin preguntas (seguir con el siguiente).</summary>
    private bool Preguntas()
    {
        // The flow is computed again from the session on every build, because earlier answers can
        // change which questions the block contains.
        FlujoPreguntas flujo = S.Flujo();
        IReadOnlyList<JsonNode> preguntas = flujo.Preguntas;
        // The index is past the last question, so the block has nothing left to ask: it is
        // completed and true tells Armar to draw again.
        if (S.Indice >= preguntas.Count)
        {
            S.CompletarBloque();
            return true;
        }

        // Non-null here because the check above keeps the index inside the question list.
        JsonNode q = S.PreguntaActual(flujo)!;
        string qid = q.Cad("id");
        // A missing "tipo" means "una" (single choice); only "varias" gives checkboxes.
        bool multi = q.Cad("tipo", "una") == "varias";
        bool esBase = S.Bloque == "base";
        // Preselection happens before S.Respuestas is read below, so preselected answers already
        // appear checked.
        S.Preseleccionar(q, flujo.Estado);

        // For a topic block, the card whose id equals the block name gives the title prefix of the
        // step line; the base block has no card.
        TarjetaPlan? tarjeta = esBase ? null : S.Tarjetas(null).FirstOrDefault(t => t.Id == S.Bloque);
        var txtPaso = Ui.Secundario(TextoPaso(tarjeta, S.Indice + 1, preguntas.Count));
        // Fraction of the block done, counting the current question; question 3 of 5 gives 0.6.
        // Math.Max avoids dividing by zero.
        var barra = new ProgressBar { Minimum = 0, Maximum = 1, Value = (S.Indice + 1) / (double)Math.Max(1, preguntas.Count), Margin = new Thickness(0, 2, 0, 10) };
        Cuerpo.Children.Add(txtPaso);
        Cuerpo.Children.Add(barra);
        Cuerpo.Children.Add(new TextBlock { Text = Tx.DeIdioma(q.Nodo("pregunta")), Style = Ui.Estilo("TitleTextBlockStyle"), TextWrapping = TextWrapping.Wrap });
        JsonNode? explicacion = q.Nodo("explicacion");
        if (explicacion != null)
        {
            var txtExplicacion = Ui.Texto(Tx.DeIdioma(explicacion));
            txtExplicacion.Margin = new Thickness(0, 0, 0, 8);
            Cuerpo.Children.Add(txtExplicacion);
        }
        // The shared-computer reminder appears only in the "uso" topic block when the flow state
        // carries the "varios" tag.
        if (!esBase && S.Bloque == "uso" && flujo.Estado.Tags.Contains("varios"))
            Cuerpo.Children.Add(Ayudas.TextoTono(Tx.T("plan.compartida", "Como la usan varias personas, contestá pensando en todos."), "aviso"));
        if (multi) Cuerpo.Children.Add(Ui.Secundario(esBase ? Tx.T("plan.varias", "Podés marcar varias.") : Tx.T("plan.varias2", "Podés marcar varias, o ninguna.")));

        // An automatic answer wins over a suggested one, and an empty string means neither.
        // OpcionPlan then shows no "Lo detecté" chip.
        string sugerida = flujo.Estado.Auto.GetValueOrDefault(qid) ?? flujo.Estado.Sugeridas.GetValueOrDefault(qid) ?? "";
        // Answers already stored for this question; a question never answered yet has none marked.
        var actuales = S.Respuestas.TryGetValue(qid, out var r) ? r : Array.Empty<string>();
        // Declared before the loop so the option callbacks can capture it; it is assigned further
        // down, and callbacks only run on later clicks.
        Button? siguiente = null;
        foreach (JsonNode o in q.Lista("opciones"))
        {
            // Options the engine hides for this flow state are neither drawn nor selectable.
            if (!MotorDePlan.OpcionVisible(o, flujo.Estado)) continue;
            string oid = o.Cad("id");
            Cuerpo.Children.Add(OpcionPlan(qid, o, multi, actuales.Contains(oid), sugerida, () =>
            {
                // After each choice the flow is read again, because an answer can change how many
                // questions the block has. The step line, the bar and the Next button are updated
                // in place, without rebuilding the page.
                FlujoPreguntas ahora = S.Flujo();
                int total = Math.Max(1, ahora.Preguntas.Count);
                txtPaso.Text = TextoPaso(tarjeta, S.Indice + 1, total);
                barra.Value = (S.Indice + 1) / (double)total;
                if (siguiente != null)
                {
                    // The label changes, for example, when an answer shortens the block so that
                    // the current question becomes the last.
                    siguiente.Content = TextoSiguiente(S.Indice == ahora.Preguntas.Count - 1, esBase);
                    // Next stays disabled until the session says the current question can be left.
                    siguiente.IsEnabled = S.PuedeSeguir(q);
                }
            }));
        }

        // Goes back one question; the session decides where that lands, for example at the start
        // of a block.
        var atras = ConIcono(Ui.Boton("plan_atras", "", () => { S.Anterior(); Redibujar(); }), 0xE72B, Tx.T("asis.anterior", "Anterior"));
        var izquierda = new List<UIElement> { atras };
        // Only topic blocks offer a direct way back to the plan; the base block must be finished
        // first.
        if (!esBase)
            izquierda.Add(ConIcono(Ui.Boton("plan_volver", "", () => { S.VolverAlPlan(); Redibujar(); }), 0xE8BB, Tx.T("plan.volverplan", "Volver al plan")));
        // Computed from the count at build time; option callbacks recompute it from the live flow.
        bool ultima = S.Indice == preguntas.Count - 1;
        siguiente = Ui.BotonPrincipal("plan_siguiente", "", () => { S.Siguiente(); Redibujar(); });
        siguiente.Content = TextoSiguiente(ultima, esBase);
        siguiente.IsEnabled = S.PuedeSeguir(q);
        Cuerpo.Children.Add(FilaBotones(izquierda, new[] { siguiente }));
        return false;
    }

    /// <summary>
    /// With a card titled "Juegos", question 2 of 4 reads "Juegos · Pregunta 2 de 4"; without a
    /// card only "Pregunta 2 de 4".
    /// </summary>
    private string TextoPaso(TarjetaPlan? tarjeta, int n, int total)
    {
        // Número de la pregunta + título del tema, si la pregunta es de un tema.
        string basico = Tx.T("plan.paso", "Pregunta {0} de {1}", n, total);
        return tarjeta != null ? $"{tarjeta.Titulo} · {basico}" : basico;
    }

    private string TextoSiguiente(bool ultima, bool esBase)
    {
        if (ultima) return esBase ? Tx.T("plan.verplan", "Ver mi plan ✨")
            : (S.Todo ? Tx.T("plan.sigtarjeta", "Siguiente tema") : Tx.T("plan.listotarjeta", "Listo, ver mi plan"));
        return Tx.T("asis.siguienteb", "Siguiente");
    }

    /// <summary>
    /// Builds one option card: icon on the left, text plus optional chip and detail on the right,
    /// all wrapped as the content of a checkbox or radio button so the whole card is clickable.
    /// </summary>
    private Border OpcionPlan(string qid, JsonNode o, bool multi, bool marcada, string detectada, Action alCambiar)
    {
        string oid = o.Cad("id");
        string m = o.Cad("glifo");
        var grilla = new Grid { ColumnSpacing = 14 };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The option's "glifo" value goes through Ayudas.Glifo with a fallback code.
        var icono = Ui.Icono(Ayudas.Glifo(m, 0xE9CE), 18);
        icono.VerticalAlignment = VerticalAlignment.Center;
        grilla.Children.Add(icono);
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var fila1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        fila1.Children.Add(new TextBlock { Text = Tx.DeIdioma(o.Nodo("texto")), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        // Si esta opción es exactamente lo que se detectó, se lo dice, y NO muestra el
        // "Recomendado" genérico; si no, sí, el aviso ordinario.
        if (detectada.Length > 0 && detectada == oid)
            fila1.Children.Add(Ayudas.Chip(Tx.T("asis.detectado", "Lo detecté"), "info", 0xE9D9));
        else if (o.Bool("recomendada", false) && !multi)
            fila1.Children.Add(Ayudas.Chip(Tx.T("asis.recomendada", "Recomendado"), "info"));
        col.Children.Add(fila1);
        string det = Tx.DeIdioma(o.Nodo("detalle"));
        // An empty detail text adds nothing, so the card keeps a single line.
        if (det.Length > 0) col.Children.Add(Ui.Secundario(det));
        Grid.SetColumn(col, 1);
        grilla.Children.Add(col);

        // Automation id from the sanitized question and option ids, for example
        // "plan_op_uso_juegos".
        string idSeg = "plan_op_" + IdAuto(qid) + "_" + IdAuto(oid);
        Microsoft.UI.Xaml.Controls.Primitives.ButtonBase boton;
        if (multi)
        {
            var chk = new CheckBox { Content = grilla, IsChecked = marcada, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // Both events call S.Elegir with the same arguments and then refresh the step line and
            // Next button.
            chk.Checked += (_, _) => { S.Elegir(qid, oid, multi); alCambiar(); };
            chk.Unchecked += (_, _) => { S.Elegir(qid, oid, multi); alCambiar(); };
            boton = chk;
        }
        else
        {
            // GroupName is the question id, so radio buttons of one question exclude each other;
            // only Checked is handled, because picking another option unchecks this one.
            var rb = new RadioButton { Content = grilla, GroupName = qid, IsChecked = marcada, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            rb.Checked += (_, _) => { S.Elegir(qid, oid, multi); alCambiar(); };
            boton = rb;
        }
        Ui.Id(boton, idSeg);
        AutomationProperties.SetName(boton, Tx.DeIdioma(o.Nodo("texto")));
        var cuerpo = Ui.Tarjeta(boton);
        // Tighter padding than a default card keeps long option lists compact.
        cuerpo.Padding = new Thickness(14, 6, 14, 6);
        cuerpo.MinHeight = 0;
        return cuerpo;
    }

    // ---------------- Plan recomendado ----------------

    private void Plan()
    {
        // El plan se toma del motor con la lectura completa (sustituye al provisorio).
        if (S.Plan == null || (S.PlanProvisorio && !_estado.Revalidando)) S.ArmarPlan();
        PlanRecomendado? plan = S.Plan;
        if (S.PlanProvisorio)
            Cuerpo.Children.Add(Ui.Secundario(Tx.T("plan.provisorio", "Estoy terminando de revisar tu Windows: el plan se completa en unos segundos.")));
        // After applying, the same view stays and shows what can still be added.
        if (S.Aplicado)
            Cuerpo.Children.Add(Ui.Tarjeta(Ayudas.TextoTono(Tx.T("plan.aplicado2", "¡Listo! Se aplicó tu plan. Lo que ves abajo es lo que todavía podés sumar."), "exito")));

        var cab = new StackPanel { Spacing = 6 };
        cab.Children.Add(new TextBlock { Text = Tx.T("plan.titulo", "✨ Tu plan recomendado"), Style = Ui.Estilo("TonoTextoAcento") });
        cab.Children.Add(new TextBlock { Text = plan.Nombre, Style = Ui.Estilo("TitleTextBlockStyle"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        foreach (string linea in plan.Razones)
        {
            var marca = Ayudas.IconoTono(0xE73E, "exito", 13);
            marca.VerticalAlignment = VerticalAlignment.Top;
            marca.Margin = new Thickness(0, 4, 0, 0);
            cab.Children.Add(Ui.Hilera(10, marca, new TextBlock { Text = linea, TextWrapping = TextWrapping.Wrap, MaxWidth = 860 }));
        }
        // Lo que el plan promete dar, a primera vista: los mismos números que resume
        // "Ver qué incluye", arriba de los botones.
        var chips = new List<UIElement> { Ayudas.Chip(Tx.TN("plan.conteo", plan.Conteo, "{0} ajuste en tu plan", "{0} ajustes en tu plan"), "ok", 0xE73E) };
        if (plan.Dns != null) chips.Add(Ayudas.Chip(Tx.T("plan.chipdns", "DNS: {0}", _estado.Datos.NombrePerfilDns(plan.Dns, Tx)), "info", 0xE774));
        if (plan.Programas.Count > 0) chips.Add(Ayudas.Chip(Tx.TN("plan.chipprog", plan.Programas.Count, "Instalar {0} programa", "Instalar {0} programas"), "info", 0xE896));
        if (plan.Limpiar.Count > 0) chips.Add(Ayudas.Chip(Tx.T("plan.chiplimp", "Liberar espacio"), "info", 0xE74D));
        if (plan.ProFuera > 0) chips.Add(Ayudas.Chip(Tx.TN("plan.maspro", plan.ProFuera, "+{0} con PRO", "+{0} con PRO"), "aviso", 0xE734));
        var resumen = Ayudas.Etiquetas(chips);
        resumen.Margin = new Thickness(0, 6, 0, 0);
        cab.Children.Add(resumen);
        Cuerpo.Children.Add(Ui.Tarjeta(cab));

        // Everything the apply button would act on. For example, 7 settings, a DNS profile, 2
        // programs and 1 cleanup give 11. PRO items are not counted.
        int totalPlan = plan.Conteo + (plan.Dns != null ? 1 : 0) + plan.Programas.Count + plan.Limpiar.Count;
        if (totalPlan == 0) // el plan existe pero tu Windows ya lo tiene todo
            Cuerpo.Children.Add(Ui.Secundario(Tx.T("plan.yatenes2", "Tu Windows ya tiene todo lo de este plan. Afinalo abajo por tema para sumar más, o probá con otras respuestas.")));
        var aplicar = ConIcono(Ui.BotonPrincipal("plan_aplicar", "", AplicarPlan), 0xE73E, Tx.T("plan.aplicar", "Aplicar mi plan"));
        // With nothing to apply the button is disabled, and the message above explains why.
        aplicar.IsEnabled = totalPlan > 0;
        // Restarts the questions from the beginning through the same session call the intro uses.
        var rehacer = ConIcono(Ui.Boton("plan_rehacer", "", () => { S.Empezar(); Redibujar(); }), 0xE72C, Tx.T("plan.rehacer", "Rehacer las preguntas"));
        Cuerpo.Children.Add(FilaBotones(new[] { rehacer }, new[] { aplicar }));

        // Sections below the buttons in fixed order: topic cards, post-plan switches, compact
        // equipment card, detail expander.
        AfinarPlan(plan);
        DespuesDelPlan();
        TarjetaEquipo(true);
        DetallePlan(plan);
    }

    /// <summary>"Afiná tu plan": una tarjeta por tema con su propia preguntita corta.
    /// Ninguna sugerencia se aplica sin que elijas.</summary>
    private void AfinarPlan(PlanRecomendado plan)
    {
        // The topic cards for this plan; with none the whole "Afiná tu plan" section is skipped.
        IReadOnlyList<TarjetaPlan> tarjetas = S.Tarjetas(plan);
        if (tarjetas.Count == 0) return;
        var cab = new StackPanel { Spacing = 2 };
        cab.Children.Add(new TextBlock { Text = Tx.T("plan.afinar", "Afiná tu plan"), Style = Ui.Estilo("SubtitleTextBlockStyle"), Margin = new Thickness(0, 14, 0, 0) });
        cab.Children.Add(Ui.Secundario(Tx.T("plan.afinard", "Opcional: preguntas por tema que suman lo que encaja con cómo usás la PC. Sin contestarlas, el plan ya es seguro.")));
        var todas = Ui.Boton("plan_todas", "", () => { S.ResponderTodo(); Redibujar(); });
        // The button label counts all the questions in the topic cards, with singular or plural
        // text.
        ConIcono(todas, 0xE8FD, Tx.TN("plan.todas", S.PreguntasEnTarjetas(plan), "Responder todo ({0} pregunta)", "Responder todo ({0} preguntas)"));
        todas.VerticalAlignment = VerticalAlignment.Bottom;
        var cabeza = new Grid { ColumnSpacing = 12 };
        cabeza.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cabeza.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cabeza.Children.Add(cab);
        Grid.SetColumn(todas, 1);
        cabeza.Children.Add(todas);
        Cuerpo.Children.Add(cabeza);

        var paneles = new List<UIElement>();
        foreach (TarjetaPlan t in tarjetas)
        {
            string id = t.Id;
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(Ui.Icono(Ayudas.Glifo(t.Glifo, 0xE9CE), 22));
            var titulo = Ui.Fuerte(t.Titulo);
            titulo.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(titulo);
            var desc = Ui.Secundario(t.Descripcion);
            desc.MinHeight = 34; // dos líneas parejas entre las tarjetas de la grilla
            panel.Children.Add(desc);
            panel.Children.Add(Ayudas.Chip(t.Chip, t.ChipOk ? "ok" : "suave"));
            // Opens that topic's questions; the session changes phase and the redraw shows its
            // first question.
            var boton = Ui.Boton("tarjeta_" + IdAuto(id), t.Boton, () => { S.AbrirTarjeta(id, false); Redibujar(); });
            boton.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(boton);
            paneles.Add(Ui.Tarjeta(panel));
        }
        // All topic panels go into one grid built by Ayudas.Rejilla.
        Cuerpo.Children.Add(Ayudas.Rejilla(3, 8, paneles, 200));
    }

    /// <summary>La parte POST-aplicar del plan: los interruptores de la vigilancia
    /// y la limpieza chica mensual (la mensual va atada a la revisión diaria, no tiene
    /// tarea propia).</summary>
    private void DespuesDelPlan()
    {
        // Reads the field once, so both switches are drawn from the same state even if a
        // background read replaces it meanwhile.
        var vig = _vigilancia;
        // Without a watch state both switches show off.
        bool activa = vig?.Activa ?? false, limpiezaMensual = vig?.LimpiezaMensual ?? false;
        Cuerpo.Children.Add(new TextBlock { Text = Tx.T("plan.despues", "Después del plan"), Style = Ui.Estilo("SubtitleTextBlockStyle"), Margin = new Thickness(0, 14, 0, 0) });
        var sw = Ui.Interruptor("plan_vigilancia", activa, activar => CambiarVigilancia(activar));
        // The switch stays disabled until a watch state has been read successfully.
        sw.IsEnabled = vig != null;
        Cuerpo.Children.Add(Ui.Fila(Tx.T("plan.vig", "Avisarme si Windows deshace algo de mi plan"),
            Tx.T("plan.vigayuda", "Cuando abrís Bisturí revisa si una actualización de Windows deshizo algo y te avisa. Desde \"Mi plan\" lo volvés a poner con un clic."), sw));
        var mes = Ui.Interruptor("plan_limpiezames", limpiezaMensual, activar => CambiarLimpiezaMensual(activar));
        // La mensual cuelga de la revisión diaria: está habilitado sólo si la revisión
        // está encendida o si la limpieza ya lo estaba; si no, el texto lo dice.
        mes.IsEnabled = vig != null && (activa || limpiezaMensual);
        // The help text also depends on the daily check: while it is off, it tells the user to
        // turn it on first.
        Cuerpo.Children.Add(Ui.Fila(Tx.T("plan.limpmes", "Limpiar los archivos temporales una vez por mes"),
            activa ? Tx.T("plan.limpmesayuda", "Lo seguro nomás (temporales, informes de errores, caché de actualizaciones): nunca la Papelera. Te avisa si libera bastante.")
                : Tx.T("plan.limpmesvig", "Lo hace la misma revisión de arriba: prendé primero el aviso."), mes));
    }

    /// <summary>Si no hay permisos de administrador, lo avisa y devuelve false.</summary>
    private bool EsAdminOAvisar()
    {
        // Admins pass straight through; everyone else gets the notice, which runs through Lanzar
        // without being awaited.
        if (_estado.EsAdmin) return true;
        Lanzar(() => Dialogos.Avisar(this, Tx.T("admin.titulo", "Abrí Bisturí como administrador"), Tx.T("admin.msj2", "Para aplicar cambios hacen falta permisos de administrador.")), "asistente: admin");
        return false;
    }

    /// <summary>Prende o apaga la vigilancia de plataforma; el control se repinta con el
    /// estado real.</summary>
    private void CambiarVigilancia(bool activar)
    {
        Lanzar(async () =>
        {
            // After the change, the state VigilanciaUi reports replaces the field, or the old one
            // stays if it reports none. The finally redraws in every case, so the switch shows the
            // real state even if the change failed.
            try { await Ajustes.VigilanciaUi.Cambiar(this, Host, activar); _vigilancia = Ajustes.VigilanciaUi.Estado ?? _vigilancia; }
            finally { Redibujar(); }
        }, "asistente: vigilancia");
    }

    /// <summary>Prende o apaga la limpieza chica mensual (<c>limpieza_mensual</c>, la corre
    /// la misma revisión diaria) y vuelve a leer el estado de la vigilancia.</summary>
    private void CambiarLimpiezaMensual(bool activar)
    {
        // Without admin rights the redraw puts the switch back to the stored value the user just
        // tried to change.
        if (!EsAdminOAvisar()) { Redibujar(); return; }
        Lanzar(async () =>
        {
            try
            {
                await Task.Run(() =>
                {
                    // Read-modify-write of the watch config: only "limpieza_mensual" inside
                    // "vigilancia" changes; the other keys read are written back.
                    var config = Sv.Vigilancia.Config;
                    var cfg = config.Leer();
                    // A missing "vigilancia" entry, or one that is not a JSON object, is replaced
                    // by a new empty object.
                    if (cfg["vigilancia"] is not JsonObject vig) vig = new JsonObject();
                    vig["limpieza_mensual"] = activar;
                    cfg["vigilancia"] = vig;
                    config.Guardar(cfg);
                });
                // The whole state is read again so the switches reflect what was saved; the
                // finally redraws even if saving or reading failed.
                _vigilancia = await Task.Run(() => Sv.Vigilancia.Estado());
            }
            finally { Redibujar(); }
        }, "asistente: limpieza mensual");
    }

    /// <summary>Resumen de lo que hace el plan de verdad, punto por punto y con su
    /// detalle técnico al alcance ("Ver qué incluye"), con cada ajuste agrupado por
    /// tema y lo que el plan suma además.</summary>
    private void DetallePlan(PlanRecomendado plan)
    {
        // One group per topic, titled with its item count, for example "Privacidad (4)", then one
        // bullet per setting with its technical detail indented below when there is one.
        var stack = new StackPanel { Spacing = 4 };
        foreach ((string tema, IReadOnlyList<(VistaItem V, string Titulo, string Detalle)> filas) in S.DetallePlan(plan))
        {
            var t = Ui.Fuerte($"{tema} ({filas.Count})");
            t.Margin = new Thickness(0, 10, 0, 2);
            stack.Children.Add(t);
            foreach ((_, string titulo, string detalle) in filas)
            {
                stack.Children.Add(Ui.Texto("• " + titulo));
                if (detalle.Length > 0)
                {
                    var txtDetalle = Ui.Secundario(detalle);
                    txtDetalle.Margin = new Thickness(14, 0, 0, 0);
                    stack.Children.Add(txtDetalle);
                }
            }
        }
        // The extras that are not settings (the ones the dialog lists after the settings) go under
        // a separate "Además" heading when there are any.
        IReadOnlyList<ExtraPlan> extras = S.ListaExtras(plan);
        if (extras.Count > 0)
        {
            var t = Ui.Fuerte(Tx.T("plan.ademas", "Además"));
            t.Margin = new Thickness(0, 10, 0, 2);
            stack.Children.Add(t);
            foreach (ExtraPlan e in extras) stack.Children.Add(Ui.Texto("• " + e.Texto));
        }
        var pedido = Ui.Secundario(Tx.T("plan.verdetalle", "Cuando toques \"Aplicar mi plan\" vas a poder sacar cualquiera con una ✕ antes de confirmar."));
        pedido.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(pedido);
        // The expanded state is kept in S.VerPlan, so a rebuild leaves the expander as the user
        // left it.
        var expander = new Expander { Header = Tx.T("plan.verincluye", "Ver qué incluye"), Content = stack, IsExpanded = S.VerPlan, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 6, 0, 0) };
        Ui.Id(expander, "plan_ver");
        expander.Expanding += (_, _) => S.VerPlan = true;
        expander.Collapsed += (_, _) => S.VerPlan = false;
        Cuerpo.Children.Add(expander);
    }

    /// <summary>
    /// Runs the async apply through Lanzar with a label that names the operation.
    /// </summary>
    private void AplicarPlan() => Lanzar(AplicarPlanAsync, "asistente: aplicar plan");

    /// <summary>Aplica el plan: confirma, aplica los cambios de ajustes, reinicia el
    /// Explorador si hace falta, termina lo del asistente y muestra el resumen.</summary>
    private async Task AplicarPlanAsync()
    {
        // Nothing to do without a plan or when the session refuses to prepare. From here on, every
        // exit before a successful finish calls CancelarAplicacion to undo that preparation.
        if (S.Plan == null) return;
        if (!S.PrepararAplicacion()) return;
        if (!_estado.EsAdmin)
        {
            S.CancelarAplicacion();
            await Dialogos.Avisar(this, Tx.T("admin.titulo", "Abrí Bisturí como administrador"), Tx.T("admin.msj2", "Para aplicar cambios hacen falta permisos de administrador."));
            return;
        }
        // While the state is still revalidating, applying is refused with a short notice rather
        // than a dialog.
        if (_estado.Revalidando)
        {
            S.CancelarAplicacion();
            Host.AvisoBreve(Tx.T("cache.espera", "Esperá unos segundos: Bisturí está terminando de comprobar tu Windows."));
            return;
        }
        // Null means the user closed the dialog without applying.
        Decision? decision = await ConfirmarAsync();
        if (decision == null)
        {
            S.CancelarAplicacion();
            return;
        }
        // Answers are saved before anything changes on the system.
        S.GuardarRespuestas();
        // Summary taken after the dialog, so any item the user removed with ✕ is already left out.
        ResumenCambios resumen = _estado.Resumen();
        ResultadoAplicar? ra = null;
        ResumenPlan? final = null;
        string? falloTotal = null;
        bool cancelado = false;
        try
        {
            // With no settings to change (for example only a DNS profile or programs), the apply
            // step is skipped and ra stays null.
            if (resumen.Total > 0)
            {
                Host.Bloquear(Tx.TN("bloqueo.aplicando", resumen.Total, "Aplicando {0} cambio", "Aplicando {0} cambios"));
                Host.ActualizarBloqueo(Tx.T("aplicar.preparando", "Guardando el valor actual de cada cosa y revisando la salud del sistema…"), null);
                using (Host.ResultadoPropio())
                    ra = await _estado.AplicarAsync(!decision.PuntoRestauracion, null, true, CancellationToken.None);
                // Outcome: a cancellation wins; an error with nothing activated or deactivated is
                // a total failure. Otherwise, with no health regressions, the Explorer is
                // restarted if any applied item has Reinicio "explorer".
                if (ra.Cancelado) cancelado = true;
                else if (ra.Error != null && ra.Activados.Count + ra.Desactivados.Count == 0) falloTotal = ra.Error;
                else if (ra.Regresiones.Count == 0 && ra.Activados.Concat(ra.Desactivados).Any(id => _estado.Vista(id)?.Item.Reinicio == "explorer"))
                {
                    Host.ActualizarBloqueo(Tx.T("res.explorerreiniciando", "Reiniciando el Explorador…"), null);
                    await Sv.Arreglos.ArreglarAsync("explorador", CancellationToken.None);
                }
            }
            // The plan is finished only when nothing was cancelled, nothing failed completely and
            // health did not get worse; with no settings applied (ra null) it always runs.
            if (!cancelado && falloTotal == null && (ra == null || ra.Regresiones.Count == 0))
            {
                // The block message says DNS is being chosen when extras are pending, and
                // otherwise that the PC is being measured.
                Host.Bloquear(S.ExtrasPendientes() ? Tx.T("plan.dnsbloqueo", "Eligiendo tu DNS") : Tx.T("med.midiendo", "Midiendo cómo quedó tu PC…"));
                final = await S.TerminarPlanAsync(ra, CancellationToken.None);
            }
        }
        finally { Host.Desbloquear(); }

        if (cancelado)
        {
            S.CancelarAplicacion();
            Host.AvisoBreve(Tx.T("punto.cancelado", "No se tocó nada."));
            Redibujar();
            return;
        }
        if (falloTotal != null)
        {
            S.CancelarAplicacion();
            await Dialogos.Avisar(this, Tx.T("aplicar.fallo", "No se pudieron aplicar los cambios"),
                falloTotal + (_estado.CantidadDeCambios > 0 ? "\n\n" + Tx.T("aplicar.sigue", "Lo que preparaste sigue en la barra de abajo: cuando se arregle, tocá Aplicar cambios de nuevo.") : ""));
            Redibujar();
            return;
        }
        // Settings were applied but the plan was not finished, which only happens when health
        // checks got worse: the preparation is cancelled and undoing the run is offered.
        if (final == null && ra != null)
        {
            S.CancelarAplicacion();
            await RegresionAsync(ra);
            Redibujar();
            return;
        }
        Redibujar();
        // Without a final summary there is nothing more to show.
        if (final == null) return;
        // When the restart was launched, the post-apply tests are skipped.
        if (await MostrarResumenAsync(final)) return;
        // Tests run only after a summary the user closed without restarting.
        await PruebasDespuesAsync(ra, decision.ProbarAspecto);
    }

    /// <summary>Antes de aplicar el plan: la caja de confirmación ofrece el punto de
    /// restauración y, si hay cambios que tocan el aspecto, el "probar 15 segundos y
    /// deshacer solo".</summary>
    private sealed record Decision(bool PuntoRestauracion, bool ProbarAspecto);

    private async Task<Decision?> ConfirmarAsync()
    {
        // A missing "puntoRestauracion" setting counts as true, so the restore-point box starts
        // checked.
        bool tomarPunto = _estado.Config.Bool("puntoRestauracion", true);
        // Lo que de verdad va a cambiar el sistema: el conteo de la página de arriba es
        // sólo un anticipo.
        ResumenCambios resumen = _estado.Resumen();
        string texto = Tx.T("aplicar.msj", "Antes de tocar nada, Bisturí guarda el valor exacto de cada cosa y revisa la salud del sistema; después relee todo para confirmar que quedó bien. Cualquier cambio se deshace desde el interruptor o desde Historial.") + "\n\n" + Tx.T("aplicar.quitar", "Tocá la ✕ de cualquier ajuste para sacarlo de esta tanda.");
        // El aviso de reinicio pendiente no bloquea: Aplicar deja para después los
        // cambios de componentes de Windows.
        if (_estado.Sistema.Nodo("reinicioPendiente").Bool("hay", false)) texto += "\n\n" + Tx.T("aplicar.reinicio2", "Windows tiene un reinicio pendiente. Se aplica igual: sólo los cambios de componentes de Windows (si elegiste alguno) quedan para después de reiniciar.");
        // Quitar y volver a poner componentes (Optional Features) dispara reinicio.
        if (TocaComponentes(resumen.Activar)) texto += "\n\n" + Tx.T("aplicar.componentes", "Quitar componentes de Windows pide reiniciar. Volver a ponerlos sólo se puede DESPUÉS de ese reinicio, y los baja de Windows Update (hace falta internet; puede tardar varios minutos).");
        if (TocaComponentes(resumen.Desactivar)) texto += "\n\n" + Tx.T("aplicar.componentes2", "Volver a poner componentes de Windows los baja de Windows Update: hace falta internet y puede tardar varios minutos. Si los quitaste sin reiniciar después, reiniciá primero.");
        // Decides whether the 15-second trial checkbox is shown at all.
        bool hayAspecto = resumen.Activar.Any(id => ModeloApp.EsCambioDeAspecto(_estado.Vista(id)));

        var filas = new StackPanel { Spacing = 6 };
        var lista = new ScrollViewer { Content = filas, MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
        var chkPunto = Ui.Id(new CheckBox { Content = Tx.T("aplicar.punto", "Crear también un punto de restauración de Windows"), IsChecked = tomarPunto }, "aplicar_punto");
        var chkProbar = Ui.Id(new CheckBox { Content = Tx.T("aplicar.probar", "Probar los cambios de aspecto 15 segundos (si no confirmás, se deshacen solos)"), IsChecked = false }, "aplicar_probar");
        var panel = new StackPanel { Spacing = 10, MinWidth = 320 };
        panel.Children.Add(Ui.Texto(texto));
        panel.Children.Add(lista);
        panel.Children.Add(chkPunto);
        if (hayAspecto) panel.Children.Add(chkProbar);

        // Las filas: lo que cambia (ajuste por ajuste) arriba y lo del asistente abajo,
        // cada fila con su ✕: si la reviso y no me gusta una, la saco sin volver atrás.
        ContentDialog? dialogo = null;
        // Rebuilds the rows from the live change list and the extras, then updates the title and
        // the primary button. With 3 changes and 1 extra the title asks about 4 changes; removing
        // all of them disables Aplicar. Each row's ✕ calls this again after removing its item.
        void Refrescar()
        {
            ListaCambios lc = _estado.ListaDeCambios();
            IReadOnlyList<ExtraPlan> extras = S.ListaExtras(null);
            int total = lc.Resumen.Total + extras.Count;
            filas.Children.Clear();
            foreach (LineaCambio l in lc.Lineas)
            {
                (string glifo, string tono) = l.Tipo != TipoCambio.Activar ? ("E7A7", "Aviso")
                    : ("E73E", l.Tono == Tono.Aviso ? "Aviso" : "Exito");
                string id = l.Id;
                filas.Children.Add(FilaQuitable(new FilaLista(l.Texto, glifo, tono, l.Detalle), id,
                    () => _estado.SacarCambio(id), Refrescar));
            }
            foreach (ExtraPlan e in extras)
            {
                string id = e.Id;
                filas.Children.Add(FilaQuitable(new FilaLista(e.Texto, e.Glifo, e.Tono, e.Detalle), id,
                    () => S.QuitarExtra(id), Refrescar));
            }
            // dialogo is assigned before the first call to Refrescar below, so it is never null
            // here.
            dialogo!.Title = Tx.TN("aplicar.titulo", total, "¿Aplicar {0} cambio?", "¿Aplicar {0} cambios?");
            dialogo.IsPrimaryButtonEnabled = total > 0;
        }
        dialogo = Ui.Id(new ContentDialog
        {
            Content = panel,
            PrimaryButtonText = Tx.T("cambios.aplicar", "Aplicar cambios"), CloseButtonText = Tx.T("boton.cancelar", "Cancelar"),
            DefaultButton = ContentDialogButton.Close,
        }, "aplicar_dialogo");
        Refrescar();

        var res = await Dialogos.Mostrar(this, dialogo);
        // The trial is only requested when there are appearance changes, even though the hidden
        // checkbox still exists.
        return res == ContentDialogResult.Primary ? new Decision(chkPunto.IsChecked ?? false, hayAspecto && (chkProbar.IsChecked ?? false)) : null;
    }

    /// <summary>¿Alguno de estos ajustes agrega o quita componentes de Windows? (Eso es lo
    /// que de verdad pide reiniciar dos veces.)</summary>
    private bool TocaComponentes(IEnumerable<string> ids) =>
        ids.Any(id => _estado.Vista(id) is { } v && v.Item.Acciones.Any(a => a.Cad("tipo", "") == "capability"));

    /// <summary>Una fila quitable: el ajuste y la línea del asistente, cada una con su ✕;
    /// al pulsarla desaparece y se recalcula el botón.</summary>
    private Grid FilaQuitable(FilaLista fila, string id, Action quitar, Action rearmar)
    {
        var g = new Grid { ColumnSpacing = 6 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // DialogoLista builds the row the same way as in list dialogs; the ✕ sits in the auto
        // column on its right.
        g.Children.Add(DialogoLista.ConstruirFila(fila));
        var quitar_b = Ui.Id(new Button { Style = Ui.Estilo("AsistenteBotonQuitar"), Content = Ui.Icono(0xE711, 12) }, "quitar_" + IdAuto(id));
        AutomationProperties.SetName(quitar_b, Tx.T("aplicar.quitarx", "Sacar de esta tanda: {0}", fila.Texto));
        // The item is removed at once, but the rebuild is queued on the dispatcher, so the list is
        // not cleared while the clicked button's Click handler is still running.
        quitar_b.Click += (_, _) => { quitar(); DispatcherQueue.TryEnqueue(() => rearmar()); };
        Grid.SetColumn(quitar_b, 1);
        g.Children.Add(quitar_b);
        return g;
    }

    /// <summary>Si la salud del sistema empeoró al aplicar, ofrece deshacer la corrida
    /// entera.</summary>
    private async Task RegresionAsync(ResultadoAplicar ra)
    {
        // The dialog lists the settings lines of the run, and its message names each check that
        // went from good to bad, translated through Tx.Motor.
        var filas = S.LineasDeAjustes(ra).Select(l => new FilaLista(l.Texto, l.Glifo, l.Tono, l.Detalle)).ToList();
        if (await DialogoLista.Mostrar(this, Tx.T("res.regresion", "La salud del sistema empeoró"),
                Tx.T("res.regresionmsj", "Después de aplicar, estos chequeos pasaron de bien a mal: {0}. Lo más seguro es deshacer esta corrida.", string.Join(", ", ra.Regresiones.Select(Tx.Motor))), filas,
                primario: Tx.T("res.deshacer", "Deshacer esta corrida"), cerrar: Tx.T("res.dejar", "Dejar así")) == ContentDialogResult.Primary
            && !string.IsNullOrEmpty(ra.Corrida))
        {
            Host.Bloquear(Tx.T("bloqueo.deshaciendo", "Deshaciendo cambios"));
            try { await _estado.DeshacerCorridaAsync(ra.Corrida); }
            finally { Host.Desbloquear(); }
        }
    }

    /// <summary>Resumen final del plan, con DOS botones si hace falta reiniciar:
    /// "Reiniciar la PC ahora" y "Más tarde".
    /// Devuelve true si el asistente lanzó el reinicio.</summary>
    private async Task<bool> MostrarResumenAsync(ResumenPlan resumen)
    {
        var filas = resumen.Lineas.Select(l => new FilaLista(l.Texto, l.Glifo, l.Tono, l.Detalle)).ToList();
        string titulo = resumen.Problemas > 0 ? Tx.T("plan.listoparcial", "Tu plan quedó aplicado, con algunos avisos") : Tx.T("plan.listotodo", "Tu plan quedó aplicado");
        // Loops because the secondary button shares the before/after and then the same summary
        // opens again; any other result leaves the loop.
        while (true)
        {
            // El botón "antes y después" sólo aparece cuando hubo cambios que lo muestren:
            // desde acá se comparte lo recién aplicado y el diálogo vuelve a abrirse.
            ContentDialogResult r = await DialogoLista.Mostrar(this, titulo, null, filas,
                primario: resumen.Reiniciar ? Tx.T("res.reiniciarahora", "Reiniciar la PC ahora") : null,
                cerrar: resumen.Reiniciar ? Tx.T("res.mastarde", "Más tarde") : Tx.T("boton.aceptar", "Aceptar"),
                secundario: resumen.HayAntesDespues ? Tx.T("ad.compartirbtn", "Compartir el antes y después") : null, porDefectoCerrar: true);
            // True only when the user chose restart, a restart is needed and shutdown.exe started.
            if (r != ContentDialogResult.Secondary) return r == ContentDialogResult.Primary && resumen.Reiniciar && await ReiniciarPcAsync();
            await _antesDespues.CompartirAsync(true);
        }
    }

    private async Task<bool> ReiniciarPcAsync()
    {
        try
        {
            // Runs shutdown.exe from the system folder with /r (restart), /t 5 (five-second delay)
            // and /c (the comment shown to the user).
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true,
                ArgumentList = { "/r", "/t", "5", "/c", Tx.T("res.reiniciandoaviso", "Bisturí: reiniciando para terminar de aplicar los cambios") },
            });
            // Returns as soon as the process starts; it does not wait for the restart.
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "asistente: reiniciar la PC", ex);
            await Dialogos.Avisar(this, Tx.T("res.noreinicio", "No se pudo reiniciar la PC"), Tx.T("res.noreinicio2", "Reiniciala a mano (menú Inicio, botón de encendido, Reiniciar) para que los cambios terminen de aplicarse."));
            return false;
        }
    }

    /// <summary>Pruebas después de aplicar, cada una con su botón "Deshacer":
    ///  1) Aspecto, con la cuenta regresiva opcional.
    ///  2) Red: se prueba la conexión y, si no hay internet, se ofrece deshacer el
    ///     cambio de red.</summary>
    private async Task PruebasDespuesAsync(ResultadoAplicar? ra, bool probarAspecto)
    {
        if (ra == null) return;
        // Only activated ids are tested, and empty ids are skipped.
        var aplicados = ra.Activados.Where(id => id.Length > 0).ToList();
        // Appearance changes are tested only if the user asked for the trial in the confirm
        // dialog.
        var desacA = probarAspecto ? aplicados.Where(id => ModeloApp.EsCambioDeAspecto(_estado.Vista(id))).ToList() : [];
        var desacR = aplicados.Where(id => ModeloApp.EsCambioDeRed(_estado.Vista(id))).ToList();
        if (desacA.Count > 0)
        {
            bool sigue = await DialogoLista.ConCuenta(this, Tx.T("probar.tit", "¿Te quedás con cómo quedó?"),
                Tx.T("probar.msj", "Mirá la barra de tareas, el Inicio y el Explorador. Si no te gusta, se deshace y vuelve a como estaba."),
                Tx.T("probar.dejar", "Me lo quedo"), Tx.T("probar.deshacer", "Deshacer"), 15);
            // Rejecting the appearance undoes those changes and skips the network test.
            if (!sigue) { await DeshacerAsync(desacA); return; }
        }
        // The network test needs the deps to provide Pasos; without it, network changes are left
        // as applied.
        if (desacR.Count > 0 && _estado.Deps.Pasos is { } pasosRed)
        {
            // Un cambio de red puede tardar en establecerse: antes de dar el aviso de
            // "perdí la conexión" se vuelve a probar hasta cinco veces a intervalos
            // cortos, así una caída pasajera no alcanza.
            Host.Bloquear(Tx.T("red.probando", "Probando la conexión después del cambio…"));
            bool hay;
            try
            {
                hay = false;
                // Up to five checks, waiting 4 seconds after each failed one; five failures add
                // about 20 seconds of waiting plus the checks themselves.
                for (int intento = 0; intento < 5 && !hay; intento++)
                {
                    hay = await pasosRed.HayInternetAsync(CancellationToken.None);
                    if (!hay) await Task.Delay(4000);
                }
            }
            finally { Host.Desbloquear(); }
            if (hay)
            {
                Host.AvisoBreve(Tx.T("red.ok", "La conexión anda bien después del cambio."));
                return;
            }
            // ConCuenta gives 60 seconds. When it returns false (user chose undo, or, as the
            // message says, no action), the network changes are undone.
            if (!await DialogoLista.ConCuenta(this, Tx.T("red.sin", "Parece que te quedaste sin conexión"),
                    Tx.T("red.sinmsj", "Después del cambio de red, la prueba no llegó a internet. Si es así, no hagas nada: se deshace solo y vuelve a como estaba."),
                    Tx.T("red.dejar", "Dejarlo así"), Tx.T("red.deshacer", "Deshacer ya"), 60))
                await DeshacerAsync(desacR);
        }
    }

    /// <summary>Deshace un bloque puntual (la prueba del aspecto o el cambio de red) con
    /// el mismo aviso de progreso que el botón "Deshacer".</summary>
    private async Task DeshacerAsync(IReadOnlyList<string> ids)
    {
        // Blocks the host for the undo and always unblocks, even if the undo throws.
        Host.Bloquear(Tx.T("bloqueo.deshaciendo", "Deshaciendo cambios"));
        try { await _estado.DeshacerAsync(ids); }
        finally { Host.Desbloquear(); }
    }

    private void FabricaTodo()
    {
        Lanzar(async () =>
        {
            // Checked again here because the intro button state can be stale by the time the click
            // runs.
            if (!_estado.EsAdmin)
            {
                await Dialogos.Avisar(this, Tx.T("admin.titulo", "Abrí Bisturí como administrador"), Tx.T("admin.msj2", "Para aplicar cambios hacen falta permisos de administrador."));
                return;
            }
            if (!await Dialogos.Confirmar(this, Tx.T("fab.titulo", "¿Volver Windows a fábrica?"),
                Tx.T("fab.msj3", "Primero se deshace todo lo que aplicó Bisturí, y después todos los ajustes que conoce Bisturí vuelven a como vienen en un Windows recién instalado, aunque los haya cambiado otro programa. Las apps y componentes que quitó Bisturí se vuelven a instalar (hace falta internet); los que quitó otro programa, no. Antes se crea un punto de restauración de Windows (por si te arrepentís); el Historial queda limpio. Después, aplicá Bisturí sobre algo limpio."),
                Tx.T("fab.si", "Volver a fábrica"), null))
                return;
            // The factory reset runs while the host is blocked, and the host is released even if
            // it throws.
            Host.Bloquear(Tx.T("fab.bloqueo", "Volviendo Windows a fábrica"));
            ResultadoAplicar r;
            try
            {
                using (Host.ResultadoPropio())
                    r = await _estado.VolverTodoAFabricaAsync();
            }
            finally { Host.Desbloquear(); }
            // A cancelled reset changed nothing, so a short notice is enough.
            if (r.Cancelado) { Host.AvisoBreve(Tx.T("punto.cancelado", "No se tocó nada.")); return; }
            if (r.Error != null)
            {
                await Dialogos.Avisar(this, Tx.T("error.titulo", "Algo salió mal"), r.Error);
                Redibujar();
                return;
            }
            // The number of settings returned to Windows defaults; it goes into the success
            // message or the first row of the partial-result list.
            int n = r.Desactivados.Count;
            if (r.Errores.Count == 0)
                await Dialogos.Avisar(this, Tx.T("fab.listo", "Windows quedó como de fábrica"), Tx.TN("fab.listomsj", n, "{0} ajuste volvió a como viene Windows. Ahora podés aplicar Bisturí sobre algo limpio (el asistente arma la mejor configuración).", "{0} ajustes volvieron a como vienen en Windows. Ahora podés aplicar Bisturí sobre algo limpio (el asistente arma la mejor configuración)."));
            else
            {
                var filas = new List<FilaLista>();
                if (n > 0) filas.Add(new FilaLista(Tx.TN("res.desactivados", n, "{0} desactivado (volvió a su valor anterior)", "{0} desactivados (volvieron a su valor anterior)"), "E73E", "Exito", ""));
                foreach (string linea in r.Errores)
                {
                    // Error lines look like "id: message" and are split at the first ": ". For
                    // "telemetria: acceso denegado", a known id shows the item title plus the
                    // translated message. Lines with no separator, or where it comes first, are
                    // shown as they are.
                    int sep = linea.IndexOf(": ", StringComparison.Ordinal);
                    string id = sep > 0 ? linea[..sep] : "";
                    // Known ids show the item's title from the model; unknown ids show the raw id.
                    string titulo = id.Length > 0 && _estado.Vista(id) is { } v ? _estado.Modelo.TextoItem(v.Item, "titulo", false) : id;
                    filas.Add(sep > 0 ? new FilaLista(titulo + ": " + Tx.Motor(linea[(sep + 2)..]), "E783", "Error", "") : new FilaLista(linea, "E783", "Error", ""));
                }
                await DialogoLista.Mostrar(this, Tx.T("rev.parcial", "Se deshizo, con algunos problemas"), Tx.T("rev.parcialmsj", "Lo que no se pudo deshacer sigue como estaba y se puede volver a intentar desde Historial."), filas,
                    primario: null, cerrar: Tx.T("boton.entendido", "Entendido"));
            }
            // Redraws after every finished reset, partial or complete, so the intro reflects the
            // new state.
            Redibujar();
        }, "asistente: volver a fábrica");
    }
}
