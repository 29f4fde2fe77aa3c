/*
 * Undoes applied items destination by destination, working from the saved originals and the
 * per-item register of applied items. RevertirItem gets the destinations from DestinosDe and
 * reverts them in reverse order. It then drops the item's record, or marks it Deshaciendo if any
 * destination failed. RevertirDestino leaves alone any destination that another item still claims,
 * checks guards, and writes a start and end transaction around the provider's restore. It removes
 * the original only when a reread matches it. CerrarDeshaceresTerminados reloads both stores and
 * closes Deshaciendo items whose destinations all match their originals again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Motor;

public sealed partial class MotorBisturi
{
    // Una acción sobre un destino se deshace con su proveedor SÓLO si ningún
    // OTRO ítem aplicado sigue dependiendo de ese destino.
    public ResultadoAccion RevertirDestino(string destino, string itemId, OriginalesArchivo originales,
        AplicadosArchivo aplicados, Contexto c, string corrida, IReadOnlyCollection<string> revirtiendo)
    {
        // With no recorded original there is nothing to restore; the result is "sin-original", not
        // "error", so RevertirItem does not count it as a failure.
        if (!originales.Destinos.TryGetValue(destino, out var orig))
            return new ResultadoAccion(destino, "sin-original", "Bisturí no lo había cambiado (ya estaba así).");
        // Other owners are items that list this destination, apart from the one being undone and
        // those in `revirtiendo`, so items reverted together don't block each other; all
        // comparisons ignore case.
        var otros = aplicados.Items.Where(kv => !kv.Key.Equals(itemId, StringComparison.OrdinalIgnoreCase)
                                             && !revirtiendo.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)
                                             && kv.Value.Destinos.Contains(destino, StringComparer.OrdinalIgnoreCase))
                             .Select(kv => kv.Key).ToList();
        if (otros.Count > 0)
        {
            // Only this item's claim is removed; the original stays for the remaining owners, and
            // "compartido" is not counted as a failure.
            orig.Items = orig.Items.Where(x => !x.Equals(itemId, StringComparison.OrdinalIgnoreCase)).ToList();
            Almacen.GuardarOriginales(originales, inmediato: false);
            return new ResultadoAccion(destino, "compartido", "lo sigue usando: " + string.Join(", ", otros));
        }
        // The action is rebuilt from the copy stored with the original, not from the current
        // catalog, and the guard flag that AplicarItem fills from EsExperto is passed as true
        // here.
        var accionMeta = new Accion(orig.Accion);
        if (sesion.Guardas.Revisar(accionMeta, true) is { } guarda)
            return new ResultadoAccion(destino, "error", "BLOQUEADO por guarda al revertir: " + guarda);

        Proveedores.IProveedor p;
        // Only InvalidOperationException from the provider lookup becomes an error result; any
        // other exception propagates to the caller.
        try { p = Prov(orig.Tipo); } catch (InvalidOperationException ex) { return new ResultadoAccion(destino, "error", ex.Message); }
        string? antesStr = null;
        object? antesEstado = null;
        // Reading the state beforehand is best effort: if it fails, the already-restored shortcut
        // is skipped, the restore is still attempted and "antes" is logged as null.
        try { antesEstado = p.LeerEstado(accionMeta, c); antesStr = p.FormatoEstado(antesEstado); }
        catch (Exception ex) { sesion.Log.Detalle("No se pudo leer el estado antes de deshacer: " + ex.Message); }
        if (antesEstado is not null)
        {
            var yaEsta = false;
            try { yaEsta = p.Restaurado(accionMeta, orig.Original, antesEstado); }
            catch (Exception ex) { sesion.Log.Detalle("No se pudo ver si el original ya estaba restaurado: " + ex.Message); }
            // When the destination already matches the original, the original is dropped without
            // writing anything and no transaction entries are logged.
            if (yaEsta)
            {
                originales.Destinos.Remove(destino);
                Almacen.GuardarOriginales(originales, inmediato: false);
                return new ResultadoAccion(destino, "ok", "ya estaba como antes: " + antesStr);
            }
        }
        // The start entry is written before touching the system, so an interrupted restore leaves
        // an "inicio" with no matching "fin" for this corrida.
        Almacen.AgregarTransaccion(new JsonObject { ["corrida"] = corrida, ["fase"] = "revertir", ["paso"] = "inicio", ["item"] = itemId, ["destino"] = destino, ["antes"] = antesStr });
        var ok = false; string? err = null; string? despuesStr = null;
        try
        {
            // Success needs the reread to match the original: a Restaurar that throws nothing but
            // leaves a different state still yields an error.
            p.Restaurar(accionMeta, orig.Original, c);
            var leido = p.LeerEstado(accionMeta, c);
            despuesStr = p.FormatoEstado(leido);
            ok = p.Restaurado(accionMeta, orig.Original, leido);
            if (!ok) err = "se restauró pero al releer no coincide con el original";
        }
        catch (Exception ex) { err = ex.Message; }
        Almacen.AgregarTransaccion(new JsonObject { ["corrida"] = corrida, ["fase"] = "revertir", ["paso"] = "fin", ["item"] = itemId, ["destino"] = destino, ["ok"] = ok, ["despues"] = despuesStr, ["error"] = err });
        if (ok)
        {
            originales.Destinos.Remove(destino);
            Almacen.GuardarOriginales(originales, inmediato: false);
            return new ResultadoAccion(destino, "ok", antesStr + " → " + despuesStr);
        }
        // On error the original stays in originales, so a later Deshacer can retry from it.
        return new ResultadoAccion(destino, "error", err);
    }

    public ResultadoReversion RevertirItem(string itemId, OriginalesArchivo originales, AplicadosArchivo aplicados,
        Contexto c, string corrida, IReadOnlyCollection<string>? revirtiendo = null)
    {
        // A null list means only this item is excluded when looking for other owners of a
        // destination.
        revirtiendo ??= Array.Empty<string>();
        var destinos = DestinosDe(itemId, originales, aplicados);
        var lista = new List<ResultadoAccion>();
        // Se deshace en orden inverso al que se aplicó.
        for (var i = destinos.Count - 1; i >= 0; i--)
            lista.Add(RevertirDestino(destinos[i], itemId, originales, aplicados, c, corrida, revirtiendo));
        // Only "error" counts as a failure. Example: 3 destinations with 1 error gives "parcial",
        // 3 errors gives "error", and 0 destinations gives "revertido", which removes the record.
        var fallos = lista.Count(x => x.Resultado == "error");
        // The record is saved only if it existed and was removed. On any failure it is kept and
        // marked Deshaciendo so that CerrarDeshaceresTerminados can pick it up later.
        if (fallos == 0) { if (aplicados.Items.Remove(itemId)) Almacen.GuardarAplicados(aplicados, inmediato: false); }
        else if (aplicados.Items.TryGetValue(itemId, out var registro)) { registro.Estado = RegistroAplicado.Deshaciendo; Almacen.GuardarAplicados(aplicados, inmediato: false); }
        var final = fallos == 0 ? "revertido" : fallos < lista.Count ? "parcial" : "error";
        return new ResultadoReversion(itemId, final, lista);
    }

    // Una pasada interrumpida deja el registro en "deshaciendo". Si al volver ya no queda nada
    // por restaurar de ese ítem, el registro es el único residuo: se cierra. Si quedan
    // destinos, un nuevo Deshacer sigue desde el original de cada uno.
    public IReadOnlyList<string> CerrarDeshaceresTerminados(Contexto c)
    {
        // Both stores are read fresh from Almacen, not taken from a caller, and originales is read
        // only when something is pending.
        var aplicados = Almacen.LeerAplicados();
        var pendientes = aplicados.Items.Where(kv => kv.Value.Estado == RegistroAplicado.Deshaciendo).Select(kv => kv.Key).ToList();
        if (pendientes.Count == 0) return [];
        var originales = Almacen.LeerOriginales();
        var cerrados = new List<string>();
        foreach (var id in pendientes)
        {
            // An item is skipped while any of its destinations still differs from its original or
            // cannot be read, so it stays Deshaciendo for a new Deshacer.
            if (!DestinosDe(id, originales, aplicados).All(d => DestinoYaRestaurado(d, id, originales, aplicados, c))) continue;
            // Because every destination already matches, RevertirItem mostly takes the "ya estaba
            // como antes" path, under a corrida named "cierre-" plus the timestamp.
            if (RevertirItem(id, originales, aplicados, c, "cierre-" + Reloj.Sello()).Estado == "revertido") cerrados.Add(id);
        }
        return cerrados;
    }

    private bool DestinoYaRestaurado(string destino, string itemId, OriginalesArchivo originales, AplicadosArchivo aplicados, Contexto c)
    {
        // A destination counts as done if it has no original left, or if another item still claims
        // it, since RevertirDestino would only return "compartido" for it.
        if (!originales.Destinos.TryGetValue(destino, out var orig)) return true;
        if (aplicados.Items.Any(kv => !kv.Key.Equals(itemId, StringComparison.OrdinalIgnoreCase) && kv.Value.Destinos.Contains(destino, StringComparer.OrdinalIgnoreCase))) return true;
        try
        {
            var acc = new Accion(orig.Accion);
            var p = Prov(orig.Tipo);
            return p.Restaurado(acc, orig.Original, p.LeerEstado(acc, c));
        }
        catch (Exception ex)
        {
            // A read failure counts as not restored, which keeps the item pending instead of
            // closing it.
            sesion.Log.Detalle("No se pudo ver si " + destino + " ya volvió a como estaba: " + ex.Message);
            return false;
        }
    }
}
