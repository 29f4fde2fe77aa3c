/*
 * Turns one binding component on or off for each network adapter that has it, with the state held
 * as a bool. The component must be one of four allowed names, which is checked both when the
 * action is validated and when it is written. LeerPlacas includes an adapter only when a value
 * could be read for the component. The desired state comes from the action's boolean "habilitado".
 * States are shown as habilitado/deshabilitado and stored as JSON booleans.
 */
namespace Bisturi.Nucleo.Proveedores;

using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;
using System.Text.Json.Nodes;

/// <summary>Componente de enlace de placa de red</summary>
public sealed class ProveedorAdaptadorEnlace(Sesion sesion) : ProveedorPlacas<bool>(sesion)
{
    /// <summary>
    /// The list is compared ignoring case in both ValidarAccion and Fijar.
    /// </summary>
    public static readonly string[] ComponentesPermitidos = ["ms_lldp", "ms_lltdio", "ms_rspndr", "ms_pacer"];

    public override string Tipo => "adaptador-enlace";

    public override string Destino(Accion a) => "nicbind|" + a.Cad("componente").ToLowerInvariant();

    public override string Descripcion(Accion a) => "placas de red, enlace " + a.Cad("componente");

    /// <summary>
    /// The wanted state is formatted with the same words as FormatoValor, so the desired and
    /// current texts line up.
    /// </summary>
    public override string FormatoDeseado(Accion a) => Deseado(a) ? "habilitado" : "deshabilitado";

    protected override IReadOnlyList<ValorPlaca<bool>> LeerPlacas(Accion a)
    {
        var componente = a.Cad("componente");
        var salida = new List<ValorPlaca<bool>>();
        foreach (var p in Placas())
        {
            bool? v = null;
            // A null result, or a read that threw and was logged, leaves v empty, so that adapter
            // is omitted.
            try { v = this.A.Enlace(p.Nombre, componente); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { this.Sesion.Log.Detalle("No se pudo leer el enlace de la placa: " + e.Message); }
            if (v.HasValue) salida.Add(new ValorPlaca<bool>(p.Guid.ToLowerInvariant(), p.Nombre, v.Value));
        }
        return salida;
    }

    protected override string MensajeNinguna(Accion a) => "ninguna placa de red física tiene el componente " + a.Cad("componente");

    protected override string MensajeSinPlacas => "(no hay placas con ese componente)";

    protected override bool Deseado(Accion a) => a.Bool("habilitado");

    protected override bool Igual(bool x, bool y) => x == y;

    protected override string FormatoValor(bool v) => v ? "habilitado" : "deshabilitado";

    protected override JsonNode? ValorAJson(bool v) => JsonValue.Create(v);

    /// <summary>
    /// The node is wrapped under the temporary key "x" so the same Bool reader used for actions can
    /// parse it. DeepClone is needed because a JsonNode that already has a parent cannot be added
    /// to another object.
    /// </summary>
    protected override bool ValorDesdeJson(JsonNode? n) => new JsonObject { ["x"] = n?.DeepClone() }.Bool("x");

    protected override string NombreEstrategia => "Enable/Disable-NetAdapterBinding";

    protected override bool ReinicioPedido => false;

    protected override void Fijar(Accion a, string guid, bool habilitado)
    {
        var componente = a.Cad("componente");
        // This check is repeated at write time, so a component outside the list throws before any
        // adapter is touched.
        if (!ComponentesPermitidos.Contains(componente, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("componente no permitido: " + componente);
        var placa = PlacaPorGuid(guid);
        try { this.A.FijarEnlace(placa.Nombre, componente, habilitado); }
        finally { this.A.LimpiarCache(); }
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        var componente = a.Cad("componente");
        if (componente.Length == 0) problemas.Add("falta 'componente'");
        else if (!ComponentesPermitidos.Contains(componente, StringComparer.OrdinalIgnoreCase))
            problemas.Add($"componente no permitido: '{componente}' (sólo: {string.Join(", ", ComponentesPermitidos)})");
        // A missing key, or any node that is not a JSON boolean, is reported.
        if (a.Nodo("habilitado") is not JsonValue jv || !jv.TryGetValue<bool>(out _))
            problemas.Add("'habilitado' tiene que ser true o false");
        return problemas;
    }
}
