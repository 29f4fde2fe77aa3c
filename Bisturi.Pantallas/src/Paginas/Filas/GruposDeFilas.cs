using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;

namespace Bisturi.Pantallas.Paginas.Filas
{
    internal sealed class GruposDeFilas
    {
        public StackPanel Contenedor { get; } = new StackPanel { Spacing = 8 };
        public ControlFilas Filas { get; }
        public FiltroEstado Filtro { get; set; }

        private readonly IHost _host;
        private readonly PaginaApp _pagina;
        private readonly FrameworkElement _origen;
        private readonly Action<Func<System.Threading.Tasks.Task>, string> _lanzar;
        private readonly List<TarjetaGrupo> _grupos = new List<TarjetaGrupo>();
        private Textos Tx => _host.Textos;
        private EstadoApp Estado => _host.Servicios.Estado;

        public GruposDeFilas(IHost host, PaginaApp pagina, FrameworkElement origen,
                             Action<Func<System.Threading.Tasks.Task>, string> lanzar, FiltroEstado filtroInicial = FiltroEstado.Todos)
        {
            _host = host;
            _pagina = pagina;
            _origen = origen;
            _lanzar = lanzar;
            Filtro = filtroInicial;
            Filas = new ControlFilas(host, origen, lanzar);
            // When the row registry empties, the counters are redrawn from the model.
            Filas.Vaciado += ActualizarContadores;
            Armar();
            // Los refrescos que llegan por evento (catálogo que cambió, datos del sondeo) arrancan en
            // cualquier hilo: el trabajo va a la cola de la interfaz antes de tocar las tarjetas.
            // Un fallo no debe cerrar la app (ver `EnUi`).
            Estado.CatalogoCambio += () => EnUi(Rearmar, "Rearmar " + pagina.Id);
            Estado.CargaTerminada += _ => EnUi(Refrescar, "Filtro de " + pagina.Id);
            Estado.CacheMostrada += () => EnUi(Refrescar, "Filtro de " + pagina.Id);
        }

