/*
 * Removes an app package for current and new users, and brings it back on undo. Leer folds every
 * entry returned by Componentes.LeerAppx into one EstadoAppx. AJson saves that state as the JSON
 * snapshot that Restaurar and EstaRestaurado later read through the Presente and Ubicaciones keys.
 * Restaurar first re-registers the package from its saved locations. If that fails, it reinstalls
 * through winget, and otherwise throws a message telling the user what to do next.
 */
namespace Bisturi.Nucleo.Proveedores;

using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

public sealed class ProveedorAppx(Sesion sesion) : ProveedorComponenteBase<EstadoAppx>(sesion)
{
    /// <summary>
    /// Built once per provider from the session's root and log; its Buscar supplies the store and
    /// winget ids used by both Restaurar and InstalarDesdeTienda.
    /// </summary>
    private readonly ReinstalarApps _reinstalar = new ReinstalarApps(sesion.Raiz, sesion.Log);
    public override string Tipo => "appx";
    /// <summary>
    /// Lower-casing makes the target key case-insensitive, so "Foo.App" and "foo.app" both become
    /// "appx|foo.app".
    /// </summary>
    public override string Destino(Accion a) => "appx|" + a.Cad("paquete").ToLowerInvariant();
    public override string Descripcion(Accion a) => "app " + a.Cad("paquete");

    protected override EstadoAppx Leer(Accion a, Contexto c)
    {
        var raw = Componentes.LeerAppx(a.Cad("paquete"));
        // Presente is true when any entry matched, and Instalado and Provisionado when at least
        // one entry has that flag. Empty locations are dropped so Restaurar only receives usable
        // paths.
        return new EstadoAppx(raw.Count > 0, raw.Any(x => x.Instalado), raw.Any(x => x.Provisionado),
            [.. raw.SelectMany(x => x.Ubicaciones).Where(u => u.Length > 0)],
            [.. raw.Select(x => x.Nombre)]);
    }

    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
        => original is not null ? null : !Leer(a, c).Presente ? a.Cad("paquete") + " no está instalado" : null;
    /// <summary>
    /// The goal is full removal, so any matching entry, installed or only provisioned, means the
    /// action is not done yet.
    /// </summary>
    protected override bool EstaEnDeseado(Accion a, EstadoAppx e) => !e.Presente;

    protected override string Formato(EstadoAppx e)
    {
        if (!e.Presente) return "no instalada";
        var partes = new List<string>();
        if (e.Instalado) partes.Add("instalada");
        if (e.Provisionado) partes.Add("provisionada");
        return string.Join(" + ", partes);
    }
    public override string FormatoDeseado(Accion a) => "quitada (usuarios actuales y nuevos)";

    protected override JsonObject AJson(EstadoAppx e) => new()
    {
        ["Presente"] = e.Presente, ["Instalado"] = e.Instalado, ["Provisionado"] = e.Provisionado,
        ["Ubicaciones"] = new JsonArray([.. e.Ubicaciones.Select(x => (JsonNode?)x)]),
        ["Nombres"] = new JsonArray([.. e.Nombres.Select(x => (JsonNode?)x)]),
    };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) => [
        // Primero el comando nativo; recién si falla, lo manual y dirigido.
        new("PackageManager (todos los usuarios)", (x, _) => { Componentes.QuitarAppx(x.Cad("paquete")); return null; }),
        new("DISM + por usuario", (x, _) => { Componentes.QuitarAppxConDism(x.Cad("paquete")); return null; }),
    ];

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        // A package that was absent before the change has nothing to bring back.
        if (!original.Bool("Presente")) return;
        // Re-registering from the original locations needs no download, so it is tried before any
        // reinstall.
        if (Componentes.RegistrarAppx(original.ListaCad("Ubicaciones"))) return;
        var paquete = a.Cad("paquete");
        if (InstalarDesdeTienda(paquete)) return;

        if (Componentes.RutaWinget() is null)
            throw new InvalidOperationException($"para devolver {paquete} hace falta winget, y esta PC no lo tiene (en Windows LTSC no viene): instalalo desde «Instalar programas» (botón «Instalar winget») y tocá Deshacer otra vez");
        var info = _reinstalar.Buscar(paquete);
        if (info is null)
            throw new InvalidOperationException($"los archivos de {paquete} ya no están en disco y Bisturí no sabe de dónde bajarlo de nuevo: buscalo en la Microsoft Store");
        var store = info.Cad("store");
        if (store.Length > 0)
        {
            // Se abre su página en la Store para tocar «Obtener», pero el deshacer no se da por hecho: queda pendiente hasta que realmente esté vuelta.
            try { Componentes.AbrirEnTienda(store); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
            throw new InvalidOperationException($"{paquete}: la Microsoft Store no deja reinstalarla automáticamente. Te abrimos su página en la Store: tocá «Obtener» y después «Deshacer» otra vez acá, para que Bisturí lo dé por vuelto");
        }
        throw new InvalidOperationException($"los archivos de {paquete} ya no están en disco y no se pudo bajar de nuevo: fijate que haya internet (y, si es una app de la Store, que la Microsoft Store esté instalada; en Windows LTSC no viene) y tocá Deshacer otra vez");
    }

    // Una app de la Store se reinstala por su Product ID; una de escritorio, por su Id de winget. Si el Product ID empieza con "XP" y hay Id de winget, se prueba primero winget; si una fuente falla, se prueba con la otra.
    private bool InstalarDesdeTienda(string paquete)
    {
        var info = _reinstalar.Buscar(paquete);
        if (info is null || Componentes.RutaWinget() is null) return false;
        var store = info.Cad("store");
        var wg = info.Cad("winget");
        // Example: store "XPABC" with winget "Vendor.App" yields winget then msstore; store "9ABC"
        // with the same winget id yields msstore then winget; a store id with no winget id yields
        // msstore alone.
        var intentos = new List<(string Id, string Source)>();
        var storeAntiguaPersonalizada = store.StartsWith("XP", StringComparison.Ordinal);
        if (store.Length > 0 && !(storeAntiguaPersonalizada && wg.Length > 0)) intentos.Add((store, "msstore"));
        if (wg.Length > 0) intentos.Add((wg, "winget"));
        if (store.Length > 0 && storeAntiguaPersonalizada && wg.Length > 0) intentos.Add((store, "msstore"));
        foreach (var (id, source) in intentos)
        {
            try
            {
                Sesion.Log.Info($"Reinstalando {paquete} desde {(source == "msstore" ? "Microsoft Store" : "winget")} ({id})…");
                var r = Componentes.InstalarConWinget(id, source, 300);
                // The cache is cleared before re-reading so that LeerAppx sees the fresh install;
                // success needs both an Ok result and the package actually present.
                Componentes.LimpiarCache();
                if (r.Ok && Componentes.LeerAppx(paquete).Count > 0) return true;
                Sesion.Log.Aviso($"{id}: {r.Texto}");
            }
            catch (Exception ex) { Sesion.Log.Aviso($"{id}: {ex.Message}"); }
        }
        return false;
    }

    /// <summary>
    /// Restored when there was nothing to restore, or when the package is present again.
    /// </summary>
    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoAppx e) => !original.Bool("Presente") || e.Presente;

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        var paquete = a.Cad("paquete");
        if (paquete.Length == 0) problemas.Add("falta 'paquete'");
        // Example: "*Xbox*" is rejected and "Microsoft.Xbox*" passes; an empty name only gets the
        // missing-field problem.
        if (paquete == "*" || paquete.StartsWith('*')) problemas.Add("patrón de paquete demasiado amplio");
        return problemas;
    }
}
