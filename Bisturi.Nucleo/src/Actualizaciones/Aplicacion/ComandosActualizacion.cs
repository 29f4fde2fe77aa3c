using System;
using System.Collections.Generic;
using System.Linq;

namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>
/// El corazón de --actualizacion: mirar si hay versión nueva y, si se le pide,
/// bajarla y meterla. Cada host decide la bitácora y cómo sale si algo falla.
/// </summary>
/// <param name="actualizaciones">Las mismas que usa la ventana.</param>
/// <param name="ejecutor">Quién corre el instalador.</param>
/// <param name="log">Dónde se cuenta lo que pasa.</param>
/// <param name="version">La versión de este Bisturí.</param>
public sealed class ComandosActualizacion(ActualizacionesApp actualizaciones,
    IEjecutorActualizacion ejecutor, Bitacora log, string version)
{
    /// <summary>
    /// Las acciones que entiende la orden.
    /// </summary>
    public static readonly IReadOnlyList<string> Acciones = ["buscar", "instalar"];

    /// <summary>
    /// Los canales de descargas.
    /// </summary>
    public static readonly IReadOnlyList<string> Canales = ["estable", "beta"];

    /// <summary>
    /// Ejecuta la orden.
    /// </summary>
    /// <param name="accion">"buscar" o "instalar"; la por omisión, buscar.</param>
    /// <param name="canal">El canal, "estable" o "beta".</param>
    /// <returns>La descarga que se buscó.</returns>
    /// <exception cref="ArgumentException">Acción o canal desconocidos: un error de uso.</exception>
    /// <exception cref="InvalidOperationException">Algo que no se pudo hacer; el host lo muestra y sale con código de falla.</exception>
    public FichaActualizacion Ejecutar(string accion = "buscar", string canal = "estable")
    {
        // Unknown actions and channels are rejected before any network access. The host treats
        // them as usage errors.
        if (!Acciones.Contains(accion))
        {
            throw new ArgumentException(
                $"Acción desconocida: '{accion}'. Disponibles: {string.Join(", ", Acciones)}.");
        }

        if (!Canales.Contains(canal))
        {
            throw new ArgumentException(
                $"Canal desconocido: '{canal}'. Disponibles: {string.Join(", ", Canales)}.");
        }

        // A lookup error turns into a failure of the command instead of a report that there is
        // nothing new.
        var ficha = actualizaciones.Buscar(canal, 15);
        if (!string.IsNullOrEmpty(ficha.Error))
        {
            throw new InvalidOperationException("No se pudo buscar: " + ficha.Error);
        }

        // With nothing new, both actions finish here, so "instalar" downloads nothing.
        if (!ficha.Hay)
        {
            log.Ok($"Bisturí {version} es la última versión del canal {canal}.");
            return ficha;
        }

        log.Info($"Hay una versión nueva en el canal {canal}: {ficha.Version} (tenés {version}).");
        if (ficha.Notas.Length > 0)
        {
            log.Detalle(ficha.Notas);
        }

        if (accion == "instalar")
        {
            // La bajada lleva sus topes de siempre: si la red se queda muda, el
            // comando termina con la falla en vez de colgarse.
            var archivo = actualizaciones.Descargar(ficha);
            // This message describes what the library's download promises. This method checks
            // nothing itself.
            log.Ok($"Bajado y verificado (firma + SHA-256): {archivo}");

            // These flags ask for a silent update run of the installer. A nonzero exit code makes
            // the command fail, while the downloaded file is left in place.
            var codigo = ejecutor.Correr(archivo, ["/S", "/ACTUALIZAR"]);
            if (codigo != 0)
            {
                throw new InvalidOperationException(
                    $"El instalador terminó con el código {codigo} (¿Bisturí estaba abierto?)");
            }

            log.Ok($"Bisturí actualizado a {ficha.Version}.");
        }

        return ficha;
    }
}
