using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>
/// Lo común de las actualizaciones: el canal estable/beta, la comparación por
/// versión, la carpeta donde bajar, el tope de cada cuánto buscar, el archivito
/// de resultado de la última instalación y el texto del avance mientras baja.
/// </summary>
/// <param name="rutas">Dónde vive la instalación.</param>
/// <param name="version">La versión de este Bisturí.</param>
public sealed partial class ActualizacionesApp(Rutas rutas, string version)
{
    /// <summary>
    /// Carpeta donde se bajan los instaladores.
    /// </summary>
    public string CarpetaDescargas => Path.Combine(rutas.Base, "actualizaciones");

    /// <summary>
    /// Dónde deja el instalador el archivito de resultado. Estático y con las
    /// rutas adentro, para poder usarlo sin armar esta clase.
    /// </summary>
    /// <param name="rutas">Dónde vive la carpeta.</param>
    /// <returns>La ruta.</returns>
    public static string RutaResultadoDe(Rutas rutas)
        => Path.Combine(rutas.Base, "actualizaciones", "ultima-instalacion.txt");

    /// <summary>
    /// La ruta del archivito de resultado.
    /// </summary>
    public string RutaResultado => RutaResultadoDe(rutas);

    /// <summary>
    /// Mira el canal pedido. Estable se mira solo; beta prueba el beta y también
    /// el estable, y se queda con la que corresponde.
    /// </summary>
    /// <param name="canal">El canal de descargas ("estable" o "beta").</param>
    /// <param name="segundos">El tope de la consulta en cada canal.</param>
    /// <returns>La ficha más nueva que corresponde a la configuración.</returns>
    public FichaActualizacion Buscar(string canal = "estable", int segundos = 15)
    {
        // Beta is looked up first. For any channel other than "beta", that single lookup is the
        // whole answer, so an unknown channel name goes to the library unchanged.
        var elegida = FichaActualizacion.De(Bisturi.Licencia.Actualizaciones.Buscar(canal, version, segundos));
        if (canal != "beta")
        {
            return elegida;
        }

        // A beta user also gets a stable release that is newer than the latest beta, so the stable
        // channel is always looked up as well.
        var estable = FichaActualizacion.De(Bisturi.Licencia.Actualizaciones.Buscar("estable", version, segundos));
        return ElegirLaMasNueva(elegida, estable);
    }

    /// <summary>
    /// Entre el beta y el estable, el que corresponde: primero ganan los que no
    /// dieron error al mirar; después gana la versión más nueva si hay
    /// actualización.
    /// </summary>
    /// <param name="beta">La ficha del canal beta.</param>
    /// <param name="estable">La ficha del canal estable.</param>
    /// <returns>La que corresponde instalar.</returns>
    public static FichaActualizacion ElegirLaMasNueva(FichaActualizacion beta,
        FichaActualizacion estable)
    {
        // A failed stable lookup hands back the beta card unchanged, even when the beta card
        // carries its own error, so the caller still sees that error.
        if (!string.IsNullOrEmpty(estable.Error))
        {
            return beta;
        }

        // A beta error only matters when the stable lookup succeeded. In that case stable wins
        // whether or not it has anything new.
        if (!string.IsNullOrEmpty(beta.Error))
        {
            return estable;
        }

        // Beta wins when stable has nothing, or when both have something and stable is not newer,
        // so a tie in versions goes to beta. For example, with beta 2.1 and stable 2.0 both
        // available, beta wins. When neither has anything, beta's empty card is returned.
        return !estable.Hay ||
            (beta.Hay && !Bisturi.Licencia.Actualizaciones.EsMasNueva(estable.Version, beta.Version))
            ? beta
            : estable;
    }

