using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Espacio;

// Un nodo del árbol. El árbol entero vive en memoria.
public sealed class NodoEspacio
{
    public required string Nombre { get; init; }
    public required string Ruta { get; init; }

    // Total de lo que hay debajo. En una carpeta, ya incluye todo lo que tiene abajo.
    public long Bytes { get; set; }
    /// <summary>
    /// Only the files sitting directly in this folder; Bytes adds in the children during the
    /// bottom-up pass.
    /// </summary>
    public long BytesSueltos { get; set; }
    public long Archivos { get; set; }
    public long Carpetas { get; set; }

    // Una carpeta que no se pudo leer (permisos, bloqueada por otro programa).
    public bool SinLeer { get; set; }

    // Le falta parte del contenido.
    public bool Incompleto { get; set; }

    /// <summary>
    /// Used only by the bottom-up pass to push totals into the parent.
    /// </summary>
    internal NodoEspacio? Padre { get; init; }
    public List<NodoEspacio> Hijos { get; } = new();
}

public sealed class ArchivoGrande
{
    public required string Ruta { get; init; }
    public long Bytes { get; init; }
    /// <summary>
    /// Logical size, while Bytes is the space taken on disk after compression and rounding.
    /// </summary>
    public long Tamano { get; init; }
    public DateTime Modificado { get; init; }
    public uint Atributos { get; init; }
}

public sealed class ResultadoRecorrido
{
    public required NodoEspacio Raiz { get; init; }
    public long Archivos { get; set; }
    public long Carpetas { get; set; }
    public long SinLeer { get; set; }
    public long Enlaces { get; set; }
    public long EnlacesDuros { get; set; }

    public List<ArchivoGrande> Grandes { get; set; } = new();
    public bool Cancelado { get; set; }
    public double Segundos { get; set; }
}

public sealed record AvanceEspacio(long Archivos, long Carpetas, long Bytes);

// Cuenta el tamaño de una carpeta entera, todo lo que tiene abajo.
public static class RecorridoEspacio
{
    // Atributos de archivo de Windows.
    public const uint AtributoCarpeta = 0x10;
    public const uint AtributoDisperso = 0x200;
    public const uint AtributoReparse = 0x400;
    public const uint AtributoComprimido = 0x800;
    public const uint AtributoOffline = 0x1000;
    public const uint AtributoRecallOnOpen = 0x40000;
    private const uint AtributoPinned = 0x80000;
    private const uint AtributoUnpinned = 0x100000;
    public const uint AtributoRecallOnDataAccess = 0x400000;

    // Etiquetas de reparse que no son de nube.
    private const uint EtiquetaWof = 0x80000017;
    private const uint EtiquetaAppExecLink = 0x8000001B;

    /// <summary>
    /// Hard-link ids are only queried for files of at least 1 MiB.
    /// </summary>
    public const long UmbralEnlaces = 1024 * 1024;
    public const long UmbralComprimido = 1024 * 1024;

    // Puntos de montaje, enlaces simbólicos y alias de aplicaciones: no se siguen.
    private static bool EsAlias(uint etiqueta) => (etiqueta & 0x20000000) != 0 || etiqueta == EtiquetaAppExecLink;

    // Etiquetas de los archivos de nube, en todas sus variantes.
    private static bool EsNube(uint etiqueta) => (etiqueta & 0xFFFF0FFFu) == 0x9000001Au;

    // Lleva alguna marca de archivo de nube o de reparse.
    public static bool EstaEnNube(uint atributos) =>
        (atributos & (AtributoReparse | AtributoRecallOnOpen | AtributoPinned | AtributoUnpinned | AtributoRecallOnDataAccess)) != 0;

    /// <summary>
    /// Round up to whole clusters: 5000 bytes with 4096-byte clusters gives 8192. A size of zero or
    /// less gives 0.
    /// </summary>
    private static long Redondear(long bytes, long cluster)
    {
        if (bytes <= 0) return 0;
        return cluster <= 0 ? bytes : (bytes + cluster - 1) / cluster * cluster;
    }

