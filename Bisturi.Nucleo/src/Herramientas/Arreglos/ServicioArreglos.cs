using System.Text.Json.Nodes;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Arreglos;

/// <summary>
/// Las soluciones en un clic: data/arreglos.json dice cuáles se muestran y cómo se llaman;
/// acá está lo que hace cada una, por su id.
/// </summary>
public sealed class ServicioArreglos
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string Conexiones = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";
    private const string Shell = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell";
    /// <summary>Cada cuánto se vuelve a mirar mientras se espera a Windows.</summary>
    private static readonly TimeSpan Paso = TimeSpan.FromMilliseconds(250);

    private readonly SistemaWindows _sistema;
    private readonly IArreglosSistema _arreglos;
    private readonly Rutas _rutas;
    private readonly Bitacora _log;

    public ServicioArreglos(SistemaWindows sistema, IArreglosSistema arreglos, Rutas rutas, Bitacora log)
    {
        _sistema = sistema;
        _arreglos = arreglos;
        _rutas = rutas;
        _log = log;
    }

    /// <summary>Las categorías de data/arreglos.json (o de <paramref name="ruta"/>), en el orden del archivo.</summary>
    public static IReadOnlyList<CategoriaArreglos> Cargar(string raiz, string? ruta = null) =>
        [.. Json.LeerArchivo(ruta ?? Path.Combine(raiz, "data", "arreglos.json"))
            .Lista("categorias").OfType<JsonObject>().Select(o => new CategoriaArreglos(o))];

    /// <summary>Aplica el arreglo <paramref name="id"/>. Lo que Windows no deja hacer vuelve como fallo, con su motivo.</summary>
    public Task<ResultadoArreglo> ArreglarAsync(string id, CancellationToken ct = default) => Task.Run(async () =>
    {
        _log.Paso("Arreglo: " + id);
        try
        {
            var r = id switch
            {
                "explorador" => await ReiniciarExplorador(ct),
                "red" => await ReiniciarPlacas(ct),
                "proxy" => QuitarProxy(),
                "vistas-carpetas" => await OlvidarVistasCarpetas(ct),
                _ => new ResultadoArreglo(false, $"No existe el arreglo «{id}»."),
            };
            if (r.Ok) _log.Ok("Arreglo " + id + ": " + r.Detalle);
            else _log.Aviso("Arreglo " + id + ": " + r.Detalle);
            return r;
        }
        catch (UnauthorizedAccessException ex)
        {
            _log.Aviso("Arreglo " + id + " sin permiso: " + ex.Message);
            return new ResultadoArreglo(false, "Hace falta abrir Bisturí como administrador.");
        }
    }, ct);

    /// <summary>Cierra el Explorador de esta sesión y lo vuelve a abrir sin elevar si Windows no lo abre solo.</summary>
    private async Task<ResultadoArreglo> ReiniciarExplorador(CancellationToken ct)
    {
        var cierre = await Cerrar(["explorer"], TimeSpan.FromSeconds(5), ct);
        if (!cierre.Murieron)
            return new ResultadoArreglo(false, "El Explorador no se cerró a tiempo.");
        await Reabrir(cierre, ct);
        return new ResultadoArreglo(true, "Se reinició el Explorador.");
    }

    /// <summary>Apaga y prende cada placa física que está en uso, y espera a que vuelvan las que andaban.</summary>
    private async Task<ResultadoArreglo> ReiniciarPlacas(CancellationToken ct)
    {
        var placas = _arreglos.PlacasFisicas().Where(p => p.Estado is not ("Disabled" or "Not Present")).ToList();
        if (placas.Count == 0)
            return new ResultadoArreglo(false, "No hay placas de red encendidas para reiniciar.");
        var fallaron = new List<string>();
        foreach (var p in placas)
        {
            try { _arreglos.ReiniciarPlaca(p.IfIndex); }
            catch (InvalidOperationException ex)
            {
                _log.Aviso($"No se pudo reiniciar la placa {p.Nombre}: {ex.Message}");
                fallaron.Add(p.Nombre);
            }
        }
        // Only adapters that were up before are waited for: one without a cable stays down anyway.
        var esperadas = placas.Where(p => p.Estado == "Up" && !fallaron.Contains(p.Nombre)).ToList();
        var limite = DateTime.UtcNow.AddSeconds(20);
        while (esperadas.Count > 0 && DateTime.UtcNow < limite)
        {
            await Task.Delay(Paso, ct);
            esperadas.RemoveAll(p => _arreglos.LeerPlaca(p.IfIndex) is { Estado: "Up" });
        }
        var listas = placas.Where(p => !fallaron.Contains(p.Nombre)).Select(p => p.Nombre).ToList();
        var partes = new List<string>();
        if (listas.Count > 0) partes.Add("Se reinició: " + string.Join(", ", listas) + ".");
        if (fallaron.Count > 0) partes.Add("No se pudo reiniciar: " + string.Join(", ", fallaron) + ".");
        if (esperadas.Count > 0) partes.Add("Todavía no volvió: " + string.Join(", ", esperadas.Select(p => p.Nombre)) + " (puede tardar unos segundos más).");
        return new ResultadoArreglo(fallaron.Count == 0, string.Join(" ", partes));
    }

    /// <summary>
    /// Quita el proxy del sistema (WinHTTP) y apaga el proxy manual del usuario; el script de
    /// configuración automática no se toca. El detalle dice qué había antes.
    /// </summary>
    private ResultadoArreglo QuitarProxy()
    {
        ProxyWinHttp sistema;
        try
        {
            var l = _sistema.Registro.Leer("HKLM", Conexiones, "WinHttpSettings");
            sistema = ProxyWinHttp.Leer(l.Valor as byte[]);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Security.SecurityException)
        {
            sistema = new ProxyWinHttp(false, "", "", NoSePudoLeer: true, Texto: ex.Message);
        }
        var manualActivo = Valores.AUInt32(_sistema.Registro.Leer("HKCU", InternetSettings, "ProxyEnable").Valor) is > 0;
        var servidorManual = Valores.ATexto(_sistema.Registro.Leer("HKCU", InternetSettings, "ProxyServer").Valor);
        var pac = Valores.ATexto(_sistema.Registro.Leer("HKCU", InternetSettings, "AutoConfigURL").Valor);
        var antes = ProxyWinHttp.FormatoAntes(sistema, manualActivo, servidorManual, pac);

        if (sistema.Hay || sistema.NoSePudoLeer)
        {
            var r = _sistema.Procesos.Ejecutar(Path.Combine(Environment.SystemDirectory, "netsh.exe"), ["winhttp", "reset", "proxy"], 30);
            if (r.ExitCode != 0 || r.TiempoAgotado)
                return new ResultadoArreglo(false, antes + " No se pudo quitar el proxy del sistema: " + (r.Error.Length > 0 ? r.Error : r.Salida).Trim());
        }
        if (manualActivo)
            _sistema.Registro.Escribir("HKCU", InternetSettings, "ProxyEnable", "DWord", 0u);
        return new ResultadoArreglo(true, antes + " Ahora la conexión va directa.");
    }

    /// <summary>
    /// Olvida cómo se ve cada carpeta (Bags y BagMRU) con el Explorador cerrado, que al salir las
    /// volvería a escribir; antes se exportan a los respaldos.
    /// </summary>
    private async Task<ResultadoArreglo> OlvidarVistasCarpetas(CancellationToken ct)
    {
        var carpeta = Path.Combine(_rutas.Respaldos, "arreglos", Reloj.Sello());
        Directory.CreateDirectory(carpeta);
        foreach (var clave in new[] { "Bags", "BagMRU" })
            if (_sistema.Registro.ExisteClave("HKCU", Shell + "\\" + clave)
                && !_sistema.Registro.Exportar("HKCU", Shell + "\\" + clave, Path.Combine(carpeta, clave + ".reg")))
                return new ResultadoArreglo(false, "No se pudo respaldar cómo se ven las carpetas; no se tocó nada.");

        var cierre = await Cerrar(["explorer"], TimeSpan.FromSeconds(5), ct);
        if (!cierre.Murieron)
            return new ResultadoArreglo(false, "El Explorador no se cerró a tiempo; no se tocó nada.");
        try
        {
            _arreglos.BorrarArbolRegistro("HKCU", Shell + "\\Bags");
            _arreglos.BorrarArbolRegistro("HKCU", Shell + "\\BagMRU");
        }
        finally
        {
            await Reabrir(cierre, ct);
        }
        return new ResultadoArreglo(true, "Las carpetas vuelven a verse como vienen en Windows. El respaldo quedó en " + carpeta + ".");
    }

    /// <summary>Corta los procesos de esta sesión con esos nombres y espera a que terminen.</summary>
    private async Task<CierreProcesos> Cerrar(IReadOnlyList<string> nombres, TimeSpan espera, CancellationToken ct)
    {
        var viejos = _arreglos.IdsProcesosSesion(nombres);
        foreach (var id in viejos)
        {
            // A process that ended on its own in the meantime is fine.
            try { _arreglos.CortarProceso(id); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        var limite = DateTime.UtcNow + espera;
        while (_arreglos.IdsProcesosSesion(nombres).Any(viejos.Contains))
        {
            if (DateTime.UtcNow >= limite) return new CierreProcesos(viejos, false);
            await Task.Delay(Paso, ct);
        }
        return new CierreProcesos(viejos, true);
    }

    /// <summary>Windows suele volver a abrir el Explorador solo; si en unos segundos no lo hizo, se abre sin elevar.</summary>
    private async Task Reabrir(CierreProcesos cierre, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < limite)
        {
            if (_arreglos.IdsProcesosSesion(["explorer"]).Any(id => !cierre.Viejos.Contains(id))) return;
            await Task.Delay(Paso, ct);
        }
        _arreglos.AbrirExploradorSinElevar();
    }
}
