/*
 * Reads a map of named bool settings and sets one setting by name.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IMemoriaSistema
    {
        IReadOnlyDictionary<string, bool> Leer();
        void Poner(string ajuste, bool valor);
    }
}
