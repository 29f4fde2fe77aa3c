/*
 * Drives winget to find and install program updates and turns its console output into records.
 * Buscar runs a plain upgrade listing. ConvertirBusqueda then passes that text through Lineas,
 * LeerTabla and ResolverTruncados, and the last of these matches cut-off ids against the ids in
 * the program catalog. ActualizarAsync upgrades the chosen rows one at a time through Actualizar
 * and ConvertirActualizacion, then searches again. BuscarAsync and ActualizarAsync both store
 * their last search in _guardada, which Guardada and CantidadViejos read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Programas;

/// <summary>
/// Outcome of one item's upgrade. The first four fields are copied from the row. Ok, Texto and
/// Reinicio come from ConvertirActualizacion, or from the exception message when the upgrade threw.
/// </summary>
public sealed record ProgramaActualizado(
    string Id, string Nombre, string Version, string Disponible,
    bool Ok, string Texto, bool Reinicio);

/// <summary>
/// Built only at the end of ActualizarAsync. It holds the per-item results, the search run after
/// the upgrades, the winget path and the catalog state at that moment.
/// </summary>
public sealed record InformeActualizacion(
    IReadOnlyList<ProgramaActualizado> Resultados,
    BusquedaActualizaciones Viejos,
    string Winget,
    IReadOnlyDictionary<string, DeteccionPrograma> Estado);

/// <summary>Buscar e instalar actualizaciones de los programas. Sobre winget.</summary>
public sealed partial class ActualizacionProgramas
{
    private readonly IProgramasSistema _herramientas;
    private readonly ServicioProgramas _programas;
    private readonly Bitacora _logger;
    /// <summary>
    /// Last search passed to Guardar. It stays null until BuscarAsync, ActualizarAsync or a direct
    /// Guardar call sets it, and it is written from thread-pool tasks.
    /// </summary>
    private BusquedaActualizaciones? _guardada;

    public ActualizacionProgramas(
        IProgramasSistema herramientas, ServicioProgramas programas, Bitacora log)
    {
        _herramientas = herramientas;
        _programas = programas;
        _logger = log;
    }

    // ---- helpers del parseo -------------------------------------------

    public static bool EsAncho(char c)
    {
        // A UTF-16 unit counts as two console cells when it falls in one of these ranges.
        // Surrogate halves fall outside all of them, so characters beyond the basic plane count as
        // one cell.
        int cp = c;
        return cp is >= 0x1100 and <= 0x115F
            || cp is >= 0x2E80 and <= 0xA4CF
            || cp is >= 0xAC00 and <= 0xD7A3
            || cp is >= 0xF900 and <= 0xFAFF
            || cp is >= 0xFE30 and <= 0xFE6F
            || cp is >= 0xFF00 and <= 0xFF60
            || cp is >= 0xFFE0 and <= 0xFFE6;
    }

    /// <summary>Convierte un renglón visual de la consola en un texto donde
    /// cada carácter ocupa una celda: los anchos llevan un marcador al lado
    /// (no se miden con len() porque cuentan doble y la tabla queda torcida).</summary>
    public static string ACeldas(string linea)
    {
        var sb = new StringBuilder();
        foreach (char c in linea)
        {
            sb.Append(c);
            // The marker makes the string index equal the console column. For example, "名a"
            // becomes three chars, with 'a' at index 2, just as on screen.
            if (EsAncho(c)) sb.Append('\u0001');
        }
        return sb.ToString();
    }

    public static IReadOnlyList<string> Lineas(string texto)
    {
        // Null or empty text gives an empty list, not a list with one empty line.
        if (string.IsNullOrEmpty(texto)) return [];
        var res = new List<string>();
        foreach (var r in SaltoDeLinea().Split(texto))
        {
            var l = r;
            // Text before the last backspace was overwritten on screen, so only what follows it is
            // kept: a line "x<BS>Foo" keeps "Foo".
            int u = l.LastIndexOf('\u0008');
            if (u >= 0) l = l[(u + 1)..];
            // Each remaining control character, such as a tab, becomes one space so column
            // positions still line up; trailing blanks are then trimmed.
            l = ControlRx().Replace(l, " ");
            res.Add(l.TrimEnd());
        }
        return res;
    }

    public static TablaWinget LeerTabla(string texto)
    {
        var lineas = Lineas(texto);
        var filas = new List<ProgramaViejo>();
        int? total = null;

        // Anclar en la fila de guiones, no en el encabezado: así sirve una
        // para todos los idiomas (Name/Nombre/Имя, etc.).
        int guion = -1;
        // The scan starts at 1 because the dashes row needs a header line above it. The first
        // dashes row under a non-blank line wins.
        for (int i = 1; i < lineas.Count; i++)
            if (Guiones().IsMatch(lineas[i].Trim()) && lineas[i - 1].Trim().Length > 0)
            { guion = i; break; }
        // With no dashes row there is no table, so the result has no rows, no total and false as
        // its third value.
        if (guion < 0) return new TablaWinget([], null, false);

        string ec = ACeldas(lineas[guion - 1]);
        // Column starts are the cell offsets where each header word begins.
        var cortes = Palabra().Matches(ec).Select(m => m.Index).ToArray();
        // Exactly 4 or 5 header words allow cutting by position. A header word containing a space,
        // or any other word count, switches to the whitespace split below.
        bool porPosicion = cortes.Length is 4 or 5;
        if (porPosicion) cortes[0] = 0;               // hacia la izquierda desde ahí

        for (int i = guion + 1; i < lineas.Count; i++)
        {
            string l = lineas[i];
            // Blank lines before the first row are skipped, and a blank line after rows ends the
            // table.
            if (l.Trim().Length == 0) { if (filas.Count > 0) break; continue; }
            // A single-spaced sentence that starts with a number and ends in a period, such as "3
            // upgrades available.", is the footer. Its leading number becomes the total and
            // reading stops there. Table rows never match, because column padding leaves two
            // spaces in a row.
            if (LineaFinal().IsMatch(l) && !DosEspacios().IsMatch(l))
            {
                total = int.Parse(NumeroInicial().Match(l).Groups[1].Value,
                                  CultureInfo.InvariantCulture);
                break;
            }
            string ecL = ACeldas(l);
            string[]? celdas = null;

            if (porPosicion)
            {
                var cortadas = new List<string>();
                bool sirve = true;
                for (int k = 0; k < cortes.Length; k++)
                {
                    int a = cortes[k];
                    // Each column runs up to the next column's start, and the last one runs to the
                    // end of the line.
                    int b = k + 1 < cortes.Length ? cortes[k + 1] : ecL.Length;
                    // Si el renglón no termina en un espacio entre columnas,
                    // un encabezado se corrió de sitio y toda la tabla queda
                    // a medias: se descarta el renglón antes que leer distinto.
                    if (a > 0 && a <= ecL.Length && ecL[a - 1] != ' ') { sirve = false; break; }
                    // A column that starts beyond a short line comes out empty instead of
                    // throwing.
                    string bruto = a < ecL.Length
                        ? ecL[a..Math.Min(b, ecL.Length)] : "";
                    // Markers are removed only after slicing, so wide characters still take two
                    // positions while the line is cut.
                    cortadas.Add(bruto.Replace("\u0001", "", StringComparison.Ordinal).Trim());
                }
                // With a four-word header, the fifth field (the source) is left empty.
                if (sirve) celdas = [
                    cortadas[0], cortadas[1], cortadas[2], cortadas[3],
                    cortadas.Count > 4 ? cortadas[4] : "",
                ];
            }
            else
            {
                // The last three tokens become id, version and available, and everything before
                // them is the name. For example, "Foo Bar Foo.Bar 1.0 2.0 winget" gives name "Foo
                // Bar", id "Foo.Bar", 1.0, 2.0 and source winget. Lines with fewer than four
                // tokens are skipped.
                var spl = l.Trim()
                    .Split(null as char[], StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
                if (spl.Count >= 4)
                {
                    string origen = "";
                    // The last token is taken as the source only when there are at least five
                    // tokens and it is winget or msstore, ignoring case.
                    if (spl.Count >= 5 && OrigenConocido().IsMatch(spl[^1]))
                    { origen = spl[^1]; spl.RemoveAt(spl.Count - 1); }
                    int nn = spl.Count;
                    celdas = [
                        string.Join(' ', spl.Take(nn - 3)),
                        spl[nn - 3], spl[nn - 2], spl[nn - 1], origen,
                    ];
                }
            }

            if (celdas is null) continue;
            // A row is dropped when its id is empty or contains whitespace, or when either version
            // is empty, which also throws away wrapped or misaligned lines.
            if (celdas[1].Length == 0 || Espacio().IsMatch(celdas[1])
                || celdas[2].Length == 0 || celdas[3].Length == 0) continue;

            // An id ending in a single ellipsis character or in three dots is marked as truncated,
            // for ResolverTruncados to handle.
            filas.Add(new ProgramaViejo(
                celdas[0], celdas[1], celdas[2], celdas[3], celdas[4],
                celdas[1].EndsWith('…') || celdas[1].EndsWith("...", StringComparison.Ordinal)));
        }

        // The third value is true whenever a table was found, even if it yielded no rows.
        return new TablaWinget(filas, total, true);
    }

    /// <summary>Dice si un programa parece estar abierto: winget no puede
    /// cambiar un archivo que está en uso y lo avisa con ese mensaje.</summary>
    public static bool PareceAbierto(string texto)
        => EstaAbierto().IsMatch(texto ?? "");

    /// <summary>Último renglón de texto que quede afuera de la tabla y de la barra.</summary>
    public static string UltimaLinea(string texto)
    {
        // Keeps lines that contain a run of at least three letters and none of the block
        // characters drawn by progress bars. It returns the last such line trimmed, or an empty
        // string when none qualifies.
        var ls = Lineas(texto).Where(l =>
            TresLetras().IsMatch(l.Trim())
            && l.IndexOfAny(['█', '▒', '▓', '░']) < 0).ToList();
        return ls.Count > 0 ? ls[^1].Trim() : "";
    }

    /// <summary>Con el nombre al límite, keychain.pub.extension aparece
    /// como msix.keychain.pub.extension. Se busca en la lista de winget:
    /// si hay alguno solo, ese es; si hay varios, no se inventa.</summary>
    public static IReadOnlyList<ProgramaViejo> ResolverTruncados(
        IEnumerable<ProgramaViejo> programas, IReadOnlyCollection<string> idsConocidos)
    {
        var todosV = new List<ProgramaViejo>();
        foreach (var p in programas)
        {
            if (!p.Truncado) { todosV.Add(p); continue; }
            // A trailing ellipsis, then trailing dots, are stripped, so both "Foo.Bar..." and
            // "Foo.Bar…" give the prefix "Foo.Bar".
            string pre = p.Id.TrimEnd('…').TrimEnd('.');
            var cand = idsConocidos.Where(i => i.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList();
            // Only a single case-insensitive match replaces the id and clears the flag. With
            // prefix "Foo.Bar", known ids "Foo.Bar" and "Foo.BarBaz" give two candidates, so that
            // row stays truncated. Input order is kept.
            if (cand.Count == 1) todosV.Add(p with { Id = cand[0], Truncado = false });
            else todosV.Add(p);
        }
        return todosV;
    }

    public static BusquedaActualizaciones ConvertirBusqueda(
        ResultadoProceso r, IReadOnlyCollection<string>? idsConocidos = null,
        string? fecha = null)
    {
        // One round-trip ("o") timestamp is used for every result returned. Buscar passes its own
        // so the stamp marks when the search started.
        fecha ??= DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
        if (r.TiempoAgotado)
            return new BusquedaActualizaciones(false, false,
                "winget tardó demasiado en responder (puede ser que no haya internet). Probá de nuevo.",
                [], fecha);
        var tabla = LeerTabla(r.Salida);
        var progs = ResolverTruncados(tabla.Programas, idsConocidos ?? []);
        // A nonzero exit counts as an error only when no row could be read and the code is not the
        // no-packages code. Rows read despite a nonzero exit still count as success.
        if (progs.Count == 0 && r.ExitCode != 0 && r.ExitCode != ServicioProgramas.WingetSinPaquetes)
        {
            // Output and error text are joined so the last readable line can come from either one.
            string ultima = UltimaLinea(r.Salida + "\n" + r.Error);
            string t = $"winget no pudo buscar actualizaciones (código {r.ExitCode}).";
            if (ultima.Length > 0) t += " " + ultima;
            return new BusquedaActualizaciones(false, false, t, [], fecha);
        }
        return new BusquedaActualizaciones(true, false, "", progs, fecha);
    }

    // ---- la búsqueda ---------------------------------------------------

    public BusquedaActualizaciones Buscar(int tiempoSeg = 180)
    {
        string fecha = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
        // A missing winget gives a result whose second flag is true, the only place that flag is
        // set. Actualizar throws in the same case instead.
        if (_herramientas.RutaWinget() is null)
            return new BusquedaActualizaciones(false, true,
                "winget no está instalado.", [], fecha);
        // These catalog ids are what ResolverTruncados matches truncated rows against.
        var ids = _programas.Catalogo.Programas.Select(p => p.WingetId).ToList();
        ResultadoProceso r;
        try
        {
            // Without an id, upgrade only lists the pending updates.
            r = _herramientas.EjecutarWinget(
                ["upgrade", "--accept-source-agreements", "--disable-interactivity"],
                tiempoSeg, 5000);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any exception other than out-of-memory becomes a failed result that carries its
            // message.
            return new BusquedaActualizaciones(false, false, e.Message, [], fecha);
        }
        return ConvertirBusqueda(r, ids, fecha);
    }

    public async Task<BusquedaActualizaciones> BuscarAsync(CancellationToken cancelar = default)
    {
        // The token only keeps the work from starting. A Buscar that is already running finishes
        // with its default of 180 seconds.
        var r = await Task.Run(() => Buscar(), cancelar).ConfigureAwait(false);
        // Only this async path stores the result; calling Buscar directly leaves _guardada
        // unchanged.
        Guardar(r);
        return r;
    }

    // ---- instalar o actualizar -----------------------------------------

    public static ResultadoActualizacion ConvertirActualizacion(ResultadoProceso r)
    {
        // A timeout reports code -1 and never asks for a reboot.
        if (r.TiempoAgotado)
            return new ResultadoActualizacion(false, -1,
                "tardó demasiado y se cortó (si el instalador ya había arrancado, puede seguir en segundo plano)",
                false);
        int codigo = r.ExitCode;
        if (codigo == 0) return new ResultadoActualizacion(true, 0, "actualizado", false);
        // The already-current and already-installed codes count as success, just like 0.
        if (codigo is ServicioProgramas.WingetYaAlDia or ServicioProgramas.WingetYaInstalado)
            return new ResultadoActualizacion(true, codigo, "ya estaba al día", false);
        // This code is the only case that sets Reinicio to true.
        if (codigo == ServicioProgramas.WingetReinicio)
            return new ResultadoActualizacion(true, codigo, "actualizado, hace falta reiniciar", true);
        var texto = r.Salida + "\n" + r.Error;
        // Known codes take their text from WingetCodigos. Unknown ones get "código N", plus the
        // last readable output line when there is one.
        if (!ServicioProgramas.WingetCodigos.TryGetValue(codigo, out var medio))
        {
            medio = $"código {codigo}";
            string u = UltimaLinea(texto);
            if (u.Length > 0) medio += ": " + u;
        }
        // Only failures reach this point, so only they can get the hint that the program seems to
        // be open.
        if (EstaAbierto().IsMatch(texto)) medio += " (parece estar abierto: cerralo y probá de nuevo)";
        return new ResultadoActualizacion(false, codigo, medio, false);
    }

    public ResultadoActualizacion Actualizar(string id, int tiempoSeg = 1800)
    {
        // Unlike Buscar, a missing winget throws here, and ActualizarAsync records that as a
        // failed item.
        if (_herramientas.RutaWinget() is null)
            throw new InvalidOperationException("winget no está instalado.");
        var r = _herramientas.EjecutarWinget(
            ["upgrade", "--id", id, "--exact", "--silent",
             "--accept-package-agreements", "--accept-source-agreements",
             "--disable-interactivity"], tiempoSeg, 5000);
        return ConvertirActualizacion(r);
    }

    public Task<InformeActualizacion> ActualizarAsync(
        IReadOnlyList<ProgramaViejo> items, IProgress<EventoProgreso>? avance = null,
        CancellationToken cancelar = default)
        => Task.Run(() =>
        {
            var res = new List<ProgramaActualizado>();
            int i = 0;
            foreach (var it in items)
            {
                // Cancellation is checked only between items, so an upgrade already running is
                // never interrupted. The OperationCanceledException leaves the task without the
                // final search or a report.
                cancelar.ThrowIfCancellationRequested();
                i++;
                _logger.Paso($"{i}/{items.Count} · Actualizando {it.Nombre}");
                // Progress is 1-based: the first of three items reports 1 of 3.
                avance?.Report(new EventoProgreso("actualizar", i, items.Count, it.Id, it.Nombre));
                try
                {
                    var r = Actualizar(it.Id);
                    var linea = $"{it.Nombre}: {r.Texto}";
                    if (r.Ok) _logger.Ok(linea); else _logger.Error(linea);
                    res.Add(new ProgramaActualizado(
                        it.Id, it.Nombre, it.Version, it.Disponible, r.Ok, r.Texto, r.Reinicio));
                }
                catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
                {
                    // Other exceptions, such as the missing-winget one thrown by Actualizar, are
                    // recorded as a failed item and the loop moves on.
                    _logger.Error($"{it.Nombre}: {e.Message}");
                    res.Add(new ProgramaActualizado(
                        it.Id, it.Nombre, it.Version, it.Disponible, false, e.Message, false));
                }
            }
            // A fresh search after all the upgrades replaces the stored one, so CantidadViejos
            // reflects what is still pending.
            var viejos = Buscar(180);
            Guardar(viejos);
            return new InformeActualizacion(
                res, viejos, _herramientas.RutaWinget(), _programas.EstadoProgramas());
        }, cancelar);

    // ---- el último resultado -------------------------------------------

    public void Guardar(BusquedaActualizaciones resultado) => _guardada = resultado;
    public BusquedaActualizaciones? Guardada => _guardada;

    /// <summary>
    /// This is zero while nothing is stored or the last search failed. Truncated rows that
    /// ResolverTruncados could not match are not counted.
    /// </summary>
    public int CantidadViejos => _guardada is { Ok: true } b
        ? b.Programas.Count(p => !p.Truncado)
        : 0;

    [GeneratedRegex(@"\r\n|\n|\r")]
    private static partial Regex SaltoDeLinea();
    [GeneratedRegex(@"[\x00-\x1F]")]
    private static partial Regex ControlRx();
    /// <summary>
    /// Matches a whole trimmed line made of at least five dashes.
    /// </summary>
    [GeneratedRegex(@"^-{5,}$")]
    private static partial Regex Guiones();
    [GeneratedRegex(@"\S+")]
    private static partial Regex Palabra();
    [GeneratedRegex(@"^\d+(\s\S+)+\.$")]
    private static partial Regex LineaFinal();
    [GeneratedRegex(@"\s{2}")]
    private static partial Regex DosEspacios();
    [GeneratedRegex(@"^(\d+)\s")]
    private static partial Regex NumeroInicial();
    [GeneratedRegex(@"^(winget|msstore)$", RegexOptions.IgnoreCase)]
    private static partial Regex OrigenConocido();
    [GeneratedRegex(@"\s")]
    private static partial Regex Espacio();
    [GeneratedRegex(@"\p{L}{3,}")]
    private static partial Regex TresLetras();
    /// <summary>
    /// Matches in-use or still-running messages in English and Spanish, ignoring case;
    /// PareceAbierto and ConvertirActualizacion both use it.
    /// </summary>
    [GeneratedRegex(@"\b(in use|is running|close the application|cerr[aá]|se est[aá] ejecutando|en uso)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex EstaAbierto();
}
