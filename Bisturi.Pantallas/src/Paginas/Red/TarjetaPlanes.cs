using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Sistema;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Filas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Red;

/// <summary>
/// Tarjeta de los planes de energía: una fila por plan con su nombre y, si está activo, una chapita.
/// Arriba explica y tiene el botón de volver a los planes de Windows a la derecha.
/// </summary>
public sealed partial class TarjetaPlanes
{
    /// <summary>
    /// _dueno is the element whose screen the redraws and dialogs go through.
    /// </summary>
    private readonly IHost _host;
    private readonly FrameworkElement _dueno;
    private readonly StackPanel _lista = new() { Spacing = 6 };
    /// <summary>
    /// Null means the Windows plans have not been read yet, and Dibujar then shows only the
    /// "reading" line. After a failed read it is an empty list instead, so the card stops waiting.
    /// </summary>
    private IReadOnlyList<PlanEnergia>? _planes;

    public Expander Vista { get; }

    public TarjetaPlanes(IHost host, FrameworkElement dueno)
    {
        _host = host; _dueno = dueno;
        var t = host.Textos;
        var titulo = Ui.Pila(2,
            Ui.Fuerte(t.T("planes.titulo", "Tu plan de energía")),
            Ui.Secundario(t.T("planes.ayuda",
                "Primero los planes que ya traía tu Windows, después los de Bisturí. Un plan de Bisturí se elige con su interruptor, más abajo; volver a los de Windows lo deshace y lo borra.")));
        var volver = Ui.Boton("planes_windows", t.T("planes.volver", "Volver a los planes de Windows"), Volver);
        // Va al centro vertical del encabezado, no arriba del todo.
        volver.VerticalAlignment = VerticalAlignment.Center;
        var fila = new Grid { ColumnSpacing = 16, Padding = new Thickness(0, 10, 0, 10) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.Children.Add(titulo);
        Grid.SetColumn(volver, 1);
        fila.Children.Add(volver);

        Vista = Ui.Id(new Expander { Header = fila, Content = _lista, IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch }, "planes_tarjeta");
        Dibujar();
        // Only items with a "plan" action trigger a redraw. It goes through Ui.EnPantalla with
        // _dueno rather than calling Dibujar directly.
        host.Servicios.Estado.VistaCambio += v => {
            if (EsPlan(v)) Ui.EnPantalla(_dueno, Dibujar);
        };
    }

    private static bool EsPlan(VistaItem v) => v.Item.Acciones.Any(a => a.Tipo == "plan");

    private IReadOnlyList<VistaItem> VistasPlanes() => _host.Servicios.Estado.Orden.Where(EsPlan).ToList();

    /// <summary>Vuelve a mirar los planes de Windows, en segundo plano, y redibuja la tarjeta.</summary>
    public async Task Leer()
    {
        var sv = _host.Servicios;
        // The plan list is read off the UI thread. Any failure except running out of memory is
        // logged and leaves an empty list, so the card still draws.
        try { _planes = await Task.Run(() => sv.Sesion.Sistema.Energia.ListaPlanes()); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { ErroresApp.Registrar(sv.Sesion.Rutas, "Planes de energía", ex); _planes = []; }
        Dibujar();
    }

    /// <summary>
    /// This is async void, so every exception has to be caught here. Anything that escaped would
    /// not reach a caller.
    /// </summary>
    private async void Volver()
    {
        // If preparing the change throws, the user is warned. If the warning dialog itself fails
        // with one of the listed exceptions, it is only logged.
        try { await GruposDeAjustes.Preparar(_dueno, _host, VistasPlanes(), false,
            _host.Textos.T("planes.yawindows", "Ya estás usando un plan de Windows: no hay ningún plan de Bisturí activo.")); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErroresApp.Registrar(_host.Servicios.Sesion.Rutas, "Volver a los planes de Windows", ex);
            try { await Dialogos.Avisar(_dueno, _host.Textos.T("planes.errortitulo", "No se pudo volver a los planes de Windows"),
                _host.Textos.T("planes.error", "Bisturí no pudo preparar el cambio de plan. No se tocó nada: probá de nuevo, y si sigue pasando mirá el registro de errores.")); }
            catch (Exception ex2) when (ex2 is InvalidOperationException or COMException) { ErroresApp.Registrar(_host.Servicios.Sesion.Rutas, "Volver a los planes de Windows (aviso)", ex2); }
        }
    }

    /// <summary>Id de la fila de un plan de Windows: los ocho primeros dígitos hex de su GUID.</summary>
    private static string IdPlan(string guid) => "plan_" + guid.ToLowerInvariant().Replace("-", "")[..8];

    private UIElement Fila(string nombre, bool activo, string nota, string id)
    {
        var t = _host.Textos;
        var texto = new TextBlock { Text = nombre, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        if (activo) texto.Style = Ui.Estilo("BodyStrongTextBlockStyle");
        var hilera = Ui.Hilera(10, texto);
        hilera.Margin = new Thickness(12, 0, 0, 0);
        if (activo) hilera.Children.Add(Etiquetas.Chip(t.T("planes.activo", "Activo ahora"), "Ok", 0xE73E, null));
        else if (nota.Length > 0) hilera.Children.Add(Ui.Secundario(nota));
        return Ui.Id(hilera, id);
    }

    private void Dibujar()
    {
        var t = _host.Textos;
        _lista.Children.Clear();
        if (_planes is null) { _lista.Children.Add(Ui.Secundario(t.T("planes.leyendo", "Leyendo tus planes de energía…"))); return; }

        // Only the first plan marked active is announced.
        if (_planes.FirstOrDefault(p => p.Activo) is { } activo)
            _lista.Children.Add(Ui.Texto(activo.Bisturi
                ? t.T("planes.ahorabisturi", "Ahora estás usando «{0}», un plan de Bisturí.", activo.Nombre)
                : t.T("planes.ahorawindows", "Ahora estás usando «{0}», un plan de Windows.", activo.Nombre)));

        _lista.Children.Add(Ui.Fuerte(t.T("planes.dewindows", "De Windows (los que ya traía la PC)")));
        // Windows rows are the plans not flagged Bisturi, in the order ListaPlanes returned them.
        foreach (var p in _planes.Where(p => !p.Bisturi))
            _lista.Children.Add(Fila(p.Nombre, p.Activo, "", IdPlan(p.Guid)));

        var planes = VistasPlanes();
        if (planes.Count > 0) _lista.Children.Add(Ui.Fuerte(t.T("planes.debisturi", "De Bisturí")));
        foreach (var v in planes)
        {
            // El plan de Bisturí se busca por su GUID, y su fila lleva de id los doce primeros dígitos hex
            // del GUID (si el GUID es más corto, el id del ítem). Si el plan todavía no está creado en
            // Windows, igual sale, con nota y sin chapita.
            var a = v.Item.Acciones.First(x => x.Tipo == "plan");
            // The GUID is lowercased so the row id comes out the same whatever case the catalog
            // uses.
            var guid = a.Cad("guid", "").ToLowerInvariant();
            // The match ignores case. No match means the plan is not created in Windows yet.
            var creado = _planes.FirstOrDefault(p => p.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase));
            // Index 8 is the first dash, so 13 characters are enough for both slices. For example
            // "12345678-9abc-..." gives "plan_123456789abc".
            var idFila = guid.Length >= 13 ? "plan_" + guid[..8] + guid[9..13] : "plan_" + IdAutoCorto(v.Id);
            _lista.Children.Add(Fila(a.Cad("nombre", ""), creado?.Activo ?? false,
                creado is not null ? t.T("planes.creado", "Creado, sin usar") : t.T("planes.sinusar", "Sin usar"), idFila));
        }
    }

    /// <summary>Cambia por guion bajo todo lo que no sea letra o dígito.</summary>
    private static string IdAutoCorto(string id) => System.Text.RegularExpressions.Regex.Replace(id, "[^A-Za-z0-9]", "_");

    /// <summary>El texto entre comillas del título de un plan («... Plan de energía «Rendimiento»»), y si no
    /// lo hay, el título entero.</summary>
    internal static string NombreEntreComillas(string titulo)
    {
        var m = Comillas().Match(titulo);
        if (!m.Success) return titulo;
        // Group 1 is the «» form and group 2 the single-quote form. Exactly one of them matched.
        return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }

    /// <summary>
    /// Either quote form must hold at least one character. An empty «» or '' does not match, and
    /// the whole title is returned.
    /// </summary>
    [GeneratedRegex("«([^»]+)»|'([^']+)'")]
    private static partial Regex Comillas();
}
