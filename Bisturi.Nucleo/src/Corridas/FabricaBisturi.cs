using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Proveedores;

namespace Bisturi.Nucleo.Corridas;

/// <summary>Vuelta a fábrica — acciones como vienen de Windows.</summary>
public sealed partial class FabricaBisturi
{
    /// <summary>Tipos que no se llevan a fábrica: el volcado de valores de fábrica no registra
    /// si el paquete está instalado o a medias, ni si el plan está activo. Se dejan como están.</summary>
    private static readonly string[] TiposSinFabrica =
        ["appx", "capability", "feature", "adaptador", "adaptador-energia", "adaptador-enlace",
         "onedrive", "edge", "dns", "plan"];

    private Sesion _sesion;
    private readonly Almacen _almacen;
    private Dictionary<string, JsonObject> _fabrica;
    private Dictionary<string, JsonObject> _equivalentes;

    public FabricaBisturi(Sesion sesion, Almacen almacen = null)
    {
        _sesion = sesion;
        // When no store is supplied, one is created over the same session.
        _almacen = almacen ?? new Almacen(_sesion);
    }

    public Dictionary<string, JsonObject> Fabrica
    {
        // Loaded once and cached. The setter lets a caller inject the map instead of reading the
        // file.
        get => _fabrica ??= CargarDestinos(ArchivoFabrica());
        set => _fabrica = value;
    }

    public Dictionary<string, JsonObject> Equivalentes
    {
        get => _equivalentes ??= CargarDestinos(Path.Combine(_sesion.Raiz, "data", "fabrica-equivalentes.json"));
        set => _equivalentes = value;
    }

    private static Dictionary<string, JsonObject> CargarDestinos(string ruta)
    {
        var d = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        // A missing file yields an empty map, so every destination is then treated as having no
        // factory data.
        if (!File.Exists(ruta)) return d;
        var raiz = Json.LeerArchivo(ruta);
        if (raiz?.Nodo("destinos") is JsonObject destinos)
            foreach (var (dest, nodo) in destinos)
                if (nodo is JsonObject obj) d[dest] = obj;
        return d;
    }

    /// <summary>El volcado de fábrica depende de la edición del sistema. Fuera de
    /// Enterprise/IoT Enterprise/Education se usa data/fabrica-pro.json si existe; si no,
    /// el de siempre, data/fabrica.json.</summary>
    public string ArchivoFabrica(string edicion = null)
    {
        var carpeta = Path.Combine(_sesion.Raiz, "data");
        if (edicion == null)
        {
            // A failure here is logged, not thrown, so choosing the dump never blocks a run.
            try { edicion = Detector.InfoSo(_sesion.Sistema.Registro).EditionID; }
            catch (Exception e) when (e is not OutOfMemoryException)
            { edicion = ""; _sesion.Log.Detalle($"No se pudo leer la edición para elegir el volcado de fábrica: {e.Message}"); }
        }
        string ruta = Path.Combine(carpeta, "fabrica-pro.json");
        // Enterprise, IoT Enterprise and Education editions, or an unreadable edition (empty
        // string), fall through to fabrica.json unless the edition matches the pattern. An empty
        // edition does not match, so it uses fabrica-pro.json when that file exists.
        return !EdicionLtsc().IsMatch(edicion)
            && File.Exists(ruta) ? ruta : Path.Combine(carpeta, "fabrica.json");
    }

    /// <summary>Los objetivos de fábrica de un ítem: uno por acción con destino conocido; las
    /// equivalentes del mismo destino figuran como <c>tambien</c> sólo para ver si quedó como
    /// viene de fábrica por cualquiera de ellas.</summary>
    public List<ObjetivoFabrica> Objetivos(Item item)
    {
        var fabrica = Fabrica;
        var equivalentes = Equivalentes;
        var lista = new List<ObjetivoFabrica>();
        foreach (var accion in item.Acciones)
        {
            var tipo = accion.Tipo;
            // Actions on the DEFAULT hive are skipped along with the types listed in
            // TiposSinFabrica.
            if (TiposSinFabrica.Contains(tipo) || accion.Cad("hive", "").Equals("DEFAULT",
                    StringComparison.OrdinalIgnoreCase))
                continue;
            if (_sesion.Proveedores.ObtenerOpcional(tipo) is not IProveedor prov)
            {
                _sesion.Log.Detalle($"{item.Id}: no hay proveedor '{tipo}' para saber cómo viene de fábrica");
                continue;
            }
            string destino = prov.Destino(accion);
            JsonObject original = null;
            if (fabrica.TryGetValue(destino, out var hecho))
                original = hecho.Nodo("original") as JsonObject;
            else if (tipo == "politica")
                // Una política de grupo sin dato de fábrica se toma como clave y valor
                // inexistentes, con Pol legible y vacío.
                original = (JsonObject)Json.Parsear(
                    """{"Registro":{"ExisteClave":false,"ExisteValor":false,"Tipo":null,"Valor":null},"Pol":{"Legible":true,"Entradas":[]}}""");
            // Destinations with no factory data are dropped, except group policies, which get the
            // synthetic "absent" default above.
            if (original == null) continue;
            var tambien = equivalentes.TryGetValue(destino, out var equiv)
                ? [.. equiv.Lista("tambien").OfType<JsonObject>()] : new List<JsonObject>();
            lista.Add(new ObjetivoFabrica(accion, tipo, destino, original, tambien));
        }
        return lista;
    }

