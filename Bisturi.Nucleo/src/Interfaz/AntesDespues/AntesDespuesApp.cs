using System.Text.Json.Nodes;
using Bisturi.Nucleo.Herramientas;
using Bisturi.Nucleo.Interfaz.Asistente;

namespace Bisturi.Nucleo.Interfaz.AntesDespues;

/// <summary>
/// Holds the before/after measurement in the config under "medicion" and turns it into rows, a
/// summary card and a shareable image path; every save raises Cambio.
/// </summary>
public sealed class AntesDespuesApp
{
    private Textos _textos;
    private ConfigApp _config;
    private Func<ArranqueMedido> _arranqueActual;

    /// <summary>
    /// Reset on each new plan and set on the first Tarjeta call, so the boot check runs once per
    /// session.
    /// </summary>
    private bool _arranqueRevisado; 

    /// <summary>
    /// 50 MiB = 52,428,800 bytes; smaller free-space differences count as "igual", since free space
    /// drifts on its own.
    /// </summary>
    private const double CincuentaMb = 50 * 1048576;

    public AntesDespuesApp(Textos textos, ConfigApp config, Func<ArranqueMedido> arranqueActual = null)
    {
        _textos = textos;
        _config = config;
        _arranqueActual = arranqueActual;
    }
    //"Cambio" avisa cada vez que se guarda o se oculta la medición
    public event Action Cambio;

    private string T(string clave, string porDefecto, params object[] v) => _textos.T(clave, porDefecto, v);

    private sealed record Metrica(string Clave, bool Baja, string Etiqueta);

    /// <summary>
    /// Baja marks metrics where a lower value is an improvement; free space is the only one where
    /// higher is better.
    /// </summary>
    private IReadOnlyList<Metrica> Metricas() =>
    [
        new("Procesos", true, T("ad.m.procesos", "Procesos en marcha")),
        new("ServiciosAuto", true, T("ad.m.servicios", "Servicios que arrancan con Windows")),
        new("Apps", true, T("ad.m.apps", "Apps de Windows instaladas")),
        new("LibreBytes", false, T("ad.m.libre", "Espacio libre en el disco")),
        new("Arranque", true, T("ad.m.arranque", "Tiempo de arranque"))
    ];

    //El tiempo de arranque no era una cantidad de cosas sino una demora, y escribirlo como "47038" no le decía nada a nadie
    public static string SegundosArranque(double ms)
    {
        // 4,200 ms shows one decimal, as "4.2 s" in the current culture; 47,038 ms shows none, as
        // "47 s".
        double s = ms / 1000.0;
        return s < 10 ? $"{s:N1} s" : $"{s:N0} s";
    }

    /// <summary>
    /// Returns null when antes is zero or negative, so there is no division by zero. For example 80
    /// → 60 gives -25, and 3 → 2 gives -33 after rounding away from zero.
    /// </summary>
    public static int? PorcentajeCambio(double antes, double despues)
        => antes <= 0 ? null : (int)Math.Round(100.0 * (despues - antes) / antes, MidpointRounding.AwayFromZero);

