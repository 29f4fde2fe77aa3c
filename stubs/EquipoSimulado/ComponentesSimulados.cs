// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// Los componentes: las apps de la Store (instaladas, aprovisionadas y sus carpetas en disco), las
// capacidades opcionales y las características de Windows, en el archivo de estado. Lo que en Windows
// es DISM acá cambia el estado directamente. Cada lectura relee el estado: no hay caché que limpiar.
using Bisturi.Nucleo;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class ComponentesSimulados : IComponentes
{
    private const string SinSoporte = "El equipo simulado no tiene esta parte de Windows.";

    private readonly ArchivoEstado _archivo;

    internal ComponentesSimulados(ArchivoEstado archivo) => _archivo = archivo;

    public void LimpiarCache() { }

    // --- Apps de la Store ---

    /// <summary>La búsqueda del núcleo (comodines incluidos) sobre los paquetes del estado.</summary>
    public IReadOnlyList<AppxRaw> LeerAppx(string paquete) => _archivo.Leer(e => Indice(e).Buscar(paquete));

    private static IndiceAppx Indice(Estado e) => new(
        e.Appx.Where(p => p.Value.Instalado).Select(p => new PaqueteInstalado(p.Value.Nombre, p.Key, p.Value.Ubicacion, p.Value.SinRemover)),
        e.Appx.Where(p => p.Value.Provisionado).Select(p => (p.Value.Nombre, p.Key)));

    /// <summary>Quitar para todos los usuarios y desaprovisionar: los archivos quedan en disco.</summary>
    public void QuitarAppx(string paquete) => Quitar(paquete);

    /// <summary>DISM desaprovisiona y PackageManager quita para el usuario: con un solo usuario, lo mismo.</summary>
    public void QuitarAppxConDism(string paquete) => Quitar(paquete);

    private void Quitar(string paquete) => _archivo.Cambiar(e =>
    {
        ExigirAdmin(e, "quitar " + paquete + " para todos los usuarios");
        foreach (var completo in Indice(e).Buscar(paquete).SelectMany(a => a.Completos.Concat(a.Provisiones)))
        {
            var p = e.Appx[completo];
            if (p.SinRemover)
                throw new InvalidOperationException($"No se pudo quitar {completo}: es parte de Windows (0x80073CFA).");
            p.Instalado = p.Provisionado = false;
        }
    });

    /// <summary>Vuelve a registrar cada carpeta por su manifiesto; falso si una ya no está en disco.</summary>
    public bool RegistrarAppx(IReadOnlyList<string> ubicaciones)
    {
        if (ubicaciones.Count == 0) return false;
        return _archivo.Cambiar(e =>
        {
            var paquetes = ubicaciones.Select(u => e.Appx.Values.FirstOrDefault(p => p.Ubicacion.Equals(u, StringComparison.OrdinalIgnoreCase))).ToList();
            if (paquetes.Any(p => p is null)) return false;
            foreach (var p in paquetes) p!.Instalado = true;
            return true;
        });
    }

    /// <summary>winget es el alias que deja el Instalador de aplicaciones: sin ese paquete, no hay (null).</summary>
    public string RutaWinget() => _archivo.Leer(e => Winget(e))!;

    internal static string? Winget(Estado e)
        => e.Appx.Values.Any(p => p.Instalado && p.Nombre.Equals("Microsoft.DesktopAppInstaller", StringComparison.OrdinalIgnoreCase))
            ? e.Equipo.Variables.GetValueOrDefault("LOCALAPPDATA", @"C:\Users\Default\AppData\Local") + @"\Microsoft\WindowsApps\winget.exe"
            : null;

    public ResultadoWinget InstalarConWinget(string id, string fuente, int tiempoSeg)
        => throw new NotSupportedException("El equipo simulado no baja programas de internet.");

    public void AbrirEnTienda(string productId) => throw new NotSupportedException("El equipo simulado no tiene la Microsoft Store.");

    public LecturaApps LeerAppsInstaladas() => throw new NotSupportedException(SinSoporte);

    // --- Capacidades y características ---

    /// <summary>Por patrón, como la tabla de DISM; null si no hay ninguna.</summary>
    public ComponenteRaw LeerCapacidad(string nombre) => _archivo.Leer(e => e.Capacidades
        .Where(c => Patron.Coincide(c.Key, nombre)).Select(c => new ComponenteRaw(c.Key, c.Value)).FirstOrDefault())!;

    public bool CapacidadEnCurso(string nombre) => throw new NotSupportedException(SinSoporte);

    // /Remove-Capability y la API nativa terminan en lo mismo.
    public void QuitarCapacidad(string nombre) => PonerCapacidad(nombre, "NotPresent");
    public void QuitarCapacidadConApi(string nombre) => PonerCapacidad(nombre, "NotPresent");
    public void AgregarCapacidad(string nombre) => PonerCapacidad(nombre, "Installed");

    private void PonerCapacidad(string nombre, string estado) => _archivo.Cambiar(e =>
    {
        ExigirAdmin(e, "cambiar la capacidad " + nombre);
        if (!e.Capacidades.ContainsKey(nombre))
            throw new InvalidOperationException($"DISM no conoce la capacidad {nombre}.");
        e.Capacidades[nombre] = estado;
    });

    public void PrecargarCaracteristicas() { }

    /// <summary>Por su nombre exacto; null si esta build no la tiene.</summary>
    public ComponenteRaw LeerCaracteristica(string nombre) => _archivo.Leer(e =>
        e.Caracteristicas.Where(c => c.Key.Equals(nombre, StringComparison.OrdinalIgnoreCase))
            .Select(c => new ComponenteRaw(c.Key, c.Value)).FirstOrDefault())!;

    // /Enable-Feature, /Disable-Feature y la API nativa terminan en lo mismo.
    public void PonerCaracteristica(string nombre, bool habilitada) => CambiarCaracteristica(nombre, habilitada);
    public void PonerCaracteristicaConApi(string nombre, bool habilitada) => CambiarCaracteristica(nombre, habilitada);

    private void CambiarCaracteristica(string nombre, bool habilitada) => _archivo.Cambiar(e =>
    {
        ExigirAdmin(e, "cambiar la característica " + nombre);
        if (!e.Caracteristicas.ContainsKey(nombre))
            throw new InvalidOperationException($"DISM no conoce la característica {nombre} (0x800F080C).");
        e.Caracteristicas[nombre] = habilitada ? "Enabled" : "Disabled";
    });

    internal static void ExigirAdmin(Estado e, string que)
    {
        if (!EquipoSimulado.EsSistema && !e.Equipo.Admin)
            throw new UnauthorizedAccessException($"Acceso denegado: {que} pide ser administrador.");
    }

    public DefenderRaw LeerDefender() => throw new NotSupportedException(SinSoporte);
}
