using System.Net;

namespace Bisturi.Pantallas.Paginas.Red;

/// <summary>Un solo modo de comprobar la conexión, para todas las páginas.
/// Le das tiempo antes de decir que no hay.</summary>
public static class ComprobarInternet
{
    /// <summary>Nombres distintos cada vez, para que un dominio bloqueado o un
    /// DNS guardado no dejen la pregunta contestada para siempre.</summary>
    private static readonly string[] Nombres =
        ["www.msftconnecttest.com", "www.microsoft.com", "www.google.com", "www.cloudflare.com"];

    /// <summary>
    /// Counts as online as soon as any attempt resolves at least one address. With the defaults, 4
    /// attempts with up to 4 s each plus 1 s between them gives at most about 20 s before it
    /// returns false.
    /// </summary>
    public static async Task<bool> Hay(int intentos = 4, int esperaPorIntentoSeg = 4, CancellationToken ct = default)
    {
        for (var i = 0; i < intentos; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Cycles through the names by index, so attempt 5 retries the first name.
                var resueltos = await Dns.GetHostAddressesAsync(Nombres[i % Nombres.Length], ct)
                    .WaitAsync(TimeSpan.FromSeconds(esperaPorIntentoSeg), ct);
                if (resueltos.Length > 0) return true;
            }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or TimeoutException)
            {
                // todavía no: espera un segundo y prueba con el otro.
            }
            // The one-second pause comes before the next attempt. Cancelling during the pause
            // throws rather than returning false.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
        return false;
    }
}
