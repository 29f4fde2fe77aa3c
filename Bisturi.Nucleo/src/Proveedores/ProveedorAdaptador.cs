/*
 * Reads and sets one advanced property on the network adapters that expose it. The property is
 * named by the action's "palabra", and its values are plain strings plugged into the shared
 * adapter base. LeerPlacas yields one entry per adapter whose property map contains that keyword,
 * keyed by the adapter GUID in lowercase. Fijar finds the adapter again by that GUID and writes
 * the value with verification. Values compare ignoring case and are saved to and read back from
 * JSON as strings.
 */
namespace Bisturi.Nucleo.Proveedores;

using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;
using System.Text.Json.Nodes;

/// <summary>Propiedad avanzada de placa de red</summary>
public sealed class ProveedorAdaptador(Sesion sesion) : ProveedorPlacas<string>(sesion)
{
    public override string Tipo => "adaptador";

    /// <summary>
    /// The keyword is lowercased, so "*JumboPacket" and "*jumbopacket" both give the key
    /// "nic|*jumbopacket".
    /// </summary>
    public override string Destino(Accion a) => "nic|" + a.Cad("palabra").ToLowerInvariant();

    public override string Descripcion(Accion a) => "placas de red: " + a.Cad("palabra");

    public override string FormatoDeseado(Accion a) => a.Cad("valor");

    protected override IReadOnlyList<ValorPlaca<string>> LeerPlacas(Accion a)
    {
        var palabra = a.Cad("palabra");
        var salida = new List<ValorPlaca<string>>();
        foreach (var p in Placas())
        {
            IReadOnlyDictionary<string, string>? propiedades = null;
            // A failed read on one adapter is logged and that adapter skipped, so the rest are
            // still read; OutOfMemoryException is not caught and propagates.
            try { propiedades = this.A.PropiedadesAvanzadas(p.Nombre); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { this.Sesion.Log.Detalle("No se pudieron leer las propiedades avanzadas de la placa: " + e.Message); }
            // Adapters whose map lacks the keyword are left out, so an empty list means no adapter
            // offers it.
            if (propiedades is not null && propiedades.TryGetValue(palabra, out var valor))
                salida.Add(new ValorPlaca<string>(p.Guid.ToLowerInvariant(), p.Nombre, valor));
        }
        return salida;
    }

    protected override string MensajeNinguna(Accion a) => "ninguna placa de red tiene la opción " + a.Cad("palabra");

    protected override string MensajeSinPlacas => "(no hay placas con esa opción)";

    protected override string Deseado(Accion a) => a.Cad("valor");

    /// <summary>
    /// Ignoring case means a current "Enabled" already satisfies a desired "enabled".
    /// </summary>
    protected override bool Igual(string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);

    protected override string FormatoValor(string v) => v;

    protected override JsonNode? ValorAJson(string v) => JsonValue.Create(v);

    protected override string ValorDesdeJson(JsonNode? n) => n.ComoTexto();

    protected override string NombreEstrategia => "Set-NetAdapterAdvancedProperty";

    protected override bool ReinicioPedido => true;

    protected override void Fijar(Accion a, string guid, string valor)
    {
        var placa = PlacaPorGuid(guid);
        // LimpiarCache sits in finally, so it runs whether the verified write succeeds or throws.
        try { this.A.FijarPropiedadAvanzada(placa.Nombre, a.Cad("palabra"), valor, verificar: true); }
        finally { this.A.LimpiarCache(); }
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        // An empty 'palabra' is reported. For 'valor', only the presence of a node is checked
        // here, so any JSON value passes.
        if (a.Cad("palabra").Length == 0) problemas.Add("falta 'palabra' (RegistryKeyword)");
        if (a.Nodo("valor") is null) problemas.Add("falta 'valor'");
        return problemas;
    }
}
