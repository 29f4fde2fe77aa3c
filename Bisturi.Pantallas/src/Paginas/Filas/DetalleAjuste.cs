using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;

namespace Bisturi.Pantallas.Paginas.Filas;

/// <summary>
/// El detalle de un ajuste bajo su fila y el diálogo de datos técnicos.
/// </summary>
internal static class DetalleAjuste
{
    #region El detalle

    public static UIElement Construir(ControlFilas c, VistaItem v)
    {
        Textos tx = c.Tx;
        Item item = v.Item;
        ModeloApp m = c.Modelo;

        JsonNode? ev = item.Datos.Nodo("evidencia");
        string? evidencia = m.TextoEvidencia(item);
        string evDetalle = ev.Cad("detalle");

        // "Incluye": sobre la fila de un paquete, el paquete y los ajustes que trae:
        // título y estado, con el mismo lenguaje de los simples.
        string incluye = v.Miembros.Count == 0 ? ""
            : string.Join("\n", v.Miembros.Prepend(v).Select(x =>
                (m.InterruptorSolo(x).Encendido ? "✓"
                    : m.InterruptorSolo(x).Habilitado ? "○" : "–")
                + " " + m.TextoItem(x.Item, "titulo")));

        // Entries with an empty value are skipped when the grid is built, so missing data leaves
        // no empty row.
        var campos = new[]
        {
            (tx.T("detalle.quehace", "Qué hace"), m.TextoItem(item, "descripcion")),
            (tx.T("detalle.porque", "Por qué"), m.TextoItem(item, "motivo")),
            (tx.T("detalle.pierde", "Qué podés perder"), m.TextoItem(item, "rompe")),
            (tx.T("detalle.evidencia", "Evidencia"), evidencia is null ? ""
                : evidencia + (evDetalle.Length > 0 ? ". " + evDetalle : "")),
            (tx.T("detalle.reinicio", "Reinicio"), m.TextoReinicio(item.Reinicio)),
            (tx.T("detalle.deshace", "Cómo se deshace"),
                tx.T("detalle.deshacetexto", "Con el mismo interruptor o desde Historial: vuelve el valor exacto que había.")),
            (tx.T("detalle.persistencia", "Actualizaciones"), m.TextoPersistencia(item.Persistencia)),
            (tx.T("detalle.incluye", "Incluye"), incluye)
        };

        // Pares etiqueta | valor en un Grid con filas Auto: la etiqueta tiene ancho fijo y
        // el valor ocupa el resto (Star), así los textos largos se parten por renglón.
        var grilla = new Grid { ColumnSpacing = 14, RowSpacing = 8 };
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // This counts only the rows actually added, so grid rows stay contiguous even when fields
        // are skipped.
        int renglon = 0;
        foreach ((string etiqueta, string valor) in campos)
        {
            if (valor.Length == 0)
                continue;
            grilla.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var et = new TextBlock { Text = etiqueta, Style = Ui.Estilo("TextoDetalleEtiqueta") };
            TextBlock vt = Ui.Texto(valor);
            Grid.SetRow(et, renglon);
            Grid.SetRow(vt, renglon);
            Grid.SetColumn(vt, 1);
            grilla.Children.Add(et);
            grilla.Children.Add(vt);
            renglon++;
        }

        // Los datos técnicos no son para todos: un botón los abre en un diálogo, sin
        // saturar el detalle.
        var verTecnico = Ui.Id(new HyperlinkButton
        {
            Content = tx.T("detalle.tecnico", "Ver los datos técnicos (fuentes y valores)"),
            Padding = new Thickness(0, 2, 6, 2)
        }, "DetalleTecnico-" + v.Id);
        // The dialog is opened through Lanzar, so a failure is reported under this label instead
        // of escaping the click handler.
        verTecnico.Click += (_, _) => c.Lanzar(() => DetalleAjuste.MostrarTecnico(c, v),
            "DetalleTecnico " + v.Id);

        return Ui.Pila(6, [grilla, verTecnico]);
    }

