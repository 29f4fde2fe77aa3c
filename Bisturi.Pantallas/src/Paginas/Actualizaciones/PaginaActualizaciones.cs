/*
 * Shows whether Windows Update is paused and lets the user pause it for 1 to 35 days or resume it.
 * The constructor builds a status panel, a pause card with a slider and two buttons, and the row
 * groups. AlMostrar and Cambiar run their work off the UI thread and store either the returned
 * JSON in _datos or a translated message in _error. DibujarEstado then rebuilds the status panel
 * from those two fields. Cambiar needs administrator rights and asks for confirmation on pauses
 * longer than 21 days.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Actualizaciones;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Ajustes;
using Bisturi.Pantallas.Paginas.Filas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Bisturi.Pantallas.Paginas.Actualizaciones;

public sealed class PaginaActualizaciones : PaginaBase, IPaginaConFilas {
  private readonly StackPanel _estado = new() { Spacing = 8 };
  private readonly TextBlock _etiquetaDias = new() { Style = Ui.Estilo("BodyStrongTextBlockStyle") };
  private readonly Slider _dias;
  private readonly GruposDeFilas _grupos;
  /// <summary>
  /// DibujarEstado checks _error first; a null _datos with no error means the first read has not
  /// finished yet.
  /// </summary>
  private JsonObject _datos;
  private string _error;

  public PaginaActualizaciones(IHost host, PaginaApp pagina) : base(host, pagina) {
    _grupos = new GruposDeFilas(host, pagina, this, Lanzar);
    // Whole days from 1 to 35, starting at 7, with a tick every week.
    _dias = Ui.Id(new Slider { Minimum = 1, Maximum = 35, Value = 7, StepFrequency = 1, TickFrequency = 7, MinWidth = 220 }, "wu_dias");
    _dias.ValueChanged += (_, _) => TextoDias();
    TextoDias();
    Cuerpo.Children.Add(_estado);
    Cuerpo.Children.Add(ArmarPausa());
    Cuerpo.Children.Add(_grupos.Contenedor);
    // Both fields are still null here, so the panel shows the "Leyendo…" text until the first read
    // ends.
    DibujarEstado();
  }

  public override void AlMostrar() {
    _grupos.AlMostrar();
    // The state is read again each time the page is shown, not only on the first visit.
    Lanzar(() => LeerEstado(), "Windows Update: estado");
  }

  public bool IrAFila(string idAjuste) => _grupos.IrAFila(idAjuste, () => { });
  public bool AplicarFiltro(FiltroEstado filtro) => false;

  private void TextoDias() {
    // The same text is set as the slider's accessible name, so a screen reader announces the
    // chosen day count.
    _etiquetaDias.Text = Tx.T("wu.dias", "Pausar {0} días", (int)_dias.Value);
    AutomationProperties.SetName(_dias, _etiquetaDias.Text);
  }

  private async Task LeerEstado() {
    var wu = Sv.WindowsUpdate;
    // If the read fails, the error is logged and its message kept in _error. The old _datos stays,
    // but DibujarEstado shows the error instead.
    try { _datos = await Task.Run(() => wu.Estado()); _error = null; }
    catch (Exception ex) when (ex is not OutOfMemoryException ) { ErroresApp.Registrar(Sv.Sesion.Rutas, "Windows Update: leer el estado", ex); _error = MensajesError.Traducir(ex, Tx); }
    DibujarEstado();
  }

  private UIElement ArmarPausa() {
    var pausa = Ui.Pila(6, _etiquetaDias, _dias, Ui.Secundario(Tx.T("wu.ayuda", "Es la pausa oficial de Windows (máximo 35 días): vence sola y no toca ningún servicio. Las actualizaciones de Defender siguen llegando.")));
    pausa.MaxWidth = 560;
    pausa.HorizontalAlignment = HorizontalAlignment.Left;
    // Resuming passes 0 days; the Reanudar branch of Cambiar ignores the count.
    var reanudar = Ui.Boton("wu_reanudar", Tx.T("wu.reanudar", "Reanudar"), () => Lanzar(() => Cambiar("reanudar", 0), "Windows Update: reanudar"));
    var pausar   = Ui.BotonPrincipal("wu_pausar", Tx.T("wu.pausar", "Pausar"), () => Lanzar(() => Cambiar("pausar", (int)_dias.Value), "Windows Update: pausar"));
    var botones = Ui.Hilera(8, reanudar, pausar);
    var fila = new Grid { ColumnSpacing = 24 };
    fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    fila.Children.Add(pausa);
    botones.VerticalAlignment = VerticalAlignment.Top;
    Grid.SetColumn(botones, 1);
    fila.Children.Add(botones);
    return Ui.Tarjeta(fila);
  }

  private async Task Cambiar(string accion, int dias) {
    if (!await AyudasDePagina.RequiereAdmin(this, Host)) return;
    // With the slider at 28 a confirmation appears; at 21 it does not. Declining returns before
    // the host is blocked.
    if (accion == "pausar" && dias > 21) {
      if (!await Dialogos.Confirmar(this, Tx.T("wu.larga", "Pausa larga"),
            Tx.T("wu.largamsj", "FACEIT y Vanguard pueden pedir parches de seguridad recientes. ¿Pausar {0} días igual?", dias),
            Tx.T("wu.pausar", "Pausar"))) return;
    }
    var wu = Sv.WindowsUpdate;
    Host.Bloquear(Tx.T("wu.trabajando", "Cambiando Windows Update…"));
    // The JSON returned by Pausar or Reanudar replaces _datos, so the new state is drawn without
    // another read. If the call throws, the finally block still unblocks the host, and the redraw
    // and notice are skipped.
    try { _datos = await Task.Run(() => accion == "pausar" ? wu.Pausar(dias) : wu.Reanudar()); _error = null; }
    finally { Host.Desbloquear(); }
    DibujarEstado();
    Host.AvisoBreve(Tx.T("wu.hecho", "Listo."));
  }

  private void DibujarEstado() {
    _estado.Children.Clear();
    // An error hides any older data and stops the drawing here.
    if (_error is not null) { _estado.Children.Add(Ui.Aviso(Tx.T("wu.noleido", "No se pudo leer el estado de Windows Update"), Tx.Motor(_error), InfoBarSeverity.Error)); return; }
    if (_datos is null) { _estado.Children.Add(Ui.Secundario(Tx.T("estado.cargando", "Leyendo…"))); return; }

    var p = _datos.Nodo("pausa");
    bool pausada = p.Bool("activa");
    _estado.Children.Add(pausada
      ? Ui.Aviso(Tx.T("wu.pausadahasta2", "En pausa hasta el {0} (faltan {1} días)", FechasVisibles.Dia(p.Cad("fin")), p.Cad("diasRestantes")), "", InfoBarSeverity.Warning)
      : Ui.Aviso(Tx.T("wu.noestapausada", "Windows Update no está en pausa"), "", InfoBarSeverity.Success));

    var datos = new StackPanel { Spacing = 4 };
    datos.Children.Add(Ui.Fila(Tx.T("wu.modo", "Cómo se instalan"), Tx.Motor(_datos.Cad("modoInstalacion"))));
    var ultima = _datos.Nodo("ultimaActualizacion");
    // The last-update row is added only when the JSON has that node.
    if (ultima is not null) datos.Children.Add(Ui.Fila(Tx.T("wu.ultima", "Última instalada"), FechasVisibles.Dia(ultima.Cad("fecha")) + " (" + ultima.Cad("resultado") + ")"));
    datos.Children.Add(Ui.Fila(Tx.T("wu.estadowin", "Según Windows"), Tx.Motor(p.Cad("estadoWindows"))));
    _estado.Children.Add(datos);
    // Each warning string gets its own warning bar below the data rows.
    foreach (var av in _datos.ListaCad("avisos")) _estado.Children.Add(Ui.Aviso("", Tx.Motor(av), InfoBarSeverity.Warning));
  }
}
