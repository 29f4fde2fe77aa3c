using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Discos;

/// Evaluador y ordenador de la Guía de discos. Reúne los discos físicos y sus
/// letras (via IDiscosSistema), aplica los criterios duros — salud, desgaste, errores, temperatura,
/// espacio libre — y arma la guía que muestra cada disco con los volúmenes que tiene debajo.
public sealed class ServicioDiscos
{
    // Umbrales (unificados con los Avisos de arranque).
    public const int DesgasteAviso = 80;       // % de vida gastada de los SSD
    /// <summary>
    /// A worn SSD at 95 % or more is a problem; from 80 % up to that it is only a warning, so
    /// DesgasteProblema must stay above DesgasteAviso.
    /// </summary>
    public const int DesgasteProblema = 95;
    public const int TempSsd = 70;         // °C
    public const int TempHdd = 55;
    public const int LibrePctAviso = 10;       // % libre
    public const int LibrePctProblema = 5;
    /// <summary>
    /// Applies only to the warning level: a volume with plenty of percent free but under 15 GB
    /// still warns, while the problem level looks at percent alone.
    /// </summary>
    public const int LibreGBAviso = 15;        // GB libres

    private readonly IDiscosSistema herramientas;
    private readonly Traductor _t;
    public EstadoDiscos? Ultimo { get; private set; }

    public ServicioDiscos(IDiscosSistema herramientas, Traductor? traductor = null)
    {
        this.herramientas = herramientas;
        _t = traductor ?? Textos.PorDefecto;
    }

    // ---------------------------------------------------------------- Evaluador

    /// El estado del disco físico: el peor de sus avisos.
    public EvaluacionDisco Evaluar(DiscoRaw disco)
    {
        string que() => _t.Invoke("disco.que.copia", "Hacé una copia de tus archivos ahora y fijate si hay un disco de reemplazo.");
        string queAviso() => _t.Invoke("disco.que.copia2", "Todavía anda, pero conviene tener una copia de tus archivos y pensar en un reemplazo.");

        var avisos = new List<AvisoDisco>();
        string name = disco.Nombre;
        bool esSsd = EsSsd(disco);

        if (disco.Salud == "Unhealthy")
            avisos.Add(new AvisoDisco("problema", "error",
                _t.Invoke("disco.av.salud", "Windows dice que {0} no está sano (estado: {1}).", name, disco.Salud), que(), "copia"));
        else if (disco.Salud == "Warning")
            avisos.Add(new AvisoDisco("aviso", "aviso",
                _t.Invoke("disco.av.salud2", "Windows marcó a {0} con una advertencia (estado: {1}).", name, disco.Salud), queAviso(), "copia"));

        var c = disco.Contadores;
        // True when no counter came back at all, which the evaluation reports separately so the
        // absence of warnings is not read as good health.
        bool sinContadores = c is null ||
            (c.Desgaste is null && c.Temp is null && c.Horas is null && c.LecturaNoCorr is null && c.EscrituraNoCorr is null);

        if (c is not null)
        {
            // Wear is read only for SSDs; an HDD that reports a wear figure never warns from it.
            if (esSsd && c.Desgaste is { } desgaste)
            {
                if (desgaste >= DesgasteProblema)
                    avisos.Add(new AvisoDisco("problema", "error",
                        _t.Invoke("disco.av.desgaste2", "{0} gastó el {1} % de su vida útil: está por terminar.", name, (int)Math.Round(desgaste)), que(), "copia"));
                else if (desgaste >= DesgasteAviso)
                    avisos.Add(new AvisoDisco("aviso", "aviso",
                        _t.Invoke("disco.av.desgaste1", "{0} ya gastó el {1} % de su vida útil.", name, (int)Math.Round(desgaste)), queAviso(), "copia"));
            }

            // Read and write counters are lifetime totals; a missing one counts as zero, so any
            // single uncorrected error gives a problem.
            double errores = (c.LecturaNoCorr ?? 0) + (c.EscrituraNoCorr ?? 0);
            if (errores > 0)
                avisos.Add(new AvisoDisco("problema", "error",
                    _t.Invoke("disco.av.errores2", "{0} tiene {1} errores que no pudo corregir (el contador suma toda la vida del disco).", name, (long)errores),
                    que(), "copia"));

            // The heat limit depends on the medium: 70 °C for SSD or NVMe, 55 °C otherwise.
            int tempMax = esSsd ? TempSsd : TempHdd;
            if (c.Temp is { } tp && tp >= tempMax)
                avisos.Add(new AvisoDisco("aviso", "aviso",
                    _t.Invoke("disco.av.temp", "{0} está a {1} °C, más caliente de lo normal.", name, (int)Math.Round(tp)),
                    _t.Invoke("disco.que.temp", "Revisá que le llegue aire (ventilación del gabinete o del equipo) y que el disipador esté puesto."), ""));
        }

        // With no warnings EstadoPeor returns "ok", so a disk without counters and without a
        // health flag is rated ok.
        return new EvaluacionDisco(EstadoPeor(avisos.Select(a => a.Estado)), avisos, sinContadores, disco.SinPermiso);
    }