    /// <summary>Si el destino está como viene de fábrica: contra el original de fábrica, y si
    /// no, contra el de las equivalentes. Mirar las equivalentes es tolerar que el destino
    /// quede donde lo deja Windows cuando éste lo reescribe solo.</summary>
    public bool EnFabrica(ObjetivoFabrica obj, Contexto c, object estado = null)
    {
        var prov = _sesion.Proveedores.Obtener(obj.Tipo);
        estado ??= prov.LeerEstado(obj.Accion, c);
        if (prov.Restaurado(obj.Accion, obj.Fabrica, estado)) return true;
        // An equivalent counts only as an accepted final state. Restaurar always writes
        // obj.Fabrica, never an equivalent.
        return obj.Tambien.Any(alt => prov.Restaurado(obj.Accion, alt, estado));
    }

    /// <summary>Hay algo de este ítem que hoy no está como viene de fábrica — para no ofrecer la
    /// opción cuando ya está todo.</summary>
    public bool Posible(Item item, Contexto c)
    {
        foreach (var obj in Objetivos(item))
            try { if (!EnFabrica(obj, c)) return true; }
            catch (Exception e) when (e is not OutOfMemoryException)
            { _sesion.Log.Detalle($"No se pudo ver si el objetivo está en la fábrica: {e.Message}"); }
        return false;
    }

