using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;
using global::Windows.ApplicationModel;
using global::Windows.Foundation;
using global::Windows.Management.Deployment;

namespace Bisturi.Windows;

/// <summary>
/// Apps de la Store (PackageManager), capacidades y características (DISM por línea de comandos y
/// por su API), winget y Defender. Las listas leídas quedan en caché hasta <see cref="LimpiarCache"/>.
/// </summary>
public sealed class ComponentesWindows : IComponentes
{
    private const int SegundosServicing = 900;
    private const int SegundosPaquete = 300;
    private readonly Sesiones _contexto;
    private readonly string _dism = Path.Combine(Environment.SystemDirectory, "dism.exe");
    private readonly ListasDism _listas;
    private readonly EnCursoCapacidades _enCurso = new();
    private IndiceAppx? _indice;

    public ComponentesWindows(Sesiones contexto)
    {
        _contexto = contexto;
        _listas = new ListasDism(contexto.Procesos, _dism, contexto.Log);
    }

    public Sesiones Contexto => _contexto;

    public void LimpiarCache() { _listas.Limpiar(); _indice = null; }

    // --- Apps de la Store ---

    private IndiceAppx Indice()
    {
        if (_indice is { } i) return i;
        var pm = new PackageManager();
        IEnumerable<Package> paquetes;
        // Every user's packages need administrator rights; without them, only this user's.
        try { paquetes = pm.FindPackages().ToList(); }
        catch (UnauthorizedAccessException) { paquetes = pm.FindPackagesForUser("").ToList(); }
        var instalados = paquetes.Select(p => new PaqueteInstalado(p.Id.Name, p.Id.FullName, Ubicacion(p),
            p.SignatureKind == PackageSignatureKind.System)).ToList();
        IReadOnlyList<(string, string)> provisionados = [];
        // DISM needs administrator rights; without them the provisioned side reads as empty.
        try { provisionados = _listas.Provisionados(); }
        catch (InvalidOperationException e) { _contexto.Log.Detalle("No se pudieron leer las apps aprovisionadas: " + e.Message); }
        return _indice = new IndiceAppx(instalados, provisionados);
    }

    /// <summary>Un paquete a medio instalar no tiene carpeta: queda vacía.</summary>
    private static string Ubicacion(Package p)
    {
        try { return p.InstalledPath ?? ""; }
        catch (Exception e) when (e is COMException or FileNotFoundException or UnauthorizedAccessException) { return ""; }
    }

    public IReadOnlyList<AppxRaw> LeerAppx(string paquete) => Indice().Buscar(paquete);

    /// <summary>La familia de un nombre completo: nombre_versión_arq_recurso_editor → nombre_editor.</summary>
    private static string Familia(string completo)
    {
        var p = completo.Split('_');
        return p.Length >= 2 ? p[0] + "_" + p[^1] : completo;
    }

    private static void Esperar(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> op, string que)
    {
        var t = op.AsTask();
        try
        {
            if (!t.Wait(TimeSpan.FromSeconds(SegundosPaquete)))
                throw new TimeoutException($"Windows no terminó de {que} en {SegundosPaquete} s");
        }
        catch (AggregateException e) { throw new InvalidOperationException($"No se pudo {que}: {e.GetBaseException().Message}", e.GetBaseException()); }
        if (t.Result.ExtendedErrorCode is { } error)
            throw new InvalidOperationException($"No se pudo {que}: {t.Result.ErrorText.Trim()} (0x{error.HResult:X8})");
    }

    public void QuitarAppx(string paquete)
    {
        var pm = new PackageManager();
        try
        {
            foreach (var a in LeerAppx(paquete))
            {
                foreach (var completo in a.Completos)
                    Esperar(pm.RemovePackageAsync(completo, RemovalOptions.RemoveForAllUsers), "quitar " + completo);
                // Deprovisioning keeps the app from coming back for accounts created later.
                foreach (var prov in a.Provisiones)
                    Esperar(pm.DeprovisionPackageForAllUsersAsync(Familia(prov)), "desaprovisionar " + prov);
            }
        }
        finally { LimpiarCache(); }
    }

    public void QuitarAppxConDism(string paquete)
    {
        var pm = new PackageManager();
        try
        {
            foreach (var a in LeerAppx(paquete))
            {
                foreach (var prov in a.Provisiones)
                    Dism("quitar la app aprovisionada " + prov, "/Remove-ProvisionedAppxPackage", "/PackageName:" + prov);
                foreach (var completo in a.Completos)
                    Esperar(pm.RemovePackageAsync(completo), "quitar " + completo);
            }
        }
        finally { LimpiarCache(); }
    }

    public bool RegistrarAppx(IReadOnlyList<string> ubicaciones)
    {
        if (ubicaciones.Count == 0) return false;
        var pm = new PackageManager();
        try
        {
            foreach (var u in ubicaciones)
            {
                var manifiesto = Path.Combine(u, "AppxManifest.xml");
                // Files gone from disk cannot be registered again: the caller reinstalls instead.
                if (!File.Exists(manifiesto)) return false;
                Esperar(pm.RegisterPackageAsync(new Uri(manifiesto), null, DeploymentOptions.None), "registrar " + u);
            }
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or COMException)
        {
            _contexto.Log.Detalle("No se pudo volver a registrar la app: " + e.Message);
            return false;
        }
        finally { LimpiarCache(); }
    }

