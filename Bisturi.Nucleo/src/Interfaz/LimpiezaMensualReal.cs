using System.Linq;
using Bisturi.Nucleo.Herramientas.Limpieza;
using Bisturi.Nucleo.Vigilancia;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Vehículo real de la limpieza recurrente: borra con la capa de limpieza y devuelve la suma de los bytes liberados.</summary>
public sealed class LimpiezaMensualReal : ILimpiezaMensual
{
    private readonly ServicioLimpieza _limpieza;

    /// <summary>Solo guarda el servicio de limpieza.</summary>
    public LimpiezaMensualReal(ServicioLimpieza limpieza) => _limpieza = limpieza;

    /// <summary>Ejecuta la limpieza sobre los ids y devuelve la suma de lo liberado.</summary>
    public long Limpiar(IReadOnlyList<string> ids)
    {
        // This blocks the caller until the asynchronous cleanup finishes. GetResult rethrows the
        // original exception rather than an AggregateException.
        var resultados = _limpieza.LimpiarAsync(ids.ToArray()).GetAwaiter().GetResult();
        // Failed entries still add their Liberado value, and an empty id list gives 0.
        return resultados.Sum(r => r.Liberado);
    }
}