        // Corre `accion` en la cola de la interfaz, falle o no. Un error se anota con
        // `ErroresApp.Registrar`; nunca debe tumbar el proceso por un fallo que el usuario ni
        // siquiera vio.
        private void EnUi(Action accion, string donde) => Ui.EnPantalla(_origen, () =>
        {
            // OutOfMemoryException is deliberately not caught here and still propagates.
            try { accion(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { ErroresApp.Registrar(_host.Servicios.Sesion.Rutas, donde, ex); }
        });

        private void Refrescar()
        {
            AplicarFiltro();
            ActualizarContadores();
        }

        // Al volver a una página hay que "reajustar" sus filas a lo que diga la máquina AHORA: un
        // cambio hecho por fuera pudo dejar los interruptores en el estado viejo. Se vuelve a leer
        // todo y se reflejan los recuentos.
        public void AlMostrar()
        {
            Filas.ActualizarTodas();
            Refrescar();
        }

        // ---- construcción: una tarjeta colapsable por grupo; las filas se arman al abrir cada una ----

        private void Armar()
        {
            // The full unfiltered list is built here; the current filter is applied later by
            // AplicarFiltro.
            var grupos = Estado.GruposDePagina(_pagina.Id, null, FiltroEstado.Todos);
            for (int i = 0; i < grupos.Count; i++)
            {
                var datos = grupos[i];
                // Un grupo esencial siempre abre; uno de riesgo abre en la página de rendimiento; si
                // hay un solo grupo, también abre.
                var abierto = datos.Grupo.Esencial || datos.Grupo.Riesgo && _pagina.Id == "rendimiento" || grupos.Count <= 1;
                var tarjeta = new TarjetaGrupo(this, datos, abierto);
                _grupos.Add(tarjeta);
                Contenedor.Children.Add(tarjeta.Expander);
            }
            if (_grupos.Count == 0)
            {
                Contenedor.Children.Add(Ui.Secundario(Tx.T("pagina.vacia", "Todavía no hay ajustes en esta sección para tu Windows.")));
            }
            ActualizarContadores();
        }

        private void Rearmar()
        {
            // Al rearmar (cambió el catálogo) se olvidan las filas viejas: esos elementos
            // desaparecieron y no deben quedar en el registro de filas.
            Filas.Olvidar();
            _grupos.Clear();
            Contenedor.Children.Clear();
            Armar();
            // Armar does not look at Filtro, so the new cards must be filtered again.
            // ActualizarContadores already ran inside Armar.
            AplicarFiltro();
        }

        // ---- filtrado ----

        public void AplicarFiltro()
        {
            var modelo = Estado.Modelo;
            foreach (var tarjeta in _grupos)
            {
                // This is built as a set because MostrarSolo checks each built row against it.
                var visibles = tarjeta.Datos.Filas.Where(v => modelo.Filtra(v, null, Filtro)).ToHashSet();
                tarjeta.Expander.Visibility = visibles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (Filtro != FiltroEstado.Todos && visibles.Count > 0 && !tarjeta.Expander.IsExpanded)
                {
                    tarjeta.Construir();
                    tarjeta.Expander.IsExpanded = true;
                }
                // This runs even when the card is collapsed. Rows already built are hidden to
                // match the filter, and unbuilt cards ignore the call.
                tarjeta.MostrarSolo(visibles);
            }
        }

        public void ActualizarContadores()
        {
            // Se usa el modelo: los elementos nativos no cuentan.
            var modelo = Estado.Modelo;
            foreach (var tarjeta in _grupos)
            {
                int activos = 0, conocidos = 0;
                foreach (var vista in tarjeta.Datos.Filas)
                {
                    // Native switches are skipped entirely, so they count neither as active nor as
                    // known.
                    var estado = modelo.Interruptor(vista, false);
                    if (estado.Nativo) continue;
                    if (estado.Encendido) activos++;
                    // A switch that is off and not enabled is unknown and left out of the
                    // denominator. The count shows on versus the switches whose state could be
                    // read.
                    if (estado.Encendido || estado.Habilitado) conocidos++;
                }
                tarjeta.Contador.Text = Tx.T("contador.corto", "{0} de {1}", activos, conocidos);
            }
        }

        // Abre la tarjeta del grupo de ese ajuste, la deja visible entera y resalta su fila. Si hay
        // un filtro activo, lo limpia y muestra todo.
        public bool IrAFila(string idAjuste, Action mostrarTodo)
        {
            var vista = Estado.Vista(idAjuste);
            if (vista == null) return false;
            // Si es un hijo de una tanda, la fila que se muestra es la de la tanda.
            string idFila = vista.EnPaquete.Length > 0 ? vista.EnPaquete : vista.Id;
            var tarjeta = _grupos.FirstOrDefault(x => x.Datos.Filas.Any(f => f.Id == idFila));
            if (tarjeta == null) return false;

            // The filter is cleared before the card is forced visible, so a filter refresh cannot
            // collapse the card again right after.
            if (Filtro != FiltroEstado.Todos) mostrarTodo();
            tarjeta.Expander.Visibility = Visibility.Visible;
            // Construir must run before Filas.Buscar, because a card that was never opened has not
            // yet registered its rows.
            tarjeta.Construir();
            // Passing null shows every built row, undoing any hiding left by the filter.
            tarjeta.MostrarSolo(null);
            tarjeta.Expander.IsExpanded = true;
            var fila = Filas.Buscar(idFila);
            if (fila == null) return false;
            // Low priority lets the expand and layout pass finish first. Scrolling before that
            // would target a row that has no position yet.
            _origen.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                fila.Raiz.StartBringIntoView();
                fila.Resaltar();
            });
            return true;
        }

        // ---- la tarjeta de un grupo: encabezado colapsable y filas que se construyen bajo demanda ----

        private sealed class TarjetaGrupo
        {
            public GrupoFilas Datos { get; }
            public Expander Expander { get; }
            public TextBlock Contador { get; }
            private readonly StackPanel _cuerpo = new StackPanel();
            private readonly GruposDeFilas _padre;
            private readonly List<(FilaAjuste fila, VistaItem vista)> _construidas = new List<(FilaAjuste, VistaItem)>();
            private TextBlock? _separador;
            private bool _construido;

