/*
 * Queries startup data: Run values by hive and path, startup folders and their files, shortcut
 * targets, file existence, executable folders and boot events.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IArranqueSistema
    {
        IReadOnlyList<ValorRun> LeerRun(string hive, string ruta);
        CarpetasInicio CarpetasInicio();
        IReadOnlyList<ArchivoInicio> ArchivosInicio(string carpeta);
        string DestinoAcceso(string rutaLnk);
        string EditorArchivo(string ruta);
        bool ExisteArchivo(string ruta);
        IReadOnlyList<string> CarpetasDeEjecutables();
        /// <summary>
        /// maximo caps the number of events asked for.
        /// </summary>
        IReadOnlyList<EventoArranque> EventosArranque(int maximo);
    }
}