    /// <summary>
    /// El avance de la bajada con MB calculados con base 1048576 y porcentaje
    /// entero. Sin total conocido no hay porcentaje y solo da los MB recibidos.
    /// </summary>
    /// <param name="bajados">Bytes recibidos.</param>
    /// <param name="total">Bytes totales, o cero si no se sabe.</param>
    /// <param name="t">Los textos; null para español.</param>
    /// <returns>El texto para mostrar.</returns>
    public static string TextoProgreso(long bajados, long total,
        Interfaz.TextoApp? t = null)
    {
        // Every caller that passes no texts gets the Spanish defaults.
        t ??= Interfaz.TextosApp.Es;
        // Nunca mostrar más de 100 %.
        if (total > 0)
        {
            // A server that sends more bytes than announced would otherwise push the bar past 100
            // %.
            bajados = Math.Min(bajados, total);
        }

        // Negative byte counts are treated as zero. For example, 5242880 bytes is 5 MB.
        double mb = Math.Max(0, bajados) / 1048576d;
        // Zero or a negative total means the size is unknown, so only the received MB are shown.
        if (total <= 0)
        {
            return t("act.progresosin", "Bajando la actualización… {0} MB",
                Math.Round(mb).ToString(CultureInfo.CurrentCulture));
        }

        // Floor means 100 % appears only once every byte has arrived. For example, 99.6 % shows as
        // 99.
        int pct = (int)Math.Clamp(Math.Floor(bajados * 100d / total), 0d, 100d);
        return t("act.progreso", "Bajando la actualización… {0} % ({1} de {2} MB)",
            pct,
            Math.Round(mb).ToString(CultureInfo.CurrentCulture),
            Math.Round(total / 1048576d).ToString(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Baja y verifica un instalador, con un tope para cada paquete y otro para
    /// el total. La carpeta se barre antes, para no acumular instaladores viejos.
    /// </summary>
    /// <param name="ficha">La descarga elegida.</param>
    /// <param name="segundos">El tope de cada paquete de datos.</param>
    /// <param name="progreso">Avance por cada paquete.</param>
    /// <param name="cancelado">Pregunta barata si se cancela.</param>
    /// <param name="maxSegundos">El tope del total.</param>
    /// <returns>La ruta del instalador ya verificado.</returns>
    public string Descargar(FichaActualizacion ficha, int segundos = 300,
        Action<long, long>? progreso = null, Func<bool>? cancelado = null,
        int maxSegundos = 1800)
    {
        // The folder is swept before the download, so only one installer is ever left lying in it.
        this.LimpiarInstaladores();
        try
        {
            return Bisturi.Licencia.Actualizaciones.Descargar(ficha.ALib(),
                this.CarpetaDescargas, segundos, progreso, cancelado, maxSegundos);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Si la bajada o la verificación fallan, no queda un instalador a medias.
            this.LimpiarInstaladores();
            // The original exception keeps travelling to the caller after the partial file is
            // gone. Out-of-memory is rethrown without the cleanup.
            throw;
        }
    }

    /// <summary>
    /// Tira los instaladores que ya estén en la carpeta.
    /// </summary>
    private void LimpiarInstaladores()
    {
        if (!Directory.Exists(this.CarpetaDescargas))
        {
            return;
        }

        // Only files matching the installer's name pattern are removed. The result file in the
        // same folder survives.
        foreach (var viejo in Directory.GetFiles(this.CarpetaDescargas, "Bisturi-Setup-*"))
        {
            try
            {
                // A file that is locked or denied stays where it is, and the sweep carries on with
                // the rest.
                File.Delete(viejo);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Si toca buscar solo: nunca se buscó, la marca no se entiende o está en el
    /// futuro, o la última búsqueda es de hace las horas pedidas o más.
    /// </summary>
    /// <param name="ultimaBusqueda">La fecha ida y vuelta de la última búsqueda; vacío si no hubo.</param>
    /// <param name="ahoraUtc">El "ahora" en UTC.</param>
    /// <param name="horas">Cada cuántas horas se busca por iniciativa propia.</param>
    /// <returns>Cierto si toca.</returns>
    public static bool TocaBuscar(string ultimaBusqueda, DateTime ahoraUtc,
        int horas = 20)
    {
        if (string.IsNullOrEmpty(ultimaBusqueda))
        {
            return true;
        }

        // A stamp that cannot be parsed counts as never searched, so a corrupt setting cannot
        // block automatic checks forever.
        if (!DateTime.TryParse(ultimaBusqueda, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var ultimaUtc))
        {
            return true;
        }

        // Without an offset, the parsed value is Unspecified and ToUniversalTime treats it as
        // local time. A negative gap means the clock moved back, and that also triggers a search.
        // For example, a 20-hour limit with 19.9 hours elapsed means no search yet.
        double horasTranscurridas = (ahoraUtc - ultimaUtc.ToUniversalTime()).TotalHours;
        return horasTranscurridas < 0 || horasTranscurridas >= horas;
    }

    /// <summary>
    /// Mira el archivito de resultado de la última actualización (el que dejó el
    /// instalador) y lo BORRA, para que un aviso nada más se vea una vez. Devuelve
    /// null si no hay nada, si no se puede leer o si el archivo no dice en qué estuvo.
    /// </summary>
    /// <param name="t">Los textos; null para español.</param>
    /// <returns>El aviso.</returns>
    public AvisoResultadoActualizacion? LeerResultado(Interfaz.TextoApp? t = null)
    {
        t ??= Interfaz.TextosApp.Es;
        var arch = this.RutaResultado;
        if (!File.Exists(arch))
        {
            return null;
        }

        string linea;
        try
        {
            // The contents are a single line of the form state|version.
            linea = File.ReadAllText(arch, Encoding.UTF8).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        try
        {
            // The file is deleted before it is parsed, so a malformed line is still removed and
            // the notice never repeats.
            File.Delete(arch);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            /* da igual: ya leímos */
        }

        var partes = linea.Split('|');
        // A line with no '|' says nothing about the outcome, so nothing is reported.
        if (partes.Length < 2)
        {
            return null;
        }

        var estado = partes[0];
        var ver = partes[1];

        // Success counts only when the written version is empty or equals the running one. A "0"
        // for a different version falls through to the stale-version message below.
        if (estado == "0" && (ver.Length == 0 || ver == version))
        {
            return new AvisoResultadoActualizacion(true, "",
                t("act.lista", "Bisturí se actualizó a la {0}.", version));
        }

        // Any state that is not recognised is shown verbatim as an exit code.
        var motivo = estado switch
        {
            "hash" => t("act.reshash",
                "el instalador no coincidió con el original al ir a instalarlo, así que no se ejecutó"),
            "sinhash" => t("act.ressinhash",
                "la ficha de la actualización no traía la huella de control, así que no se ejecutó"),
            "abierta" => t("act.resabierta",
                "Bisturí seguía abierto cuando tenía que instalarse, así que no se instaló nada"),
            "error" or "noarranca" => t("act.resnoarranca",
                "el instalador no pudo arrancar (puede haberlo bloqueado el antivirus)"),
            "0" => t("act.resvieja",
                "el instalador terminó bien pero sigue abierta la versión anterior: cerrá Bisturí y abrilo de nuevo"),
            _ when Restaurada().IsMatch(estado) => t("act.resrestaurada",
                "el instalador se cortó a la mitad (código {0}) y se devolvió la versión anterior", estado[..estado.IndexOf('+', StringComparison.Ordinal)]),
            _ => t("act.rescodigo", "el instalador terminó con el código {0}", estado),
        };
        // Every failure is marked as worth retrying.
        return new AvisoResultadoActualizacion(false,
            t("act.resfallo", "La actualización no se instaló"),
            t("act.resfallomsj",
                "No se pudo instalar Bisturí {0}: {1}. Seguís con la {2}, que anda como siempre. Probá de nuevo desde Ajustes > Actualizaciones.",
                ver, motivo, version),
            true);
    }

    /// <summary>
    /// El código entero más "+restaurada": lo que escribe el instalador cuando se
    /// cortó y devolvió la versión anterior.
    /// </summary>
    /// <returns>La expresión compilada.</returns>
    [GeneratedRegex("^\\d+\\+restaurada$")]
    private static partial Regex Restaurada();
}
