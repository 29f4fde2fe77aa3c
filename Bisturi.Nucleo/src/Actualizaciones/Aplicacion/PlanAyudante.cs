/*
 * Plans where the helper copy runs from: nombreCopia under carpetaCopias, with BisturiMotor.exe
 * inside, the options as arguments, and systemRoot as the working directory.
 */
namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

public sealed record PlanAyudante(string CarpetaCopia, string ExeCopia, IReadOnlyList<string> Argumentos, string DirectorioTrabajo)
{
    /// <summary>
    /// La copia del ayudante va fuera de la carpeta del programa, jamás adentro: el instalador la pisaría
    /// mientras el ayudante corre.
    /// </summary>
    public static PlanAyudante Planear(OpcionesInstalacion o, string carpetaMotor, string carpetaCopias, string systemRoot, string nombreCopia)
    {
        var copia = Path.Combine(carpetaCopias, nombreCopia);
        if (EstaAdentro(copia, carpetaMotor))
        {
            throw new InvalidOperationException("La copia del ayudante tiene que estar FUERA de la carpeta del programa: el instalador la pisaría.");
        }
        return new PlanAyudante(copia, Path.Combine(copia, "BisturiMotor.exe"), o.ComoArgumentos(), systemRoot);
    }

    private static bool EstaAdentro(string ruta, string carpeta)
    {
        // The trailing separator stops 'C:\App2' from counting as inside 'C:\App'. The check runs
        // both ways, so a copy folder that contains the program folder is refused as well.
        var a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ruta)) + Path.DirectorySeparatorChar;
        var b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(carpeta)) + Path.DirectorySeparatorChar;
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
    }
}
