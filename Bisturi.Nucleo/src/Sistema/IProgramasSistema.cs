/*
 * Reads Appx packages, locates winget and runs it with a timeout, and installs winget
 * asynchronously. The async install returns a string, reports text progress through an optional
 * IProgress, and accepts a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Bisturi.Nucleo.Sistema
{
    public interface IProgramasSistema
    {
        IReadOnlyList<PaqueteAppx> LeerPaquetesAppx();
        string RutaWinget();
        ResultadoProceso EjecutarWinget(IReadOnlyList<string> argumentos, int tiempoSeg,
            int esperaLecturaMs = 5000);
        Task<string> InstalarWingetAsync(IProgress<string>? avance, CancellationToken cancelar);
    }
}
