using System;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Bisturi.Nucleo.Actualizaciones.Aplicacion;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Bisturi.Pantallas.Paginas.Ajustes
{
    /// <summary>
    /// Puente entre "ajustes" y "pantallas":<see cref="ActualizacionesApp"/> no sabe de diálogos ni de
    /// <c>Microsoft.UI.Xaml</c>. Este decide cuándo toca buscar, pregunta y arranca la bajada.
    ///
    /// Todo va por la cola de diálogos de la ventana principal: dos <c>ContentDialog</c> a la vez es
    /// una excepción de WinUI.
    /// </summary>
    public static class ActualizacionDeBisturi
    {
        /// <summary>
        /// One permit, tried with WaitAsync(0) in Buscar, so an overlapping search returns at once
        /// instead of queueing behind the first.
        /// </summary>
        static readonly SemaphoreSlim DeAUna = new(1, 1);

        /// <summary>Que el botón de recordar no pueda abrir <i>dos</i> diálogos de novedades.</summary>
        static readonly SoloUna OfertaEnCurso = new SoloUna();

        /// <summary>Vuelve a buscar a pedido del usuario; si falla, se registra y no sube.</summary>
        static async Task ReintentarSeguro(FrameworkElement origen, IHost host)
        {
            // ahora is true because the user asked for this search, so even "nothing new" is
            // reported back.
            try { await Buscar(origen, host, ahora: true).ConfigureAwait(true); }
            catch (Exception er) when (er is not OutOfMemoryException)
            { ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "Reintentar la actualización", er); }
        }

        // ---------- el lanzamiento de la espera ----------

        /// <summary>Cómo se lanza el ayudante que instala la bajada. Lo cablea la app al arrancar;
        /// sin él la bajada queda bajada y se aplica con el instalador.</summary>
        public static Action<OpcionesInstalacion>? Lanzador { get; set; }

        /// <summary>Lo que hay que hacer antes de cerrar la ventana principal, pregunta incluida: da
        /// <c>false</c> si el usuario se arrepintió y entonces <b>no</b> se cierra nada (la bajada
        /// queda lista igual y se instala cuando él de verdad cierre). Lo cablea <see cref="MainWindow"/>;
        /// sin él el lanzamiento espera hasta que la ventana se cierre por sí sola.</summary>
        public static Func<Task<bool>>? CerrarVentana { get; set; }
        /// <summary>
        /// Written by Instalar and taken by LanzarPendiente. Null means there is nothing to install
        /// at close.
        /// </summary>
        static OpcionesInstalacion? _pendiente;

        /// <summary>Se invoca al cerrar Bisturí: si hay que actualizar, lanza al ayudante. Un fallo
        /// al lanzarlo se registra y no impide el cierre.</summary>
        public static void LanzarPendiente(IHost host)
        {
            // Exchange takes the pending job and clears it in one step, so two close paths racing
            // here can launch the helper at most once.
            OpcionesInstalacion? op = Interlocked.Exchange(ref _pendiente, null);
            // With no launcher wired, the pending job is dropped at exit, and the download stays
            // on disk.
            if (op == null || Lanzador == null) return;
            try { Lanzador(op); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
                                       or UnauthorizedAccessException or InvalidOperationException)
            { ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "Lanzar el ayudante de la actualización", ex); }
        }

        // ---------- el resultado de la última búsqueda (lo lee la solapa) ----------

        /// <summary>Lo que dijo GitHub la última vez; <c>null</c> hasta que se busque. La solapa lo
        /// lee para pintar su estado. Vive mientras corre la app: al cerrar Bisturí se va,
        /// y el próximo arranque vuelve a preguntar.</summary>
        public static FichaActualizacion? Ultima { get; private set; }

        /// <summary>Pasó algo que cambia lo que la solapa tiene que mostrar (llegó la respuesta de
        /// la búsqueda). Siempre sobre el hilo de la ventana.</summary>
        public static event Action? Cambio;

        // ---------- buscar ----------

        /// <summary>
        /// Al abrir: busca solo si toca (la preferencia y el plazo entre chequeos) y, si hay algo,
        /// pregunta.
        /// </summary>
        public static async Task BuscarSiToca(FrameworkElement origen, IHost host)
        {
            ConfigApp cfg = host.Servicios.Estado.Config;
            if (!cfg.Bool("actualizaciones", true)) return;
            // 20 is the interval TocaBuscar weighs against the stored timestamp. An empty
            // "ultimaBusqueda" means there has been no earlier search.
            if (!ActualizacionesApp.TocaBuscar(cfg.Cad("ultimaBusqueda", ""), DateTime.UtcNow, 20)) return;

            await Buscar(origen, host, ahora: false).ConfigureAwait(true);
        }

        /// <summary>
        /// Pregunta si hay versión nueva en el canal elegido, guarda el resultado para la solapa y,
        /// si hay algo, ofrece actualizar. No cuenta para el plazo si <b>no pudo</b> preguntar.
        /// </summary>
        /// <param name="ahora">El usuario la pidió en este momento. En la búsqueda automática, los errores
        /// de red se guardan y no se muestran encima de lo que el usuario quería;
        /// en la pedida a mano, la respuesta tiene que estar aunque sea <i>no encontré nada</i>.</param>
        public static async Task Buscar(FrameworkElement origen, IHost host, bool ahora)
        {
            // De a una: sin esto, la búsqueda del botón y la automática preguntan a la vez. El WaitAsync(0)
            // toma el cerrojo sin esperar: si ya hay una búsqueda en curso, esta no hace nada.
            if (!await DeAUna.WaitAsync(0).ConfigureAwait(true)) return;
            ServiciosApp sv = host.Servicios;
            Textos t = host.Textos;
            FichaActualizacion? ficha = null;
            string? problema = null;
            try
            {
                ConfigApp cfg = sv.Estado.Config;
                string canal = cfg.Cad("canal", "estable");

                // Runs off the window thread because the lookup blocks, with 15 as its timeout
                // value. ConfigureAwait(true) brings the rest back to the window thread for the
                // dialogs.
                try { ficha = await Task.Run(() => sv.ActualizacionesDeBisturi.Buscar(canal, 15)).ConfigureAwait(true); }
                catch (Exception er) when (er is not OutOfMemoryException)
                {
                    // GitHub caído o sin internet: no se pierde, se intenta de nuevo en
                    // el próximo chequeo (este no cuenta para el plazo).
                    ErroresApp.Registrar(sv.Sesion.Rutas, "Buscar actualizaciones de Bisturí", er);
                    // Setting problema keeps the timestamp below from being written, so the next
                    // automatic check is not held back by the interval.
                    problema = MensajesActualizacion.De(er, t.T);
                }

                // Una respuesta sí llegó pero no sirve: el que preguntó se entera ahora,
                // y el próximo chequeo no tiene que esperar el plazo.
                if (problema == null && !string.IsNullOrEmpty(ficha?.Error))
                {
                    // Only the raw error goes to the log. The user gets the translated message.
                    sv.Sesion.Log.Detalle($"Buscar actualizaciones: {ficha.Error}");
                    problema = MensajesActualizacion.DeBusqueda(ficha, t.T);
                }

                // Cuenta cuando GitHub RESPONDIÓ, aunque sea para decir que no hay nada.
                if (problema == null)
                {
                    // Invariant round-trip format ("o"), so TocaBuscar can parse it whatever the
                    // UI culture is.
                    cfg.Poner("ultimaBusqueda",
                              DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    cfg.Guardar();
                }

                // En cualquiera de los dos casos queda registrado: la solapa lo lee hasta
                // la próxima búsqueda.
                Ultima = ficha;
                // Cambio is promised to fire on the window thread, and this line is what keeps
                // that promise.
                Ui.EnPantalla(origen, () => Cambio?.Invoke());
            }
            finally { DeAUna.Release(); }

            // Dialogs are shown only after the semaphore is released. A dialog held open would
            // otherwise block every other search.
            if (problema != null)
            {
                if (ahora)
                    await Dialogos.Avisar(origen, t.T("act.nobusco", "No se pudo buscar actualizaciones"), problema).ConfigureAwait(true);
                return;
            }

            // problema is null here, so the lookup succeeded and ficha was assigned.
            if (ficha!.Hay) await Oferta(origen, host, ficha).ConfigureAwait(true);
            else if (ahora) host.AvisoBreve(t.T("act.ultima", "Tenés la última versión ({0}).", sv.Sesion.Version));
        }

        public static async Task Oferta(FrameworkElement origen, IHost host, FichaActualizacion ficha)
        {
            // Una oferta a la vez: un clic durante el diálogo del timer no abre otro encima.
            using IDisposable? turno = OfertaEnCurso.Intentar();
            // A null token means another offer dialog is already open, and this call does nothing.
            if (turno == null) return;

            Textos t = host.Textos;
            string novedades = ficha.NotasIdioma(t.Idioma);
            string cuerpo = t.T("act.haymsj",
                                "Bisturí {0} está disponible (tenés la {1}). Se baja, se comprueba que sea original y se instala sola: la app se cierra y se vuelve a abrir en unos segundos. Tus ajustes, tu licencia y tus respaldos no se tocan.",
                                ficha.Version, host.Servicios.Sesion.Version)
                      + (novedades.Length > 0 ? "\n\n" + t.T("act.novedades", "Novedades:") + " " + novedades : "");

            // Shown through the shared dialog queue, since WinUI throws if two ContentDialogs are
            // open at once.
            ContentDialog dlg = new ContentDialog
            {
                Title = t.T("act.hay", "Hay una versión nueva de Bisturí"),
                Content = new ScrollViewer { Content = Ui.Texto(cuerpo), MaxHeight = 360 },
                PrimaryButtonText = t.T("act.actualizar", "Actualizar ahora"),
                CloseButtonText = t.T("act.despues", "Más tarde"),
                DefaultButton = ContentDialogButton.Primary,
            };
            if (await Dialogos.Mostrar(origen, dlg).ConfigureAwait(true) == ContentDialogResult.Primary)
                await Instalar(origen, host, ficha).ConfigureAwait(true);
        }

        /// <summary>Confirma si hay cambios sin aplicar y baja+instala. Lo reusan los dos botones:
        /// el de la solapa y el del diálogo de «hay versión nueva».</summary>
        public static async Task Instalar(FrameworkElement origen, IHost host, FichaActualizacion ficha)
        {
            Textos t = host.Textos;
            ServiciosApp sv = host.Servicios;

            // The warning only appears when there are prepared changes. They are cleared further
            // down once the download is ready.
            if (sv.Estado.CantidadDeCambios > 0)
            {
                if (!await Dialogos.Confirmar(origen,
                    t.T("act.cambios.titulo", "Tenés cambios sin aplicar"),
                    t.T("act.cambios", "Al actualizar, Bisturí se cierra y los cambios que dejaste preparados se pierden (lo ya aplicado no se toca). ¿Actualizar igual?"),
                    t.T("act.actualizar", "Actualizar ahora")).ConfigureAwait(true)) return;
            }

            // Null covers both failure and cancel. Bajar has already told the user, so this simply
            // returns.
            string? zip = await Bajar(origen, host, ficha).ConfigureAwait(true);
            if (zip == null) return;

            // Sin ayudante no se puede instalar sola: se avisa dónde quedó la bajada.
            if (Lanzador == null)
            {
                await Dialogos.Avisar(origen, t.T("act.fallo", "No se pudo actualizar"),
                                      t.T("act.sinayudante", "La actualización se bajó y se verificó, pero esta copia de Bisturí no puede instalarla sola: ejecutá el instalador desde {0}.", zip)).ConfigureAwait(true);
                return;
            }

            // El ayudante recibe lo que se anunció: el hash y la versión esperados.
            Volatile.Write(ref _pendiente, new OpcionesInstalacion(
                Ruta: zip,
                EsperarPid: Environment.ProcessId,
                Reabrir: true,
                Sha256: ficha.Sha256,
                Version: ficha.Version,
                Exe: Environment.ProcessPath ?? "",
                Resultado: ActualizacionesApp.RutaResultadoDe(sv.Sesion.Rutas),
                EsperarSeg: 120));

            // Los cambios pendientes se pierden a propósito (avisado arriba).
            sv.Estado.LimpiarCambios();

            // Short-circuits when no closer is wired, and the install then waits for a normal
            // close. The job is already stored, so cancelling the close loses nothing.
            bool cerrar = CerrarVentana != null && await CerrarVentana().ConfigureAwait(true);
            if (!cerrar)
            {   // Se arrepintió, o no se le puede preguntar todavía.
                // La bajada queda lista y se instala cuando él de verdad cierre.
                sv.Sesion.Log.Aviso("La actualización quedó bajada y el cierre se canceló: se instala cuando se cierre Bisturí.");
                host.AvisoBreve(t.T("act.pendiente", "La actualización está lista: se instala sola cuando cierres Bisturí."));
            }
        }

        /// <summary>
        /// Bajar con barra de progreso. El trabajo corre en un <c>Task.Run</c>: el hilo de la ventana
        /// no lo toca, y el botón «Cancelar» corta la bajada. Devuelve la ruta de lo bajado, o
        /// <c>null</c> si falló o se canceló.
        /// </summary>
        static async Task<string?> Bajar(FrameworkElement origen, IHost host, FichaActualizacion ficha)
        {
            Textos t = host.Textos;
            ServiciosApp sv = host.Servicios;

            // Starts from 0 of the announced size until the first progress callback arrives.
            TextBlock texto = Ui.Texto(ActualizacionesApp.TextoProgreso(0, ficha.Tamano, t.T));

            // La barra NO arranca en 0/N, arranca INDETERMINADA: GitHub a veces contesta sin
            // Content-Length y el total viene en cero.
            ProgressBar barra = new ProgressBar { Minimum = 0, Maximum = 100, IsIndeterminate = true, MinWidth = 380 };

            ContentDialog dialogo = new ContentDialog
            {
                Title = t.T("act.bajando", "Bajando la actualización"),
                Content = Ui.Pila(12, texto, barra),
                CloseButtonText = t.T("boton.cancelar", "Cancelar"),
                DefaultButton = ContentDialogButton.None,
            };

            // El botón «Cancelar» pide que la descarga se corte.
            int cancelar = 0;   // 0 sigue · 1 cancelo
            // Interlocked here and Volatile.Read in the worker give the pool thread the flag the
            // window thread set.
            dialogo.CloseButtonClick += (__, _) => Interlocked.Exchange(ref cancelar, 1);

            string? bajado = null;
            Exception? error = null;
            // The download blocks, so it runs on the pool. Its result and any exception are
            // captured in locals and read only after the task is awaited.
            Task tarea = Task.Run(() =>
            {
                try
                {
                    bajado = sv.ActualizacionesDeBisturi.Descargar(ficha, 30,
                                 (hecho, total) => Ui.EnPantalla(origen, () =>
                                 {
                                     texto.Text = ActualizacionesApp.TextoProgreso(hecho, total, t.T);
                                     // Progress only becomes a real percentage once a total is
                                     // known. For example, 512 of 2048 gives 25. Min keeps it at
                                     // 100 if more bytes arrive than the total announced.
                                     if (total > 0) { barra.IsIndeterminate = false; barra.Value = Math.Min(100, hecho * 100.0 / total); }
                                 }),
                                 () => Volatile.Read(ref cancelar) != 0,
                                 1800);
                }
                catch (Exception er) when (er is not OutOfMemoryException) { error = er; }
            });

            // Al terminar, se cierra solo y deja que el resto del flujo decida qué tocaba.
            dialogo.Opened += (__, _) => { if (tarea.IsCompleted) dialogo.Hide(); };
            // Hiding from a pool thread would touch the dialog off the window thread, so it is
            // marshalled back. If the task ends before the dialog is open, this Hide can come too
            // early; the Opened handler above covers that case.
            tarea.ContinueWith(_ => Ui.EnPantalla(origen, dialogo.Hide), TaskScheduler.Default);
            await Dialogos.Mostrar(origen, dialogo).ConfigureAwait(true);

            // Cerrar el diálogo no para la descarga; sin esto seguía bajando a disco.
            if (!tarea.IsCompleted) Interlocked.Exchange(ref cancelar, 1);
            // Awaited even after cancelling, so that bajado and error are final before they are
            // read. Without it the file could still be being written when it is deleted below.
            await tarea.ConfigureAwait(true);

            // Read after the task ends. It is 1 if the user pressed Cancel or closed the dialog
            // early, even when the download still returned a path.
            bool cancelado = Volatile.Read(ref cancelar) != 0;
            if (error != null)
            {
                // Cancellation can show up as this exception or as a normal return with cancelar
                // set. Both paths show the same short notice and return null.
                if (error is OperationCanceledException)
                {
                    host.AvisoBreve(t.T("act.cancelada", "Cancelaste la descarga. No se instaló nada."));
                    return null;
                }
                ErroresApp.Registrar(sv.Sesion.Rutas, "Bajar la actualización de Bisturí", error);
                await Dialogos.Avisar(origen, t.T("act.fallo", "No se pudo actualizar"),
                                      MensajesActualizacion.De(error, t.T)).ConfigureAwait(true);
                return null;
            }
            // A path can come back even though the user cancelled, when the download finished
            // right as the dialog closed. It is still thrown away so that nothing the user
            // cancelled gets installed.
            if (cancelado)
            {   // Cerró el diálogo antes de terminar: lo a medio bajar no se usa.
                // Failing to delete the leftover is ignored, and the cancel still goes ahead.
                try { if (bajado != null && File.Exists(bajado)) File.Delete(bajado); }
                catch (IOException) { }
                host.AvisoBreve(t.T("act.cancelada", "Cancelaste la descarga. No se instaló nada."));
                return null;
            }
            return bajado;
        }

        /// <summary>
        /// Muestra el resultado de la ÚLTIMA instalación. Lo lee <b>y lo borra</b>
        /// <see cref="ActualizacionesApp.LeerResultado"/>: sin eso, se anunciaría cada vez que se abre.
        /// Si se puede reintentar, ofrece buscar de nuevo.
        /// </summary>
        public static async Task MostrarResultado(FrameworkElement origen, IHost host)
        {
            // Reading the result also deletes it, so each outcome is announced only once.
            AvisoResultadoActualizacion? a = host.Servicios.ActualizacionesDeBisturi.LeerResultado(host.Textos.T);
            if (a == null) return;

            // Success gets only a brief notice, not a blocking dialog.
            if (a.Bien) { host.AvisoBreve(a.Mensaje); return; }

            if (!a.Reintentar)
            {
                await Dialogos.Avisar(origen, a.Titulo, a.Mensaje).ConfigureAwait(true);
                return;
            }

            Textos t = host.Textos;
            ContentDialog dlg = new()
            {
                Title = a.Titulo,
                Content = Ui.Texto(a.Mensaje),
                PrimaryButtonText = t.T("act.reintentar", "Probar de nuevo"),
                CloseButtonText = t.T("act.despues", "Más tarde"),
                DefaultButton = ContentDialogButton.Primary,
            };
            // The retry runs through ReintentarSeguro, which logs failures instead of letting them
            // escape.
            if (await Dialogos.Mostrar(origen, dlg).ConfigureAwait(true) == ContentDialogResult.Primary)
                ReintentarSeguro(origen, host);
        }
    }
}
