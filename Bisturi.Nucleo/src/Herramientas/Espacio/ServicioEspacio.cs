using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Espacio;

/// <summary>
/// Lo que ocupa cada unidad, y los archivos grandes, con explicación y salida segura. Lo que sigue
/// es puro cálculo, sacado del panel: qué unidades hay, qué contexto rige al medir (perfil, nube,
/// papelera), el escaneo de verdad y la Papelera. Lo que toca Windows sigue en
/// <see cref="SistemaWindows"/>.
/// </summary>
public sealed class ServicioEspacio
{
    private SistemaWindows _sistema;         // lectura del equipo y salida a la Papelera
    private IEspacioSistema _espacio;      // la mayor parte del servicio usa solo esta parte
    private Bitacora _log;
    private readonly Traductor _t;
    public const int MaxFilas             = 30;   // carpetas que se muestran como mucho
    public const int MaxArchivos          = 50;   // archivos grandes que se muestran
    private const int ArchivosGrandesPorUnidad = 500; // los que se guardan del escaneo (muestran y criban)

    public ServicioEspacio(SistemaWindows sistema, IEspacioSistema herramientas, Bitacora log, Traductor? traductor = null)
    {
        _sistema = sistema;
        _espacio = herramientas;
        _log = log;
        _t = traductor ?? Textos.PorDefecto;
    }

    // ---- Las unidades ----
    public IReadOnlyList<UnidadFija> Unidades()
    {
        var d = new List<UnidadFija>();
        // La del sistema, primero; después por letra.
        d.AddRange(_espacio.UnidadesFijas().OrderBy(u => !u.Sistema).ThenBy(u => u.Letra, StringComparer.Ordinal));
        return d;
    }