    /// <summary>Null si winget no está.</summary>
    public string RutaWinget() => WingetWindows.Ruta()!;

    public ResultadoWinget InstalarConWinget(string id, string fuente, int tiempoSeg)
        => WingetWindows.Instalar(_contexto.Procesos, id, fuente, tiempoSeg);

    public void AbrirEnTienda(string productId)
        => Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?ProductId=" + Uri.EscapeDataString(productId)) { UseShellExecute = true })?.Dispose();

    public LecturaApps LeerAppsInstaladas()
    {
        try
        {
            var apps = new PackageManager().FindPackagesForUser("").Select(p => new AppInstalada(
                p.Id.Name, p.Id.FamilyName, $"{p.Id.Version.Major}.{p.Id.Version.Minor}.{p.Id.Version.Build}.{p.Id.Version.Revision}",
                p.Id.Publisher, p.SignatureKind.ToString(), p.SignatureKind == PackageSignatureKind.System)).ToList();
            IReadOnlyList<string> aprovisionadas = [];
            try { aprovisionadas = _listas.Provisionados().Select(x => x.Nombre).ToList(); }
            catch (InvalidOperationException e) { _contexto.Log.Detalle("No se pudieron leer las apps aprovisionadas: " + e.Message); }
            return new LecturaApps(apps, aprovisionadas, "");
        }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new LecturaApps([], [], e.Message);
        }
    }

    // --- Capacidades y características ---

    /// <summary>dism.exe /Online sobre el sistema; 3010 (pide reinicio) cuenta como éxito.</summary>
    private void Dism(string que, params string[] argumentos)
    {
        string nombre = argumentos.Last().Split(':', 2)[^1];
        _enCurso.ExigirLibre(nombre);
        // Cutting DISM short leaves servicing stuck, so on timeout it is left running and tracked.
        var r = _contexto.Procesos.Ejecutar(_dism, ["/Online", "/English", "/NoRestart", .. argumentos], SegundosServicing, noMatar: true);
        if (r.TiempoAgotado)
        {
            _enCurso.Anotar(nombre, () => Process.GetProcessesByName("dism").Length > 0);
            throw new InvalidOperationException(MensajesDism.SigueTrabajando(nombre, SegundosServicing / 60));
        }
        if (!MensajesDism.Exito(r.ExitCode)) throw new InvalidOperationException(MensajesDism.Traducir(r.ExitCode, que));
        LimpiarCache();
    }

    /// <summary>La API nativa: si vence el plazo, la operación sigue y queda anotada.</summary>
    private void Api(string nombre, Func<int, Task> operacion)
    {
        _enCurso.ExigirLibre(nombre);
        try
        {
            var tarea = operacion(SegundosServicing);
            if (!tarea.IsCompleted)
            {
                _enCurso.Anotar(nombre, () => !tarea.IsCompleted);
                throw new InvalidOperationException(MensajesDism.SigueTrabajando(nombre, SegundosServicing / 60));
            }
        }
        finally { LimpiarCache(); }
    }

    public ComponenteRaw LeerCapacidad(string nombre) => _listas.Capacidad(nombre)!;

    public bool CapacidadEnCurso(string nombre) => _enCurso.Sigue(nombre);

    public void QuitarCapacidad(string nombre)
        => Dism("quitar la capacidad " + nombre, "/Remove-Capability", "/CapabilityName:" + nombre);

    public void QuitarCapacidadConApi(string nombre)
        => Api(nombre, s => DismNativo.QuitarCapacidad(nombre, "quitar la capacidad " + nombre, s));

    public void AgregarCapacidad(string nombre)
        => Dism("volver a poner la capacidad " + nombre, "/Add-Capability", "/CapabilityName:" + nombre);

    public void PrecargarCaracteristicas() => _listas.PrecargarCaracteristicas();

    public ComponenteRaw LeerCaracteristica(string nombre) => _listas.Caracteristica(nombre)!;

    public void PonerCaracteristica(string nombre, bool habilitada)
        => Dism((habilitada ? "habilitar" : "deshabilitar") + " la característica " + nombre,
            habilitada ? "/Enable-Feature" : "/Disable-Feature", "/FeatureName:" + nombre);

    public void PonerCaracteristicaConApi(string nombre, bool habilitada)
        => Api(nombre, s => DismNativo.PonerCaracteristica(nombre, habilitada,
            (habilitada ? "habilitar" : "deshabilitar") + " la característica " + nombre, s));

    public DefenderRaw LeerDefender()
    {
        try
        {
            var filas = Cim.Leer(@"root\Microsoft\Windows\Defender", "SELECT IsTamperProtected FROM MSFT_MpComputerStatus",
                o => Cim.Bool(o, "IsTamperProtected"));
            return filas.Count == 0 ? new DefenderRaw(false, null) : new DefenderRaw(true, filas[0]);
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            _contexto.Log.Detalle("No se pudo leer Defender: " + e.Message);
            return new DefenderRaw(false, null);
        }
    }
}
