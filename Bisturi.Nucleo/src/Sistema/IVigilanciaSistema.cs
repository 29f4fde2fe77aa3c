/*
 * Reads update history and removes tasks through COM or schtasks, and app folders. It reads and
 * toggles the DNS log, reads DNS events since a time and the DNS cache, maps process ints to
 * strings, and pulls a remote query log with credentials.
 */
using System;
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IVigilanciaSistema
    {
        IReadOnlyList<EntradaHistorialWu> HistorialWu(int cantidad);
        void QuitarTareaCom(string carpeta, string nombre);
        void QuitarTareaSchtasks(string carpeta, string nombre);
        void QuitarCarpetaApp(string ruta);
        EstadoLogDns EstadoLogDns();
        /// <summary>
        /// tamMax defaults to 0 when only the toggle is passed.
        /// </summary>
        void PonerLogDns(bool habilitado, long tamMax = 0);
        IReadOnlyList<EventoDns> EventosDns(DateTime desde);
        IReadOnlyList<string> CacheDns();
        IReadOnlyDictionary<int, string> Procesos();
        /// <summary>
        /// max defaults to 5000, and desde limits entries by time.
        /// </summary>
        IReadOnlyList<ConsultaDns> QuerylogAdGuard(string url, string usuario, string clave,
            string cliente, DateTime desde, int max = 5000);
    }
}