    /// <summary>Lleva un ítem a fábrica.
    ///
    /// Los destinos que ya figuran en <paramref name="originales"/> se omiten: ésos se
    /// deshacen al valor de antes, no a fábrica.
    ///
    /// <paramref name="persistirRespaldo"/> se invoca apenas se anota un original nuevo, antes
    /// del cambio: la receta queda guardada aunque el proceso muera a media corrida.</summary>
    public ResultadoFabrica LlevarItem(Item item, Contexto c,
        Dictionary<string, JsonObject> respaldo, OriginalesArchivo originales,
        Action persistirRespaldo = null)
    {
        var acciones = new List<ResultadoAccion>();
        foreach (var obj in Objetivos(item))
        {
            try
            {
                // Destinations already listed in the originals file are undone to their earlier
                // value by that mechanism. Resetting them here would leave two conflicting records
                // of what "before" means.
                if (originales != null && originales.Destinos.ContainsKey(obj.Destino))
                {
                    acciones.Add(new ResultadoAccion(obj.Destino, "omitido",
                        "lo maneja Bisturí: se deshace al valor de antes"));
                    continue;
                }
                var prov = _sesion.Proveedores.Obtener(obj.Tipo);
                var estado = prov.LeerEstado(obj.Accion, c);
                // The already-read state is passed in so the check and the backup below use the
                // same snapshot.
                if (EnFabrica(obj, c, estado))
                    { acciones.Add(new ResultadoAccion(obj.Destino, "ya-estaba", "ya está como viene Windows")); continue; }
                var razon = _sesion.Guardas.Revisar(obj.Accion, true);
                if (razon != null)
                    { acciones.Add(new ResultadoAccion(obj.Destino, "bloqueado", razon)); continue; }
                // The first saved value for a destination wins. A second item touching the same
                // destination within the run does not overwrite it, so undo returns to the state
                // before the run, not an intermediate one.
                if (!respaldo.ContainsKey(obj.Destino))
                {
                    respaldo[obj.Destino] = new JsonObject
                    {
                        ["tipo"] = obj.Tipo,
                        ["accion"] = obj.Accion.Datos.DeepClone(),
                        ["original"] = prov.AOriginal(estado),
                        ["item"] = item.Id,
                    };
                    // Persist before Restaurar so the backup is on disk even if the change or the
                    // process fails next.
                    persistirRespaldo?.Invoke();
                }
                prov.Restaurar(obj.Accion, obj.Fabrica, c);
                bool ok = EnFabrica(obj, c);
                // A veces Windows revierte al instante valores que vigila: se reintenta una
                // vez tras una demora.
                bool windowsRevierte = false;
                // Only registry and policy targets get the delayed second attempt; other types are
                // judged on the first read-back. If the retry also fails, the message says Windows
                // rewrote the value rather than a plain failure.
                if (!ok && obj.Tipo is "registro" or "politica")
                {
                    Thread.Sleep(1500);
                    prov.Restaurar(obj.Accion, obj.Fabrica, c);
                    ok = EnFabrica(obj, c);
                    windowsRevierte = !ok;
                }
                _almacen.AgregarTransaccion(new JsonObject
                    { ["corrida"] = _sesion.Corrida?.Id, ["fase"] = "fabrica", ["item"] = item.Id,
                      ["destino"] = obj.Destino, ["ok"] = ok });
                acciones.Add(new ResultadoAccion(obj.Destino, ok ? "ok" : "error",
                    ok ? "como viene Windows"
                       : windowsRevierte
                            ? "se restauró, pero Windows lo vuelve a escribir solo apenas se cambia " +
                              "(lo maneja una parte de Windows): queda como lo deja Windows"
                            : "después de restaurar no quedó como viene Windows"));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            { acciones.Add(new ResultadoAccion(obj.Destino, "error", e.Message)); }
        }
        int errores = acciones.Count(x => x.Resultado is "error" or "bloqueado");
        int okCnt = acciones.Count(x => x.Resultado == "ok");
        // Summary rules: no targets gives "sin-dato"; no failures with at least one change gives
        // "fabrica"; no failures and nothing changed (all skipped or already there) gives
        // "ya-estaba"; failures plus at least one change gives "parcial"; otherwise "error".
        // "bloqueado" counts as a failure, "omitido" does not.
        string est = acciones.Count == 0 ? "sin-dato"
                   : errores == 0 && okCnt > 0 ? "fabrica"
                   : errores == 0 ? "ya-estaba"
                   : okCnt > 0 ? "parcial" : "error";
        return new ResultadoFabrica(item.Id, item.Titulo, est, acciones);
    }

    /// <summary>Cierra todos los respaldos de vuelta a fábrica: el usuario ya no quiere
    /// llevarlos a fábrica. Sin esto, Reparar volvería a dejarlos como vinieron de fábrica.</summary>
    public int CerrarRespaldos()
    {
        int cerrados = 0;
        string[] carpetas;
        // A missing or unreadable backups folder means nothing to close, so the method returns 0.
        // Errors from File.Move inside the loop still propagate.
        try { carpetas = Directory.GetDirectories(_sesion.Rutas.Respaldos); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
        foreach (var carpeta in carpetas)
        {
            string ruta = Path.Combine(carpeta, "fabrica.json");
            if (!File.Exists(ruta)) continue;
            // Renaming, rather than deleting, keeps the old backup readable by hand. Overwrite
            // allows closing again after a new fabrica.json appears in the same folder.
            File.Move(ruta, ruta + ".cerrado", true);
            cerrados++;
        }
        return cerrados;
    }

    /// <summary>Archivo de respaldo de vuelta a fábrica de una corrida.</summary>
    public string RutaRespaldo(string corrida) =>
        Path.Combine(_sesion.Rutas.Respaldos, corrida, "fabrica.json");

    /// <summary>Respaldo de una corrida, o null si no hubo vuelta a fábrica.</summary>
    public JsonObject RespaldoDe(string corrida)
    {
        string ruta = RutaRespaldo(corrida);
        return File.Exists(ruta) ? Json.LeerArchivo(ruta) as JsonObject : null;
    }

    /// <summary>Deshace una vuelta a fábrica usando su respaldo.</summary>
    public List<ResultadoReversion> Deshacer(string corrida, Contexto c)
    {
        var respaldo = RespaldoDe(corrida)
            ?? throw new InvalidOperationException($"La corrida {corrida} no es una vuelta a fábrica.");
        var porItem = new Dictionary<string, List<ResultadoAccion>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (destino, nodo) in respaldo)
        {
            string item = nodo.Cad("item", "");
            // Results are grouped by item id. Entries without an item share the empty-string key.
            if (!porItem.TryGetValue(item, out var acciones)) porItem[item] = acciones = [];
            try
            {
                // Clones detach the nodes from the loaded backup document before they are handed
                // to the provider. A missing node becomes an empty object, and the provider then
                // decides what that means.
                var accion = new Accion((JsonObject)(nodo.Nodo("accion") as JsonObject ?? new JsonObject()).DeepClone());
                var original = (JsonObject)(nodo.Nodo("original") as JsonObject ?? new JsonObject()).DeepClone();
                // Guards apply on undo too, so a destination blocked now stays as it is even
                // though it was changed earlier.
                var razon = _sesion.Guardas.Revisar(accion, true);
                if (razon != null)
                    { acciones.Add(new ResultadoAccion(destino, "error", $"BLOQUEADO por guarda: {razon}")); continue; }
                var prov = _sesion.Proveedores.Obtener(nodo.Cad("tipo", ""));
                prov.Restaurar(accion, original, c);
                var estado = prov.LeerEstado(accion, c);
                bool ok = prov.Restaurado(accion, original, estado);
                acciones.Add(new ResultadoAccion(destino, ok ? "ok" : "error",
                    ok ? "volvió al valor de antes" : "no quedó como antes"));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            { acciones.Add(new ResultadoAccion(destino, "error", e.Message)); }
        }
        return porItem.Select(kv =>
        {
            int err = kv.Value.Count(x => x.Resultado == "error");
            // Status for each item: no errors gives "revertido"; some errors gives "parcial"; all
            // errors gives "error".
            return new ResultadoReversion(kv.Key, err == 0 ? "revertido" : err < kv.Value.Count ? "parcial" : "error", kv.Value);
        }).ToList();
    }

    [GeneratedRegex("^(Enterprise|IoTEnterprise|Education)", RegexOptions.IgnoreCase)]
    private static partial Regex EdicionLtsc();
}
