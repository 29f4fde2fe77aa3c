using System.Linq;
using Bisturi.Nucleo.Herramientas.Limpieza;
using Bisturi.Nucleo.Herramientas.Programas;
using Bisturi.Nucleo.Interfaz.Asistente;
using Bisturi.Nucleo.Red;
using Bisturi.Nucleo.Sistema;
using ResultadoLimpieza = Bisturi.Nucleo.Interfaz.Asistente.ResultadoLimpieza;
using ResultadoPrograma = Bisturi.Nucleo.Interfaz.Asistente.ResultadoPrograma;

namespace Bisturi.Nucleo.Interfaz;

/// <summary>Implementación real de los pasos extra del asistente. <see cref="HayInternetAsync"/> reintenta hasta agotar los intentos; el resto de las acciones delega en su servicio.</summary>
public sealed class PasosExtrasReales : IPasosExtras
{
    /// <summary>Intentos que se hacen tras cambiar de servidor antes de darse por caído.</summary>
    public const int IntentosInternet = 5;

    /// <summary>Pausa entre los intentos de <see cref="HayInternetAsync"/> (DNS y reachability tardan un poco en reflejar el cambio).</summary>
    public static readonly TimeSpan EsperaEntreIntentos = TimeSpan.FromSeconds(4);

    private readonly DnsBisturi _dns;
    private readonly ServicioProgramas _programas;
    private readonly ServicioLimpieza _limpieza;
    private readonly ISaludSistema _salud;
    private readonly Func<TimeSpan, CancellationToken, Task> _esperar;

    /// <summary>Construye el grupo sobre las capas que ya conoce el asistente; <paramref name="esperar"/> permite sustituir el reloj en pruebas.</summary>
    public PasosExtrasReales(DnsBisturi dns, ServicioProgramas programas, ServicioLimpieza limpieza, ISaludSistema salud, Func<TimeSpan, CancellationToken, Task>? esperar = null)
    {
        _dns = dns;
        _programas = programas;
        _limpieza = limpieza;
        _salud = salud;
        // Task.Delay already matches the (TimeSpan, CancellationToken) signature, so the real
        // clock needs no adapter.
        _esperar = esperar ?? Task.Delay;
    }

    /// <summary>Mide los servidores DNS en segundo plano.</summary>
    public Task<IReadOnlyList<FilaPruebaDns>> ProbarDnsAsync(CancellationToken ct)
        => Task.Run(() => _dns.Prueba(5, 15), ct);

    /// <summary>Aplica un proveedor probado.</summary>
    public Task UsarDnsAsync(string proveedorId, CancellationToken ct)
        => Task.Run(() => _dns.Elegir(proveedorId), ct);

    /// <summary>Vuelve a la configuración automática de DNS.</summary>
    public Task VolverDnsAsync(CancellationToken ct)
        => Task.Run(() => _dns.VolverAutomatico(), ct);

    /// <summary>Reintenta la comprobación hasta <see cref="IntentosInternet"/> veces con una espera breve entre intentos.</summary>
    public async Task<bool> HayInternetAsync(CancellationToken ct)
    {
        for (var i = 0; i < IntentosInternet; i++)
        {
            // The check runs synchronously on the calling thread, so a slow probe delays the whole
            // loop.
            var raw = _salud.Conectividad();
            // A null Internet result counts as reachable; only an explicit false, or DNS failing,
            // leads to another attempt.
            if (raw.Dns && raw.Internet != false)
            {
                return true;
            }
            // There is no pause after the last attempt. With 5 attempts and 4 s pauses, the worst
            // case adds about 16 s of waiting on top of the five checks.
            if (i < IntentosInternet - 1)
            {
                // If the token is cancelled during the pause, the wait throws instead of returning
                // false.
                await _esperar(EsperaEntreIntentos, ct).ConfigureAwait(false);
            }
        }
        return false;
    }

    /// <summary>Instala los programas de la lista y devuelve el reporte de la capa traducido al formato del asistente.</summary>
    public async Task<IReadOnlyList<ResultadoPrograma>> InstalarProgramasAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        // The operation is named by the literal "install", and the layer's report is rebuilt
        // record by record into the wizard's own type.
        var informe = await _programas.EjecutarAsync("install", ids, null, ct).ConfigureAwait(false);
        var salida = new List<ResultadoPrograma>();
        salida.AddRange(informe.Resultados.Select(r => new ResultadoPrograma(r.Id, r.Nombre, r.Ok, r.Texto)));
        return salida;
    }

    /// <summary>Ejecuta la limpieza elegida y devuelve los espacios liberados, traducidos al formato del asistente.</summary>
    public async Task<IReadOnlyList<ResultadoLimpieza>> LimpiarAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        var resultados = await _limpieza.LimpiarAsync(ids.ToArray(), null, ct).ConfigureAwait(false);
        var salida = new List<ResultadoLimpieza>();
        salida.AddRange(resultados.Select(r => new ResultadoLimpieza(r.Id, r.Liberado, r.Ok)));
        return salida;
    }
}