            public TarjetaGrupo(GruposDeFilas p, GrupoFilas datos, bool abierto)
            {
                _padre = p;
                Datos = datos;
                var tx = p.Tx;
                var grupo = datos.Grupo;

                var encabezado = new Grid { ColumnSpacing = 14, Padding = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Stretch };
                encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                encabezado.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The group icon is a hex code point. When parsing fails, the default E713 glyph
                // is used.
                var caja = Ui.InsigniaIcono(int.TryParse(grupo.Datos.Cad("icono", "E713"), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var cp) ? cp : 0xE713,
                                            grupo.Riesgo ? "aviso" : "info", 17);
                encabezado.Children.Add(caja);
                var textos = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                // La fila de título y chips va en un panel que envuelve (no un StackPanel con
                // Orientation=Horizontal): con envoltura, los chips caen a una segunda línea cuando
                // no entran al lado del título.
                var titulo = new PanelEnvuelto { EspacioH = 10, EspacioV = 4 };
                var tituloTexto = Ui.Fuerte(datos.Titulo);
                tituloTexto.VerticalAlignment = VerticalAlignment.Center;
                if (grupo.Esencial) tituloTexto.FontSize = 16;
                titulo.Children.Add(tituloTexto);
                // "Empezá por acá" marca los grupos esenciales; va junto al título.
                if (grupo.Esencial) titulo.Children.Add(Etiquetas.Chip(tx.T("grupo.empeza", "Empezá por acá"), "Info", 0xE734));
                if (grupo.Riesgo) titulo.Children.Add(Etiquetas.Chip(tx.T("grupo.leeantes", "Leé antes de prender"), "Aviso", 0xE7BA));
                int nuevos = datos.Filas.Count(v => v.Nuevo);
                if (nuevos > 0) titulo.Children.Add(Etiquetas.Chip(tx.TN("grupo.nuevos", nuevos, "{0} nuevo", "{0} nuevos"), "Info"));
                textos.Children.Add(titulo);
                if (datos.Explicacion.Length > 0) textos.Children.Add(Ui.Secundario(datos.Explicacion));
                Grid.SetColumn(textos, 1);
                encabezado.Children.Add(textos);

                Contador = new TextBlock { Style = Ui.Estilo("TextoSuave"), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, MinWidth = 56 };
                Grid.SetColumn(Contador, 2);
                encabezado.Children.Add(Contador);

                Expander = new Expander
                {
                    Header = encabezado,
                    Content = _cuerpo,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(0),
                    IsExpanded = false
                };
                Ui.Id(Expander, "Grupo-" + p._pagina.Id + "-" + grupo.Id);
                Expander.Expanding += (_, _) => Construir();
                // An open card is built before it is expanded. Expanding would also trigger
                // Construir, but the _construido flag makes the repeat call a no-op.
                if (abierto) { Construir(); Expander.IsExpanded = true; }
            }

            public void Construir()
            {
                // This guard makes Construir idempotent. It is called from Expanding, from the
                // constructor, from AplicarFiltro and from IrAFila.
                if (_construido) return;
                _construido = true;
                var tx = _padre.Tx;
                // Los grupos de riesgo NUNCA llevan "Activar lo recomendado": ahí lo recomendado es
                // no tocar nada o elegir a mano; un botón de activar todo contradice el aviso. Los
                // esenciales tampoco lo llevan.
                if (!Datos.Grupo.Riesgo && !Datos.Grupo.Esencial && Datos.Filas.Any(v => v.Item.PorDefecto))
                {
                    // The list is captured when the card is built, so the link acts on the rows
                    // that existed at that moment.
                    var recomendados = Datos.Filas.Where(v => v.Item.PorDefecto).ToList();
                    var atajo = Ui.Id(new HyperlinkButton { Content = tx.T("grupo.recomendados", "Activar los recomendados de este grupo"), Margin = new Thickness(5, 2, 0, 6) },
                                      "Recomendados-" + _padre._pagina.Id + "-" + Datos.Grupo.Id);
                    atajo.Click += (_, _) => _padre._lanzar(() => _padre.Filas.PrepararGrupoAsync(recomendados, true,
                        tx.T("grupo.yarecomendado", "Lo recomendado de este grupo ya está activado.")), "RecomendadosGrupo " + Datos.Grupo.Id);
                    _cuerpo.Children.Add(atajo);
                }
                bool primero = true;
                foreach (var vista in Datos.Filas)
                {
                    // _separador is only set once, so the note appears before the first "evitar"
                    // row alone. It is not repeated before later ones.
                    if (!Datos.Grupo.Riesgo && _separador == null && vista.Item.Veredicto == "evitar")
                    {
                        // Separador tenue antes del primer "No recomendado" de la tarjeta. En los
                        // grupos de riesgo no aplica.
                        _separador = new TextBlock
                        {
                            Text = tx.T("grupo.noconviene", "No recomendados: están para que veas por qué no conviene activarlos."),
                            Style = Ui.Estilo("TextoNota"),
                            FontStyle = Windows.UI.Text.FontStyle.Italic,
                            Margin = new Thickness(16, 14, 16, 6)
                        };
                        _cuerpo.Children.Add(_separador);
                    }
                    var fila = new FilaAjuste(_padre.Filas, vista);
                    // The first row has no border, so no line appears between the header area and
                    // the first setting.
                    if (primero) fila.Raiz.BorderThickness = new Thickness(0);
                    primero = false;
                    _cuerpo.Children.Add(fila.Raiz);
                    _construidas.Add((fila, vista));
                }
            }

