/*
 * Finds which named processes have windows, reads and empties the recycle bin, and reports free
 * system space as a nullable long.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface ILimpiezaSistema
    {
        IReadOnlyList<string> ProcesosConVentana(IReadOnlyList<string> nombres);
        LecturaPapelera LeerPapelera();
        void VaciarPapelera();
        long? EspacioLibreSistema();
    }
}