    // Los comprimidos, dispersos y WOF se preguntan siempre y se toma lo que de verdad
    // ocupan. El resto se pregunta desde el umbral y se usa solo si ocupa menos que el
    // tamaño lógico.
    private static long EnDisco(EntradaEspacio e, string ruta, long cluster, IListadorEspacio listador)
    {
        // Sin conexión o en la nube: no ocupa nada en la unidad.
        if ((e.Atributos & (AtributoOffline | AtributoRecallOnOpen | AtributoRecallOnDataAccess)) != 0)
            return 0;
        bool wof = (e.Atributos & AtributoReparse) != 0 && e.Etiqueta == EtiquetaWof;
        bool comprimido = (e.Atributos & (AtributoDisperso | AtributoComprimido)) != 0;
        if (wof || comprimido || (e.Tamano >= RecorridoEspacio.UmbralComprimido))
        {
            long comp;
            try { comp = listador.TamanoComprimido(ruta); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            { comp = -1; }
            // For plain large files the compressed size is used only when it is smaller, so a
            // query failure (-1) falls back to the logical size.
            if (comp >= 0 && (wof || comprimido || comp < e.Tamano))
                return Redondear(comp, cluster);
        }
        return Redondear(e.Tamano, cluster);
    }

    private static string Unir(string carpeta, string nombre) =>
        carpeta.EndsWith('\\') ? carpeta + nombre : carpeta + "\\" + nombre;

    // "L:\" es la raíz; el resto no termina en barra.
    private static string Normalizar(string ruta)
    {
        if (string.IsNullOrEmpty(ruta)) return "";
        // Matches how Unir builds paths, so exclusions compare equal to walked paths.
        var r = ruta.TrimEnd('\\');
        return r.Length == 2 && r[1] == ':' ? r + "\\" : r;
    }

    public static ResultadoRecorrido Escanear(
        string raiz, IReadOnlyCollection<string>? excluir, long cluster, int maxGrandes,
        IListadorEspacio listador, IProgress<AvanceEspacio>? avance = null, CancellationToken cancelar = default)
    {
        long nArchivos = 0, nCarpetas = 0, nBytes = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var excluidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (excluir is not null)
            foreach (string? e in excluir)
                if (!string.IsNullOrEmpty(e)) excluidas.Add(Normalizar(e));

        var grandes = new Grandes(maxGrandes);
        // Only holds ids of files at or above the hard-link threshold.
        var idsVistos = new HashSet<long>();
        string rutaRaiz = Normalizar(raiz);
        var res = new ResultadoRecorrido { Raiz = new NodoEspacio { Nombre = rutaRaiz, Ruta = rutaRaiz } };
        var aProcesar = new List<NodoEspacio>();
        var pendientes = new Stack<NodoEspacio>();
        pendientes.Push(res.Raiz);

        while (pendientes.Count > 0)
        {
            if (cancelar.IsCancellationRequested) { res.Cancelado = true; break; }

            NodoEspacio carpeta = pendientes.Pop();
            // Pop order puts every parent before its children in this list; the reverse pass
            // depends on that.
            aProcesar.Add(carpeta);

            IReadOnlyList<EntradaEspacio> entradas;
            try { entradas = listador.Listar(carpeta.Ruta); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // An unreadable folder stays in the tree with no content and marks its ancestors
                // incomplete.
                carpeta.SinLeer = true;
                res.SinLeer++;
                continue;
            }

            if (entradas is not null)
            {
                foreach (var e in entradas)
                {
                    if (string.IsNullOrEmpty(e.Nombre)) continue;
                    bool esReparse = (e.Atributos & AtributoReparse) != 0;
                    bool esCarpeta = e.EsCarpeta || (e.Atributos & AtributoCarpeta) != 0;

                    // Aliases are always skipped; other reparse folders are skipped unless they
                    // are cloud placeholders, so the walk never loops through links.
                    if (esReparse && (EsAlias(e.Etiqueta) || (esCarpeta && !EsNube(e.Etiqueta))))
                    { res.Enlaces++; continue; }

                    string ruta = Unir(carpeta.Ruta, e.Nombre);
                    if (esCarpeta)
                    {
                        // Excluded folders are left out entirely and not counted.
                        if (excluidas.Contains(ruta)) continue;
                        var hijo = new NodoEspacio { Nombre = e.Nombre, Ruta = ruta, Padre = carpeta };
                        carpeta.Hijos.Add(hijo);
                        pendientes.Push(hijo);
                        nCarpetas++;
                        continue;
                    }

                    carpeta.Archivos++;
                    nArchivos++;
                    // Los enlaces duros cuentan una sola vez. Solo se pregunta a partir
                    // del umbral: por debajo no vale la pena.
                    if (e.Tamano >= UmbralEnlaces)
                    {
                        long id;
                        try { id = listador.IdEnlaceDuro(ruta); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                        { id = -1; }
                        // A second name of an already seen hard link is skipped, so its bytes
                        // count once. When the id lookup fails the file is counted normally.
                        if (id >= 0 && !idsVistos.Add(id)) { res.EnlacesDuros++; continue; }
                    }
                    long enDisco = EnDisco(e, ruta, cluster, listador);
                    carpeta.BytesSueltos += enDisco;
                    grandes.Agregar(ruta, enDisco, e);
                    nBytes += enDisco;
                }
                if (avance is not null) avance.Report(new AvanceEspacio(nArchivos, nCarpetas, nBytes));
            }
        }

        // De las hojas hacia la raíz: cada carpeta ya recibió todo lo de adentro cuando
        // le toca sumarse a la suya.
        for (int i = aProcesar.Count - 1; i >= 0; i--)
        {
            NodoEspacio n = aProcesar[i];
            n.Bytes += n.BytesSueltos;
            if (n.SinLeer) n.Incompleto = true;
            // Children are sorted largest first; their totals are final because they were
            // processed earlier in this reverse pass.
            n.Hijos.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            if (n.Padre is { } p)
            {
                p.Bytes += n.Bytes;
                p.Archivos += n.Archivos;
                // The +1 counts the child folder itself, on top of the folders below it.
                p.Carpetas += n.Carpetas + 1;
                if (n.Incompleto) p.Incompleto = true;
            }
        }

        // Taken from the aggregated root, so this excludes folders skipped by exclusion.
        res.Archivos = res.Raiz.Archivos;
        res.Carpetas = res.Raiz.Carpetas;
        res.Grandes = grandes.Ordenada();
        res.Segundos = sw.Elapsed.TotalSeconds;
        if (avance is not null) avance.Report(new AvanceEspacio(nArchivos, nCarpetas, nBytes));
        return res;
    }

    /// <summary>
    /// Keeps the largest N files. _iMin points at the smallest kept entry, so a new file only gets
    /// in if it beats that one.
    /// </summary>
    private sealed class Grandes
    {
        private readonly int _max;
        private readonly List<ArchivoGrande> _lista;
        private int _iMin;

        public Grandes(int max)
        {
            _max = Math.Max(0, max);
            _lista = new();
            _iMin = -1;
        }

        public void Agregar(string ruta, long bytes, EntradaEspacio e)
        {
            // Todavía no ocupa en disco: no hay nada que recuperar borrando el archivo.
            if (_max == 0 || bytes <= 0) return;
            // Ties with the current minimum are rejected, so the earlier file is kept.
            if (_lista.Count >= _max && bytes <= _lista[_iMin].Bytes) return;
            DateTime m = DateTime.MinValue;
            // Dates out of range or zero are kept as DateTime.MinValue and don't stop the file
            // from being listed.
            if (e.FechaUtc > 0)
                try { m = DateTime.FromFileTimeUtc(e.FechaUtc); }
                catch (ArgumentOutOfRangeException) { m = DateTime.MinValue; }
            var g = new ArchivoGrande
            {
                Ruta = ruta, Bytes = bytes, Tamano = e.Tamano,
                Modificado = m, Atributos = e.Atributos,
            };
            if (_lista.Count < _max) _lista.Add(g);
            else _lista[_iMin] = g;
            // Linear rescan for the new minimum, O(N) per insertion.
            _iMin = 0;
            for (int i = 1; i < _lista.Count; i++)
                if (_lista[i].Bytes < _lista[_iMin].Bytes) _iMin = i;
        }

        public List<ArchivoGrande> Ordenada() => _lista.OrderByDescending(x => x.Bytes).ToList();
    }
}
