/*
 * Builds the network tab, which has two hand-built sections (DNS choice and the physical network
 * card) and a block of shared setting rows below them. The constructor adds the sections to the
 * body and draws placeholders. AlMostrar then reads the adapters and the current DNS on a worker
 * thread and redraws each section when its data arrives. The DNS fields are shared by the read,
 * test, use and revert actions: each action rewrites them and then calls DibujarDns, which
 * rebuilds the DNS section from scratch. Actions that change the system block the host while they
 * run and unblock it in a finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Red;
using Bisturi.Nucleo.Sistema;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Ajustes;
using Bisturi.Pantallas.Paginas.Filas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Bisturi.Pantallas.Paginas.Red;

/// <summary>
/// Red: elegir el DNS y optimizar la placa de red.
/// </summary>
public sealed class PaginaRed : PaginaBase, IPaginaConFilas
{
    /// <summary>
    /// Shared setting-row groups; IrAFila is forwarded to them, and they launch work through this
    /// page's Lanzar.
    /// </summary>
    private readonly GruposDeFilas _grupos;

    // — DNS —
    private readonly TextBlock _dnsActual = Ui.Texto("");
    /// <summary>
    /// Holds one card per test result; it is cleared and refilled on every DibujarDns.
    /// </summary>
    private readonly StackPanel _dnsFilas = new() { Spacing = 4 };
    /// <summary>
    /// Footer panel holding the interception warning, the revert button and the note; like the
    /// rows, it is rebuilt on every draw.
    /// </summary>
    private readonly StackPanel _dnsPie = new() { Spacing = 8 };
    /// <summary>
    /// Null until the first successful read; null or empty shows the "press Probar DNS" hint
    /// instead of the servers in use.
    /// </summary>
    private IReadOnlyList<AdaptadorDns>? _actual;
    /// <summary>
    /// Decides whether the footer offers the revert button.
    /// </summary>
    private bool _hayElegido;
    /// <summary>
    /// Starts empty, so draws show only the footer until Probar stores real results.
    /// </summary>
    private IReadOnlyList<FilaPruebaDns> _filas = Array.Empty<FilaPruebaDns>();
    /// <summary>
    /// Empty when nothing is chosen; rows whose Id equals it get the "Elegido" tag and a disabled
    /// button.
    /// </summary>
    private string _elegidoId = "";

    // — la placa de red —
    private readonly StackPanel _placas = new() { Spacing = 6 };
    /// <summary>
    /// Null means not read yet and shows "reading"; an empty list means none was found or the read
    /// failed.
    /// </summary>
    private IReadOnlyList<PlacaRed>? _placasFisicas;

    public PaginaRed(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        // Must exist before its Contenedor is added below; the order of the three Add calls is the
        // on-screen order.
        _grupos = new GruposDeFilas(host, pagina, this, Lanzar);

        Cuerpo.Children.Add(ArmarDns());
        Cuerpo.Children.Add(ArmarPlacas());
        Cuerpo.Children.Add(_grupos.Contenedor);

        // Drawing here shows placeholder text until AlMostrar's reads finish.
        DibujarDns();
        DibujarPlacas();
    }

    /// <summary>Ids de la placa de red que viven en la pestaña Red.</summary>
    public static readonly string[] IdsPlacaRed =
    {
        "energia.nic-ahorro-off", "red.nic-ahorro-avanzado", "red.placa-windows-no-la-apaga",
    };

    public override void AlMostrar()
    {
        // Row groups refresh first, synchronously, before the background reads start.
        _grupos.AlMostrar();
        Lanzar(async () =>
        {
            // The card read comes before the DNS read inside one launched task, and both readers
            // catch their own errors, so a failed card read does not skip the DNS read.
            await LeerPlacas();
            await LeerDns(); // lee el DNS de hoy; la PRUEBA real la dispara el botón
        }, "PaginaRed.AlMostrar");
    }

    /// <summary>Ir a un ajuste puntual (DOH, la placa de red, el historial por pestaña).</summary>
    public bool IrAFila(string idAjuste) =>
        _grupos.IrAFila(idAjuste, () => { /* la pestaña Red no tiene su propio filtro */ });

    /// <summary>
    /// The tab takes no filter, so it always reports that the filter was not applied.
    /// </summary>
    public bool AplicarFiltro(FiltroEstado filtro) => false;

    // ——————————————————————————————————————————————— DNS

    private Expander ArmarDns()
    {
        var textos = Ui.Pila(2,
            Ui.Fuerte(Tx.T("dns.titulo", "Elegir DNS")),
            Ui.Secundario(Tx.T("dns.ayuda",
                "Probamos desde tu conexión los DNS públicos más usados (y el que usás hoy) y te mostramos cuál responde más rápido. Elegís uno y se pone en tus placas de red; se puede volver al de antes cuando quieras.")));

        var boton = Ui.BotonPrincipal("dns_probar", Tx.T("dns.probar", "Probar DNS"), () => Lanzar(Probar, "Probar DNS"));

        var contenido = Ui.Pila(10, _dnsActual, _dnsFilas, _dnsPie);
        return Ui.Id(Encabezado(textos, boton, contenido), "dns_tarjeta");
    }

    /// <summary>Expander con el encabezado —títulos + botón— en una fila propia.</summary>
    private static Expander Encabezado(UIElement textos, UIElement boton, UIElement contenido)
    {
        // Text column takes the remaining width (star); the button column is as wide as the
        // button, so the button sits on the right.
        var barra = new Grid { ColumnSpacing = 16, Padding = new Thickness(0, 10, 0, 10) };
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barra.Children.Add(textos);
        if (boton is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn((FrameworkElement)boton, 1);
        barra.Children.Add(boton);

        return new Expander { Header = barra, Content = contenido, IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }

    /// <summary>
    /// Reads the adapters' DNS and any earlier choice together on a worker thread. On failure the
    /// error is logged, the fields keep their previous values, and the redraw still runs because it
    /// sits outside the try.
    /// </summary>
    private async Task LeerDns()
    {
        var dns = Sv.Dns;
        try
        {
            var (actual, elegido) =
                await Task.Run(() => (dns.Actual(), dns.Elegido()));
            _actual = actual;
            _hayElegido = elegido is not null;
            _elegidoId = elegido?.Id ?? "";
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Leer el DNS", e);
        }
        DibujarDns();
    }

    private async Task Probar()
    {
        // The host is blocked before the try so the finally always unblocks it. If the test
        // throws, the fields stay unchanged and DibujarDns is not reached, because the exception
        // leaves the method after the finally.
        Host.Bloquear(Tx.T("dns.probandotit", "Probando DNS"));
        try
        {
            Host.ActualizarBloqueo(Tx.T("dns.probando", "Probando DNS: mide cuánto tarda cada uno en contestar desde tu conexión…"));
            var dns = Sv.Dns;
            var (filas, actual, elegido) =
                await Task.Run(() => (dns.Prueba(5, 15), dns.Actual(), dns.Elegido()));
            _filas = filas;
            _actual = actual;
            _hayElegido = elegido is not null;
            _elegidoId = elegido?.Id ?? "";
        }
        finally
        {
            Host.Desbloquear();
        }
        DibujarDns();
    }

    /// <summary>
    /// IPv4 entries come before IPv6 and empty strings are dropped; e.g. v4 {"a", ""} and v6 {"b"}
    /// give "a, b", and all-empty input gives "".
    /// </summary>
    private static string Ips(IEnumerable<string> v4, IEnumerable<string> v6) =>
        string.Join(", ", v4.Concat(v6).Where(x => x.Length > 0));

    private void DibujarDns()
    {
        // ¿Cuál se está usando hoy?
        if (_actual is { Count: > 0 })
        {
            // Each adapter becomes "Alias: ips", plus the automatic note when it uses DHCP, and
            // the adapters are joined with " · ".
            var enUso = string.Join(" · ", _actual.Select(a =>
                a.Alias + ": " + Ips(a.Ipv4, a.Ipv6) + (a.Dhcp ? " " + Tx.T("dns.auto", "(automático, del router)") : "")));
            _dnsActual.Text = Tx.T("dns.hoy", "Hoy usás: {0}", enUso);
        }
        else
        {
            _dnsActual.Text = Tx.T("dns.sinprobar",
                "Tocá \"Probar DNS\": tarda unos 15 segundos y no cambia nada hasta que elijas uno.");
        }

        // Both panels are cleared before the early return, so stale rows never survive a redraw
        // with no results.
        _dnsFilas.Children.Clear();
        _dnsPie.Children.Clear();
        if (_filas.Count == 0)
        {
            DibujarPieDns();
            return;
        }

        // el más rápido marca la escala de las barras
        var mejor = _filas.Where(f => f.MedianaMs is not null).Select(f => f.MedianaMs!.Value).DefaultIfEmpty(1).Max();
        // Keeps the bar Maximum positive when every median is 0.
        if (mejor <= 0) mejor = 1;

        foreach (var f in _filas)
            _dnsFilas.Children.Add(FilaDns(f, mejor));

        // Si al menos cinco contestan en menos de 8 ms — más rápido de lo que se puede contestar DNS
        // desde afuera — hay un interceptor (el router o un firewall) antes que todos.
        // Avisarlo evita que el usuario "elija" un DNS que igual no se está usando.
        var rapidos = _filas.Where(f => f.MedianaMs is not null and < 8).ToList();
        if (rapidos.Count >= 5 && rapidos.All(f => f.MedianaMs < 8))
        {
            _dnsPie.Children.Add(Ui.Aviso("",
                Tx.T("dns.interceptado",
                    "Ojo: todos contestan en muy pocos milisegundos, más rápido de lo que se puede llegar a esos servidores. Tu router o firewall parece responder las consultas DNS por su cuenta: en ese caso elegir un DNS acá no cambia nada (lo decide tu red)."),
                Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning));
        }

        // The footer always goes last, below any warning.
        DibujarPieDns();
    }

    private void DibujarPieDns()
    {
        // Si estamos usando uno de los que Bisturí puso o eligió, ofrecer volver al de antes.
        if (_hayElegido)
        {
            var btn = Ui.Boton("dns_volver", Tx.T("dns.volver", "Volver al DNS de antes"),
                () => Lanzar(VolverAlDeAntes, "Volver al DNS de antes"));
            btn.IsEnabled = Sv.Estado.EsAdmin; // cambiar el DNS toca la placa: necesita admin
            _dnsPie.Children.Add(btn);
        }
        _dnsPie.Children.Add(Ui.Secundario(Tx.T("dns.nota",
            "Más rápido no siempre es mejor: los que bloquean malware o publicidad tardan apenas más y te protegen. Las pruebas cambian según la hora y tu conexión.")));
    }

    /// <summary>
    /// Una fila de la prueba: el nombre con sus etiquetas, cuánto tardó con una barra a la escala
    /// de <paramref name="mejor"/> y el botón para usarlo (sólo los del catálogo se pueden elegir).
    /// </summary>
    private UIElement FilaDns(FilaPruebaDns f, double mejor)
    {
        var nombre = Ui.Hilera(8, Ui.Fuerte(f.Nombre));
        // Several tags can appear together, e.g. a row that is both the fastest and today's
        // server.
        if (f.EsMejor) nombre.Children.Add(Etiqueta(Tx.T("dns.mejor", "El más rápido")));
        if (f.EsActual) nombre.Children.Add(Etiqueta(Tx.T("dns.actual", "El de hoy")));
        if (f.EsProveedor && f.Id == _elegidoId) nombre.Children.Add(Etiqueta(Tx.T("dns.elegido", "Elegido")));
        var textos = Ui.Pila(2, nombre, Ui.Secundario(Ips(f.Ipv4, f.Ipv6)));
        textos.VerticalAlignment = VerticalAlignment.Center;

        // The median is rounded to whole milliseconds; a row with no median shows "No contestó".
        var tiempo = Ui.Secundario(f.MedianaMs is double ms
            ? Tx.T("dns.ms", "{0} ms", Math.Round(ms))
            : Tx.T("dns.nocontesta", "No contestó"));
        // Maximum is the shared scale from DibujarDns, so the bar lengths are comparable across
        // rows.
        var barra = new ProgressBar { Minimum = 0, Maximum = mejor, Value = f.MedianaMs ?? 0, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        var medida = Ui.Hilera(8, barra, tiempo);
        medida.VerticalAlignment = VerticalAlignment.Center;

        // The lambda captures this row's f, so each button chooses its own server.
        var usar = Ui.Boton("dns_usar_" + f.Id, Tx.T("dns.usar", "Usar este"), () => Lanzar(() => Usar(f), "Usar DNS"));
        usar.VerticalAlignment = VerticalAlignment.Center;
        // A row that did not answer, the one already chosen, and the current server that is not in
        // the catalogue cannot be picked.
        usar.IsEnabled = f.EsProveedor && f.Ok && f.Id != _elegidoId;

        // Three columns: the texts stretch, and the timing and the button take only the width they
        // need.
        var fila = new Grid { ColumnSpacing = 16 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.Children.Add(textos);
        Grid.SetColumn(medida, 1);
        fila.Children.Add(medida);
        Grid.SetColumn(usar, 2);
        fila.Children.Add(usar);
        return Ui.Id(Ui.Tarjeta(fila), "dns_fila_" + f.Id);
    }

    private static Border Etiqueta(string texto) => new()
    {
        Style = Ui.Estilo("InsigniaAcento"),
        Child = new TextBlock { Text = texto, Style = Ui.Estilo("TextoInsigniaAcento") },
    };

    /// <summary>Usar ese DNS: admin + confirmar + bloqueo + aviso del resultado, como en Conexión.</summary>
    private async Task Usar(FilaPruebaDns f)
    {
        // Returns without any change if admin is not obtained or the user cancels the
        // confirmation.
        if (!await AyudasDePagina.RequiereAdmin(this, Host)) return;

        if (!await Dialogos.Confirmar(this, Tx.T("dns.confirmar", "¿Usar {0}?", f.Nombre),
                Tx.T("dns.confirmarmsj",
                    "Se pone en tus placas de red conectadas: {0}. Antes se guarda cómo estaba cada una, para poder volver con \"Volver al DNS de antes\" o desde Historial.",
                    Ips(f.Ipv4, f.Ipv6)),
                Tx.T("dns.usar", "Usar este")))
            return;

        Host.Bloquear(Tx.T("dns.cambiando", "Cambiando el DNS…"));
        bool internet;
        ResultadoDns res;
        try
        {
            var dns = Sv.Dns;
            // The change runs on a worker thread. The fields are updated from its result before
            // the internet check, and the chosen id falls back to the row's id when the result has
            // no provider.
            res = await Task.Run(() => dns.Elegir(f.Id));
            _actual = res.Adaptadores;
            _hayElegido = true;
            _elegidoId = res.Proveedor?.Id ?? f.Id;

            Host.ActualizarBloqueo(Tx.T("dns.comprobando", "Comprobando que haya internet con el DNS nuevo…"));
            // If Elegir or this check throws, the finally still unblocks the host but the redraw
            // and the notices are skipped.
            internet = await ComprobarInternet.Hay(intentos: 4);
        }
        finally
        {
            Host.Desbloquear();
        }

        DibujarDns();
        // The notices come after unblocking. Without internet the user may revert, which goes
        // through VolverAlDeAntes and asks for admin again.
        if (internet)
            Host.AvisoBreve(Tx.T("dns.listo", "Listo: ahora usás {0}.", res.Proveedor?.Nombre ?? f.Nombre));
        else if (await Dialogos.Confirmar(this,
                     Tx.T("dns.sininternet.titulo", "No se pudo comprobar internet"),
                     Tx.T("dns.sininternet",
                         "Con {0} no se pudo resolver ningún sitio de prueba. Puede ser una falla pasajera de tu conexión o que ese DNS no ande en tu red. ¿Querés volver al DNS de antes?",
                         res.Proveedor?.Nombre ?? f.Nombre),
                     Tx.T("dns.volver", "Volver al DNS de antes"), Tx.T("dns.dejar", "Dejarlo así")))
        {
            await VolverAlDeAntes();
        }
    }

    /// <summary>
    /// Clears the stored choice whatever the internet result is; a failed check only changes the
    /// notice from brief to warning.
    /// </summary>
    private async Task VolverAlDeAntes()
    {
        if (!await AyudasDePagina.RequiereAdmin(this, Host)) return;

        Host.Bloquear(Tx.T("dns.volviendo", "Volviendo al DNS de antes…"));
        bool internet;
        try
        {
            var dns = Sv.Dns;
            // The revert runs on a worker thread, and the adapters it returns become the servers
            // shown as in use.
            var res = await Task.Run(() => dns.VolverAutomatico());
            _actual = res.Adaptadores;
            _hayElegido = false;
            _elegidoId = "";
            internet = await ComprobarInternet.Hay(intentos: 4);
        }
        finally
        {
            Host.Desbloquear();
        }
        DibujarDns();
        if (internet) Host.AvisoBreve(Tx.T("dns.vuelto", "Listo: el DNS quedó como estaba antes."));
        else Host.AvisoAdvertencia(Tx.T("dns.vueltosin", "El DNS quedó como estaba antes, pero no se pudo comprobar internet: revisá tu conexión."));
    }

    // ——————————————————————————————————————————————— la placa de red

    /// <summary>La sección "Tu placa de red": el botón que la optimiza y debajo las placas físicas y su estado.</summary>
    private Expander ArmarPlacas()
    {
        var textos = Ui.Pila(2,
            Ui.Fuerte(Tx.T("placa.titulo", "Tu placa de red")),
            Ui.Secundario(Tx.T("placa.ayuda",
                "Deja la placa limpia y rápida: sin ahorro de energía, sin que Windows la apague y sin los protocolos de descubrimiento que no se usan en casa. Se prepara para que lo revises y se deshace como todo.")));

        var boton = Ui.BotonPrincipal("placa_optimizar", Tx.T("placa.optimizar", "Optimizar la placa de red"),
            () => Lanzar(Optimizar, "Optimizar la placa de red"));

        return Ui.Id(Encabezado(textos, boton, _placas), "placa_tarjeta");
    }

    /// <summary>Prepara los ajustes de placa del catálogo que sean aplicables (admin pedido adentro).</summary>
    private async Task Optimizar()
    {
        // Ids that the state has no view for are dropped. The list may end up empty, and Preparar
        // then gets textoNada to show.
        var items = IdsPlacaRed.Select(id => Sv.Estado.Vista(id))
            .Where(v => v is not null)
            .Select(v => v!)
            .ToList();
        await GruposDeAjustes.Preparar(this, Host, items, encender: true,
            textoNada: Tx.T("placa.nada", "Tu placa de red ya está optimizada (o no tiene estos ajustes)."));
    }

    /// <summary>Lee —sin elevar— las placas de red físicas: las virtuales quedan afuera.</summary>
    private async Task LeerPlacas()
    {
        var sistema = Sv.Sesion.Sistema;
        try
        {
            // Read on a worker thread. A failure stores an empty list, so the section shows "none
            // found" instead of staying on "reading".
            _placasFisicas = await Task.Run(() => sistema.Adaptadores.PlacasFisicas());
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ErroresApp.Registrar(Sv.Sesion.Rutas, "Leer las placas de red", e);
            _placasFisicas = Array.Empty<PlacaRed>();
        }
        DibujarPlacas();
    }

    private void DibujarPlacas()
    {
        // Cleared first so each call replaces the previous list; with nothing read yet it shows
        // only the reading text.
        _placas.Children.Clear();
        if (_placasFisicas is null)
        {
            _placas.Children.Add(Ui.Secundario(Tx.T("placa.leyendo", "Leyendo tus placas de red…")));
            return;
        }
        if (_placasFisicas.Count == 0)
        {
            _placas.Children.Add(Ui.Secundario(Tx.T("placa.ninguna", "No se encontró ninguna placa de red física.")));
            return;
        }

        foreach (var p in _placasFisicas)
        {
            var fila = new Filas.PanelEnvuelto { EspacioH = 6, EspacioV = 4,
                Margin = new Thickness(0, 0, 0, 6) };
            // The description is preferred and the name is the fallback; the name is also shown as
            // its own chip.
            var nombre = Ui.Fuerte(p.Descripcion.Length > 0 ? p.Descripcion : p.Nombre);
            nombre.VerticalAlignment = VerticalAlignment.Center;
            nombre.Margin = new Thickness(0, 0, 4, 0);
            fila.Children.Add(nombre);
            // A connected card gets an "Ok" chip with its speed; a disconnected one gets a soft
            // chip.
            fila.Children.Add(p.Conectada
                ? Filas.Etiquetas.Chip(Tx.T("placa.conectada", "Conectada · {0}", p.Velocidad), "Ok")
                : Filas.Etiquetas.Chip(Tx.T("placa.desconectada", "Desconectada"), "Suave"));
            fila.Children.Add(Filas.Etiquetas.Chip(p.Nombre, "Suave"));
            // The driver chip is added only when the driver text is not empty.
            if (p.Driver.Length > 0)
                fila.Children.Add(Filas.Etiquetas.Chip(Tx.T("placa.driver", "Driver {0}", p.Driver), "Suave"));
            _placas.Children.Add(fila);
        }
    }

}
