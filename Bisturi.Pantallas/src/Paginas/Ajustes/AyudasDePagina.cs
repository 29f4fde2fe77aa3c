using System.Threading.Tasks;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Inicio;
using Microsoft.UI.Xaml;

namespace Bisturi.Pantallas.Paginas.Ajustes
{
    /// <summary>
    /// Ayudas chicas que varias páginas usan igual: pedir admin con un aviso, y abrir
    /// un destino avisando si no se encuentra. Un solo criterio en vez de repetirlo.
    /// </summary>
    public static class AyudasDePagina
    {
        /// <summary>True si hay permisos; si no, muestra el aviso con cómo ganarlos.</summary>
        public static async Task<bool> RequiereAdmin(FrameworkElement origen, IHost host)
        {
            // With admin rights the warning is skipped entirely. Callers only need to check the
            // returned bool and stop on false.
            if (host.Servicios.Estado.EsAdmin) return true;
            var t = host.Textos;
            await Dialogos.Avisar(origen,
                t.T("admin.titulo", "Abrí Bisturí como administrador"),
                t.T("admin.msj3", "Para esto Bisturí necesita permisos de administrador: así como está sólo podés mirar. Cerralo y abrilo desde su acceso directo."));
            return false;
        }

        /// <summary>Abre <paramref name="destino"/> y avisa si no se pudo (cerrado a mano, URL rota).</summary>
        public static bool Abrir(IHost host, string destino)
        {
            // The open is delegated to Ayudas.AbrirComoUsuario, and only a false result leads to
            // logging and the on-screen warning.
            if (Ayudas.AbrirComoUsuario(destino))
                return true;

            host.Servicios.Sesion.Log.Detalle($"No se pudo abrir {destino}");
            // The message depends on the kind of target. A web link tells the user to paste it
            // into the browser by hand, and anything else is treated as a path that may have
            // moved.
            host.AvisoError(Destinos.EsEnlaceWeb(destino)
                ? host.Textos.T("abrir.noenlace", "No se pudo abrir el enlace. Copialo y pegalo en tu navegador: {0}", destino)
                : host.Textos.T("abrir.noexiste", "No se pudo abrir «{0}»: puede que ya no esté en esa ubicación.", destino));
            return false;
        }

        /// <summary>
        /// Igual que <see cref="Abrir"/> pero para mostrar un archivo resaltado en la carpeta donde está.
        /// </summary>
        public static bool MostrarEnCarpeta(IHost host, string archivo)
        {
            // This follows the same pattern as Abrir: try it, then log and warn only when it
            // returns false.
            if (Ayudas.MostrarEnExplorador(archivo))
                return true;

            host.Servicios.Sesion.Log.Detalle($"No se pudo mostrar {archivo} en la carpeta");
            host.AvisoError(host.Textos.T("abrir.noarchivo", "No se pudo mostrar el archivo «{0}»: puede que ya no esté en esa ubicación.", archivo));
            return false;
        }
    }
}
