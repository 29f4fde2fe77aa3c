/*
 * Builds the PRO license page, rebuilding all of its content from scratch in Armar. This happens
 * once in the constructor, on every show and on each license-change event. Armar reads the current
 * PRO flag and license, then chooses between an active-license block (status card, warnings,
 * renew/replace/account buttons) and a free-tier block (buy or renew, activate, account). After
 * either block it appends the feature list, the free-versus-PRO grid from Comparacion and a
 * closing credit line. Every button routes its work through Lanzar with a label and calls into
 * ProUi.
 */
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Licencia;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Pro;

/// <summary>Página de Bisturí PRO: activar, comprar y renovar la licencia,
/// lo que incluye, gratis vs PRO, y créditos.</summary>
public sealed class PaginaPro : PaginaBase
{
    /// <summary>
    /// This is the single container that Armar clears and refills. It is added to Cuerpo only once,
    /// so rebuilding never touches the base layout.
    /// </summary>
    private readonly StackPanel _contenido = new StackPanel { Spacing = 12 };

    public PaginaPro(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        Cuerpo.Children.Add(_contenido);
        Armar();
        // The subscription lasts for the page's lifetime. Each license change triggers a rebuild,
        // routed through Ui.EnPantalla with this page.
        ProUi.LicenciaCambio += () => Ui.EnPantalla(this, Armar);
    }

    /// <summary>
    /// Rebuilding on every show makes the page reflect whatever Sv holds now, even if no change
    /// event was raised.
    /// </summary>
    public override void AlMostrar() => Armar();

