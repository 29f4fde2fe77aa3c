/*
 * Lists process ids by name and ends a process by id, opens the explorer, reads or restarts
 * physical network cards, and deletes a registry tree.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IArreglosSistema
    {
        IReadOnlyList<int> IdsProcesosSesion(IReadOnlyList<string> nombres);
        void CortarProceso(int id);
        void AbrirExploradorSinElevar();
        IReadOnlyList<PlacaFisicaEstado> PlacasFisicas();
        /// <summary>
        /// LeerPlaca and ReiniciarPlaca both address a card by its int ifIndex.
        /// </summary>
        PlacaFisicaEstado LeerPlaca(int ifIndex);
        void ReiniciarPlaca(int ifIndex);
        void BorrarArbolRegistro(string hive, string ruta);
    }
}
