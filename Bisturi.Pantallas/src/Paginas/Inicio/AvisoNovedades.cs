using Microsoft.UI.Dispatching;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;

namespace Bisturi.Pantallas.Paginas.Inicio;

/// <summary>
/// El aviso de novedades: al abrir Bisturí con un número de versión nuevo (<c>Novedades.AlIniciar</c>),
/// un cartel con lo que cambió. <see cref="MostrarTodasAsync"/> lo abre a pedido con todas las novedades.
/// </summary>
public static class AvisoNovedades
{
    /// <summary>Chequea, y si hay novedades sin ver abre el cartel. Nunca tumba la app.</summary>
    public static void MostrarSiHaceFalta(IHost host)
    {
        // Without a FrameworkElement there is no dispatcher or dialog owner, so nothing is shown.
        if (host is not FrameworkElement origen)
            return;
        // This is queued on the UI dispatcher, so the check runs after the current work. Its
        // errors are caught inside the callback because nobody awaits it.
        origen.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
        {
            try
            {
                Novedades.AlIniciar(
                    host.Servicios.Estado.Config,
                    Novedades.CargarDoc(host.Raiz),
                    host.Servicios.Sesion.Version,
                    entradas => _ = MostrarAsync(host, origen, entradas),
                    host.Textos.Idioma);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "novedades", ex);
            }
        });
    }

    /// <summary>Abre el cartel con todas las novedades hasta la versión actual.</summary>
    public static async Task MostrarTodasAsync(IHost host)
    {
        if (host is not FrameworkElement origen)
            return;
        // Unlike MostrarSiHaceFalta, loading errors here are not caught and reach the caller.
        var entradas = Novedades.Todas(Novedades.CargarDoc(host.Raiz), host.Servicios.Sesion.Version, host.Textos.Idioma);
        await MostrarAsync(host, origen, entradas);
    }

    /// <summary>
    /// Muestra el cartel con las novedades. Con una sola, su título es el mensaje; con varias, cada una
    /// lleva su número de versión en una fila propia.
    /// </summary>
    private static async Task MostrarAsync(IHost host, FrameworkElement origen, IReadOnlyList<EntradaNovedades> entradas)
    {
        try
        {
            var t = host.Textos;

            // Sin novedades se dice, en vez de no hacer nada.
            if (entradas.Count == 0)
            {
                host.AvisoBreve(t.T("nov.nada", "Todavía no hay novedades para mostrar."));
                return;
            }

            var items = new List<FilaLista>();
            foreach (var entrada in entradas)
            {
                // Version rows are added only when there are several entries. With one entry its
                // title is already the message.
                if (entradas.Count > 1)
                    items.Add(new FilaLista(
                        t.T("nov.version", "Bisturí {0}: {1}", entrada.Version, entrada.Titulo), "E946", "Info"));
                foreach (var punto in entrada.Puntos)
                    items.Add(new FilaLista(punto, "E73E", "Exito"));
            }

            var msj = entradas.Count == 1
                        ? entradas[0].Titulo
                        : t.T("nov.msj", "Esto es lo que cambió desde la última vez que lo abriste.");
            // entradas is non-empty here, so [0] is safe. Its version is the one in the title.
            await DialogoLista.Mostrar(origen, t.T("nov.titulo", "Novedades de Bisturí {0}", entradas[0].Version),
                                       msj, items, null, t.T("nov.entendido", "Entendido"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErroresApp.Registrar(host.Servicios.Sesion.Rutas, "novedades (cartel)", ex);
        }
    }
}