    /// El estado de un volumen: sólo por espacio libre (tamaño reportado 0 → ok con 0 %).
    public EvaluacionVolumen Evaluar(VolumenRaw v)
    {
        // Guards the division below; a zero or negative size is reported as ok with 0 %.
        if (v.Tamano <= 0) return new EvaluacionVolumen("ok", 0, null);

        double pct = 100.0 * v.Libre / v.Tamano;
        // Bytes to GiB: 16106127360 bytes free gives exactly 15, which is not below LibreGBAviso.
        double gb = v.Libre / 1073741824.0;
        string estado = "ok";
        // Example: 40 GB free of 1000 GB is 4 %, a problem; 80 GB free of 1000 GB is 8 %, a
        // warning.
        if (pct < LibrePctProblema) estado = "problema";
        else if (pct < LibrePctAviso || gb < LibreGBAviso) estado = "aviso";

        AvisoVolumen? aviso = null;
        if (estado != "ok")
            aviso = new AvisoVolumen(estado, TonoDe(estado), "limpieza", v.Letra,
                _t.Invoke("disco.av.lleno", "El disco {0}: tiene sólo {1} libres ({2} %).", v.Letra, Tamanos.Formato(v.Libre), Math.Round(pct, 0)),
                estado == "problema"
                    ? _t.Invoke("disco.que.lleno2", "Casi no queda lugar: Windows y los programas pueden andar mal. Usá Limpieza para liberar espacio.")
                    : _t.Invoke("disco.que.lleno1", "Está quedando poco lugar. Usá Limpieza para liberar espacio."));
        return new EvaluacionVolumen(estado, pct, aviso);
    }

    // ---------------------------------------------------------------- Lectura y guía

    /// Lee discos y volúmenes y guarda la lectura en Ultimo. Si la lectura de discos falla,
    /// el estado lo dice (Ok falso) con su error.
    public EstadoDiscos LeerEstado()
    {
        LecturaDiscos disc = herramientas.LeerDiscos();
        LecturaVolumenes vols = herramientas.LeerVolumenes();
        // When the disk read fails the error is kept even if empty-null; volumes are still
        // included, as their read has its own result.
        EstadoDiscos estado = new(disc.Ok, disc.Ok ? "" : disc.Error ?? "", disc.Discos, vols.Volumenes, DateTime.Now);
        Ultimo = estado;
        return estado;
    }

    /// La misma lectura en otro hilo, para no frenar la interfaz.
    public Task<EstadoDiscos> LeerEstadoAsync(CancellationToken cancelar = default) =>
        Task.Run(LeerEstado, cancelar);

    /// La guía: cada disco físico con los volúmenes que le cuelgan y su estado, más lo que queda
    /// sin disco físico al final.
    public IReadOnlyList<DiscoEvaluado> Evaluados(EstadoDiscos datos)
    {
        // Letters taken by some physical disk; anything left over is shown in a final group with
        // no disk.
        var usados = new HashSet<string>(StringComparer.Ordinal);
        var guia = new List<DiscoEvaluado>();
        foreach (var d in datos.Discos)
        {
            var ev = Evaluar(d);
            // Both numbers must be present; a volume or disk without a number never matches and
            // the volume falls to the leftover group.
            var vols = datos.Volumenes.Where(v => v.Numero is not null && d.Numero is not null && v.Numero == d.Numero)
                .OrderBy(v => v.Letra, StringComparer.OrdinalIgnoreCase).ToList();
            var vevals = new List<VolumenEvaluado>();
            // The disk's own state is combined with its volumes below, so a full partition raises
            // the disk's overall state.
            foreach (var v in vols) { usados.Add(v.Letra); vevals.Add(new VolumenEvaluado(v, Evaluar(v))); }
            guia.Add(new DiscoEvaluado(d, Tipo(d), ev, vevals,
                EstadoPeor((new[] { ev.Estado }).Concat(vevals.Select(x => x.Eval.Estado)))));
        }
        var huerfanos = datos.Volumenes.Where(v => !usados.Contains(v.Letra))
            .OrderBy(v => v.Letra, StringComparer.OrdinalIgnoreCase).ToList();
        if (huerfanos.Count > 0)
        {
            var vevals = huerfanos.Select(v => new VolumenEvaluado(v, Evaluar(v))).ToList();
            // The leftover group has no disk, no type and no disk evaluation; callers must check
            // Eval for null.
            guia.Add(new DiscoEvaluado(null, "", null, vevals, EstadoPeor(vevals.Select(x => x.Eval.Estado))));
        }
        return guia;
    }