    /// <summary>Las unidades que no están listas en esta sesión (una CD metida, una lectora).</summary>
    public IReadOnlyList<string> UnidadesNoListas()
    {
        // Any failure other than running out of memory is logged and yields an empty list, so the
        // panel still opens.
        try { return _espacio.UnidadesNoListas(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Detalle("No se pudieron mirar las unidades no listas: " + ex.Message);
            return [];
        }
    }

    private string LetraSistema()
    {
        // "%SystemDrive%" viene con los dos puntos puestos; se quitan.
        return _sistema.Equipo.ExpandirVariables("%SystemDrive%").TrimEnd(':').ToUpperInvariant();
    }

    /// <summary>
    /// Las rutas que rigen al clasificar: el perfil de esta sesión, las carpetas de nube y la
    /// Papelera del volumen. Se leen fresco con cada escaneo (no son caras).
    /// </summary>
    public ContextoEspacio LeerContexto()
    {
        PerfilSesion? ps = null;
        try { ps = PerfilSesion.Obtener(_sistema.Equipo, _sistema.Registro, _log); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Detalle("No se pudo leer el perfil de la sesión: " + ex.Message);
        }
        // A null or failed profile read counts as a different account.
        bool mismo = ps is { Mismo: true };

        string? perfil = null;
        // Environment variables describe the account running the process, so they are used only
        // when it is the session's own account; otherwise the profile read from the session is
        // used.
        if (mismo)                                                           perfil = _sistema.Equipo.ExpandirVariables("%USERPROFILE%");
        else if (ps is { Ok: true, Perfil: { Length: > 0 } p })              perfil = p;

        string? carpetasPerfiles = null;
        try
        {
            var rpl = _sistema.Registro.Leer("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "ProfilesDirectory");
            if (rpl.ExisteValor) carpetasPerfiles = _sistema.Equipo.ExpandirVariables(Valores.ATexto(rpl.Valor));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Detalle("No se pudo leer la carpeta de perfiles: " + ex.Message);
        }
        // Without the registry value, the profiles folder falls back to the parent of the profile
        // path.
        if (string.IsNullOrEmpty(carpetasPerfiles) && !string.IsNullOrEmpty(perfil))
            carpetasPerfiles = Path.GetDirectoryName(perfil.Replace('\\', '/'))?.Replace('/', '\\');

        // Las carpetas en la nube: las variables (OneDrive y sus versiones) y las cuentas del
        // registro. Se deduplican; el motor las ordena solo por contención.
        var nube = new List<string>();
        // The OneDrive variables belong to the running account, so they are only trusted when it
        // is the session account; the HKCU accounts are read in every case.
        if (mismo)
        {
            foreach (var v in (string[])["OneDrive", "OneDriveConsumer", "OneDriveCommercial"])
            {
                var val = _sistema.Equipo.ExpandirVariables("%" + v + "%");
                // A value that still has '%' was not defined and is skipped.
                if (val.Length > 0 && !val.Contains('%')) nube.Add(val);
            }
        }
        try
        {
            foreach (var cuenta in _sistema.Registro.Subclaves("HKCU", @"Software\Microsoft\OneDrive\Accounts"))
            {
                var ru = _sistema.Registro.Leer("HKCU", @"Software\Microsoft\OneDrive\Accounts\" + cuenta, "UserFolder");
                if (ru.ExisteValor) { var uf = Valores.ATexto(ru.Valor); if (uf is { Length: > 0 }) nube.Add(uf); }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Detalle("Sin cuentas de OneDrive en el registro: " + ex.Message); }

        // La Papelera de cada unidad fija (dentro de la información de su volumen); carpeta "$Recycle.Bin".
        var papeleras = _espacio.UnidadesFijas().Select(u => u.Letra).ToList();

        return new ContextoEspacio(LetraSistema(), _sistema.Equipo.ExpandirVariables("%windir%"), perfil, carpetasPerfiles,
                                   nube.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), papeleras, mismo);
    }

    // ---- El escaneo de una unidad ----
    public Task<ResultadoEspacio> EscanearAsync(string unidad, IProgress<AvanceEspacio>? avance = null,
                                                 CancellationToken cancelar = default)
    {
        return Task.Run(() =>
        {
            // Accepts "c", "C:" or "c:\" alike and normalises them to the upper-case letter.
            unidad = unidad.TrimEnd(':', '\\').ToUpperInvariant();
            var disco = _espacio.UnidadesFijas().FirstOrDefault(x => x.Letra.Equals(unidad, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException($"La unidad {unidad}: no está disponible.");
            string raiz = unidad + ":\\";

            // En la unidad del sistema, windir se recorre parcial.
            var parcial = new List<string>();
            // Only on the system drive is windir walked partially; on other drives the list stays
            // empty.
            if (disco.Sistema)
            {
                string windir = _sistema.Equipo.ExpandirVariables("%windir%");
                // An unexpanded variable still contains '%' and is not taken as a path.
                if (windir is { Length: > 0 } && !windir.Contains('%')) parcial.Add(windir);
            }

            var r = RecorridoEspacio.Escanear(raiz, parcial, _espacio.Cluster(raiz), ArchivosGrandesPorUnidad,
                                               _espacio.Listador, avance, cancelar);

            // Los puntos de restauración, en la sombra de esta unidad.
            long? restauracion = null;
            try { restauracion = _espacio.PuntosRestauracion(unidad); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.Detalle("No se pudo leer cuánto ocupan los puntos de restauración: " + ex.Message);
            }

            // Lo usado de la unidad, con el dato de la letra leído de nuevo tras el escaneo.
            var dActual = _espacio.UnidadesFijas().FirstOrDefault(x => x.Letra.Equals(unidad, StringComparison.OrdinalIgnoreCase));
            // The flag is set only when the drive was found again after the scan, and the root was
            // read or the scan was cancelled.
            bool respondio = dActual is not null && (!r.Raiz.SinLeer || r.Cancelado);
            // Size and free space come from the fresh reading when there is one, so "usado"
            // reflects the disk after the scan; otherwise the figures from before the scan are
            // kept.
            if (dActual is not null) disco = dActual;
            // For example, a 500 GB disk with 120 GB free gives 380 GB used; the system share is
            // then derived from this, the scanned bytes and the restore points.
            long usado = disco.Tamano - disco.Libre;
            var cl = ClasesEspacio.ResolverResultado(usado, r.Raiz.Bytes, restauracion);

            _log.Info($"Qué ocupa {raiz}: {r.Archivos:N0} archivos, {r.Carpetas:N0} carpetas en {r.Segundos:N1} s; "
                   + $"sin leer {r.SinLeer}, enlaces {r.Enlaces}, repetidos {r.EnlacesDuros}{(r.Cancelado ? " (cancelada)" : "")}");

            return new ResultadoEspacio
            {
                Unidad = unidad, EsSistema = disco.Sistema,
                Raiz = r.Raiz, Grandes = r.Grandes,
                Archivos = r.Archivos, Carpetas = r.Carpetas, SinLeer = r.SinLeer, Enlaces = r.Enlaces, EnlacesDuros = r.EnlacesDuros,
                Cancelado = r.Cancelado, Segundos = r.Segundos,
                Tamano = disco.Tamano, Libre = disco.Libre, Usado = usado,
                Sistema = cl.Sistema, Restauracion = cl.Restauracion,
                Ctx = LeerContexto(), Fecha = DateTime.Now, Respondio = respondio,
            };
        }, cancelar);
    }

    // ---- La Papelera ----
    /// <summary>Cuánto guarda la Papelera de una unidad, y hasta dónde entra ahí un archivo grande.</summary>
    public InfoPapelera LeerInfoPapelera(string unidad)
    {
        var disco = _espacio.DatosDeUnidad(unidad);
        string? guid = null; try { guid = _espacio.VolumenGuid(unidad + ":\\"); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Detalle($"No se pudo leer el volumen de {unidad}: {ex.Message}"); }
        long? max = null; bool noMover = false;
        if (guid is not null)
        {
            var rMax  = _sistema.Registro.Leer("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + guid, "MaxCapacity");
            // MaxCapacity stays null when absent or not convertible, so the default is left to the
            // resolver.
            if (rMax.ExisteValor && Valores.AUInt32(rMax.Valor) is { } m) max = m;
            var rNuke = _sistema.Registro.Leer("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + guid, "NukeOnDelete");
            if (rNuke.ExisteValor && Valores.AUInt32(rNuke.Valor) == 1) noMover = true;
        }
        // The policy is checked in both hives; either one set to 1 blocks moving to the bin, just
        // as NukeOnDelete on the volume does.
        foreach (var hive in (string[])["HKCU", "HKLM"])
        {
            var r = _sistema.Registro.Leer(hive, @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoRecycleFiles");
            if (r.ExisteValor && Valores.AUInt32(r.Valor) == 1) noMover = true;
        }

        // Sin volumen legible, no se inventa el tamaño de la Papelera.
        return ClasesEspacio.ResolverPapelera(disco?.Fija ?? false, max, noMover, disco?.Tamano ?? 0, guid is null);
    }

    /// <summary>Manda rutas a la Papelera de a una, en el
    /// orden que llegan y sin dejar que alguna lo pase de grande.</summary>
    public Task<IReadOnlyList<ResultadoPapelera>> EnviarAPapeleraAsync(IReadOnlyList<string> rutas,
                                                                         nint ventana = 0,
                                                                         CancellationToken cancelar = default)
    {
        return Task.Run<IReadOnlyList<ResultadoPapelera>>(() =>
        {
            var ctx = LeerContexto();
            var infos = new Dictionary<string, InfoPapelera>(StringComparer.OrdinalIgnoreCase);
            var acumulado = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var d = new List<ResultadoPapelera>();
            foreach (var ruta in rutas)
            {
                cancelar.ThrowIfCancellationRequested();
                d.Add(EnviarUno(ruta, ctx, infos, acumulado, ventana));
            }
            return d;
        }, cancelar);
    }

    /// <summary>
    /// Manda una ruta a la Papelera tras revisar que se pueda; el acumulado de cada unidad cuenta
    /// cuánto va llevando la tanda.
    /// </summary>
    private ResultadoPapelera EnviarUno(string ruta, ContextoEspacio ctx, Dictionary<string, InfoPapelera> infos,
                             Dictionary<string, long> acumulado, nint ventana)
    {
        try
        {
            // A non-canonical path is rejected before any file system access, with the same reason
            // as a protected location.
            if (!ClasesEspacio.EsCanonica(ruta)) return new ResultadoPapelera(ruta, false, 0, "protegido");
            var info = _espacio.InfoArchivo(ruta);                                   // el tamaño de verdad, el de hoy
            if (info is null) return new ResultadoPapelera(ruta, false, 0, "no-existe");
            // Cloud placeholders and links are never sent, whatever their class.
            if (RecorridoEspacio.EstaEnNube(info.Atributos)) return new ResultadoPapelera(ruta, false, 0, "nube-o-enlace");
            if (!ClasesEspacio.Clasificar(ruta, false, ctx).Papelera) return new ResultadoPapelera(ruta, false, 0, "protegido");

            char letra = char.ToUpperInvariant(ruta[0]);
            string u = letra.ToString();
            // Bin limits are read once per drive letter and reused for the rest of the batch.
            if (!infos.TryGetValue(u, out var cap)) infos[u] = cap = LeerInfoPapelera(u);   // por unidad, a la tanda
            long tamano = info.Longitud;
            long mochila = acumulado.GetValueOrDefault(u);
            var entra = ClasesEspacio.EntraEnLaPapelera(tamano + mochila, cap);
            // When the file fits alone but not on top of what this batch already sent, the reason
            // is "grande-tanda" instead of "grande". With 3 GB already sent, a 2 GB file against a
            // 4 GB cap fails in total but passes alone.
            if (!entra.Ok)             // si solo no entra por lo que ya lleva la tanda, se dice aparte
                return new ResultadoPapelera(ruta, false, 0,
                    entra.Motivo == "grande" && mochila > 0
                    && ClasesEspacio.EntraEnLaPapelera(tamano, cap).Ok
                        ? "grande-tanda"
                        : entra.Motivo);
            // Paths of 260 characters or more are refused here, before the shell is asked to move
            // them.
            if (ruta.Length >= 260) return new ResultadoPapelera(ruta, false, 0, "larga");  // el shell no lo manda
            // A junction can be swapped in after the checks above, so the resolved path must still
            // equal the requested one; if it resolves elsewhere or not at all, nothing is sent.
            string? rutaFinal = _espacio.RutaFinal(ruta);                      // re-chequeo: un junction puesto entre medio cambia dónde se mira
            if (rutaFinal is null || !rutaFinal.Equals(ruta, StringComparison.OrdinalIgnoreCase))
            {
                _log.Detalle($"Papelera: {ruta} ahora lleva a {rutaFinal}: no se toca");
                return new ResultadoPapelera(ruta, false, 0, "cambio");
            }
            int codigo = _espacio.EnviarAPapelera(ruta, ventana);
            // Success is judged by the file being gone afterwards, not by the returned code; only
            // when it still exists is the code turned into a reason.
            if (_espacio.InfoArchivo(ruta) is not null)   // lo que cuenta es que ya no esté, no el código
            {
                _log.Detalle($"Papelera: {ruta} no se movió (código {codigo})");
                return new ResultadoPapelera(ruta, false, 0, ClasesEspacio.MotivoDeCodigoPapelera(codigo));
            }
            // The batch total grows only for files that actually left, so a failed send does not
            // make later files look too big.
            acumulado[u] = mochila + tamano;       // sin lo mandado no crece la tanda
            _log.Info($"A la Papelera: {ruta} ({Tamanos.Formato(tamano)})");
            return new ResultadoPapelera(ruta, true, tamano, "");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            return new ResultadoPapelera(ruta, false, 0, ex.Message);
        }
    }

    // ---- Las filas de una carpeta ----
    public IReadOnlyList<FilaEspacio> Filas(ResultadoEspacio r, NodoEspacio nodo)
    {
        // Reference comparison: the system and restore-point rows are added only at the top level.
        bool esRaiz = nodo == r.Raiz;
        var d = new List<FilaEspacio>();

        // Cada carpeta hija es una fila; los archivos sueltos de esta carpeta, otra.
        foreach (var h in nodo.Hijos)
            d.Add(new FilaEspacio(h.Nombre, h.Ruta, h.Bytes, h, true, false, "", "", ""));
        // Loose files become a single row, with no node and the folder's own path, and only when
        // they add up to more than zero.
        if (nodo.BytesSueltos > 0)
            d.Add(new FilaEspacio(_t("esp.sueltos", "Archivos sueltos en esta carpeta"), nodo.Ruta, nodo.BytesSueltos, null, false, true, "", "", ""));

        if (esRaiz)
        {
            if (r.Sistema > 0)
            {
                string etiq = r.EsSistema
                    ? _t("esp.windows", "Windows y archivos del sistema")
                    : _t("esp.sistemaotra", "Del sistema y lo que no se pudo leer");
                // La ruta de windir solo en la unidad del sistema.
                string senderoEnlace = r.EsSistema ? (r.Ctx.WinDir ?? "") : "";
                d.Add(new FilaEspacio(etiq, senderoEnlace, r.Sistema, null, false, false, "sistema",
                    _t("esp.windowsexp", "Aproximado: lo usado menos todo lo demás. No se toca a mano; lo que se puede achicar sin riesgo está en Limpieza."), "limpieza"));
            }
            if (r.Restauracion is > 0)
                d.Add(new FilaEspacio(_t("esp.restauracion", "Puntos de restauración"), "", r.Restauracion.Value, null, false, false,
                    "sistema", _t("esp.restauracionexp", "Los guarda Windows para poder volver atrás (Bisturí crea uno antes de aplicar cambios). Se administran en Protección del sistema."), ""));
        }

        // Rows are sorted by size before classifying; the synthetic rows already have a class and
        // are left as they are.
        var filas = d.OrderByDescending(f => f.Bytes).ToList();
        // La clase de cada fila de carpeta se pregunta al motor.
        for (int i = 0; i < filas.Count; i++)
        {
            var f = filas[i];
            // Only unclassified folder rows with a path are sent to the engine; the loose-files
            // row keeps no class.
            if (f.Clase.Length == 0 && f.Ruta.Length > 0 && !f.Sueltos)
            {
                var c = ClasesEspacio.Clasificar(f.Ruta, true, r.Ctx).Clase;
                var tc = ClasesEspacio.TextoDeClase(c, _t);
                filas[i] = f with { Clase = c, Explica = tc?.Texto ?? "", Accion = tc?.Accion ?? "" };
            }
        }
        return filas;
    }

    /// <summary>
    /// Los archivos grandes que están dentro de la carpeta mostrada, en el orden
    /// del escaneo, cada uno con su explicación o el motivo de por qué no se manda a la Papelera.
    /// </summary>
    public IReadOnlyList<FilaArchivoGrande> ArchivosGrandes(ResultadoEspacio r, NodoEspacio nodo)
    {
        var filas = new List<FilaArchivoGrande>();
        // Only the first MaxArchivos matches within the shown folder are taken, in scan order.
        foreach (var g in r.Grandes.Where(g => ClasesEspacio.RutaDentro(g.Ruta, nodo.Ruta)).Take(MaxArchivos))
        {
            var cl = ClasesEspacio.Clasificar(g.Ruta, false, r.Ctx);
            bool nubeOEnlace = RecorridoEspacio.EstaEnNube(g.Atributos);
            bool mandable = cl.Papelera && !nubeOEnlace;
            var b = "";
            if (!mandable)
            {
                var t = ClasesEspacio.TextoDeClase(cl.Clase, _t);
                // A class text wins; otherwise the reason is the cloud or link, then a different
                // account, then outside the user's folders.
                b = t?.Texto ?? (nubeOEnlace
                    ? _t("esp.c.nube",   "Está sincronizado con una nube o es un acceso directo: no se manda a la Papelera desde acá.")
                    : !r.Ctx.MismaCuenta ? _t("esp.c.cuenta", "Bisturí se abrió con otra cuenta de administrador: iría a la Papelera de esa cuenta.")
                    : _t("esp.c.fuera", "Está fuera de tus carpetas: abrilo en el Explorador si querés borrarlo."));
            }
            filas.Add(new FilaArchivoGrande(g, mandable, b));
        }
        return filas;
    }

    /// <summary>
    /// Saca un archivo que se mandó a la Papelera del resultado del escaneo: descuenta de la carpeta
    /// y de cada ancestro que lo contenía (y, en la suya, de los sueltos) para que los números sigan
    /// calzando sin reescanear.
    /// </summary>
    public static void QuitarArchivo(ResultadoEspacio res, string ruta, long bytes)
    {
        // Removed by exact, case-sensitive path match.
        res.Grandes.RemoveAll(g => g.Ruta == ruta);
        var dir = Path.GetDirectoryName(ruta.Replace('\\', '/'))?.Replace('/', '\\') ?? "";
        var a = res.Raiz;
        while (a is not null)
        {
            // Every node on the path loses the bytes and one file, clamped at zero so a stale size
            // cannot go negative.
            a.Bytes = Math.Max(0, a.Bytes - bytes);
            if (a.Archivos > 0) a.Archivos--;
            // The loop stops at the file's own folder, which is also the only one whose loose
            // bytes drop.
            if (a.Ruta.TrimEnd('\\').Equals(dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                a.BytesSueltos = Math.Max(0, a.BytesSueltos - bytes);
                break;
            }
            // If no child contains the folder, the walk ends without touching loose bytes.
            a = a.Hijos.FirstOrDefault(h => ClasesEspacio.RutaDentro(dir, h.Ruta));
        }
    }
}
