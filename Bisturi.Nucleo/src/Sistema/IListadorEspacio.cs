/*
 * Lists a folder's entries and reports a path's compressed size and hard-link id, both as long.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IListadorEspacio
    {
        IReadOnlyList<EntradaEspacio> Listar(string carpeta);
        long TamanoComprimido(string ruta);
        long IdEnlaceDuro(string ruta);
    }
}