    // ---------------------------------------------------------------- Avisos (Inicio + Preinforme)

    /// Los avisos de arranque del conjunto leído — problemas gruesos pero baratos de verificar.
    /// Considera los avisos de cada disco y de cada volumen.
    public IReadOnlyList<AvisoInicio> AvisosInicio(EstadoDiscos datos)
    {
        if (datos is null) return Array.Empty<AvisoInicio>();
        var avisos = new List<AvisoInicio>();
        try
        {
            foreach (var d in Evaluados(datos))
            {
                if (d.Eval is not null)
                    foreach (var a in d.Eval.Avisos)
                        avisos.Add(new AvisoInicio(a.Tono, a.Texto + " " + a.Que));
                foreach (var v in d.Volumenes)
                    if (v.Eval.Aviso is { } a)
                        avisos.Add(new AvisoInicio(a.Tono, a.Texto + " " + a.Que));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            // Datos que no tienen la forma esperada: el chequeo de Inicio no muestra avisos.
            return Array.Empty<AvisoInicio>();
        }
        // Los errores van adelante.
        return avisos.OrderBy(a => a.Tono == "error" ? 0 : 1).ToList();
    }

    // ---------------------------------------------------------------- Hechos puros

    /// El estado que manda más grave entre los dados.
    public static string EstadoPeor(IEnumerable<string> estados)
    {
        int n = 0;
        // Unknown strings rank as ok; an empty sequence also yields "ok".
        foreach (string e in estados) n = Math.Max(n, e switch { "aviso" => 1, "problema" => 2, _ => 0 });
        return n == 1 ? "aviso" : n == 2 ? "problema" : "ok";
    }

    /// Estado → tono de semáforo.
    public static string TonoDe(string? estado) => estado switch
    {
        "problema" => "error",
        "aviso" => "aviso",
        _ => "ok",
    };

    /// Un SSD: por su tipo de medio o por ir conectado por NVMe.
    public static bool EsSsd(DiscoRaw d) => d.Media == "SSD" || d.Bus == "NVMe";

    /// Tipo legible del disco: SSD/NVMe, HDD, o USB si va por esa conexión.
    public string Tipo(DiscoRaw d)
    {
        // NVMe on the bus counts as SSD even when the medium is unknown, matching EsSsd; an HDD on
        // NVMe stays "Disco rígido".
        string t = d.Media == "SSD" ? (d.Bus == "NVMe" ? "SSD NVMe" : "SSD")
            : d.Media == "HDD" ? _t.Invoke("disco.tipo.hdd", "Disco rígido")
            : d.Bus == "NVMe" ? "SSD NVMe"
            : _t.Invoke("disco.tipo.otro", "Disco");
        return d.Bus == "USB" ? t + " " + _t.Invoke("disco.tipo.usb", "(USB)") : t;
    }

    /// El error (o alguno de sus internos) es un acceso denegado al leer el disco.
    public static bool EsErrorSinPermiso(Exception error)
    {
        Exception? e = error;
        // Walks at most six levels of inner exceptions, which also bounds the loop if the chain is
        // very deep.
        for (int n = 0; e is not null && n < 6; n++, e = e.InnerException)
        {
            if (e is UnauthorizedAccessException or System.Security.SecurityException) return true;
            int hr = e.HResult;
            // Two HRESULTs treated as access denied, alongside the exception types above.
            if (hr == unchecked((int)0x80070005) || hr == unchecked((int)0x80041003)) return true;
            // Message text is matched in English and Spanish, case-insensitively, for errors that
            // carry neither a known type nor code.
            if (TextoDenegado.IsMatch(e.Message)) return true;
        }
        return false;
    }

    private static readonly System.Text.RegularExpressions.Regex TextoDenegado = new(
        @"access (is )?denied|acceso denegado|se denegó el acceso|permission denied",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
