/*
 * Runs a list of OperacionSistema values and returns a list of results, alongside a settable
 * Incierto flag.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IComoSistema
    {
        bool Incierto { get; set; }
        /// <summary>
        /// tiempoSeg defaults to 120 and experto to false.
        /// </summary>
        IReadOnlyList<ResultadoOperacionSistema> Ejecutar(IReadOnlyList<OperacionSistema> operaciones,
            int tiempoSeg = 120, bool experto = false);
    }
}
