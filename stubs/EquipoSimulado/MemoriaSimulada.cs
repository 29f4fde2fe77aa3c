// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// El administrador de memoria (Get-, Enable- y Disable-MMAgent) sobre el archivo de estado.
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class MemoriaSimulada : IMemoriaSistema
{
    private readonly ArchivoEstado _archivo;

    internal MemoriaSimulada(ArchivoEstado archivo) => _archivo = archivo;

    public IReadOnlyDictionary<string, bool> Leer() =>
        _archivo.Leer(e => new Dictionary<string, bool>(e.Memoria, StringComparer.OrdinalIgnoreCase));

    /// <summary>Sólo los ajustes que el equipo tiene.</summary>
    public void Poner(string ajuste, bool valor) => _archivo.Cambiar(e =>
    {
        if (!e.Memoria.ContainsKey(ajuste))
            throw new ArgumentException("ajuste de memoria desconocido: " + ajuste);
        e.Memoria[ajuste] = valor;
    });
}
