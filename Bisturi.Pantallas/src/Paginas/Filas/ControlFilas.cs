using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bisturi.Pantallas.Paginas.Filas;

/// <summary>
/// Las filas de un ajuste que viven en varios sitios a la vez (la fila de Resumen y la de su
/// página, el interruptor y el selector verde/rojo) y los diálogos que piden confirmación
/// antes de aplicar.
///
/// <para><b>Reaccionar cuesta O(filas)</b>, no O(ajustes): el estado avisa QUÉ ajuste cambió
/// (<see cref="EstadoApp.VistaCambio"/>) y acá se actualizan solo las filas registradas de
/// ese ajuste.</para>
///
/// <para>Los eventos masivos (ocupado, fin de la carga) siguen siendo
/// <see cref="ActualizarTodas"/>, a través del mismo vaciado agrupado.</para>
/// </summary>
internal sealed class ControlFilas
{
    public IHost Host { get; }
    public FrameworkElement Origen { get; }
    public EstadoApp Estado { get; }

    public ModeloApp Modelo => this.Estado.Modelo;
    public Textos Tx => this.Estado.Textos;

    public bool Sincronizando { get; set; }

    /// <summary>
    /// Los ajustes cuya vista cambió, pendientes de refrescar: varios eventos del mismo
    /// instante se juntan en una sola tanda de refresco.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _pendientes = new(
        System.StringComparer.Ordinal);
    /// <summary>
    /// This lock guards _pendientes, _programado and _todas, which the state events write. _filas
    /// is read and written without it, so rows should only be registered, forgotten and refreshed
    /// from the dispatcher that runs Vaciar.
    /// </summary>
    private readonly Lock _candado = new();
    /// <summary>
    /// This is true from the moment a flush is queued until Vaciar takes its snapshot. It keeps at
    /// most one flush waiting in the dispatcher queue.
    /// </summary>
    private bool _programado;
    /// <summary>
    /// A full refresh requested by a busy change or the end of loading. It covers every pending id,
    /// so those ids are not refreshed again one by one.
    /// </summary>
    private bool _todas;

    /// <summary>
    /// Todas las filas vivas de cada ajuste.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,
        System.Collections.Generic.List<FilaAjuste>> _filas = new(
            System.StringComparer.Ordinal);

    public ControlFilas(IHost host, FrameworkElement origen,
        System.Action<System.Func<Task>, string> lanzar)
    {
        this.Host = host;
        this.Origen = origen;
        this.Estado = host.Servicios.Estado;
        _lanzar = lanzar;

        this.Estado.VistaCambio += vista =>
        {
            // The set drops repeated ids, so several changes to one setting before the flush
            // refresh its rows only once.
            lock (_candado) { _pendientes.Add(vista.Id); }
            this.Programar();
        };
        this.Estado.OcupadoCambio += _ =>
        {
            lock (_candado) { _todas = true; }
            this.Programar();
        };
        // Los cambios preparados no marcan filas: solo programan una tanda, que termina
        // avisando Vaciado.
        this.Estado.CambiosPreparadosCambio += () => this.Programar();
        // Al terminar la carga se refrescan todas las filas una vez.
        this.Estado.CargaTerminada += _ =>
        {
            lock (_candado) { _todas = true; }
            this.Programar();
        };
    }
    #region Refresco agrupado
    /// <summary>
    /// Cada ajuste se anota cuando SU vista cambia y UN vaciado actualiza las filas
    /// registradas de esos ajustes, una sola vez aunque cambiaran varios juntos.
    /// </summary>
    private void Programar()
    {
        lock (_candado)
        {
            // A flush is already queued. The id or flag just recorded will be picked up by that
            // flush.
            if (_programado)
                return;
            _programado = true;
        }
        // Con prioridad baja: lo que ya está en la cola va antes y los eventos seguidos
        // caen en la misma tanda.
        this.Origen.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, this.Vaciar);
    }

    private void Vaciar()
    {
        string[] idsPendientes;
        bool todas;
        lock (_candado)
        {
            // The batch is copied and cleared under the lock, and the rows are refreshed outside
            // it. Events raised while rows redraw go into the next batch instead of changing this
            // one.
            idsPendientes = [.. _pendientes];
            _pendientes.Clear();
            todas = _todas;
            _todas = false;
            // This resets in the same lock as the snapshot. An event arriving after this point
            // queues a new flush rather than being lost.
            _programado = false;
        }
        try
        {
            // A full refresh already covers every pending id, so the snapshot of ids is ignored.
            if (todas)
                this.ActualizarTodas();
            else
                foreach (string id in idsPendientes)
                {
                    VistaItem? v = this.Estado.Vista(id);
                    // An id whose view no longer exists is skipped.
                    if (v is not null)
                        this.Actualizar(v);
                }
            // This is raised only after the refresh finishes. If a row throws, the error is logged
            // and no Vaciado is sent for that batch.
            this.Vaciado?.Invoke();
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            // Un vaciado que no pinta parece que la app está congelada: que quede registrado.
            ErroresApp.Registrar(this.Host.Servicios.Sesion.Rutas, "ControlFilas.Vaciar", ex);
        }
    }

    /// <summary>
    /// Avisa cuándo termina de vaciarse el lote de refresco.
    /// </summary>
    public event System.Action? Vaciado;

    /// <summary>
    /// Les manda a las filas del ajuste que se actualicen y a las de su paquete.
    /// </summary>
    public void Actualizar(VistaItem v)
    {
        // A setting with no registered rows is a no-op.
        if (_filas.TryGetValue(v.Id, out List<FilaAjuste>? filas))
            foreach (FilaAjuste f in filas)
                f.Actualizar();

        // An empty EnPaquete means the setting belongs to no package. Otherwise the package rows
        // are refreshed as well, because they show their members' state.
        if (v.EnPaquete.Length > 0
            && _filas.TryGetValue(v.EnPaquete, out List<FilaAjuste>? delPaquete))
            foreach (FilaAjuste f in delPaquete)
                f.Actualizar();
    }

    public void ActualizarTodas()
    {
        foreach (var lote in _filas.Values)
            foreach (FilaAjuste f in lote)
                f.Actualizar();
    }
    #endregion

    private readonly System.Action<System.Func<Task>, string> _lanzar;
    /// <summary>Lanza un trabajo vigilado de la página.</summary>
    public void Lanzar(System.Func<Task> tarea, string donde) => _lanzar(tarea, donde);

    /// <summary>
    /// Registra una fila construida contra su ajuste. Se queda en el control hasta
    /// <see cref="Olvidar"/>.
    /// </summary>
    public void Registrar(FilaAjuste fila)
    {
        // The first row of a setting creates its list. Nothing checks for duplicates, so a row
        // registered twice is refreshed twice.
        if (!_filas.TryGetValue(fila.Vista.Id, out List<FilaAjuste>? lote))
            _filas[fila.Vista.Id] = lote = [];
        lote.Add(fila);
    }

    /// <summary>Olvida todas las filas registradas y los ajustes pendientes.</summary>
    public void Olvidar()
    {
        // _todas and _programado are left untouched. A flush already queued still runs, and with
        // no rows it only raises Vaciado.
        _filas.Clear();
        lock (_candado)
            _pendientes.Clear();
    }
    /// <summary>La primera fila registrada de un ajuste, o null si no hay ninguna.</summary>
    public FilaAjuste? Buscar(string id)
        => _filas.TryGetValue(id, out List<FilaAjuste>? filas) && filas.Count > 0
            ? filas[0] : null;
    #region Interruptor y selector
    /// <summary>Activa o desactiva un ajuste; si el estado pide confirmación, pregunta
    /// antes de forzarlo.</summary>
    public async Task MoverAsync(VistaItem v, bool deseado)
    {
        try
        {
            // The first attempt is made without forcing. Forcing happens only after the user
            // accepts the risk dialog.
            MovimientoFila r = this.Estado.Mover(v, deseado);
            if (r.Resultado == ResultadoMover.NecesitaConfirmar && r.Confirmar is PedidoConfirmacion pedido)
            {
                // The row is redrawn from the state before the dialog is awaited, so while the
                // question is open it shows the state's value rather than the user's tap.
                this.Actualizar(v);
                if (await this.ConfirmarRiesgo(pedido))
                    r = this.Estado.Mover(v, deseado, confirmado: true);
            }
        }
        finally
        {
            // This runs even on cancel or an exception, so the switch always ends up matching the
            // state.
            this.Actualizar(v);
        }
    }

    /// <summary>Elige una opción del selector verde/rojo; si el estado pide confirmación,
    /// pregunta antes de forzarla.</summary>
    public async Task ElegirOpcionAsync(VistaItem v, string opcion)
    {
        try
        {
            MovimientoFila r = this.Estado.ElegirOpcion(v, opcion);
            if (r.Resultado == ResultadoMover.NecesitaConfirmar && r.Confirmar is PedidoConfirmacion pedido)
            {
                this.Actualizar(v);
                if (await this.ConfirmarRiesgo(pedido))
                    r = this.Estado.ElegirOpcion(v, opcion, confirmado: true);
            }
        }
        finally
        {
            this.Actualizar(v);
        }
    }

    /// <summary>Pregunta antes de activar algo riesgoso: muestra por qué y deja elegir.</summary>
    private async Task<bool> ConfirmarRiesgo(PedidoConfirmacion p)
    {
        StackPanel lista = ListaLineas.Construir(
            [.. p.Lineas.Select(l => new LineaUi(GlifosEstado.Aviso, l.Texto, "", "Aviso"))]);
        var dialogo = new ContentDialog
        {
            Title = p.Titulo,
            Content = ListaLineas.ConMensaje(p.Mensaje, lista),
            PrimaryButtonText = this.Tx.T("boton.activarigual", "Activarlo igual"),
            CloseButtonText = this.Tx.T("boton.cancelar", "Cancelar"),
            DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button counts as consent. Closing or dismissing the dialog returns
        // false.
        return await Dialogos.Mostrar(this.Origen, dialogo) == ContentDialogResult.Primary;
    }
    #endregion
    #region Preparar por grupo o perfil
    /// <summary>Prepara todo lo que aplica de un grupo: si solo quedan riesgosos, avisa y
    /// deja elegir si incluirlos.</summary>
    public async Task PrepararGrupoAsync(System.Collections.Generic.IReadOnlyList<VistaItem> vistas,
        bool encender, string? textoNada = null)
    {
        PreparadoGrupo r = this.Estado.PrepararGrupo(vistas, encender);
        // The dialog appears only when every candidate is risky. If there is anything else to
        // prepare, risky settings are left out without asking.
        if (r.Riesgosos.Count > 0 && r.Nuevos.Count == 0)
        {
            // Nada más que riesgosos: avisar y preguntar antes de salir.
            StackPanel lista = ListaLineas.Construir(
                [.. r.Riesgosos.Select(id =>
                {
                    // This assumes every id returned as risky still has a view.
                    Item item = this.Estado.Vista(id)!.Item;
                    return new LineaUi(GlifosEstado.Aviso, this.Modelo.TextoItem(item, "titulo"),
                        this.Modelo.TextoVeredicto(item.Veredicto), "Aviso");
                })]);
            var dialogo = new ContentDialog
            {
                Title = this.Tx.TN("todo.riesgosos", r.Riesgosos.Count,
                    "{0} de estos ajustes no es para todos", "{0} de estos ajustes no son para todos"),
                Content = ListaLineas.ConMensaje(
                    this.Tx.T("todo.riesgososd", "Están desaconsejados o dependen de cómo uses la PC. Podés activar todo lo demás y dejarlos afuera, o incluirlos igual."), lista),
                PrimaryButtonText = this.Tx.T("todo.incluir", "Incluirlos también"),
                SecondaryButtonText = this.Tx.T("todo.sinesos", "Todo menos esos"),
                CloseButtonText = this.Tx.T("boton.cancelar", "Cancelar"),
                DefaultButton = ContentDialogButton.Close
            };
            ContentDialogResult res = await Dialogos.Mostrar(this.Origen, dialogo);
            // None means cancel or dismiss. The method returns without any notice.
            if (res == ContentDialogResult.None)
                return;
            // Secondary ("all but those") prepares again with incluirRiesgosos false, and Primary
            // with true.
            r = this.Estado.PrepararGrupo(vistas, encender, incluirRiesgosos: res == ContentDialogResult.Primary);
        }
        // When textoNada is null, the empty message depends on the direction, either turning on or
        // turning off.
        await this.AvisarPreparado(r.Nuevos.Count, r.Pro, textoNada ?? (encender
            ? this.Tx.T("todo.yaactivo", "Ya está todo activado en esta sección (lo que aplica a tu Windows).")
            : this.Tx.T("todo.yaapagado", "No hay nada para desactivar en esta sección.")));
    }

    /// <summary>Prepara el perfil recomendado en una página.</summary>
    public async Task PrepararRecomendadoAsync(string pagina)
    {
        (int nuevos, int pro) = this.Estado.PrepararPerfil("recomendado", pagina);
        await this.AvisarPreparado(nuevos, pro,
            this.Tx.T("perfil.nada", "Ya tenés todo lo de ese perfil (o no aplica a tu Windows)."));
    }

    /// <summary>
    /// La frase de cierre de todo preparado: cambios → "Revisá y aplicá"; ninguno → el
    /// texto de nada.
    /// </summary>
    private Task AvisarPreparado(int n, int pro, string textoNada)
    {
        // Zero prepared changes shows the nothing-to-do text. Any other count uses the singular or
        // plural form.
        if (n == 0)
            this.Host.AvisoBreve(textoNada);
        else
            this.Host.AvisoBreve(this.Tx.TN("perfil.preparado", n,
                    "{0} cambio preparado: revisalo y tocá \"Aplicar cambios\".",
                    "{0} cambios preparados: revisalos y tocá \"Aplicar cambios\"."));
        // The work is synchronous; a Task is returned only to match the async callers.
        return Task.CompletedTask;
    }
    #endregion
    #region Desinstalar de un clic

    /// <summary>
    /// Desinstalar de un clic: deja el cambio preparado, lleva a la fila del ajuste y avisa
    /// para revisarlo antes de aplicar.
    /// </summary>
    public Task DesinstalarDelTodoAsync(string idDebloat)
    {
        VistaItem? v = this.Estado.Vista(idDebloat);
        if (v is null)
            return Task.CompletedTask;

        // Only TipoCambio.Activar leads to preparing the change. Any other result, including null,
        // falls through to the "already uninstalled" or "not possible" notices.
        TipoCambio? preparado = this.Modelo.CambioVista(v, true);
        if (preparado == TipoCambio.Activar)
            this.Estado.PrepararCambio(idDebloat, TipoCambio.Activar);

        // Navigation happens after preparing, so the row it lands on already shows the prepared
        // change.
        bool llego = this.Host.IrADestino(new Destino(v.Pagina, idDebloat));

        if (preparado == TipoCambio.Activar)
        {
            string titulo = this.Modelo.TextoItem(v.Item, "titulo");
            // If navigation failed, the change stays prepared and the user is told to reach it via
            // "Aplicar cambios".
            if (llego)
                this.Host.AvisoBreve(this.Tx.T("fila.desinstalarlisto",
                    "Preparado: «{0}». Revisalo y tocá \"Aplicar cambios\".", titulo));
            else
                this.Host.AvisoAdvertencia(this.Tx.T("fila.desinstalarsinir",
                    "Preparado: «{0}», pero no pude llevarte hasta su fila. Tocá \"Aplicar cambios\" para revisarlo.",
                    titulo));
        }
        else if (v.Estado == "aplicado")
        {
            // Here nothing was prepared because the view is already in the applied state.
            this.Host.AvisoBreve(this.Tx.T("fila.yadesinstalado", "Ya está desinstalado."));
        }
        else
        {
            // Any other state is reported with the engine's reason text.
            this.Host.AvisoBreve(this.Tx.T("fila.nodesinstalable",
                "En esta PC no se puede desinstalar: {0}", this.Tx.Motor(v.Motivo)));
        }
        return Task.CompletedTask;
    }
    #endregion
}
