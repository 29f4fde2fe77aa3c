/*
 * Manages named tasks: prepares a folder, registers a task from a job file, then starts, stops and
 * deletes it, and lists temporary tasks. CarpetaSistema and PuedeBarrer are read-only.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IProgramadorSistema
    {
        string CarpetaSistema { get; }
        bool PuedeBarrer { get; }
        string PrepararCarpeta();
        void Registrar(string nombre, string archivoTrabajo);
        void Iniciar(string nombre);
        void Detener(string nombre);
        void Borrar(string nombre);
        IReadOnlyList<string> TareasTemporales();
    }
}
