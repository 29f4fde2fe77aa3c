namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// Acceso al sistema: listador de espacio, unidades, restauracion,
/// rutas, archivos y papelera.
/// </summary>
public interface IEspacioSistema
{
    IListadorEspacio Listador { get; }

    IReadOnlyList<UnidadFija> UnidadesFijas();

    /// <summary>
    /// Cluster size for the given root, for sizing allocations.
    /// </summary>
    long Cluster(string raiz);

    /// <summary>
    /// Nullable: an implementation may return null for a drive where no restore-point figure
    /// applies.
    /// </summary>
    long? PuntosRestauracion(string unidad);

    string NombreVisible(string ruta);

    DatosUnidad DatosDeUnidad(string unidad);

    string VolumenGuid(string raiz);

    string RutaFinal(string ruta);

    InfoArchivo InfoArchivo(string ruta);

    /// <summary>
    /// Returns an int status code whose meaning depends on the implementation; ventana is a native
    /// window handle.
    /// </summary>
    int EnviarAPapelera(string ruta, nint ventana);

    /// <summary>
    /// Unidades cuyo escaneo quedo incompleto. Por defecto ninguna.
    /// </summary>
    IReadOnlyList<string> UnidadesNoListas() => System.Array.Empty<string>();
}
