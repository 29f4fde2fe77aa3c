/*
 * Reads and sets one power-management option on the network adapters, using Enabled/Disabled
 * strings through the shared adapter base. The option named by the action's "propiedad" must be
 * one of a fixed allow-list. That list is checked when the action is validated and checked again
 * inside Fijar before anything is written. LeerPlacas includes an adapter only when its power map
 * reports Enabled or Disabled for that option. Writes go to the adapter found by GUID, are
 * verified, and are followed by a cache clear. Unlike the advanced-property provider, this one
 * reports no restart.
 */
namespace Bisturi.Nucleo.Proveedores;

using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;
using System.Text.Json.Nodes;

/// <summary>Administración de energía de placa de red</summary>
public sealed class ProveedorAdaptadorEnergia(Sesion sesion) : ProveedorPlacas<string>(sesion)
{
    /// <summary>
    /// Matching against this list ignores case in both places it is used, so "wakeonmagicpacket" is
    /// accepted.
    /// </summary>
    public static readonly string[] PropiedadesPermitidas = [
        "AllowComputerToTurnOffDevice", "DeviceSleepOnDisconnect", "SelectiveSuspend",
        "WakeOnMagicPacket", "WakeOnPattern", "D0PacketCoalescing",
        "ArpOffload", "NSOffload", "RsnRekeyOffload",
    ];

    public override string Tipo => "adaptador-energia";

    public override string Destino(Accion a) => "nicpm|" + a.Cad("propiedad").ToLowerInvariant();

    public override string Descripcion(Accion a) => "placas de red, administración de energía: " + a.Cad("propiedad");

    public override string FormatoDeseado(Accion a) => a.Cad("valor");

    protected override IReadOnlyList<ValorPlaca<string>> LeerPlacas(Accion a)
    {
        var propiedad = a.Cad("propiedad");
        var salida = new List<ValorPlaca<string>>();
        foreach (var p in Placas())
        {
            IReadOnlyDictionary<string, string>? mapa = null;
            // A read failure is logged and that adapter skipped; the loop continues with the
            // others.
            try { mapa = this.A.Energia(p.Nombre); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { this.Sesion.Log.Detalle("No se pudo leer el ahorro de energía de la placa: " + e.Message); }
            // A value other than Enabled or Disabled, in any case, makes the adapter count as not
            // supporting the option, so it never reaches the comparison.
            if (mapa is not null && mapa.TryGetValue(propiedad, out var v)
                && (v.Equals("Enabled", StringComparison.OrdinalIgnoreCase) || v.Equals("Disabled", StringComparison.OrdinalIgnoreCase)))
                salida.Add(new ValorPlaca<string>(p.Guid.ToLowerInvariant(), p.Nombre, v));
        }
        return salida;
    }

    protected override string MensajeNinguna(Accion a) => "ninguna placa de red física soporta la opción de energía " + a.Cad("propiedad");

    protected override string MensajeSinPlacas => "(no hay placas con esa opción)";

    protected override string Deseado(Accion a) => a.Cad("valor");

    protected override bool Igual(string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);

    protected override string FormatoValor(string v) => v;

    protected override JsonNode? ValorAJson(string v) => JsonValue.Create(v);

    protected override string ValorDesdeJson(JsonNode? n) => n.ComoTexto();

    protected override string NombreEstrategia => "Set-NetAdapterPowerManagement";

    protected override bool ReinicioPedido => false;

    protected override void Fijar(Accion a, string guid, string valor)
    {
        var propiedad = a.Cad("propiedad");
        // This repeats the validation check at write time, so a property outside the list throws
        // before any adapter lookup or write.
        if (!PropiedadesPermitidas.Contains(propiedad, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("propiedad no permitida: " + propiedad);
        var placa = PlacaPorGuid(guid);
        // The cache is cleared in finally even when the verified write fails.
        try { this.A.FijarEnergia(placa.Nombre, propiedad, valor, verificar: true); }
        finally { this.A.LimpiarCache(); }
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        var propiedad = a.Cad("propiedad");
        // The else keeps a missing property from also producing the not-allowed message.
        if (propiedad.Length == 0) problemas.Add("falta 'propiedad'");
        else if (!PropiedadesPermitidas.Contains(propiedad, StringComparer.OrdinalIgnoreCase))
            problemas.Add($"propiedad no permitida: '{propiedad}' (sólo: {string.Join(", ", PropiedadesPermitidas)})");
        var valor = a.Cad("valor");
        // Anything but Enabled or Disabled, in any case, is reported; that includes an empty
        // value.
        if (!valor.Equals("Enabled", StringComparison.OrdinalIgnoreCase) && !valor.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
            problemas.Add("'valor' tiene que ser Enabled o Disabled");
        return problemas;
    }
}
