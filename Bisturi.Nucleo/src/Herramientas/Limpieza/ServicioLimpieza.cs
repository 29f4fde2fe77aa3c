using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Limpieza;

/// <summary>
/// Limpieza del sistema por categorías: Papelera, temporales, Optimización de distribución, componentes de Windows,
/// instalación anterior y cachés de apps. Mide y borra sólo dentro de las carpetas que declara cada categoría, sin
/// seguir enlaces; DISM y el Liberador de espacio corren con ruta fija.
/// </summary>
public sealed partial class ServicioLimpieza
{
    private readonly SistemaWindows _sistema;
    private readonly ILimpiezaSistema _herramientas;
    private readonly Bitacora _log;
    private readonly Func<bool>? _licenciaPro;
    private readonly Func<PerfilSesion>? _perfil;

    public ServicioLimpieza(SistemaWindows sistema, ILimpiezaSistema herramientas, Bitacora log,
        IReadOnlyList<CategoriaLimpieza> categorias, Func<bool>? licenciaPro = null, Func<PerfilSesion>? perfil = null)
    {
        _sistema = sistema; _herramientas = herramientas; _log = log; _licenciaPro = licenciaPro; _perfil = perfil;
        Categorias = categorias;
    }

    /// <summary>El perfil de la sesión, una sola lectura: varias categorías lo piden (rutas y Papelera) y repetir la
    /// consulta al sistema sólo podía salir distinto en mitad de la limpieza. Una falla queda cacheada: volver a leerla
    /// no la arregla y podía borrar en la cuenta equivocada.</summary>
    private PerfilSesion? _perfilSesion;
    private PerfilSesion Perfil()
    {
        if (_perfilSesion != null)
        {
            return _perfilSesion;
        }
        try
        {
            // An injected reader takes precedence over the system lookup.
            _perfilSesion = _perfil != null ? _perfil.Invoke() : PerfilSesion.Obtener(_sistema.Equipo, _sistema.Registro, _log);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Detalle("No se pudo leer el perfil de la sesión: " + ex.Message);
            // The failure is stored with Ok false, so later calls reuse it without asking the
            // system again.
            _perfilSesion = new PerfilSesion(false, null, false, null, null, null, null, ex.Message);
        }
        return _perfilSesion;
    }

    /// <summary>Expande la ruta para la cuenta de la sesión: si Bisturí corre con otra cuenta, las variables del usuario
    /// apuntan al perfil de quien está logueado. Sin ese perfil legible devuelve null.</summary>
    public static string? ExpandirParaSesion(string ruta, PerfilSesion pf, Func<string, string> expandir)
    {
        bool usaUsuario = VariablesDeUsuario.Any(v =>
            ruta.Contains("%" + v + "%", StringComparison.OrdinalIgnoreCase));
        // Only paths that use per-user variables are rewritten, and only when running under
        // another account. The session's own folders replace the variables before the normal
        // expansion happens.
        if (usaUsuario && !pf.Mismo)
        {
            // When the session profile cannot be read, returning null drops the path. Expanding
            // with the running account would point at the wrong user.
            if (!pf.Ok || string.IsNullOrEmpty(pf.Local) || string.IsNullOrEmpty(pf.Perfil))
            {
                return null;
            }
            string local = pf.Local.TrimEnd('\\');
            string perfil = pf.Perfil.TrimEnd('\\');
            // TEMP and TMP are mapped to Local\Temp, and APPDATA to Profile\AppData\Roaming, both
            // under the session account.
            ruta = ruta.Replace("%LOCALAPPDATA%", local, StringComparison.OrdinalIgnoreCase)
                .Replace("%TEMP%", local + "\\Temp", StringComparison.OrdinalIgnoreCase)
                .Replace("%TMP%", local + "\\Temp", StringComparison.OrdinalIgnoreCase)
                .Replace("%APPDATA%", perfil + "\\AppData\\Roaming", StringComparison.OrdinalIgnoreCase)
                .Replace("%USERPROFILE%", perfil, StringComparison.OrdinalIgnoreCase);
        }
        return expandir(ruta);
    }