    //GetRawText dejaba un "81880686" pelado cuando "LibreBytes" llegaba escalar en vez de como {"Valor":...}
    private static double? Numero(JsonNode n)
        => n is null || !double.TryParse(n.ComoTexto(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? null : v;

    //Una fila por medición que exista en las DOS, y la vista sólo recorre esta lista
    public IReadOnlyList<FilaAntesDespues> Filas(JsonNode medicion)
    {
        var filas = new List<FilaAntesDespues>();
        // A null measurement gives an empty list, so HayAntesDespues is false and Tarjeta hides
        // the card.
        if (medicion is null)
            return filas;

        JsonNode antes = medicion.Nodo("antes");
        JsonNode despues = medicion.Nodo("despues");

        foreach (var m in Metricas())
        {
            double? a, d;
            // Boot time is read from its own nodes and not from antes/despues, because it is
            // measured separately and can arrive after a later reboot.
            if (m.Clave == "Arranque")
            {
                a = Numero(medicion.Nodo("arranqueAntes")?.Nodo("UltimoMs"));
                d = Numero(medicion.Nodo("arranqueDespues")?.Nodo("UltimoMs"));
            }
            else
            {
                a = Numero(antes.Nodo(m.Clave));
                d = Numero(despues.Nodo(m.Clave));
            }

            // A metric missing on either side is skipped instead of being shown as zero.
            if (a is null || d is null || a < 0 || d < 0)
                continue;

            // A boot time of 0 is not a real measurement, so it is skipped even though 0 is
            // allowed for counts.
            if (m.Clave == "Arranque" && (a <= 0 || d <= 0))
                continue;

            bool igual = m.Clave == "LibreBytes" ? Math.Abs(d.Value - a.Value) < CincuentaMb : d == a;
            int? porc = igual ? 0 : PorcentajeCambio(a.Value, d.Value);

            // Null means neutral, so an equal value is never shown as a gain or a loss.
            bool? mejora = igual || porc == 0 ? null : (m.Baja ? d < a : d > a);
            // The percentage is written in the invariant culture and with an explicit "+", so -12
            // shows as "-12 %" and 12 as "+12 %".
            string cambio = igual ? T("ad.igual", "igual") : porc is null ? "" : porc == 0 ? T("ad.igual", "igual")
                : porc > 0 ? "+" + porc.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %"
                : porc.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
            //Se muestran en la escala del número escribirlo pelado deja 52166070272 sobre algo que en el mismo renglón dice GB y MB
            (string qAntes, string qDespues) = m.Clave switch
            {
                "LibreBytes" => (FormatoApp.Tamano((long)a), FormatoApp.Tamano((long)d)),
                "Arranque" => (SegundosArranque(a.Value), SegundosArranque(d.Value)),
                _ => (((long)a.Value).ToString(System.Globalization.CultureInfo.InvariantCulture), ((long)d.Value).ToString(System.Globalization.CultureInfo.InvariantCulture))
            };

            filas.Add(new FilaAntesDespues(m.Clave, m.Etiqueta, a.Value, d.Value, qAntes, qDespues, porc, cambio, mejora));
        }
        return filas;
    }

    public bool HayAntesDespues(JsonNode medicion) => Filas(medicion).Count > 0;

    //Lo que va dentro de "antes"/"despues": los números del diagnóstico con la fecha ISO como el resto del registro
    private static JsonObject Plana(MedicionRaw raw)
    {
        var o = new JsonObject();
        // Null fields are left out instead of being written as null, so Filas later skips them.
        void Poner(string k, long? v) { if (v is not null) o[k] = v.Value; }
        if (raw is not null)
        {
            Poner("Apps", raw.Apps);
            Poner("ServiciosAuto", raw.ServiciosAuto);
            Poner("Tareas", raw.Tareas);
            Poner("LibreBytes", raw.LibreBytes);
            Poner("Procesos", raw.Procesos);
            if (!string.IsNullOrEmpty(raw.Fecha))
                o["Fecha"] = raw.Fecha;
        }
        return o;
    }

    public static JsonObject ArranquePlano(ArranqueMedido a)
    {
        // Returns null without a boot measurement, so "arranqueAntes" stays null and the boot row
        // does not appear.
        if (a is null) return null;
        var o = new JsonObject { ["UltimoMs"] = a.UltimoMs };
        if (a.PromedioMs is long p) o["PromedioMs"] = p;
        if (!string.IsNullOrEmpty(a.Fecha)) o["Fecha"] = a.Fecha;
        return o;
    }

    //Una fecha rara de un registro viejo devuelve null en vez de cortar la tarjeta entera
    private static DateTime? FechaSegura(JsonNode valor)
    {
        string texto = valor is null ? null : valor.ComoTexto();
        return !string.IsNullOrEmpty(texto) && DateTime.TryParse(texto, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime fecha) ? fecha : null;
    }

    private static DateTime? FechaSegura(string valor)
        => string.IsNullOrEmpty(valor) || !DateTime.TryParse(valor, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime fecha) ? null : fecha;

    public JsonObject MedicionGuardable(MedicionRaw antes, MedicionRaw despues, JsonObject arranqueAntes,
        DateTime? fecha = null)
    {
        var m = new JsonObject { ["antes"] = Plana(antes), ["despues"] = Plana(despues) };
        // Round-trip "o" format, so FechaSegura reads it back with its kind and it can be compared
        // with the boot date.
        m["fecha"] = (fecha ?? DateTime.Now).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        m["arranqueAntes"] = arranqueAntes;
        // Starts empty and is only filled in by ActualizarArranque after a later reboot.
        m["arranqueDespues"] = null;
        m["oculto"] = false;
        // Nothing is returned when no metric has both sides, so an empty measurement is never
        // saved.
        return HayAntesDespues(m) ? m : null;
    }

    //Completa el arranque de después en una copia de la medición, sin pisar lo que ya había.
    //Devuelve null si no hay nada que cambiar: no hubo un arranque posterior a la medición o ya estaba completo.
    public static JsonObject ActualizarArranque(JsonNode medicion, ArranqueMedido arranque)
    {
        if (medicion is not JsonObject m || arranque is null)
            return null;
        if (m.Nodo("arranqueDespues") is not null)
            return null; //los números de DESPUÉS no cambian nunca: son una foto
        DateTime? arrancó = FechaSegura(arranque.Fecha);
        DateTime? medidoAntes = FechaSegura(m.Nodo("fecha"));
        // The boot has to be later than the measurement; a boot from before the plan would compare
        // the state before with itself.
        if (arrancó is null || medidoAntes is null || arrancó <= medidoAntes)
            return null;

        // Works on a copy so the node already held in the config does not change until Poner is
        // called.
        var actualizada = (JsonObject)m.DeepClone();

        //Un primer arranque que tarda más de 1,5 veces lo de antes suele ser Windows terminando su propio trabajo
        //(por ejemplo el antivirus), no un efecto del plan, así que el número de hoy no se muestra todavía:
        //se deja anotado y se vuelve a mirar en el próximo arranque.
        double? antesMs = Numero(m.Nodo("arranqueAntes")?.Nodo("UltimoMs"));
        double ahoraMs = arranque.UltimoMs;
        // For example, with 40,000 ms before, any boot over 60,000 ms is put off once.
        if (antesMs is > 0 && ahoraMs > 1.5 * antesMs.Value)
        {
            DateTime? yaMirado = FechaSegura(m.Nodo("arranqueEsperando"));
            if (yaMirado is null)
            {
                // The first slow boot is only noted. Only a different later boot is accepted,
                // whatever its time.
                actualizada["arranqueEsperando"] = arrancó.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                return actualizada;
            }
            // The same boot seen again in another session changes nothing and keeps waiting.
            if (yaMirado == arrancó)
                return null;
        }
        actualizada["arranqueDespues"] = ArranquePlano(arranque);
        return actualizada;
    }

    public string FechaCorta(JsonNode medicion)
    {
        DateTime? fecha = FechaSegura(medicion.Nodo("fecha"));
        return fecha is null ? "" : fecha.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    private ArranqueMedido ArranqueHoy()
    {
        // Only these read errors are swallowed; any other exception from the delegate propagates.
        try { return _arranqueActual?.Invoke(); }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Se llama apenas el plan terminó: ahí se tienen los dos lados de cada métrica y recién ahí hay algo que guardar.</summary>
    public bool GuardarPlan(MedicionRaw antes, MedicionRaw despues)
    {
        JsonObject m = MedicionGuardable(antes, despues, ArranquePlano(ArranqueHoy()));
        if (m is null)
            return false;

        _config.Poner("medicion", m);
        // A new plan needs its own boot check even within the same session.
        _arranqueRevisado = false;

        _config.Guardar();
        Cambio?.Invoke();
        return true;
    }

    /// <summary>Marca la medición como oculta y la guarda de una vez.</summary>
    public void Ocultar()
    {
        if (Medicion is not JsonObject m)
            return;
        var c = (JsonObject)m.DeepClone();
        c["oculto"] = true;
        _config.Poner("medicion", c);
        _config.Guardar();
        Cambio?.Invoke();
    }

    public JsonNode Medicion => _config.Datos.Nodo("medicion");

    /// <summary>Lo que la vista de siempre decide en su armado.</summary>
    public TarjetaAntesDespues Tarjeta()
    {
        JsonNode m = Medicion;
        // A missing "oculto" counts as visible.
        if (m is null || JsonExtensiones.Bool(m, "oculto", false))
            return null;

        //Al abrirse se revisa UNA VEZ si hubo un arranque nuevo desde que se aplicó el plan; el resultado queda en la
        //medición y no vuelve a pasar en la misma sesión, así que la tarjeta no anda repintándose con arranques nuevos
        if (!_arranqueRevisado)
        {
            _arranqueRevisado = true;
            JsonObject actualizada = ActualizarArranque(m, ArranqueHoy());
            if (actualizada is not null)
            {
                _config.Poner("medicion", actualizada);
                m = actualizada;
                _config.Guardar();
            }
        }
        // Rows are rebuilt after the boot update so a newly recorded boot time shows on this same
        // card.
        var filas = Filas(m);
        if (filas.Count == 0)
            return null;

        string fecha = FechaCorta(m);
        bool mejoro = filas.Any(f => f.Mejora == true);
        string sub = mejoro
            ? T("ad.sub", "Así estaba tu PC antes de tu plan y cómo quedó con el plan que aplicaste el {0}.", fecha)
            : T("ad.subigual", "Tu plan se aplicó el {0}: casi no cambió nada que se pueda contar, tu Windows ya estaba bastante limpio.", fecha);

        //Hay arranque de antes pero todavía no el de después: la tarjeta aclara que espera el próximo reinicio
        bool arranqueEspera = m.Nodo("arranqueAntes") is not null && m.Nodo("arranqueDespues") is null;

        return new TarjetaAntesDespues(filas, T("ad.titulo", "Tu Windows, antes y después"), sub, mejoro, arranqueEspera, fecha);
    }

    public string TextoReiniciar() => T("ad.reiniciar", "El tiempo de arranque nuevo aparece acá después de que reinicies la PC.");

    public TextosImagenAntesDespues TextosImagen(JsonNode medicion)
        => new(T("ad.img.titulo", "Mi Windows con Bisturí"),
               T("ad.img.sub", "Antes y después de mi plan · {0}", FechaCorta(medicion)),
               T("ad.img.pie", "Medido en mi PC, sin inventar nada"),
               "programa.example");

    /// <summary>En Imágenes\Bisturí: es donde la buscan cuando quieren mandarla por WhatsApp, y además
    /// borrar una imagen suelta ahí no ensucia nada. Usa la carpeta de imágenes de la sesión si se la pasa.</summary>
    public static string CarpetaImagenes(string imagenesDeSesion = null)
    {
        string imagenes = imagenesDeSesion;
        if (string.IsNullOrEmpty(imagenes))
            imagenes = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrEmpty(imagenes))
            imagenes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
        return Path.Combine(imagenes, "Bisturí");
    }

    /// <summary>Dónde intentar guardar la imagen, en orden: Imágenes\Bisturí, Bisturí en el escritorio
    /// y Bisturí en la carpeta temporal.</summary>
    public static IReadOnlyList<string> CarpetasCandidatas(string imagenesDeSesion = null, string escritorioDeSesion = null)
        => new[]
        {
            CarpetaImagenes(imagenesDeSesion),
            Path.Combine(string.IsNullOrEmpty(escritorioDeSesion) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : escritorioDeSesion, "Bisturí"),
            Path.Combine(Path.GetTempPath(), "Bisturí")
        };

    /// <summary>
    /// Alternativa is true when the first candidate failed, so the notice names where the image
    /// actually ended up. Blank candidates are skipped but still counted.
    /// </summary>
    public static (string Carpeta, bool Alternativa)? CarpetaImagenUsable(IEnumerable<string> candidatas)
    {
        int i = 0;
        foreach (string carpeta in candidatas)
        {
            if (!string.IsNullOrWhiteSpace(carpeta))
                try
                {
                    Directory.CreateDirectory(carpeta);
                    //Hay que ESCRIBIR: en una carpeta de otro usuario puede valer la ACL para listarla y no para crear un png (quedaba adentro un .png de 0 bytes que se contaba como imagen)
                    string sonda = Path.Combine(carpeta, ".bx-" + Guid.NewGuid().ToString("N"));
                    File.WriteAllText(sonda, "x");
                    // A leftover probe file is not worth failing for: being able to write was
                    // already proven.
                    try { File.Delete(sonda); } catch (IOException) { }
                    return (carpeta, i > 0);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { }
            i++;
        }
        return null;
    }

    public static string RutaImagenNueva(string carpeta, DateTime? ahora = null)
    {
        string nombre = "antes-y-despues-" + (ahora ?? DateTime.Now).ToString("yyyy-MM-dd_HHmm",
            System.Globalization.CultureInfo.InvariantCulture);
        string ruta = Path.Combine(carpeta, nombre + ".png");
        // An image from the same minute is not overwritten: the second becomes "-2", then "-3",
        // and so on.
        for (int i = 2; File.Exists(ruta); i++)
            ruta = Path.Combine(carpeta, $"{nombre}-{i}.png");
        return ruta;
    }

    public (string Texto, Tono Tono) AvisoCompartir(bool copiada, bool planB, string ruta)
        => planB
            ? (copiada
                ? T("ad.listoplanb", "Lista: la imagen está copiada, pegala en WhatsApp o donde quieras. No pude usar Imágenes\\Bisturí, así que también quedó en {0}.", ruta)
                : T("ad.listosincopiaplanb", "La imagen quedó guardada en {0} (no pude usar Imágenes\\Bisturí), pero no se pudo copiar al portapapeles. Abrila desde ahí para compartirla.", ruta),
               copiada ? Tono.Ok : Tono.Aviso)
            : (copiada
                ? T("ad.listo", "Lista: la imagen está copiada, pegala en WhatsApp o donde quieras (también quedó en Imágenes\\Bisturí).")
                : T("ad.listosincopia", "La imagen quedó guardada en Imágenes\\Bisturí, pero no se pudo copiar al portapapeles. Abrila desde ahí para compartirla."),
               copiada ? Tono.Ok : Tono.Aviso);

    public string TextoNoHay() => T("ad.nohay", "Todavía no hay un antes y después para compartir.");
}