    private void Armar()
    {
        // Clearing first means repeated calls replace the content rather than append to it.
        _contenido.Children.Clear();
        bool pro = Sv.Estado.ProActivo;
        LicenciaApp lic = Sv.Licencia.Actual;

        if (pro)
        {
            // An empty expiry text means nothing about expiry is shown. It controls both the " · "
            // suffix below and whether a Renovar button is added.
            string venc = lic.TextoVencimiento(new TextoApp(Tx.T));
            bool porVencer = lic.PorVencer;
            string detalle = Tx.T("pro.licenciado", "Licenciado a {0}", lic.Nombre) +
                             (venc.Length > 0 ? " · " + venc : "");
            string titulo = Tx.T("pro.activo", "Bisturí PRO activo");
            string hero = Tx.T("pro.hero.activo", "Tenés todo desbloqueado. Gracias por apoyar Bisturí.") + " " + detalle;
            // A license near expiry shows a non-dismissable warning bar instead of the gold card,
            // with the same title and text.
            _contenido.Children.Add(porVencer
                ? Ui.Aviso(titulo, hero, InfoBarSeverity.Warning, cerrable: false)
                : ProUi.TarjetaDorada(titulo, hero));
            // An empty AvisoMovida and a false HayQueRevisar add nothing. Each case adds its own
            // warning bar, so both can appear together.
            string aviso = lic.AvisoMovida(new TextoApp(Tx.T));
            if (aviso.Length > 0) _contenido.Children.Add(Ui.Aviso("", aviso, InfoBarSeverity.Warning, cerrable: false));
            if (lic.HayQueRevisar)
                _contenido.Children.Add(Ui.Aviso("", Tx.T("lic.revisar", "Conectate a internet para que Bisturí revise tu licencia (te quedan {0} días).", lic.DiasDeGracia), InfoBarSeverity.Warning, cerrable: false));
            var acciones = Ui.Hilera(8);
            if (venc.Length > 0) acciones.Children.Add(Ui.BotonPro("pro_renovar2", Tx.T("lic.renovar", "Renovar"), () => Lanzar(() => ProUi.Renovar(this, Host), "PRO: renovar")));
            acciones.Children.Add(Ui.Boton("pro_cambiar", Tx.T("lic.cambiar", "Pegar otra licencia"), () => Lanzar(() => ProUi.ActivarLicencia(this, Host), "PRO: pegar otra licencia")));
            acciones.Children.Add(Ui.Boton("pro_cuenta", Tx.T("pro.micuenta", "Mi cuenta / mover a otra PC"), () => Lanzar(() => ProUi.MiCuenta(this, Host), "PRO: mi cuenta")));
            _contenido.Children.Add(acciones);
        }
        else
        {
            _contenido.Children.Add(ProUi.TarjetaDorada(
                Tx.T("pro.banner.titulo", "Estás usando Bisturí Gratis"),
                Tx.T("pro.hero.sub", "Con PRO tenés todo el poder de Bisturí, sin límites: más rendimiento, más privacidad y un Windows limpio de verdad.")));
            // The empty code, "sin-licencia" and "sin-modulo" are the free states with nothing to
            // report. Any other code, such as "vencida", shows the license text as an error bar.
            if (lic.Codigo.Length > 0 && lic.Codigo != "sin-licencia" && lic.Codigo != "sin-modulo")
                _contenido.Children.Add(Ui.Aviso("", lic.Texto(new TextoApp(Tx.T)), InfoBarSeverity.Error, cerrable: false));
            var acciones = Ui.Hilera(8);
            // An expired license gets Renovar in place of Comprar, while every other free state
            // offers purchase.
            if (lic.Codigo == "vencida")
                acciones.Children.Add(Ui.BotonPro("pro_renovar", Tx.T("lic.renovar", "Renovar"), () => Lanzar(() => ProUi.Renovar(this, Host), "PRO: renovar")));
            else
                acciones.Children.Add(Ui.BotonPro("pro_comprar", Tx.T("pro.comprar", "Comprar Bisturí PRO"), () => Lanzar(() => ProUi.Comprar(this, Host), "PRO: comprar")));
            acciones.Children.Add(Ui.Boton("pro_activar", Tx.T("pro.yacompre", "Ya lo compré: activar"), () => Lanzar(() => ProUi.ActivarLicencia(this, Host), "PRO: activar")));
            acciones.Children.Add(Ui.Boton("pro_cuenta", Tx.T("pro.micuenta", "Mi cuenta / mover a otra PC"), () => Lanzar(() => ProUi.MiCuenta(this, Host), "PRO: mi cuenta")));
            _contenido.Children.Add(acciones);
            _contenido.Children.Add(Ui.Secundario(Tx.T("pro.unapc", "Cada licencia sirve para una sola computadora. Para pasarla a otra PC, usá \"Mi cuenta\".")));
        }

        // From here on the content is the same for PRO and free users. The count in the heading
        // comes from ProUi.CantidadPro.
        _contenido.Children.Add(Ui.Subtitulo(Tx.T("pro.incluye", "Qué incluye Bisturí PRO ({0} ajustes más que la versión gratis)", ProUi.CantidadPro(Host))));
        var que = new StackPanel { Spacing = 4 };
        (int icono, string t, string d)[] items =
        {
            (0xE945, Tx.T("pro.f.rend", "Rendimiento completo"), Tx.T("pro.f.rendd", "Lo que de verdad se nota en energía, juegos y disco, medido o documentado.")),
            (0xE72E, Tx.T("pro.f.priv", "Privacidad máxima"), Tx.T("pro.f.privd", "Todo lo opcional de telemetría, privacidad, publicidad e IA, y el perfil \"Privacidad máxima\".")),
            (0xE74D, Tx.T("pro.f.debloat", "Debloat completo"), Tx.T("pro.f.debloatd", "Los niveles Recomendado y Muy fuerte: Xbox, Widgets, OneDrive y hasta Edge.")),
            (0xE9F5, Tx.T("pro.f.serv", "Sistema, red y Windows Update"), Tx.T("pro.f.servd", "Apagá lo que no usás, cerrá puertas viejas y decidí cuándo se actualiza Windows.")),
            (0xE7BA, Tx.T("pro.f.experto", "Lo que tiene riesgo"), Tx.T("pro.f.expertod", "Apagar la Integridad de memoria o Defender en tiempo real, y más, con todas sus advertencias.")),
            (0xE777, Tx.T("pro.f.fabrica", "Fábrica y vigilancia"), Tx.T("pro.f.fabricad", "Dejá Windows como recién instalado y enterate si una actualización deshace algo.")),
        };
        // Each tuple becomes one row, with its glyph styled as IconoPro.
        foreach (var it in items)
            que.Children.Add(Ui.Fila(it.t, it.d, null, it.icono, "IconoPro"));
        _contenido.Children.Add(que);

        _contenido.Children.Add(Ui.Subtitulo(Tx.T("pro.comparar", "Gratis y PRO")));
        _contenido.Children.Add(Ui.Tarjeta(Comparacion()));
        // Free users get a second purchase button below the comparison, registered under
        // pro_comprar2 so it stays distinct from pro_comprar above.
        if (!pro)
        {
            var compra = Ui.BotonPro("pro_comprar2", Tx.T("pro.comprar", "Comprar Bisturí PRO"), () => Lanzar(() => ProUi.Comprar(this, Host), "PRO: comprar"));
            compra.HorizontalAlignment = HorizontalAlignment.Left;
            _contenido.Children.Add(compra);
        }
        _contenido.Children.Add(Ui.Secundario(Tx.T("autor.credito", "Diseñado y desarrollado por {0}", "Martín Ferreyra Soler")));
    }