    /// <summary>
    /// Los datos técnicos: cada lectura del sistema, el valor exacto que hay y el que
    /// pondría el bisturí, y las fuentes.
    /// </summary>
    public static async Task MostrarTecnico(ControlFilas c, VistaItem v)
    {
        Textos tx = c.Tx;
        Item item = v.Item;
        ModeloApp m = c.Modelo;

        // Cada línea: ícono, texto, detalle y tono.
        var lineas = new System.Collections.Generic.List<LineaUi>();
        // Lines default to the muted "Suave" tone.
        void Agregar(int glifo, string texto, string detalle, string tono = "Suave")
            => lineas.Add(new LineaUi(glifo, texto, detalle, tono));

        string que = m.TextoItem(item, "descripcion");
        if (que.Length > 0)
            Agregar(0xE946, tx.T("detalle.quehace", "Qué hace"), que);
        string porque = m.TextoItem(item, "motivo");
        if (porque.Length > 0)
            Agregar(0xE82D, tx.T("detalle.porque", "Por qué"), porque);
        JsonNode? ev = item.Datos.Nodo("evidencia");
        // The evidence line appears only when the node exists. If TextoEvidencia returns null, its
        // title is empty.
        if (ev is not null)
            Agregar(0xE9D9, m.TextoEvidencia(item) ?? "", ev.Cad("detalle"));
        // An action that does not apply shows its reason instead of the current and target values.
        // It is tinted "Info" either way.
        foreach (AccionVista a in v.Acciones)
            Agregar(0xE70F, tx.Motor(a.Descripcion), a.Na
                ? tx.T("detalle.na", "No aplica: {0}", tx.Motor(a.MotivoNa))
                : tx.T("detalle.valor", "Ahora: {0}  →  Bisturí: {1}",
                    tx.Motor(a.Actual), tx.Motor(a.Deseado)), "Info");
        // This line is always added, even if the text is empty.
        Agregar(0xE895, tx.T("detalle.persistencia", "Actualizaciones"),
            m.TextoPersistencia(item.Persistencia));
        string reinicio = m.TextoReinicio(item.Reinicio);
        if (reinicio.Length > 0)
            Agregar(0xE777, tx.T("detalle.reinicio", "Reinicio"), reinicio);
        string rompe = m.TextoItem(item, "rompe");
        if (rompe.Length > 0)
            Agregar(GlifosEstado.Aviso, tx.T("detalle.rompe", "Qué puede romper"), rompe, "Aviso");

        // Ajustes con reportes de problemas con anti-cheats: aviso para probar antes de
        // jugar competitivo.
        if (item.Datos.Cad("anticheat", "") == "revisar")
            Agregar(0xE7FC,
                tx.T("detalle.anticheat", "Anti-cheats"),
                tx.T("detalle.anticheattxt", "Hay reportes con anti-cheats (FACEIT, Vanguard, EAC): probalo antes de jugar competitivo."), "Aviso");

        foreach (JsonNode? f in item.Datos.Lista("fuentes"))
        {
            // Solo las direcciones http(s) se muestran como url; la sección va detrás.
            string url = f.Cad("url");
            string seccion = f.Cad("seccion");
            string detalle = string.Join(" — ", new[] { url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) ? url : "", seccion }
                .Where(x => x.Length > 0));
            Agregar(0xE71B, tx.T("detalle.fuente", "Fuente: {0}", f.Cad("nombre")), detalle);
        }

        var dialogo = new ContentDialog
        {
            Title = m.TextoItem(item, "titulo"),
            Content = ListaLineas.ConMensaje(m.TextoVeredicto(item.Veredicto) + " · " + v.Id,
                ListaLineas.Construir([.. lineas])),
            CloseButtonText = tx.T("boton.aceptar", "Aceptar"),
            DefaultButton = ContentDialogButton.Close
        };
        await Dialogos.Mostrar(c.Origen, dialogo);
    }
    #endregion
}
