/*
 * Builds the settings page by appending rows to Cuerpo in the constructor. Each row binds a
 * control to a key in the persisted config, and its handler writes with Poner and then Guardar, so
 * every change is saved at once rather than when the page closes. Three Border holders are placed
 * first, and their content is drawn later by the Dibujar methods. They are redrawn on
 * construction, on every AlMostrar, and whenever VigilanciaUi or ActualizacionDeBisturi raise
 * Cambio. Button actions go through Lanzar with a label that names the action.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Actualizaciones.Aplicacion;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Vigilancia;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Herramientas;
using Bisturi.Pantallas.Paginas.Inicio;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Ajustes
{
    /// <summary>
    /// Página Ajustes: apariencia, cambios, vigilancia, actualizaciones, configuración,
    /// ayuda y acerca de, con lo de la app primero y explicado paso a paso.
    /// </summary>
    public sealed class PaginaAjustes : PaginaBase
    {
        /// <summary>
        /// These borders are added to Cuerpo at fixed positions in the constructor; the Dibujar
        /// methods only replace their Child, so each box keeps its place in the page while its
        /// content changes.
        /// </summary>
        private readonly Border _vigilancia = new();
        private readonly Border _actualizacion = new();
        private readonly Border _acerca = new();

        public PaginaAjustes(IHost host, PaginaApp pagina) : base(host, pagina)
        {
            // All handlers below share this config object and call Guardar right after Poner, so a
            // change is persisted immediately.
            var cfg = Sv.Estado.Config;

            // Apariencia.
            Cuerpo.Children.Add(Ui.Subtitulo(Tx.T("aj.apariencia", "Apariencia")));

            // The initial selection reads "tema" with the default "sistema", the same default
            // AlAbrir.AplicarTemaGuardado uses at startup, so an empty config both shows and
            // applies the system theme.
            Cuerpo.Children.Add(Fila(
                Tx.T("aj.tema", "Tema"), null, 0xE790,
                Selector("aj_tema", [
                    ("sistema", Tx.T("aj.tema.sistema", "Como Windows")),
                    ("claro", Tx.T("aj.tema.claro", "Claro")),
                    ("oscuro", Tx.T("aj.tema.oscuro", "Oscuro")),
                ], cfg.Cad("tema", "sistema"), v =>
                    {
                        // The value saved here is what AplicarTemaGuardado reads on the next
                        // start; Host.AplicarTema below also applies it to the open window right
                        // away.
                        cfg.Poner("tema", v);
                        cfg.Guardar();
                        Host.AplicarTema(v);
                    })));

            // Idioma: se guarda en la configuración y se aplica la próxima vez que abre Bisturí.
            Cuerpo.Children.Add(Fila(
                Tx.T("aj.idioma", "Idioma"), Tx.T("aj.idioma.reabrir", "Se aplica la próxima vez que abras Bisturí."), 0xE774,
                Selector("aj_idioma", [
                    ("auto", Tx.T("aj.idioma.auto", "Como Windows")),
                    ("es", "Español"),
                    ("en", "English"),
                ], cfg.Cad("idioma", "auto"), v =>
                    {
                        // The language is only stored, with no apply call, which is why the notice
                        // says it takes effect when Bisturí is reopened.
                        cfg.Poner("idioma", v);
                        cfg.Guardar();
                        Host.AvisoBreve(Tx.T("aj.idioma.aviso", "Listo: el idioma cambia la próxima vez que abras Bisturí."));
                    })));

            // Al aplicar cambios.
            Cuerpo.Children.Add(Ui.Subtitulo(Tx.T("aj.seguridad", "Al aplicar cambios")));

            // "puntoRestauracion" defaults to true when the key is missing, so the toggle starts
            // on for a fresh config.
            Cuerpo.Children.Add(Fila(
                Tx.T("aj.punto", "Crear un punto de restauración antes"),
                Tx.T("aj.puntoayuda", "Además del respaldo propio de Bisturí (valor exacto de cada cosa). Requiere la Protección del sistema activada."), 0xE81C,
                Ui.Interruptor("op_punto", cfg.Bool("puntoRestauracion", true), v =>
                    {
                        cfg.Poner("puntoRestauracion", v);
                        cfg.Guardar();
                    })));

            // Vigilancia "mi PC" vs. Registro (novedades y actualizaciones del sistema). La fila
            // se dibuja aparte con el estado y la última revisión.
            Cuerpo.Children.Add(Ui.Subtitulo(Tx.T("aj.vigilancia", "Después de cada actualización")));
            // The explanation sits above the vigilance box so it stays in place while
            // DibujarVigilancia replaces the box content.
            Cuerpo.Children.Add(Ui.Secundario(Tx.T("aj.vigilanciaayuda", "Cada vez que abrís Bisturí revisa si una actualización deshizo algo y te avisa. No cambia nada sola.")));
            Cuerpo.Children.Add(_vigilancia);

            // Actualizaciones de Bisturí. El recuadro se dibuja aparte (última búsqueda, hay versión
            // nueva o al día); al cambiar la rama se olvida la última búsqueda.
            Cuerpo.Children.Add(Ui.Subtitulo(Tx.T("act.titulo", "Actualizaciones")));
            // The update box goes above its two toggles; its text and button come from
            // DibujarActualizacion.
            Cuerpo.Children.Add(_actualizacion);
            Cuerpo.Children.Add(Fila(
                Tx.T("act.avisar", "Avisarme cuando haya una versión nueva"),
                Tx.T("act.avisarayuda", "Bisturí se fija una vez por día. Antes de instalar, comprueba que la versión sea original (firmada por el autor)."), 0xE895,
                Ui.Interruptor("op_actualizaciones", cfg.Bool("actualizaciones", true), v => { cfg.Poner("actualizaciones", v); cfg.Guardar(); })));
            // Any stored "canal" other than "beta" is shown as stable, so a missing or unknown
            // value maps to "estable". Changing the channel also sets "ultimaBusqueda" to "".
            // TryParse in DibujarActualizacion then fails, and the last-search date disappears
            // from the box.
            Cuerpo.Children.Add(Fila(
                Tx.T("act.beta", "Recibir versiones de prueba (beta)"),
                Tx.T("act.betaayuda", "Llegan antes, para ayudar a probar. Pueden tener algún error."), 0xE9D9,
                Selector("op_canal", [("estable", Tx.T("act.canal.estable", "Estable")), ("beta", Tx.T("act.canal.beta", "Beta"))],
                    cfg.Cad("canal", "estable") == "beta" ? "beta" : "estable",
                    v => { cfg.Poner("canal", v); cfg.Poner("ultimaBusqueda", ""); cfg.Guardar(); })));

            // Novedades: qué trajo cada versión, para releerlo.
            Cuerpo.Children.Add(Fila(
                Tx.T("nov.seccion", "Novedades"), Tx.T("nov.seccionayuda", "Lo que trajo cada versión de Bisturí, explicado simple."), 0xE946,
                Ui.Boton("aj_novedades", Tx.T("nov.ver", "Ver novedades"),
                    () => Lanzar(() => AvisoNovedades.MostrarTodasAsync(Host), "Ajustes: novedades"))));

            // Exportar / Importar configuración.
            Cuerpo.Children.Add(Ui.Subtitulo(Tx.T("aj.config", "Tu configuración")));
            // Export and import are delegated to ConfiguracionArchivos and run through Lanzar, so
            // the click handler returns without awaiting them.
            Cuerpo.Children.Add(Fila(
                Tx.T("aj.exportar", "Exportar mi configuración"),
                Tx.T("aj.configtexto", "Guardá en un archivo lo que aplicaste con Bisturí para llevarlo a otra PC o pasárselo a alguien. Al importarlo no se aplica nada solo: quedan los cambios preparados para que los revises."), 0xE74E,
                Ui.Boton("aj_exportar", Tx.T("aj.exportar", "Exportar mi configuración"),
                    () => Lanzar(() => ConfiguracionArchivos.ExportarAsync(Host), "Ajustes: exportar"))));
            Cuerpo.Children.Add(Fila(
                Tx.T("aj.importar", "Importar una configuración"), null, 0xE8E5,
                Ui.Boton("aj_importar", Tx.T("aj.importar", "Importar una configuración"),
                    () => Lanzar(() => ConfiguracionArchivos.ImportarAsync(Host), "Ajustes: importar"))));

            // Ayuda: crear un reporte para soporte.
            Cuerpo.Children.Add(Ui.Subtitulo(Tx.T("aj.ayuda", "¿Algo no anduvo bien?")));
            // Soporte is passed as a method group; it blocks the host itself while the report is
            // being built.
            Cuerpo.Children.Add(Fila(
                Tx.T("aj.soporte", "Crear reporte para soporte"),
                Tx.T("aj.ayudatexto", "Creá un reporte y mandáselo a quien te pasó Bisturí (por WhatsApp o mail): tiene los registros de errores y lo que hizo Bisturí, para poder arreglarlo. No incluye tus archivos ni tu licencia."), 0xE9F9,
                Ui.Boton("aj_soporte", Tx.T("aj.soporte", "Crear reporte para soporte"),
                    () => Lanzar(Soporte, "Ajustes: reporte para soporte"))));

            // Acerca de (fila con boton Carpeta de datos + tarjeta de autor y version).
            Cuerpo.Children.Add(_acerca);

            // The first draw happens after all rows are in Cuerpo; the borders were already added,
            // so only their content is set here.
            DibujarVigilancia();
            DibujarActualizacion();
            DibujarAcerca();
            // Cambio handlers redraw through Ui.EnPantalla with this page as anchor, so state
            // changed by work started elsewhere, such as AlAbrir.Iniciar at startup, also reaches
            // the boxes.
            VigilanciaUi.Cambio += () => Ui.EnPantalla(this, DibujarVigilancia);
            ActualizacionDeBisturi.Cambio += () => Ui.EnPantalla(this, DibujarActualizacion);
        }

        /// <summary>Al mostrarse, redibuja los recuadros y vuelve a leer el estado de la vigilancia.</summary>
        public override void AlMostrar()
        {
            // Redraws from whatever state is cached now, which may be "Leyendo…" while Estado is
            // still null, before a new read is started.
            DibujarVigilancia();
            DibujarActualizacion();
            DibujarAcerca();
            // The vigilance read is launched without awaiting, so showing the page is never held
            // up by it.
            Lanzar(() => VigilanciaUi.Leer(this, Host), "Ajustes: vigilancia");
        }

        /// <summary>
        /// A thin wrapper that only moves the icon argument to the end to match Ui.Fila.
        /// </summary>
        private static Border Fila(
            string titulo, string? explicacion, int icono, FrameworkElement control) =>
            Ui.Fila(titulo, explicacion, control, icono);

        /// <summary>Desplegable simple por clave→descripción.</summary>
        private static ComboBox Selector(string id, (string Clave, string Etiqueta)[] opciones, string actual, Action<string> alCambiar)
        {
            // Each item carries its config key in Tag and its visible label in Content; the
            // handler reads the key back from Tag.
            var c = Ui.Id(new ComboBox { MinWidth = 180 }, id);
            foreach (var (clave, etiqueta) in opciones)
            {
                var i = new ComboBoxItem { Content = etiqueta, Tag = clave };
                c.Items.Add(i);
                // Keys are compared by exact string equality; if several items matched, the last
                // one added would stay selected.
                if (clave == actual) c.SelectedItem = i;
            }

            // If the stored value matches no key, the first option is shown. For example, "idioma"
            // set to "fr" shows "Como Windows". This happens before SelectionChanged is
            // subscribed, so the fallback is not written back to config.
            if (c.SelectedItem == null && c.Items.Count > 0) c.SelectedIndex = 0;
            c.SelectionChanged += (_, _) =>
            {
                // alCambiar is called only when the new selection is a ComboBoxItem with a string
                // Tag; clearing the selection does nothing.
                if (c.SelectedItem is ComboBoxItem sel && sel.Tag is string clave) alCambiar(clave);
            };
            return c;
        }

        // ---------- Vigilancia ----------

        /// <summary>Recuadro de la vigilancia: estado y última revisión.
        /// Nada se graba ni cambia en la PC con sólo mirar.</summary>
        private void DibujarVigilancia()
        {
            // A read error takes precedence over any cached state, a null state means the read is
            // still pending, and only after those two checks is Activa used.
            var estado = VigilanciaUi.Estado;
            var error = VigilanciaUi.ErrorLectura;
            string texto;
            if (error != null) texto = Tx.T("aj.vig.error", "No se pudo leer el estado de la vigilancia: {0}", Tx.Motor(error));
            else if (estado == null) texto = Tx.T("estado.cargando", "Leyendo…");
            else if (estado.Activa)
            {
                // If Fecha returns null, meaning UltimoChequeo is empty, the "not checked yet"
                // text is used instead of a date.
                texto = Tx.T("aj.vig.activa", "Activa ✓") + " · " +
                        (Fecha(estado.UltimoChequeo) is { } ultima
                            ? Tx.T("aj.vig.ultima", "última revisión: {0}", ultima)
                            : Tx.T("aj.vig.nunca", "todavía no revisó (lo hace al abrir Bisturí)"));
            }
            else texto = Tx.T("aj.vig.apagada", "Apagada: nadie revisa si una actualización deshace algo.");

            // The toggle shows off whenever there is a read error, even if a cached state says it
            // is active.
            var activa = estado is { Activa: true } && error == null;
            var interruptor = Ui.Interruptor("op_vigilancia", activa,
                v => Lanzar(() => VigilanciaUi.Cambiar(this, Host, v), "Ajustes: vigilancia"));
            // Mientras lee, si la lectura falló o sin permisos de administrador, el interruptor queda deshabilitado.
            interruptor.IsEnabled = estado != null && error == null && Sv.Estado.EsAdmin;
            // The same text serves as the accessible name and the row title, so screen readers
            // announce the label the user sees.
            AutomationProperties.SetName(interruptor, Tx.T("aj.vig.interruptor", "Vigilar después de cada actualización"));
            _vigilancia.Child = Ui.Fila(Tx.T("aj.vig.interruptor", "Vigilar después de cada actualización"), texto, interruptor, 0xE9D9);
        }

        /// <summary>Fecha que se muestra al usuario, a partir del ISO con zona horaria que usa Bisturí;
        /// si no se entiende, devuelve el texto tal cual.</summary>
        private static string? Fecha(string valor)
        {
            // An empty value gives null so that the caller can show the "never checked" text.
            if (string.IsNullOrEmpty(valor))
                return null;
            // Parsing uses the invariant culture; a value that does not parse is returned
            // unchanged, so a stored "ayer" is shown as "ayer".
            if (!DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v))
                return valor;
            // The parsed offset is converted to local time before formatting, so
            // "2025-03-01T12:00:00+00:00" shows in the user's own time zone.
            return FechasVisibles.DiaHora(v.LocalDateTime);
        }

        // ---------- Actualizaciones de Bisturí ----------

        /// <summary>Recalcula el recuadro de actualizaciones de Bisturí: última búsqueda, hay versión
        /// nueva o que está al día.</summary>
        private void DibujarActualizacion()
        {
            // Ultima can be null when no search has finished yet; both branches below allow for
            // that.
            var ultima = ActualizacionDeBisturi.Ultima;
            var version = Sv.Sesion.Version;
            // When a newer version exists, the box shows an install button that passes this same
            // result to Oferta, then returns early, skipping the last-search text.
            if (ultima is { Hay: true })
            {
                _actualizacion.Child = Ui.Fila(
                    Tx.T("act.hayversion", "Hay una versión nueva: {0} (tenés la {1}).", ultima.Version, version), null,
                    Ui.BotonPrincipal("act_instalar", Tx.T("act.actualizara", "Actualizar a {0}", ultima.Version),
                        () => Lanzar(() => ActualizacionDeBisturi.Oferta(this, Host, ultima), "Ajustes: actualizar")), 0xE895);
                return;
            }

            // cuando stays empty if "ultimaBusqueda" is missing, cleared by the channel selector,
            // or unparseable.
            var cuando = DateTimeOffset.TryParse(Sv.Estado.Config.Cad("ultimaBusqueda", ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)
                ? FechasVisibles.DiaHora(v.LocalDateTime) : "";
            // "You have the latest version" appears only when a search finished without an error.
            // With no search or a failed one, only the current version is stated, and the date is
            // added when cuando is non-empty.
            var texto = (ultima != null && string.IsNullOrEmpty(ultima.Error) ? Tx.T("act.aldia", "Tenés la última versión ({0}).", version) : Tx.T("act.version", "Tenés Bisturí {0}.", version))
                + (cuando.Length > 0 ? " " + Tx.T("act.ultimabusqueda", "Última búsqueda: {0}.", cuando) : "");
            // Buscar is called with true from this button, whereas at startup AlAbrir goes through
            // BuscarSiToca instead.
            _actualizacion.Child = Ui.Fila(texto, null,
                Ui.Boton("act_buscar", Tx.T("act.buscar", "Buscar ahora"),
                    () => Lanzar(() => ActualizacionDeBisturi.Buscar(this, Host, true), "Ajustes: buscar actualizaciones")), 0xE895);
        }

        // ---------- Ayuda (la sección es una: crear reporte) ----------

        private async Task Soporte()
        {
            // The host is blocked before the slow zip build starts, so the user sees a progress
            // message.
            Host.Bloquear(Tx.T("sop.creando", "Creando el reporte para soporte…")); // el armado del zip es lento: que se sepa que está trabajando
            string zip;
            // Task.Run keeps the report build off the UI thread; the resulting zip path is used in
            // the dialog below.
            try { zip = await Task.Run(() => Sv.Soporte.Crear()); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // On failure the error is logged, the host is unblocked before the dialog appears,
                // and a translated message is shown.
                ErroresApp.Registrar(Sv.Sesion.Rutas, "Reporte para soporte", e);
                Host.Desbloquear();
                await Dialogos.Avisar(this, Tx.T("sop.fallo", "No se pudo crear el reporte"), MensajesError.Traducir(e, Tx));
                return;
            }
            finally { Host.Desbloquear(); }
            // The contact from the license rules is added in parentheses only when it is
            // non-empty; otherwise the sentence ends after "Bisturí".
            var contacto = Sv.Licencia.Reglas.Datos.Cad("contacto", "");
            var d = new ContentDialog
            {
                Title = Tx.T("sop.listo", "Reporte listo"),
                Content = Ui.Texto(Tx.T("sop.listomsj", "Dejé {0} en {1}. Mandáselo a quien te pasó Bisturí{2}, por WhatsApp o mail.",
                    System.IO.Path.GetFileName(zip), System.IO.Path.GetDirectoryName(zip) ?? "", contacto.Length > 0 ? $" ({contacto})" : "")),
                PrimaryButtonText = Tx.T("sop.abrir", "Mostrar en la carpeta"),
                CloseButtonText = Tx.T("boton.aceptar", "Aceptar"),
                DefaultButton = ContentDialogButton.Close,
            };
            // Only the primary button reveals the zip in its folder; closing the dialog or
            // pressing Aceptar does nothing more.
            if (await Dialogos.Mostrar(this, d) == ContentDialogResult.Primary)
                AyudasDePagina.MostrarEnCarpeta(Host, zip);
        }

        // ---------- Acerca de (fila con botón Carpeta de datos + tarjeta de autor y versión) ----------

        private void DibujarAcerca()
        {
            // The data-folder button opens Rutas.Base in Explorer and shows a warning if that
            // fails.
            var filaDatos = Ui.Hilera(8,
                Ui.Boton("aj_datos", Tx.T("aj.datos", "Carpeta de datos"),
                    () => Comun.AbrirEnExploradorOAvisar(Host, Sv.Sesion.Rutas.Base)));
            var autor = "Lucía Ferreyra";
            // The version line also shows Sv.Estado.Orden.Count as the number of catalogued
            // settings.
            var pila = Ui.Pila(4,
                Ui.Fuerte(Tx.T("aj.acerca", "Acerca de Bisturí")),
                Ui.Secundario(Tx.T("aj.version", "Versión {0} · catálogo de {1} ajustes con fuente",
                    Sv.Sesion.Version, Sv.Estado.Orden.Count)),
                Ui.Texto(Tx.T("autor.credito", "Diseñado y desarrollado por {0}", autor)),
                Ui.Secundario("© 2026 " + autor + " · " + Tx.T("aj.gratis", "100 % gratis · sin licencias ni pagos.")));
            // A top margin of 8 separates the button row from the text above it inside the card.
            filaDatos.Margin = new Thickness(0, 8, 0, 0);
            pila.Children.Add(filaDatos);
            // The whole stack is wrapped in a card and set as the Child of _acerca, replacing
            // whatever it showed before.
            _acerca.Child = Ui.Tarjeta(pila);
        }
    }
}
