/*
 * Cleans the given ids and returns a single long.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Vigilancia
{
    public interface ILimpiezaMensual
    {
        long Limpiar(IReadOnlyList<string> ids);
    }
}