            public void MostrarSolo(HashSet<VistaItem>? visibles)
            {
                if (!_construido) return;
                foreach (var (fila, vista) in _construidas)
                {
                    fila.Raiz.Visibility = visibles == null || visibles.Contains(vista) ? Visibility.Visible : Visibility.Collapsed;
                }
                if (_separador != null)
                {
                    // The separator is shown only while at least one visible row is "evitar";
                    // otherwise it would label an empty section.
                    _separador.Visibility = Datos.Filas.Any(v => v.Item.Veredicto == "evitar" && (visibles == null || visibles.Contains(v)))
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }

    // WrapPanel con separación independiente de columna y de fila. Mide y acomoda como WrapPanel
    // (sin Stretch de ítems: cada hijo se hace de su tamaño y cae abajo si no entra).
    // `UltimoALaDerecha` alinea el último hijo visible a la derecha de la misma línea que el anterior
    // (lo que caiga a una línea nueva se queda a la izquierda).
    internal sealed class PanelEnvuelto : Panel
    {
        public double EspacioH { get; set; } = 6;
        public double EspacioV { get; set; } = 6;
        public bool UltimoALaDerecha { get; set; }

        protected override Size MeasureOverride(Size disponible)
        {
            double ancho = 0, alturaTotal = 0, alturaLinea = 0, mayorAncho = 0;
            foreach (UIElement hijo in Children)
            {
                if (hijo.Visibility == Visibility.Collapsed) continue;
                // Each child is measured against the full available size, so one child wider than
                // the panel still gets its own line instead of being squeezed.
                hijo.Measure(disponible);
                var d = hijo.DesiredSize;
                // A line breaks only when it already holds something (ancho > 0). A first child
                // wider than the panel stays on its line rather than leaving an empty line above
                // it.
                if (ancho > 0 && ancho + d.Width > disponible.Width)
                {
                    alturaTotal += alturaLinea + EspacioV;
                    ancho = 0;
                    alturaLinea = 0;
                }
                // ancho always carries one trailing EspacioH, so the widest line is recorded
                // without it. Example: widths 40 and 30 with EspacioH 10 give ancho 80 and
                // mayorAncho 70.
                ancho += d.Width + EspacioH;
                alturaLinea = Math.Max(alturaLinea, d.Height);
                mayorAncho = Math.Max(mayorAncho, ancho - EspacioH);
            }
            // With unbounded width the panel asks for the widest line; otherwise it never asks for
            // more than the width it was offered. The last line's height is added here because the
            // loop only adds heights when a line breaks.
            return new Size(double.IsInfinity(disponible.Width) ? mayorAncho : Math.Min(mayorAncho, disponible.Width), alturaTotal + alturaLinea);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double x = 0, y = 0, alturaLinea = 0;
            // LastOrDefault skips collapsed children, so a hidden trailing chip cannot take the
            // right-edge slot.
            var ultimo = UltimoALaDerecha ? Children.LastOrDefault(c => c.Visibility != Visibility.Collapsed) : null;
            foreach (UIElement hijo in Children)
            {
                if (hijo.Visibility == Visibility.Collapsed) continue;
                var d = hijo.DesiredSize;
                // The break rule must match MeasureOverride exactly; otherwise children land on
                // different lines than were measured and the reported height is wrong.
                if (x > 0 && x + d.Width > final.Width)
                {
                    y += alturaLinea + EspacioV;
                    x = 0;
                    alturaLinea = 0;
                }
                // The last visible child jumps to the right edge only when it shares a line with
                // an earlier child. If it wrapped to a new line it starts at x = 0 and stays on
                // the left.
                if (ReferenceEquals(hijo, ultimo) && x > 0) x = final.Width - d.Width; // el último al extremo derecho de su línea
                // The width is capped at the final width so a child wider than the panel does not
                // spill past it.
                hijo.Arrange(new Rect(x, y, Math.Min(d.Width, final.Width), d.Height));
                x += d.Width + EspacioH;
                alturaLinea = Math.Max(alturaLinea, d.Height);
            }
            return final;
        }
    }
}
