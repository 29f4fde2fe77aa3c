using System.Text.Json;

namespace Bisturi.Nucleo.Herramientas.Arreglos;

/// Estado de la placa/adaptador de red aplicando esta precedencia:
/// el estado PnP deshabilitado manda; después OperationalStatus; después MediaConnectState;
/// si nada de eso decide → Unknown.
public static class EstadoPlacaFisica
{
    /// Devuelve el literal de estado físico a partir de los tres códigos numéricos de red.
    /// estadoPnp   = estado del dispositivo; 3 → Disabled.
    /// operacional = MSFT_NetAdapter.OperationalStatus; 1 → Up, 6 → Not Present.
    /// medio       = MSFT_NetAdapter.MediaConnectState; 2 → Disconnected.
    /// Un valor null no decide nada.
    public static string Calcular(uint? estadoPnp, uint? operacional, uint? medio)
    {
        // Order sets precedence: a disabled device wins even if it reports Up.
        if (estadoPnp == 3u) return "Disabled";
        if (operacional == 1u) return "Up";
        if (operacional == 6u) return "Not Present";
        // Checked only after OperationalStatus, so an Up adapter is never reported as
        // disconnected.
        if (medio == 2u) return "Disconnected";
        return "Unknown";
    }
}
