/*
 * Lists the settings the app has applied, grouped by the run that applied them, and offers undo
 * for one run, undo for everything, and a full reset of Windows to factory values, plus creating
 * and opening reports. Redibujar rebuilds the whole content panel each time from the
 * applied-settings store, the report folders and the backup folders. Each long action follows the
 * same order: set _trabajando, redraw so buttons render disabled, ask for admin and confirmation,
 * lock the host, subscribe to progress events while the engine works, then unlock, clear the flag
 * and redraw in finally. _trabajando is the only state the actions share, and it keeps them from
 * overlapping.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Bisturi.Nucleo;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Motor;
using Bisturi.Pantallas.Base;

// Historial: lo que aplicó Bisturí — corridas anteriores para deshacer (y reportes) y, sobre todo, el
// "volver todo a fábrica", que es la puerta de salida cuando Windows quedó modificado por afuera.
// La mayor parte es presentación y vive en Nucleo; esto es el cableado y los botones.

namespace Bisturi.Pantallas.Paginas.Herramientas;


/// <summary>Lo que aplicó Bisturí: corridas para deshacer y el volver todo a fábrica. La
/// mayor parte es presentación y vive en <c>Bisturi.Nucleo</c>; esto es el cableado y los botones.</summary>
public sealed partial class PaginaHistorial : Bisturi.Pantallas.Base.PaginaBase
{
    /// <summary>
    /// Holds everything Redibujar regenerates; the intro text is added to Cuerpo outside it, so
    /// clearing this panel never removes the intro.
    /// </summary>
    private readonly StackPanel _contenido = new StackPanel { Spacing = 8 };
    /// <summary>
    /// Set by Deshacer, VolverAFabrica and GenerarReporte while they run; Redibujar reads it so the
    /// action buttons come out disabled during that time.
    /// </summary>
    private bool _trabajando;

    /// <summary>
    /// Adds the fixed intro first and the rebuildable panel below it, then draws once so the page
    /// is filled before it is first shown.
    /// </summary>
    public PaginaHistorial(Bisturi.Pantallas.Base.IHost host, PaginaApp pagina) : base(host, pagina)
    {
        Cuerpo.Children.Add(Bisturi.Pantallas.Base.Ui.Texto(Tx.T("hist.sub", "Cada vez que aplicás cambios queda una corrida con el valor exacto que había antes. Podés deshacer una corrida o todo lo de Bisturí.")));
        Cuerpo.Children.Add(_contenido);
        Redibujar();
    }

    /// <summary>
    /// Redraws each time the page is shown, so runs applied or undone elsewhere since the last
    /// visit appear.
    /// </summary>
    public override void AlMostrar() => Redibujar();

    /// <summary>
    /// Anchored only at the start: it captures year, month, day, hour and minute, and ignores
    /// seconds and anything after them.
    /// </summary>
    [GeneratedRegex(@"^(\d{4})(\d{2})(\d{2})-(\d{2})(\d{2})")]
    private static partial Regex FormatoCorrida();

    /// <summary>20240501-093000 → "01/05/2024 09:30".</summary>
    private static string Fecha(string corrida)
    {
        // Example: "20240501-093000" gives groups 2024, 05, 01, 09 and 30, so the result is
        // "01/05/2024 09:30"; an id that does not match is returned unchanged.
        var m = FormatoCorrida().Match(corrida);
        return m.Success ? $"{m.Groups[3].Value}/{m.Groups[2].Value}/{m.Groups[1].Value} {m.Groups[4].Value}:{m.Groups[5].Value}" : corrida;
    }

    /// <summary>Los reportes ya hechos, por id de corrida: el más nuevo de cada una, ruta de reporte.html.</summary>
    private Dictionary<string, string> Reportes()
    {
        // Case-insensitive keys, so a run id finds its report regardless of letter case.
        var hechos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A missing reports folder yields an empty map; IO or permission errors are logged,
            // and whatever was collected before the error is still returned.
            var raiz = Sv.Sesion.Rutas.Reportes;
            if (!Directory.Exists(raiz)) return hechos;
            // Nombre = id + "-" + hora: ordenado por nombre, el primero de cada id es el más nuevo.
            foreach (var carpeta in Directory.GetDirectories(raiz).OrderByDescending(x => x, StringComparer.Ordinal))
            {
                var reporte = Path.Combine(carpeta, "reporte.html");
                if (!File.Exists(reporte)) continue;
                var nombre = Path.GetFileName(carpeta);
                // Splits at the last dash: a folder "A-B-C" is keyed as "A-B". Requiring guion > 0
                // skips names that have no dash or start with one.
                var guion = nombre.LastIndexOf('-');
                if (guion > 0) hechos.TryAdd(nombre[..guion], reporte); // TryAdd conserva la primera: la más nueva
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErroresApp.Registrar(Sv.Sesion.Rutas, "Historial.Reportes", ex); }
        return hechos;
    }

    /// <summary>
    /// Returns the names of backup subfolders that contain fabrica.json, sorted descending by
    /// ordinal name; it returns an empty list if the folder is missing or unreadable.
    /// </summary>
    private List<string> VueltasAFabrica()
    {
        var l = new List<string>();
        try
        {
            var raiz = Sv.Sesion.Rutas.Respaldos;
            if (Directory.Exists(raiz))
                l = Directory.GetDirectories(raiz).Where(d => File.Exists(Path.Combine(d, "fabrica.json")))
                    .Select(d => Path.GetFileName(d)).OrderByDescending(x => x, StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErroresApp.Registrar(Sv.Sesion.Rutas, "Historial.Fabrica", ex); }
        return l;
    }

    private void Redibujar()
    {
        _contenido.Children.Clear();
        // Maps each run id to the setting ids it applied; this inverts the store, which is keyed
        // by setting id.
        var aplicados = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Stays empty when the read succeeds; any text here switches the header to the error title
        // and adds the error notice below it.
        var errorLeer = "";
        try
        {
            foreach (var (idAjuste, reg) in Sv.Comandos.Motor.Almacen.LeerAplicados().Items)
            {
                if (!aplicados.TryGetValue(reg.Corrida, out var l)) aplicados[reg.Corrida] = l = new List<string>();
                l.Add(idAjuste);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Si esto no se lee, no se puede mostrar el historial... pero tampoco se dice "no se aplicó nada"
            // como si nada: se avisa, y se registra para el reporte.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Historial: leer las corridas", ex); errorLeer = MensajesError.Traducir(ex, Tx);
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Historial.Aplicados", ex);
        }
        // Zero disables "undo all" and suppresses the admin warning.
        var totalAjustes = aplicados.Values.Sum(l => l.Count);
        // Checked once per redraw. Only the factory button depends on it; undo buttons stay
        // enabled because Deshacer asks for admin itself.
        var admin = Comun.EsAdmin(Sv);
        var texto = errorLeer.Length > 0 ? Tx.T("hist.errorleer", "No se pudo leer lo que aplicó Bisturí")
            : Tx.TN("hist.activos", totalAjustes, "Bisturí tiene {0} ajuste aplicado", "Bisturí tiene {0} ajustes aplicados");

        var fabrica = Bisturi.Pantallas.Base.Ui.Boton("hist_fabrica", Tx.T("hist.fabrica", "Volver todo a fábrica…"), () => Lanzar(VolverAFabrica, "Historial.Fabrica"));
        ToolTipService.SetToolTip(fabrica, Tx.T("hist.fabricaayuda", "Deja todo lo que conoce Bisturí como viene un Windows recién instalado, aunque lo haya cambiado otro programa."));
        fabrica.IsEnabled = admin && !_trabajando;
        // A null run means undo every applied setting rather than a single run.
        var todo = Bisturi.Pantallas.Base.Ui.Boton("hist_todo", Tx.T("hist.todo", "Deshacer todo"), () => Lanzar(() => Deshacer(null), "Historial.DeshacerTodo"));
        todo.IsEnabled = totalAjustes > 0 && !_trabajando;

        var derecha = Bisturi.Pantallas.Base.Ui.Hilera(8, fabrica, todo);
        // The star column gives the label all the remaining width; the auto column sizes to the
        // buttons.
        var grilla = new Grid { ColumnSpacing = 12 };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rotulo = Bisturi.Pantallas.Base.Ui.Subtitulo(texto);
        rotulo.Margin = new Thickness(0);
        rotulo.VerticalAlignment = VerticalAlignment.Center;
        grilla.Children.Add(rotulo);
        Grid.SetColumn(derecha, 1);
        grilla.Children.Add(derecha);
        _contenido.Children.Add(Bisturi.Pantallas.Base.Ui.Tarjeta(grilla));

        if (errorLeer.Length > 0) _contenido.Children.Add(Bisturi.Pantallas.Base.Ui.Aviso(Tx.T("hist.errorleer", "No se pudo leer lo que aplicó Bisturí"), Tx.T("hist.errordet", "{0} No se tocó nada. En Ajustes, usá \"Crear reporte para soporte\" y mandánoslo.", errorLeer), InfoBarSeverity.Error));

        if (!admin && totalAjustes > 0)
            _contenido.Children.Add(Bisturi.Pantallas.Base.Ui.Aviso(Tx.T("admin.titulo", "Abrí Bisturí como administrador"), Tx.T("hist.sinadmin", "Para deshacer hace falta abrir Bisturí como administrador."), InfoBarSeverity.Warning));

        var hechos = Reportes();
        // Runs are sorted by descending ordinal id, so with timestamp-style ids the newest run is
        // listed first.
        foreach (var corrida in aplicados.Keys.OrderByDescending(x => x, StringComparer.Ordinal))
        {
            var ids = aplicados[corrida];
            // Shows at most six names: a run with nine settings shows six names followed by "y 3
            // más".
            var nombres = ids.Take(6).Select(NombreAjuste).ToList();
            var resto = ids.Count - nombres.Count;
            var detalle = string.Join(" · ", nombres) + (resto > 0 ? " " + Tx.T("hist.mas", "y {0} más", resto) : "");
            _contenido.Children.Add(FilaCorrida(corrida, Fecha(corrida) + " · " + Tx.TN("hist.ajustes", ids.Count, "{0} ajuste", "{0} ajustes"), detalle, hechos, admin));
        }
        // Factory resets are listed after the runs with an empty detail; their undo button passes
        // the backup folder name to Deshacer as the run.
        foreach (var v in VueltasAFabrica())
            _contenido.Children.Add(FilaCorrida(v, Tx.T("hist.fabricafila", "{0} · Vuelta a fábrica", Fecha(v)), "", hechos, admin));

        // Only the report button is disabled while busy; the folder buttons stay usable.
        var abrirReporte = Bisturi.Pantallas.Base.Ui.Boton("hist_reporte", Tx.T("hist.reportecompleto", "Crear y abrir el reporte completo"), () => Lanzar(GenerarReporte, "Historial.Reporte"));
        abrirReporte.IsEnabled = !_trabajando;
        var carpetaReportes = Bisturi.Pantallas.Base.Ui.Boton("hist_carpeta_reportes", Tx.T("hist.abrirreportes", "Abrir la carpeta de reportes"), () => AbrirCarpeta(Sv.Sesion.Rutas.Reportes));
        var carpetaRespaldos = Bisturi.Pantallas.Base.Ui.Boton("hist_carpeta_respaldos", Tx.T("hist.abrirrespaldos", "Abrir la carpeta de respaldos"), () => AbrirCarpeta(Sv.Sesion.Rutas.Respaldos));
        var pila = Bisturi.Pantallas.Base.Ui.Pila(10,
            Bisturi.Pantallas.Base.Ui.Fuerte(Tx.T("hist.reportes", "Reportes y respaldos")),
            Bisturi.Pantallas.Base.Ui.Hilera(8, abrirReporte, carpetaReportes, carpetaRespaldos));
        _contenido.Children.Add(Bisturi.Pantallas.Base.Ui.Tarjeta(pila));
    }

    private string NombreAjuste(string id)
    {
        // Falls back to the raw id when the state has no view for it, for example a setting that
        // is no longer in the model.
        var v = Sv.Estado.Vista(id);
        return v is null ? id : Sv.Estado.Modelo.TextoItem(v.Item, "titulo", false);
    }

    private Border FilaCorrida(string corrida, string titulo, string detalle, Dictionary<string, string> reportes, bool admin)
    {
        var textos = Comun.TituloYExplicacion(titulo, detalle);
        // The control id is derived from the run id, so each row's button has its own id.
        var deshacer = Bisturi.Pantallas.Base.Ui.Boton("hist_" + corrida, Tx.T("hist.deshacer", "Deshacer"), () => Lanzar(() => Deshacer(corrida), "Historial.Deshacer"));
        deshacer.IsEnabled = !_trabajando;
        FrameworkElement derecha = deshacer;
        // The "Abrir reporte" button appears only when Reportes found a report keyed by this run.
        if (reportes.TryGetValue(corrida, out var html))
        {
            var reportar = Bisturi.Pantallas.Base.Ui.Boton("hist_reporte_" + corrida, Tx.T("hist.abrirreporte", "Abrir reporte"), () => { if (!Comun.Abrir(html)) Host.AvisoError(Tx.T("hist.noabre", "No se pudo abrir el reporte.")); });
            derecha = Bisturi.Pantallas.Base.Ui.Hilera(8, reportar, deshacer);
        }
        return Comun.FilaTextos(textos, derecha);
    }

    private void AbrirCarpeta(string ruta)
    {
        // Creates the folder first so it can be opened even before anything was written to it; a
        // failure here is only logged, and opening is still attempted, with an error notice if
        // that fails too.
        try { Directory.CreateDirectory(ruta); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErroresApp.Registrar(Sv.Sesion.Rutas, "Historial.Carpeta", ex); }
        if (!Comun.Abrir(ruta)) Host.AvisoError(Tx.T("hist.noabrecarpeta", "No se pudo abrir la carpeta."));
    }

    /// <summary>Se suscribe al avance de una tarea para mostrarlo en el bloqueo del host; al soltarlo, se baja.</summary>
    private IDisposable SeguirAvance()
    {
        // The handler is kept in a local so the returned Suelta removes exactly the delegate that
        // was added; used with using, it unsubscribes even when the work throws.
        Action<EventoApp> al = OnEvento;
        Sv.Sesion.AlEvento += al;
        return new Suelta(() => Sv.Sesion.AlEvento -= al);
    }
    /// <summary>
    /// Runs the given action on every Dispose call; it has no guard against a second call.
    /// </summary>
    private sealed class Suelta(Action alSoltar) : IDisposable { public void Dispose() => alSoltar(); }

    private async Task Deshacer(string? corrida)
    {
        // Re-entrance guard: a second click while any action runs does nothing.
        if (_trabajando) return;
        _trabajando = true;
        // Records whether Bloquear ran, so finally unlocks only what was locked; returning early
        // after an admin refusal or a cancel still clears the flag and redraws.
        bool bloqueado = false;
        try
        {
            // Redrawn before the dialogs so every button is already disabled while they are open.
            Redibujar();
            if (!await Comun.PedirAdmin(this, Tx, Sv, Tx.T("hist.sinadmin", "Para deshacer hace falta abrir Bisturí como administrador."))) return;
            var todo = corrida is null;
            if (!await Dialogos.Confirmar(this, todo ? Tx.T("rev.todo", "¿Deshacer TODO lo que aplicó Bisturí?") : Tx.T("rev.corrida", "¿Deshacer esta corrida?"), Tx.T("rev.msj", "Cada cosa vuelve al valor exacto que tenía antes de Bisturí."), Tx.T("hist.deshacer", "Deshacer"), Tx.T("boton.cancelar", "Cancelar"))) return;
            Host.Bloquear(Tx.T("bloqueo.deshaciendo", "Deshaciendo cambios"));
            bloqueado = true;
            using (SeguirAvance())
            {
                // "Undo all" reads the store again at this moment instead of using the list that
                // was drawn, and passes every setting id currently applied.
                if (todo) await Sv.Estado.DeshacerAsync([.. Sv.Comandos.Motor.Almacen.LeerAplicados().Items.Keys]);
                else await Sv.Estado.DeshacerCorridaAsync(corrida!);
            }
        }
        finally { if (bloqueado) Host.Desbloquear(); _trabajando = false; Redibujar(); }
    }

    private async Task MostrarResultado(ResultadoAplicar r)
    {
        // Checked in order: cancellation, then an overall error, then full success with its count,
        // then a partial result listed line by line.
        if (r.Cancelado) { Host.AvisoBreve(Tx.T("punto.cancelado", "No se tocó nada.")); return; }
        if (r.Error is not null) { await Dialogos.Avisar(this, Tx.T("error.titulo", "Algo salió mal"), r.Error); return; }
        var desactivados = r.Desactivados.Count;
        if (r.Errores.Count == 0)
        {
            await Dialogos.Avisar(this, Tx.T("fab.listo", "Windows quedó como de fábrica"),
                Tx.TN("fab.listomsj", desactivados, "{0} ajuste volvió a como viene Windows. Ahora podés aplicar Bisturí sobre algo limpio (el asistente arma la mejor configuración).", "{0} ajustes volvieron a como vienen en Windows. Ahora podés aplicar Bisturí sobre algo limpio (el asistente arma la mejor configuración)."));
            return;
        }
        var lineas = new List<LineaResultado>();
        if (desactivados > 0) lineas.Add(new LineaResultado(Tx.TN("res.desactivados", desactivados, "{0} desactivado (volvió a su valor anterior)", "{0} desactivados (volvieron a su valor anterior)"), "", InfoBarSeverity.Success));
        foreach (var e in r.Errores)
        {
            // Errors are expected as "id: message". "x: fallo" becomes title x and message "fallo"
            // passed through Tx.Motor; without a separator after the first character, the whole
            // string becomes one error line.
            var sep = e.IndexOf(": ", StringComparison.Ordinal);
            var id = sep > 0 ? e[..sep] : "";
            var titulo = id.Length > 0 && Sv.Estado.Vista(id) is VistaItem v ? Sv.Estado.Modelo.TextoItem(v.Item, "titulo", false) : id;
            lineas.Add(sep > 0 ? new LineaResultado(titulo, Tx.Motor(e[(sep + 2)..]), InfoBarSeverity.Error) : new LineaResultado(e, "", InfoBarSeverity.Error));
        }
        await Comun.Resultados(this, Tx.T("rev.parcial", "Se deshizo, con algunos problemas"), Tx.T("rev.parcialmsj", "Lo que no se pudo deshacer sigue como estaba y se puede volver a intentar desde Historial."), lineas, Tx.T("boton.aceptar", "Aceptar"));
    }

    private async Task VolverAFabrica()
    {
        if (_trabajando) return;
        _trabajando = true;
        bool bloqueado = false;
        // Declared outside try so the result can be shown after finally has unlocked and redrawn;
        // every early return inside try leaves the method before r is read.
        ResultadoAplicar r;
        try
        {
            Redibujar();
            // Antes de confirmar y de tocar nada se asegura el admin.
            if (!await Comun.PedirAdmin(this, Tx, Sv, null)) return;
            // La confirmación avisa que primero se deshace todo lo que aplicó Bisturí.
            if (!await Dialogos.Confirmar(this, Tx.T("fab.titulo", "¿Volver Windows a fábrica?"), Tx.T("fab.msj3", "Primero se deshace todo lo que aplicó Bisturí, y después todos los ajustes que conoce Bisturí vuelven a como vienen en un Windows recién instalado, aunque los haya cambiado otro programa. Las apps y componentes que quitó Bisturí se vuelven a instalar (hace falta internet); los que quitó otro programa, no. Antes se crea un punto de restauración de Windows (por si te arrepentís); el Historial queda limpio. Después, aplicá Bisturí sobre algo limpio."), Tx.T("fab.si", "Volver a fábrica"), Tx.T("boton.cancelar", "Cancelar"))) return;
            Host.Bloquear(Tx.T("fab.bloqueo", "Volviendo Windows a fábrica"));
            bloqueado = true;
            // Both scopes are held only for the engine call and are released before the result
            // dialog opens.
            using (Host.ResultadoPropio()) using (SeguirAvance()) r = await Sv.Estado.VolverTodoAFabricaAsync(null);
        }
        finally { if (bloqueado) Host.Desbloquear(); _trabajando = false; Redibujar(); }
        // Shown after the unlock and the redraw, so the dialog appears over the refreshed list.
        await MostrarResultado(r);
    }

    private async Task GenerarReporte()
    {
        // Unlike the undo actions, it asks for neither admin nor confirmation, and it locks the
        // host before try so the finally always unlocks.
        if (_trabajando) return;
        _trabajando = true;
        Redibujar();
        string? html = null;
        string? error = null;
        Host.Bloquear(Tx.T("rep.generando", "Generando el reporte completo…"));
        try
        {
            // reporte.html vive en la carpeta de la última auditoría (id-modo).
            html = await Task.Run(() =>
            {
                var datos = Sv.Comandos.Auditar(new OpcionesAuditoria())["bisturi"];
                return Path.Combine(Sv.Sesion.Rutas.Reportes, JsonExtensiones.Cad(datos, "corrida", "") + "-" + JsonExtensiones.Cad(datos, "modo", ""), "reporte.html");
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Queda registrado y se le avisa.
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Historial.Reporte", ex); error = MensajesError.Traducir(ex, Tx);
        }
        finally { Host.Desbloquear(); _trabajando = false; }
        // Redrawn after the flag is cleared; then one outcome is shown: an error dialog, the
        // opened file, or a generic notice when no error was raised but the file is missing.
        Redibujar();
        if (error is not null) await Dialogos.Avisar(this, Tx.T("error.titulo", "Algo salió mal"), error);
        else if (html is not null && File.Exists(html)) { if (!Comun.Abrir(html)) Host.AvisoError(Tx.T("hist.noabre", "No se pudo abrir el reporte.")); }
        else Host.AvisoError(Tx.T("hist.sinreporte", "No se pudo crear el reporte."));
    }

    /// <summary>Progreso de la tarea en curso: "3/13 …" en el bloqueo del host.</summary>
    private void OnEvento(EventoApp ev)
    {
        // Ignores other events and any Total of zero or below, which also avoids dividing by zero.
        if (ev is not EventoProgreso p || p.Total <= 0) return;
        // Marshalled to the UI thread. The percentage uses N-1: for N=3 and Total=13 it shows
        // "3/13" and 100*2/13 ≈ 15.4; the title is appended only when it is non-empty and differs
        // from the id.
        Ui.EnPantalla(this, () => Host.ActualizarBloqueo(
            $"{p.N}/{p.Total}" + (p.Titulo.Length > 0 && p.Titulo != p.Id ? " · " + p.Titulo : ""), 100d * (p.N - 1) / p.Total));
    }
}
