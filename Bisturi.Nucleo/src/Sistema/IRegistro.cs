/*
 * Reads, writes and deletes registry values and keys by hive, path and name. reg.exe offers an
 * alternate path for writes and deletes. It can also export a key to a file, and mount and unmount
 * the default profile. SidUsuario is settable, while DefaultMontado is read-only.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IRegistro
    {
        string? SidUsuario { get; set; }
        bool DefaultMontado { get; }
        LecturaRegistro Leer(string hive, string ruta, string nombre);
        bool ExisteClave(string hive, string ruta);
        IReadOnlyList<string> Subclaves(string hive, string ruta);
        IReadOnlyList<string> ClavesFaltantes(string hive, string ruta);
        /// <summary>
        /// Escribir returns a list of strings instead of nothing, so callers receive text back from
        /// each write.
        /// </summary>
        IReadOnlyList<string> Escribir(string hive, string ruta, string nombre, string tipo, object? valor);
        void Borrar(string hive, string ruta, string nombre);
        /// <summary>
        /// Unlike Borrar, this takes no value name and returns a bool.
        /// </summary>
        bool BorrarClaveSiVacia(string hive, string ruta);
        void EscribirConRegExe(string hive, string ruta, string nombre, string tipo, object? valor);
        void BorrarConRegExe(string hive, string ruta, string nombre);
        bool Exportar(string hive, string ruta, string destino);
        void MontarPerfilDefault();
        void DesmontarPerfilDefault();
        long? UltimaEscritura(string hive, string ruta);
    }
}
