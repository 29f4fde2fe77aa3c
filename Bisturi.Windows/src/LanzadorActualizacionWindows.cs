using System.Diagnostics;
using System.Globalization;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Actualizaciones.Aplicacion;

namespace Bisturi.Windows;

/// <summary>
/// Lanza el ayudante que instala una actualización: una copia de <c>BisturiMotor.exe</c> (con sus
/// bibliotecas) fuera de la carpeta del programa, para que el instalador pueda reemplazarla mientras
/// el ayudante espera a que la app se cierre.
/// </summary>
public sealed class LanzadorActualizacionWindows(Rutas rutas, Bitacora log)
{
    public void Lanzar(OpcionesInstalacion opciones)
    {
        string programa = AppContext.BaseDirectory;
        if (!File.Exists(Path.Combine(programa, "BisturiMotor.exe")))
            throw new FileNotFoundException("No está BisturiMotor.exe junto al programa: la actualización se instala a mano.", Path.Combine(programa, "BisturiMotor.exe"));
        // Elevated, the copy goes where only administrators can write, since it runs elevated too;
        // otherwise it goes in the user's own temporary folder.
        string copias = CarpetaProtegida.EsAdmin()
            ? CarpetaProtegida.Crear(Path.Combine(rutas.Base, "ayudante"))
            : Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Bisturi-ayudante")).FullName;
        BorrarCopiasViejas(copias);
        var plan = PlanAyudante.Planear(opciones, programa, copias, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "copia-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(plan.CarpetaCopia);
        // The motor's libraries and runtime files sit at the top of the program folder; the data
        // folders (catalog/, data/…) are not needed to install.
        foreach (var archivo in Directory.EnumerateFiles(programa))
            File.Copy(archivo, Path.Combine(plan.CarpetaCopia, Path.GetFileName(archivo)), overwrite: true);
        var psi = new ProcessStartInfo(plan.ExeCopia) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = plan.DirectorioTrabajo };
        foreach (var a in plan.Argumentos) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar el ayudante de la actualización.");
        log.Info($"Ayudante de la actualización en marcha (versión {opciones.Version}, proceso {p.Id}).");
    }

    /// <summary>Las copias de lanzamientos anteriores; una que siga en uso se deja.</summary>
    private void BorrarCopiasViejas(string copias)
    {
        foreach (var vieja in Directory.EnumerateDirectories(copias, "copia-*"))
        {
            try { Directory.Delete(vieja, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { log.Detalle($"No se pudo borrar la copia vieja del ayudante {vieja}: {e.Message}"); }
        }
    }
}
