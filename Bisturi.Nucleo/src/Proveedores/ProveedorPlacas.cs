/*
 * Sets one value on every physical network adapter through a generic base; subclasses supply how
 * to read, compare, format, serialize and write a value. Leer turns the subclass readings into a
 * map keyed by adapter guid. AJson saves that map under "Valores", and Restaurar and
 * EstaRestaurado read the same key back to return each adapter to its earlier value. The strategy
 * writes only to adapters whose value differs from Deseado. An empty adapter list never counts as
 * being in the desired state.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Base de los proveedores que dejan un mismo valor en cada placa de red física.
/// Se mide placa a placa, se fija solo en las que no lo tienen y al restaurar cada
/// placa vuelve a su valor de antes.
/// </summary>
/// <typeparam name="TValor">tipo del valor de cada placa</typeparam>
public abstract class ProveedorPlacas<TValor> : ProveedorBase<EstadoPlacas<TValor>>
{
    private readonly Sesion sesion;

    /// <summary>
    /// Leer, MotivoNoAplica and the strategy each call this anew, so each sees the adapters present
    /// at that moment.
    /// </summary>
    protected abstract IReadOnlyList<ValorPlaca<TValor>> LeerPlacas(Accion a);
    protected abstract string MensajeNinguna(Accion a);
    protected abstract string MensajeSinPlacas { get; }
    protected abstract TValor Deseado(Accion a);
    protected abstract bool Igual(TValor x, TValor y);
    protected abstract string FormatoValor(TValor v);
    protected abstract JsonNode ValorAJson(TValor v);
    protected abstract TValor ValorDesdeJson(JsonNode n);
    /// <summary>
    /// On restore the guid comes from saved JSON. Restaurar skips only an InvalidOperationException
    /// whose message contains "no está la placa", which is what PlacaPorGuid throws; any other
    /// failure from Fijar stops the restore.
    /// </summary>
    protected abstract void Fijar(Accion a, string guid, TValor valor);
    protected abstract string NombreEstrategia { get; }
    protected abstract bool ReinicioPedido { get; }

    protected ProveedorPlacas(Sesion sesion)
    {
        this.sesion = sesion;
    }

    protected IAdaptadores A => sesion.Sistema.Adaptadores;

    protected Sesion Sesion => sesion;

    /// <summary>Las placas físicas; si no se pueden leer, ninguna.</summary>
    protected IReadOnlyList<PlacaRed> Placas()
    {
        // Any exception except OutOfMemoryException is logged and becomes an empty list, which
        // Leer then reports as Existe false.
        try
        {
            return A.PlacasFisicas();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            sesion.Log.Detalle("No se pudieron leer las placas de red: " + e.Message);
            return [];
        }
    }

    /// <summary>
    /// Unlike Placas, this re-reads the adapters without catching errors, and it matches the guid
    /// ignoring case.
    /// </summary>
    protected PlacaRed PlacaPorGuid(string guid) =>
        A.PlacasFisicas().FirstOrDefault(p => p.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("no está la placa " + guid);

    protected override EstadoPlacas<TValor> Leer(Accion a, Contexto c)
    {
        var placas = LeerPlacas(a);
        // Keys ignore case, so lookups in EstaRestaurado match guids from saved JSON in any
        // casing. If two readings share a guid, the later one wins.
        var valores = new Dictionary<string, TValor>(StringComparer.OrdinalIgnoreCase);
        foreach (var placa in placas)
            valores[placa.Guid] = placa.Valor;
        // Existe counts readings rather than dictionary entries.
        return new EstadoPlacas<TValor>(placas.Count > 0, valores, placas.Select(x => x.Nombre).ToList());
    }

    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
    {
        // Once an original is saved, the step still applies with no adapters left, so restore can
        // run.
        if (original is not null) return null;
        return LeerPlacas(a).Count != 0 ? null : MensajeNinguna(a);
    }

    protected override bool EstaEnDeseado(Accion a, EstadoPlacas<TValor> e)
    {
        if (!e.Existe) return false;
        var deseado = Deseado(a);
        // All over an empty set would be true, so the Existe check above is what keeps "no
        // adapters" from counting as done.
        return e.Valores.Values.All(v => Igual(v, deseado));
    }

    /// <summary>
    /// Example: values formatted as "1", "0", "1" give "0, 1".
    /// </summary>
    protected override string Formato(EstadoPlacas<TValor> e) => !e.Existe ? MensajeSinPlacas
        : string.Join(", ", e.Valores.Values.Select(FormatoValor)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

    protected override JsonObject AJson(EstadoPlacas<TValor> e)
    {
        var valores = new JsonObject();
        foreach (var (guid, valor) in e.Valores)
            valores[guid] = ValorAJson(valor);
        return new JsonObject { ["Existe"] = e.Existe, ["Valores"] = valores };
    }

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) => [
        new(NombreEstrategia, (x, _) =>
        {
            var deseado = Deseado(x);
            foreach (var placa in LeerPlacas(x))
                if (!Igual(placa.Valor, deseado))
                    Fijar(x, placa.Guid, deseado);
            return new ResultadoEstrategia(null, ReinicioPedido, false);
        })];

    /// <summary>
    /// A missing or non-object "Valores" yields an empty object. Restore then does nothing and
    /// EstaRestaurado returns true.
    /// </summary>
    private static JsonObject ValoresOriginales(JsonObject original) =>
        original.Nodo("Valores") as JsonObject ?? new JsonObject();

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        foreach (var (guid, valor) in ValoresOriginales(original))
        {
            try
            {
                Fijar(a, guid, ValorDesdeJson(valor!));
            }
            // Una placa que ya no está no tiene nada que restaurar.
            catch (InvalidOperationException e) when (e.Message.Contains("no está la placa", StringComparison.OrdinalIgnoreCase))
            {
            }
        }
    }

    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoPlacas<TValor> e)
    {
        foreach (var (guid, valor) in ValoresOriginales(original))
        {
            // An adapter that is saved but no longer present is skipped. Only an adapter still
            // present with a different value makes the result false.
            if (e.Valores.TryGetValue(guid, out var actual) && !Igual(actual, ValorDesdeJson(valor!)))
                return false;
        }
        return true;
    }
}