    /// <summary>Cuadro comparativo: una marca donde cada uno incluye cada función.</summary>
    private Grid Comparacion()
    {
        // Column 0 stretches to fit the feature text. Columns 1 and 2 are fixed at 90 for the free
        // and PRO marks.
        var g = new Grid { RowSpacing = 10, ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        (string fn, bool pro)[] filas =
        {
            (Tx.T("pro.c.priv", "Privacidad segura (telemetría, publicidad, búsqueda, IA)"), true),
            (Tx.T("pro.c.interfaz", "Windows a tu gusto (barra, Inicio, Explorador…)"), true),
            (Tx.T("pro.c.tranqui", "Debloat Tranqui"), true),
            (Tx.T("pro.c.dns", "Elegir DNS, salud del sistema, qué ocupa tu disco, instalar programas"), true),
            (Tx.T("pro.c.deshacer", "Deshacer todo, siempre"), true),
            (Tx.T("pro.c.rend", "Rendimiento completo"), false),
            (Tx.T("pro.c.privmax", "Privacidad máxima"), false),
            (Tx.T("pro.c.debloat", "Debloat Recomendado y Muy fuerte (Edge y OneDrive)"), false),
            (Tx.T("pro.c.serv", "Sistema, red y Windows Update"), false),
            (Tx.T("pro.c.experto", "Lo que tiene riesgo, volver a fábrica y vigilancia"), false),
        };
        // Row 0 is the header row: the free label goes in column 1 and the PRO badge in column 2,
        // leaving column 0 empty.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var tg = Ui.Fuerte(Tx.T("pro.c.gratis", "Gratis"));
        tg.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(tg, 1);
        g.Children.Add(tg);
        var tp = ProUi.Insignia(Host, "PRO");
        tp.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(tp, 2);
        g.Children.Add(tp);
        int fila = 0;
        foreach (var (fn, pro) in filas)
        {
            // Incrementing before use puts the first feature in row 1. Each pass adds exactly one
            // RowDefinition, so ten entries give rows 0 through 10.
            fila++;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tf = Ui.Texto(fn);
            Grid.SetRow(tf, fila);
            g.Children.Add(tf);
            // The free column follows the tuple's flag. The PRO column always gets a mark, since
            // every listed function is included there.
            MarcaEn(g, pro, 1, fila);
            MarcaEn(g, true, 2, fila);
        }
        return g;
    }

    private static void MarcaEn(Grid g, bool si, int columna, int fila)
    {
        // A true flag gets an icon and a false one gets a secondary dash. Only marks in column 2
        // take the IconoPro style.
        FrameworkElement m = si ? Ui.Icono(0xE73E, 15) : Ui.Secundario("—");
        if (si && columna == 2) m.Style = Ui.Estilo("IconoPro");
        m.HorizontalAlignment = HorizontalAlignment.Center;
        m.VerticalAlignment = VerticalAlignment.Center;
        // Both row and column are set explicitly; without SetRow every mark would land in row 0 on
        // top of the headers.
        Grid.SetColumn(m, columna);
        Grid.SetRow(m, fila);
        g.Children.Add(m);
    }
}
