/*
 * Async, cancellable steps: test DNS providers, switch to one by id, check internet, revert DNS,
 * install programs by id and clean by id, the last two returning one result per item.
 */
using Bisturi.Nucleo.Red;

namespace Bisturi.Nucleo.Interfaz.Asistente;

public interface IPasosExtras
{
    Task<IReadOnlyList<FilaPruebaDns>> ProbarDnsAsync(CancellationToken ct);
    Task UsarDnsAsync(string proveedorId, CancellationToken ct);
    Task<bool> HayInternetAsync(CancellationToken ct);
    Task VolverDnsAsync(CancellationToken ct);
    Task<IReadOnlyList<ResultadoPrograma>> InstalarProgramasAsync(IReadOnlyList<string> ids, CancellationToken ct);
    Task<IReadOnlyList<ResultadoLimpieza>> LimpiarAsync(IReadOnlyList<string> ids, CancellationToken ct);
}
