using System.Data;
using System.Linq;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// El acceso único a DISM a la hora de LEER "qué está instalado". Cada lista se lee UNA vez por
/// proceso y se reusa. Las fichas sueltas (/Get-FeatureInfo) se piden por nombre, y solo para las
/// características que no aparecen en la lista completa.
/// </summary>
public sealed class ListasDism
{
    private readonly IProcesos _procesos;
    private readonly string _dism;
    private readonly Bitacora _log;
    private const int SegundosDism = 175;
    private const int NombreDesconocido = -2146498548;
    private readonly LecturasServicing _lecturas = new();
    private readonly Lock _candado = new();
    private List<ComponenteRaw>? _capacidades, _caracteristicas;
    private List<(string Nombre, string PackageName)>? _provisionados;
    private Task<List<ComponenteRaw>>? _precarga;
    private readonly Dictionary<string, ComponenteRaw?> _fueraDeLaTabla = new(StringComparer.OrdinalIgnoreCase);

    public ListasDism(IProcesos procesos, string rutaDism, Bitacora log)
    {
        _procesos = procesos; _dism = rutaDism; _log = log;
    }

    /// <summary>Cuántas lecturas de DISM se hicieron y cuántas se reusaron.</summary>
    public LecturasServicing Lecturas => _lecturas;

    /// <summary>
    /// Descarta las listas cacheadas, incluida una precarga en vuelo, para que la próxima lectura
    /// vea el estado vigente.
    /// </summary>
    public void Limpiar()
    {
        // Only the lock-guarded fields are reset here; the read counters are forgotten outside the
        // lock.
        using (_candado.EnterScope())
        {
            _capacidades = _caracteristicas = null; _provisionados = null;
            _precarga = null;
            _fueraDeLaTabla.Clear();
        }
        _lecturas.Olvidar();
    }

    /// <summary>
    /// Every list read goes through _lecturas under its display name, so repeated reads of the same
    /// name are counted and reused rather than rerunning DISM; "/English" keeps the output language
    /// fixed for the parsers.
    /// </summary>
    private string Dism(string nombre, params string[] argumentos) => _lecturas.Leer(nombre, () =>
    {
        var r = _procesos.Ejecutar(_dism, ["/Online", "/English", .. argumentos], SegundosDism);
        if (r.TiempoAgotado) throw new TimeoutException($"Windows no respondió en {SegundosDism} s");
        if (r.ExitCode != 0) throw new InvalidOperationException($"DISM devolvió 0x{r.ExitCode:X8}");
        return r.Salida;
    }, LecturasServicing.SegundosPorDefecto);

    public ComponenteRaw? Capacidad(string nombre)
    {
        List<ComponenteRaw> tabla;
        // The capability table is read under the lock, so a second caller waits for the first read
        // instead of launching DISM again.
        using (_candado.EnterScope())
            tabla = _capacidades ??= LeerTabla("las capacidades de Windows", "/Get-Capabilities");
        // Capabilities are matched with Patron.Coincide, unlike features, which need an exact
        // case-insensitive name.
        return tabla.FirstOrDefault(c => Patron.Coincide(c.Nombre, nombre));
    }

    /// <summary>
    /// The full table is tried first; the per-name /Get-FeatureInfo read only happens when the name
    /// is absent from it.
    /// </summary>
    public ComponenteRaw? Caracteristica(string nombre)
        => CaracteristicasCompletas().FirstOrDefault(c => c.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase))
           ?? CaracteristicaFueraDeLaTabla(nombre);

    private ComponenteRaw? CaracteristicaFueraDeLaTabla(string nombre)
    {
        // The lock is not held while DISM runs, so two threads asking for the same unknown name at
        // once may both reach _lecturas.
        using (_candado.EnterScope())
            if (_fueraDeLaTabla.TryGetValue(nombre, out var cacheado)) return cacheado;
        var leido = _lecturas.Leer("la característica " + nombre, () =>
        {
            var r = _procesos.Ejecutar(_dism, ["/Online", "/English", "/Get-FeatureInfo", "/FeatureName:" + nombre], SegundosDism);
            if (r.TiempoAgotado) throw new TimeoutException($"Windows no respondió en {SegundosDism} s");
            // An unknown feature name is an answer, not a failure: it returns null so the miss is
            // cached and the same name is not asked again.
            if (r.ExitCode == NombreDesconocido) return null;
            if (r.ExitCode != 0) throw new InvalidOperationException($"DISM devolvió 0x{r.ExitCode:X8}");
            var estado = SalidaDism.EstadoDeFicha(r.Salida);
            return estado != null ? new ComponenteRaw(nombre, estado) : null;
        }, LecturasServicing.SegundosPorDefecto);
        // A null result is stored too, so a name DISM does not know is looked up only once per
        // process.
        using (_candado.EnterScope()) _fueraDeLaTabla[nombre] = leido;
        return leido;
    }

    public IReadOnlyList<(string Nombre, string PackageName)> Provisionados()
    {
        using (_candado.EnterScope())
            return _provisionados ??= SalidaDism.Provisionados(Dism("las apps aprovisionadas", "/Get-ProvisionedAppxPackages"));
    }

    private List<ComponenteRaw> LeerTabla(string nombre, string operacion)
        => SalidaDism.Tabla(Dism(nombre, operacion, "/Format:Table")).Select(f => new ComponenteRaw(f.Nombre, f.Estado)).ToList();

    /// <summary>
    /// Arranca la lectura de las características en segundo plano; si después se piden, se reusa
    /// ese resultado.
    /// </summary>
    public void PrecargarCaracteristicas()
    {
        using (_candado.EnterScope())
        {
            // A cached list or a preload already in flight makes this a no-op, so at most one
            // background read exists at a time.
            if (_caracteristicas != null || _precarga != null) return;
            _precarga = Task.Run(() => LeerTabla("las características de Windows", "/Get-Features"));
        }
    }

    private List<ComponenteRaw> CaracteristicasCompletas()
    {
        Task<List<ComponenteRaw>>? precarga;
        using (_candado.EnterScope())
        {
            if (_caracteristicas != null) return _caracteristicas;
            precarga = _precarga;
            // The task is taken out under the lock so only one caller waits on it; later callers
            // fall through to the locked read below.
            _precarga = null;
        }
        if (precarga != null)
            try
            {
                // The wait allows five seconds beyond the DISM timeout so the preload's own
                // timeout fires first. If it still isn't done, its result is dropped and the table
                // is read again below.
                if (precarga.Wait(TimeSpan.FromSeconds(SegundosDism + 5)))
                    using (_candado.EnterScope()) return _caracteristicas = precarga.Result;
            }
            catch (AggregateException e) { _log.Detalle("No se pudo terminar la lectura de las características: " + e.GetBaseException().Message); }
        using (_candado.EnterScope()) // bajo el candado: la lista no se lee dos veces en paralelo
            return _caracteristicas ??= LeerTabla("las características de Windows", "/Get-Features");
    }
}
