/*
 * Runs a file with an argument list. tiempoSeg defaults to 120, noMatar to false and
 * esperaLecturaMs to 5000.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IProcesos
    {
        ResultadoProceso Ejecutar(string archivo, IReadOnlyList<string> argumentos,
            int tiempoSeg = 120, bool noMatar = false, int esperaLecturaMs = 5000);
    }
}
