using System;
using System.Threading.Tasks;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;

namespace Bisturi.Pantallas.Paginas.Ajustes
{
    /// <summary>
    /// Lo que Bisturí hace apenas se abre, en segundo plano (buscar si hay
    /// una versión nueva y fijarse si una actualización deshizo algo).
    /// </summary>
    public static class AlAbrir
    {
        /// <summary>
        /// El tema guardado se aplica al crear la ventana: si no, Bisturí abriría en el tema
        /// del sistema y parpadearía al cambiar a oscuro.
        /// </summary>
        public static void AplicarTemaGuardado(IHost host)
        {
            // When no theme has been saved yet, the value falls back to "sistema", the same
            // default the Settings selector shows.
            host.AplicarTema(host.Servicios.Estado.Config.Cad("tema", "sistema"));
        }

        /// <summary>
        /// Cada paso es independiente y se aísla: si uno falla, los demás igual corren.
        /// </summary>
        /// <param name="origen">Cualquier control ya montado (sirve de nexo para avisar en pantalla).</param>
        public static async Task Iniciar(FrameworkElement origen, IHost host)
        {
            // 1) Resultado de una actualización recién instalada. Va primero, antes que lo demás.
            await Seguro(host, "Resultado de la actualización", () => ActualizacionDeBisturi.MostrarResultado(origen, host));

            // 2) Vigilancia "mi PC" vs. Registro (Novedades y actualizaciones del sistema).
            await Task.WhenAll([
                Seguro(host, "Vigilancia al abrir", () => VigilanciaUi.Leer(origen, host)),
                // 3) Actualización de Bisturí, si toca buscarla.
                Seguro(host, "Buscar actualizaciones", () => ActualizacionDeBisturi.BuscarSiToca(origen, host)),
            ]);
        }

        /// <summary>
        /// This wraps one startup step so that a failure is logged under its label and never
        /// reaches the caller. Only OutOfMemoryException propagates, so the other steps still run
        /// after any other error.
        /// </summary>
        private static async Task Seguro(IHost host, string donde, Func<Task> paso)
        {
            try
            {
                await paso();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // The "AlAbrir: " prefix marks errors from startup steps in the log, so they can
                // be told apart from the same operations started from a page.
                ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "AlAbrir: " + donde, e);
            }
        }
    }
}