    private static readonly string[] VariablesDeUsuario = ["LOCALAPPDATA", "TEMP", "TMP", "APPDATA", "USERPROFILE"];

    private static readonly char[] Separadores = ['\\', '/'];

    private const string ClaveVolumeCaches = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\";
    // Bandera que lee /sagerun:4373 en cada controlador del Liberador.
    private const string BanderaLiberador = "StateFlags4373";

    private const string MotivoPapeleraAjena = "Bisturí está abierto con otra cuenta de administrador y vaciaría la Papelera de esa cuenta, no la tuya. Vaciala desde el escritorio (clic derecho en la Papelera).";

    /// <summary>Las categorías de limpieza.</summary>
    public IReadOnlyList<CategoriaLimpieza> Categorias { get; }

    /// <summary>¿La carpeta o el archivo apunta a otro lado? Todo lo que mide o borra pasa por aquí.</summary>
    private static bool EsReparse(FileSystemInfo info) => (info.Attributes & FileAttributes.ReparsePoint) != 0;

    /// <summary>Una variable %...% que quedó sin expandir.</summary>
    [GeneratedRegex(@"%[^%]+%")]
    private static partial Regex VariableSinExpandir();

    /// <returns>las carpetas y archivos a los que lleva <paramref name="ruta"/>, expandida</returns>
    public IReadOnlyList<string> ExpandirRuta(string ruta)
    {
        string? ruta2 = ExpandirParaSesion(ruta, Perfil(), _sistema.Equipo.ExpandirVariables);
        if (ruta2 == null)
        {
            return [];
        }
        // Any %...% still left after expansion means the variable is not defined here.
        if (VariableSinExpandir().IsMatch(ruta2))
        {
            return []; // variable que no aplica en este equipo: no es un error
        }
        // FileSystemName wildcards are handled by Comodin. A plain path is returned only when it
        // exists.
        if (ruta2.IndexOfAny(['*', '?']) >= 0)
        {
            return Comodin(ruta2).ToList();
        }
        return Directory.Exists(ruta2) || File.Exists(ruta2) ? [ruta2] : [];
    }

    /// <summary>Entradas de la carpeta base que coinciden con el segmento del primer comodín (comodines de
    /// FileSystemName); si quedan comodines más adelante, sigue por cada coincidencia.</summary>
    private static IEnumerable<string> Comodin(string patron)
    {
        int inicio = patron.IndexOfAny(['*', '?']);
        int antes = patron.LastIndexOfAny(Separadores, inicio);
        int fin = patron.IndexOfAny(Separadores, inicio);
        if (antes < 0)
        {
            yield break; // comodín en el primer segmento: sin carpeta base acotada
        }
        // When the only separator is at index 0 (e.g. "\*.tmp"), the base is the root "\" itself,
        // so no extra separator is added when the path is rebuilt.
        string baseDir = antes == 0 ? patron[..1] : patron[..antes];
        string segmento = patron[(antes + 1)..(fin < 0 ? patron.Length : fin)];
        string resto = fin < 0 ? "" : patron[fin..];
        char sep = patron[antes];
        IEnumerable<string> nombres;
        // The names are read into a list before any are yielded, so a listing error ends the
        // enumeration at once and never fails partway through a caller's foreach.
        try { nombres = Directory.EnumerateFileSystemEntries(baseDir).Select(Path.GetFileName).OfType<string>().ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        foreach (string nombre in nombres.Where(n => FileSystemName.MatchesSimpleExpression(segmento.AsSpan(), n.AsSpan(), true)))
        {
            // The separator found before the wildcard is reused, so a pattern written with '/'
            // keeps '/' in every path it produces.
            string ruta = (antes == 0 ? baseDir : baseDir + sep) + nombre + resto;
            if (resto.IndexOfAny(['*', '?']) >= 0)
            {
                // Each wildcard segment is resolved one level at a time. For example,
                // "C:\A\*\Cache\*.log" lists A, then each match's Cache folder, and only then
                // checks the files.
                foreach (string r in Comodin(ruta)) { yield return r; }
            }
            else if (Directory.Exists(ruta) || File.Exists(ruta))
            {
                yield return ruta;
            }
        }
    }

    /// <summary>Cómo terminó el Liberador de espacio; <c>NoEstaba</c>: el equipo no trae ese controlador.</summary>
    private sealed record ResultadoLiberador(bool Ok, string Detalle, bool NoEstaba);

    /// <summary>Los archivos de la carpeta que coinciden con el patrón y tienen más de <paramref name="edadHoras"/>,
    /// sin seguir enlaces y, con <paramref name="sinSubcarpetas"/>, sin bajar a las subcarpetas.</summary>
    public static IReadOnlyList<FileInfo> ArchivosLimpiables(string carpeta, string patron = "*", bool sinSubcarpetas = false, double edadHoras = 0)
    {
        var archivos = new List<FileInfo>();
        // MaxValue makes the age check a no-op when edadHoras is 0 or negative, so every matching
        // file qualifies.
        DateTime limite = edadHoras > 0 ? DateTime.Now.AddHours(-edadHoras) : DateTime.MaxValue;
        var raiz = new DirectoryInfo(carpeta);
        if (!raiz.Exists || EsReparse(raiz))
        {
            return [];
        }
        var pila = new Stack<DirectoryInfo>();
        pila.Push(raiz);
        while (pila.Count > 0)
        {
            DirectoryInfo dir = pila.Pop();
            List<FileSystemInfo> hijos;
            try { hijos = dir.EnumerateFileSystemInfos().ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (FileSystemInfo hijo in hijos)
            {
                // Links are skipped before the folder test, so a junction to a folder is neither
                // walked into nor counted.
                if (EsReparse(hijo))
                {
                    continue; // un enlace o un punto de montaje no cuenta ni se borra
                }
                if (hijo is DirectoryInfo sub)
                {
                    if (!sinSubcarpetas)
                    {
                        pila.Push(sub);
                    }
                    continue;
                }
                if (patron != "*" && !FileSystemName.MatchesSimpleExpression(patron.AsSpan(), hijo.Name.AsSpan(), ignoreCase: true))
                {
                    continue;
                }
                // A file qualifies by its last write time, so a file written within edadHoras is
                // kept even if it was created long ago.
                if (edadHoras > 0 && hijo.LastWriteTime > limite)
                {
                    continue; // demasiado reciente
                }
                archivos.Add((FileInfo)hijo);
            }
        }
        return archivos;
    }

    /// <summary>
    /// Borra las subcarpetas que quedaron vacías, de la más honda a la más alta, sin pasar por enlaces; con
    /// <paramref name="edadHoras"/> sólo las creadas antes de ese tiempo. La carpeta raíz queda.
    /// </summary>
    public static void QuitarCarpetasVacias(string carpeta, double edadHoras = 0)
    {
        DateTime limite = edadHoras > 0 ? DateTime.Now.AddHours(-edadHoras) : DateTime.MaxValue;
        var raiz = new DirectoryInfo(carpeta);
        if (!raiz.Exists || EsReparse(raiz))
        {
            return; // una carpeta que es un enlace no se borra desde adentro
        }
        var cajas = new List<DirectoryInfo>();
        var pila = new Stack<DirectoryInfo>();
        pila.Push(raiz);
        while (pila.Count > 0)
        {
            DirectoryInfo actual = pila.Pop();
            try
            {
                foreach (DirectoryInfo d in actual.EnumerateDirectories())
                {
                    if (!EsReparse(d))
                    {
                        cajas.Add(d);
                        pila.Push(d);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Sorting by longest path first puts children before their parents. A parent emptied by
        // deleting its children is then seen as empty when its turn comes.
        IEnumerable<DirectoryInfo> orden = cajas.OrderByDescending(x => x.FullName.Length);
        foreach (DirectoryInfo caja in orden)
        {
            try
            {
                // The folder is refreshed because state cached during listing may be stale after
                // deeper folders were deleted.
                caja.Refresh();
                // Checks run just before deleting: the folder must be old enough, must not be a
                // link, must have no link between it and the root, and must still be empty.
                if (caja.CreationTime <= limite && !EsReparse(caja) && RutaSinEnlaces(caja.FullName, carpeta) && !caja.EnumerateFileSystemInfos().Any())
                {
                    caja.Delete();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Verdadero si la ruta cae dentro de <paramref name="raiz"/> y entre ambas no hay ningún enlace.</summary>
    public static bool RutaSinEnlaces(string ruta, string raiz)
    {
        string tope = Path.GetFullPath(raiz).TrimEnd(Separadores);
        // The walk starts at the parent folder and climbs one level at a time. Every ancestor must
        // exist and must not be a link until the root is reached.
        for (string? dir = Path.GetDirectoryName(Path.GetFullPath(ruta)); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            var di = new DirectoryInfo(dir);
            if (!di.Exists || EsReparse(di))
            {
                return false;
            }
            string actual = dir.TrimEnd(Separadores);
            if (actual.Equals(tope, StringComparison.OrdinalIgnoreCase))
            {
                return true; // se alcanzó la raíz sin atravesar un enlace
            }
            // Once the path is as short as the root without matching it, the path is outside the
            // root. Further climbing could only match an unrelated folder.
            if (actual.Length <= tope.Length)
            {
                return false; // el archivo quedó fuera de las raíces que la categoría declaró
            }
        }
        // Climbing past the drive root without finding the root also means the path is outside it.
        return false;
    }

    /// <summary>Borra el archivo aunque sea de sólo lectura; si el borrado falla, le devuelve ese atributo.
    /// <paramref name="raiz"/> acota los enlaces: no se borra un archivo al que se llega por un enlace.
    /// Devuelve false cuando no se pudo borrar.</summary>
    public static bool BorrarArchivo(FileInfo archivo, string? raiz = null)
    {
        if (raiz != null && !RutaSinEnlaces(archivo.FullName, raiz))
        {
            return false;
        }
        try
        {
            // Attributes are reread so a file that became a link after listing is caught before
            // anything is changed.
            archivo.Refresh();
            if (EsReparse(archivo))
            {
                return false; // el archivo es un enlace: no se toca
            }
            bool soloLectura = (archivo.Attributes & FileAttributes.ReadOnly) != 0;
            if (soloLectura)
            {
                archivo.Attributes &= ~FileAttributes.ReadOnly;
            }
            try
            {
                archivo.Delete();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The read-only flag is put back only if it was cleared here, leaving the file as
                // it was found.
                if (soloLectura)
                {
                    try { archivo.Attributes |= FileAttributes.ReadOnly; } catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
                }
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // el archivo desapareció o no se pudo leer
        }
    }

    /// <summary>Lo que hay para limpiar en la categoría, sin borrar nada. -1 en los bytes: tamaño desconocido.</summary>
    public EscaneoLimpieza Escanear(CategoriaLimpieza cat)
    {
        long tam = 0;
        int archivos = 0;
        bool disp = true;
        string det = "";
        IReadOnlyList<string> proc = [];
        switch (cat.Metodo)
        {
            case "papelera":
                // The bin belongs to the running account. Under another account it would empty
                // someone else's bin, so the category is reported unavailable.
                if (!Perfil().Mismo)
                {
                    disp = false; det = MotivoPapeleraAjena;
                    break;
                }
                LecturaPapelera ant = _herramientas.LeerPapelera();
                if (!ant.Ok)
                {
                    disp = false;
                    det = "no se pudo leer la Papelera";
                }
                tam = ant.Bytes;
                archivos = ant.Archivos;
                break;
            case "componentes-windows":
                // DISM's gain cannot be measured ahead of time. -1 means unknown size, not nothing
                // to clean.
                tam = -1; // tamaño desconocido de antemano
                if (!_sistema.Equipo.ExisteRuta(RutaDism()))
                {
                    disp = false;
                    det = "no está DISM";
                }
                break;
            default:
                var directorios = cat.Rutas.SelectMany(r => ExpandirRuta(r)).ToList();
                var sueltos = cat.Archivos.SelectMany(r => ExpandirRuta(r)).ToList();
                // With no old installation folder found, the category is unavailable rather than
                // zero.
                if (cat.Metodo == "windows-anterior" && directorios.Count == 0)
                {
                    disp = false; det = "no hay una instalación anterior";
                }
                foreach (string carpeta in directorios)
                {
                    foreach (FileInfo f in ArchivosLimpiables(carpeta, cat.Patron, sinSubcarpetas: !cat.Recursivo, edadHoras: cat.EdadHoras))
                    {
                        tam += f.Length;
                        archivos++;
                    }
                }
                if (cat.Metodo == "windows-anterior" && directorios.Count > 0 && tam == 0)
                {
                    tam = -1; // una raíz real no mide cero: permisos o directorios bloqueados, no una limpieza gratis
                }
                foreach (string ruta in sueltos)
                {
                    try
                    {
                        var fi = new FileInfo(ruta);
                        if (fi.Exists && !EsReparse(fi))
                        {
                            tam += fi.Length;
                            archivos++;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                proc = _herramientas.ProcesosConVentana(cat.Procesos);
                break;
        }
        return new EscaneoLimpieza(cat.Id, tam, archivos, disp, det, proc);
    }

    /// <summary>Escanea en segundo plano las categorías pedidas: todas, por defecto.</summary>
    public Task<IReadOnlyList<EscaneoLimpieza>> EscanearAsync(IReadOnlyCollection<string>? ids = null,
        IProgress<EscaneoLimpieza>? avance = null, CancellationToken cancelar = default) => Task.Run<IReadOnlyList<EscaneoLimpieza>>(() =>
    {
        var res = new List<EscaneoLimpieza>();
        foreach (CategoriaLimpieza cat in Categorias)
        {
            // Cancellation is checked between categories, never in the middle of one.
            cancelar.ThrowIfCancellationRequested();
            if (ids != null && !ids.Contains(cat.Id))
            {
                continue;
            }
            EscaneoLimpieza e;
            try { e = Escanear(cat); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
            {
                // A failing category is recorded as unavailable with the error message, and the
                // scan moves on to the next category.
                e = new EscaneoLimpieza(cat.Id, 0, 0, false, ex.Message, []);
            }
            res.Add(e);
            avance?.Report(e);
        }
        return res;
    }, cancelar);

    /// <summary>Ruta fija de DISM: las herramientas del sistema nunca se buscan por PATH.</summary>
    private string RutaDism() => _sistema.Equipo.ExpandirVariables(@"%SystemRoot%\System32\Dism.exe");

    /// <summary>
    /// Limpia una categoría. Lo liberado se mide antes y después (carpetas, Papelera o espacio libre del disco), no se
    /// toma de lo que informan las herramientas.
    /// </summary>
    public ResultadoLimpieza LimpiarCategoria(CategoriaLimpieza cat)
    {
        long liberado = 0; int borrados = 0, enUso = 0; bool ok = true; string det = "";
        switch (cat.Metodo)
        {
            case "papelera":
                if (!Perfil().Mismo)
                {
                    return new ResultadoLimpieza(cat.Id, 0, 0, 0, false, MotivoPapeleraAjena);
                }
                LecturaPapelera antes = _herramientas.LeerPapelera();
                string? motivo = null;
                try { _herramientas.VaciarPapelera(); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { motivo = ex.Message; }
                LecturaPapelera despues = _herramientas.LeerPapelera();
                // The bin is judged by what remains in it, not by whether VaciarPapelera threw.
                // Leftover files make the result a failure, and a thrown message is preferred as
                // the reason.
                if (despues.Archivos > 0)
                {
                    ok = false;
                    det = motivo ?? "quedaron archivos en la Papelera";
                }
                // Freed bytes and counts come from the before/after readings, clamped at zero. For
                // example, 500 MB before and 120 MB after reports 380 MB even if emptying threw an
                // error.
                liberado = Math.Max(0, antes.Bytes - despues.Bytes);
                borrados = Math.Max(0, antes.Archivos - despues.Archivos);
                break;
            case "optimizacion-distribucion":
                // Scanning before and after turns the drop in measured bytes into the freed
                // amount. The figure the Liberador reports is not used.
                EscaneoLimpieza antesOptimizacion = Escanear(cat);
                ResultadoLiberador liberadorOptimizacion = CorrerLiberador("Delivery Optimization Files", 1800, "esta Windows no trae la herramienta de Optimización de distribución");
                if (!liberadorOptimizacion.Ok)
                {
                    ok = false;
                    det = liberadorOptimizacion.Detalle;
                }
                EscaneoLimpieza despuesOptimizacion = Escanear(cat);
                liberado = Math.Max(0, antesOptimizacion.Bytes - despuesOptimizacion.Bytes);
                borrados = Math.Max(0, antesOptimizacion.Archivos - despuesOptimizacion.Archivos);
                break;
            case "componentes-windows":
                // El código 3010 es reinicio pendiente: cuenta como éxito.
                long? antesdism = _herramientas.EspacioLibreSistema();
                // The 2400-second timeout matches the 40 minutes mentioned in the timeout message
                // below.
                ResultadoProceso dism = _sistema.Procesos.Ejecutar(RutaDism(), ["/Online", "/Cleanup-Image", "/StartComponentCleanup", "/Quiet", "/NoRestart"], 2400, true, 5000);
                long? despuedism = _herramientas.EspacioLibreSistema();
                if (dism.TiempoAgotado)
                {
                    ok = false;
                    det = "DISM pasó los 40 minutos y sigue trabajando en segundo plano. Dejalo terminar y reiniciá la PC.";
                }
                else if (dism.ExitCode != 0 && dism.ExitCode != 3010)
                {
                    ok = false;
                    det = $"DISM terminó con el código {dism.ExitCode}";
                }
                if (antesdism.HasValue && despuedism.HasValue)
                {
                    // Free space rises when space is released, so this computes after minus
                    // before. Other disk activity during the run is counted too, which is why the
                    // detail says the figure is approximate.
                    liberado = Math.Max(0, despuedism.Value - antesdism.Value);
                    if (ok) { det = "aproximado: lo que ganó el disco mientras Windows limpiaba"; }
                }
                break;
            case "windows-anterior":
                EscaneoLimpieza antesAnterior = Escanear(cat);
                long? libreAntesAnterior = LibreSeguro();
                ResultadoLiberador liberadorAnterior = CorrerLiberador("Previous Installations", 3600, "esta Windows no trae el Liberador para la instalación anterior");
                if (!liberadorAnterior.Ok)
                {
                    ok = false;
                    det = liberadorAnterior.Detalle;
                }
                // When the handler is missing, the result returns straight away with nothing
                // freed, and the folder is not rescanned.
                if (liberadorAnterior.NoEstaba)
                {
                    return new ResultadoLimpieza(cat.Id, 0, 0, 0, false, liberadorAnterior.Detalle);
                }
                EscaneoLimpieza despuesAnterior = Escanear(cat);
                // Sin medida de la carpeta, lo liberado sale del espacio libre del disco antes y después.
                if (antesAnterior.Bytes < 0 || despuesAnterior.Bytes < 0)
                {
                    if (libreAntesAnterior.HasValue)
                    {
                        long? libdespues = LibreSeguro();
                        if (libdespues.HasValue)
                        {
                            liberado = Math.Max(0, libdespues.Value - libreAntesAnterior.Value);
                        }
                    }
                }
                else
                {
                    liberado = Math.Max(0, antesAnterior.Bytes - despuesAnterior.Bytes);
                    borrados = Math.Max(0, antesAnterior.Archivos - despuesAnterior.Archivos);
                }
                // Both positive and unknown (-1) remaining sizes count as "something is left". The
                // message is set only when nothing failed, so it never hides a Liberador error.
                if (despuesAnterior.Disponible && (despuesAnterior.Bytes > 0 || despuesAnterior.Bytes < 0) && ok)
                {
                    det = "quedó una parte (Windows la borra en el próximo reinicio)";
                }
                break;
            default:
                // Cleaning is refused while one of the category's apps has a window open, so
                // nothing is deleted from under it.
                IReadOnlyList<string> vivos = _herramientas.ProcesosConVentana(cat.Procesos);
                if (vivos.Count > 0)
                {
                    return new ResultadoLimpieza(cat.Id, 0, 0, 0, false, "cerrá " + string.Join(", ", vivos) + " y probá de nuevo");
                }
                foreach (string carpeta in cat.Rutas.SelectMany(r => ExpandirRuta(r)))
                {
                    foreach (FileInfo f in ArchivosLimpiables(carpeta, cat.Patron, sinSubcarpetas: !cat.Recursivo, edadHoras: cat.EdadHoras))
                    {
                        // The length is read before deleting, because the file cannot be measured
                        // once it is gone.
                        long t = f.Length;
                        // Passing the folder as the root rejects any file reached through a link
                        // that was created after listing.
                        if (BorrarArchivo(f, carpeta))
                        {
                            liberado += t;
                            borrados++;
                        }
                        else
                        {
                            enUso++;
                        }
                    }
                    // Empty folders are removed only in recursive categories, and only after their
                    // files, so folders emptied by this pass qualify. The same age limit applies.
                    if (cat.Recursivo)
                    {
                        QuitarCarpetasVacias(carpeta, cat.EdadHoras);
                    }
                }
                foreach (string ruta in cat.Archivos.SelectMany(r => ExpandirRuta(r)))
                {
                    try
                    {
                        var f = new FileInfo(ruta);
                        if (f.Exists && !EsReparse(f))
                        {
                            long t = f.Length;
                            // Loose files are given no root, so only the file itself is checked
                            // for being a link.
                            if (BorrarArchivo(f))
                            {
                                liberado += t;
                                borrados++;
                            }
                            else
                            {
                                enUso++;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                if (enUso > 0)
                {
                    det = $"{enUso} archivo(s) en uso quedaron";
                }
                break;
        }
        return new ResultadoLimpieza(cat.Id, liberado, borrados, enUso, ok, det);
    }

    /// <summary>Corre el Liberador de espacio sólo para <paramref name="controlador"/>: marca su clave en
    /// VolumeCaches, lo ejecuta y al final saca la marca, haya terminado como haya terminado.</summary>
    private ResultadoLiberador CorrerLiberador(string controlador, int tiempoSeg, string sinControlador)
    {
        string clave = ClaveVolumeCaches + controlador;
        // A missing handler key is flagged NoEstaba, so the caller can tell "not on this Windows"
        // from a failed run. No flag is written in that case.
        if (!_sistema.Registro.ExisteClave("HKLM", clave))
        {
            return new ResultadoLiberador(false, sinControlador, true);
        }
        try
        {
            // Value 2 in StateFlags4373 selects this handler for /sagerun:4373, and the finally
            // block removes it again.
            _sistema.Registro.Escribir("HKLM", clave, BanderaLiberador, "DWord", 2u);
            string cleanmgr = _sistema.Equipo.ExpandirVariables(@"%SystemRoot%\System32\cleanmgr.exe");
            ResultadoProceso r = _sistema.Procesos.Ejecutar(cleanmgr, ["/sagerun:4373"], tiempoSeg, false, 5000);
            return r.ExitCode != 0
                ? new ResultadoLiberador(false, $"el Liberador terminó con el código {r.ExitCode}", false)
                : new ResultadoLiberador(true, "", false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new ResultadoLiberador(false, ex.Message, false);
        }
        finally
        {
            // The flag is removed even after an error or timeout. Otherwise later /sagerun:4373
            // runs would also clean this handler.
            try { _sistema.Registro.Borrar("HKLM", clave, BanderaLiberador); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Detalle("No se pudo sacar la marca del Liberador de espacio (" + controlador + "): " + ex.Message); }
        }
    }

    /// <summary>Limpia en segundo plano las categorías pedidas. Las de PRO se saltean sin licencia; un fallo en una
    /// categoría no detiene las demás.</summary>
    public Task<IReadOnlyList<ResultadoLimpieza>> LimpiarAsync(IReadOnlyCollection<string> ids,
        IProgress<EventoProgreso>? avance = null, CancellationToken cancelar = default) => Task.Run<IReadOnlyList<ResultadoLimpieza>>(() =>
    {
        bool pro = false;
        // A failure reading the licence counts as no licence, so PRO categories are skipped rather
        // than cleaned.
        try { pro = _licenciaPro?.Invoke() ?? false; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Detalle("No se pudo leer la licencia: " + ex.Message); }
        // Categories run in the order of Categorias, not the order of ids. Unknown ids are
        // ignored.
        List<CategoriaLimpieza> elegidas = Categorias.Where(c => ids.Contains(c.Id)).ToList();
        var res = new List<ResultadoLimpieza>();
        int i = 0;
        foreach (CategoriaLimpieza cat in elegidas)
        {
            cancelar.ThrowIfCancellationRequested();
            i++;
            // Progress is reported before the PRO check, so skipped categories also move the
            // counter.
            avance?.Report(new EventoProgreso("limpiar", i, elegidas.Count, "limp:" + cat.Id, cat.Es));
            if (cat.Pro && !pro)
            {
                res.Add(new ResultadoLimpieza(cat.Id, 0, 0, 0, false, "es de Bisturí PRO"));
                continue;
            }
            _log.Paso("Limpieza: " + cat.Es);
            Stopwatch sw = Stopwatch.StartNew();
            ResultadoLimpieza r;
            try { r = LimpiarCategoria(cat); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { r = new ResultadoLimpieza(cat.Id, 0, 0, 0, false, ex.Message); }
            string linea = $"{cat.Id}: {Tamanos.Formato(r.Liberado)} liberados, {r.Borrados} archivos"
                + (r.Detalle.Length > 0 ? " · " + r.Detalle : "") + $" ({sw.Elapsed.TotalSeconds:N0} s)";
            if (r.Ok)
            {
                _log.Ok(linea);
            }
            else
            {
                _log.Aviso(linea);
            }
            res.Add(r);
        }
        return res;
    }, cancelar);

    /// <summary>Limpia y resume, con el espacio libre del disco antes y después.</summary>
    public async Task<InformeLimpieza> LimpiarConInformeAsync(IReadOnlyCollection<string> ids,
        IProgress<EventoProgreso>? avance = null, CancellationToken cancelar = default)
    {
        // Free space is read before and after the whole run for the summary. Either value may be
        // null if the reading fails.
        long? antes = LibreSeguro();
        IReadOnlyList<ResultadoLimpieza> res = await LimpiarAsync(ids, avance, cancelar).ConfigureAwait(false);
        return InformeLimpieza.Resumir(res, antes, LibreSeguro());
    }

    private long? LibreSeguro()
    {
        // Free-space reading errors are logged and become null, so measuring never aborts a
        // cleanup.
        try { return _herramientas.EspacioLibreSistema(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Detalle("No se pudo leer el espacio libre: " + ex.Message);
            return null;
        }
    }
}
