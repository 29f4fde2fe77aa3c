/*
 * Manages a service's start type as a provider over `IServicios`. The desired state is an existing
 * service whose `Inicio` equals the action's `inicio`; a missing service is reported as not
 * applicable instead of failing. Changes go through four strategies: sc.exe, the service API, the
 * registry Start value, and a SYSTEM operation. The first, second and fourth can also stop the
 * service. Restoring tries the same mechanisms from a JSON snapshot, escalates to SYSTEM only
 * after an access denial, and restarts the service if it was running.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

public sealed record EstadoServicio(
    bool Existe,
    string? Inicio,   // "Deshabilitado","Manual","Automatico","AutomaticoDiferido","Sistema","Boot"
    string? Estado    // "Running","Stopped","StartPending","StopPending","Paused" o null
);

public sealed class ProveedorServicio : ProveedorBase<EstadoServicio>
{
    /// <summary>
    /// Actions may only request these four; "Sistema" and "Boot" can still be read and restored
    /// from a snapshot.
    /// </summary>
    private static readonly string[] IniciosValidos =
        ["Deshabilitado", "Manual", "Automatico", "AutomaticoDiferido"];

    private Sesion _sesion;

    private IServicios S => _sesion.Sistema.Servicios;

    public ProveedorServicio(Sesion sesion)
    {
        _sesion = sesion;
    }

    public override string Tipo => "servicio";

    public override string Destino(Accion a) => "svc|" + a.Cad("nombre", "").ToLowerInvariant();

    public override string Descripcion(Accion a) => "servicio " + a.Cad("nombre", "");

    // Un servicio que no existe en este equipo no se instala; no es una falla.
    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject original)
    {
        // A non-null return is the reason the action does not apply.
        return S.Leer(a.Cad("nombre", "")) != null ? null : "el servicio " + a.Cad("nombre", "") + " no existe en este sistema";
    }

    protected override EstadoServicio Leer(Accion a, Contexto c)
    {
        EstadoServicioRaw? e = S.Leer(a.Cad("nombre", ""));
        return e == null ? new EstadoServicio(false, null, null) : new EstadoServicio(true, e.Inicio, e.Estado);
    }

    protected override bool EstaEnDeseado(Accion a, EstadoServicio e)
    {
        // Plain string equality on the start names, so a missing service never matches.
        return e.Existe && e.Inicio == a.Cad("inicio", "");
    }

    protected override string Formato(EstadoServicio e)
    {
        if (!e.Existe) return "(no existe)";
        string estado = e.Estado switch
        {
            "Running" => "en ejecución",
            "Stopped" => "detenido",
            "StartPending" => "iniciando",
            "StopPending" => "deteniéndose",
            "Paused" => "en pausa",
            _ => e.Estado ?? ""
        };
        return e.Inicio + " (" + estado + ")";
    }

    public override string FormatoDeseado(Accion a)
    {
        return a.Cad("inicio", "");
    }

    protected override JsonObject AJson(EstadoServicio e)
    {
        return new JsonObject { ["Existe"] = e.Existe, ["Inicio"] = e.Inicio, ["Estado"] = e.Estado };
    }

    private bool DetenerSiCorresponde(Accion a)
    {
        // Returns true only when `detener` is set and `S.Detener` returns false; without `detener`
        // it is always false.
        return a.Bool("detener", false) && !S.Detener(a.Cad("nombre", ""), 20);
    }

    /// <summary>
    /// Translates the start names used here into the ones the SYSTEM operation receives; any other
    /// name throws.
    /// </summary>
    private static string InicioSistema(string inicio) => inicio switch
    {
        "Boot" => "Boot",
        "Sistema" => "System",
        "Automatico" => "Automatic",
        "AutomaticoDiferido" => "AutomaticDelayed",
        "Manual" => "Manual",
        "Deshabilitado" => "Disabled",
        _ => throw new InvalidOperationException("Inicio desconocido: " + inicio)
    };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a)
    {
        return
        [
            new Estrategia("sc.exe", (x, _) => { S.InicioSc(x.Cad("nombre", ""), x.Cad("inicio", "")); return new ResultadoEstrategia(null, DetenerSiCorresponde(x), false); }),
            new Estrategia("API de servicios", (x, _) => { S.InicioApi(x.Cad("nombre", ""), x.Cad("inicio", "")); return new ResultadoEstrategia(null, DetenerSiCorresponde(x), false); }),
            new Estrategia("registro (Start)", (x, _) => { S.InicioRegistro(x.Cad("nombre", ""), x.Cad("inicio", "")); return new ResultadoEstrategia(null, true, false); }),
            new Estrategia("SYSTEM", (x, ctx) => { _sesion.ComoSistemaUna(new OperacionSistema("servicio", null, null, x.Cad("nombre", ""), null, null, null, InicioSistema(x.Cad("inicio", ""))), ctx.ModoExperto); return new ResultadoEstrategia(null, DetenerSiCorresponde(x), false); })
        ];
    }

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        // Nothing is restored for a service that did not exist in the snapshot.
        if (!original.Bool("Existe", false)) return;
        string nombre = a.Cad("nombre", "");
        string inicio = original.Cad("Inicio", "");

        List<Action<string, string>> cambios = [S.InicioSc];
        // Boot and Sistema skip the API attempt; the order is sc.exe, then API, then registry,
        // stopping at the first that succeeds.
        if (inicio != "Boot" && inicio != "Sistema") cambios.Add(S.InicioApi);
        cambios.Add(S.InicioRegistro);

        bool hecho = false;
        List<string> fallas = [];
        bool denegadoRegistro = false;
        foreach (var cambio in cambios)
        {
            try
            {
                cambio(nombre, inicio);
                hecho = true;
                break;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                fallas.Add(ex.GetType().Name + " " + ex.Message);
                // A denial from any attempt enables the SYSTEM fallback, even if other attempts
                // failed for other reasons.
                denegadoRegistro |= ProveedorRegistro.EsDenegado(ex);
            }
        }

        if (!hecho && denegadoRegistro)
        {
            try
            {
                _sesion.ComoSistemaUna(new OperacionSistema("servicio", null, null, nombre, null, null, null, InicioSistema(inicio)), c.ModoExperto);
                hecho = true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                fallas.Add(ex.Message);
            }
        }

        // Every collected message is joined with " | " so each attempt's failure is visible.
        if (!hecho)
            throw new InvalidOperationException("no se pudo restaurar el inicio: " + string.Join(" | ", fallas));

        // Runs only after the start type was restored; a service that was running is started again
        // with the value 20.
        if (original.Cad("Estado", "") == "Running") S.Iniciar(nombre, 20);
    }

    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoServicio e)
    {
        // A service absent from the snapshot counts as restored whatever its current state.
        return !original.Bool("Existe", false) || (e.Existe && e.Inicio == original.Cad("Inicio", ""));
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        List<string> errores = [];
        if (a.Cad("nombre", "").Length == 0) errores.Add("falta 'nombre'");
        string inicio = a.Cad("inicio", "");
        if (Array.IndexOf(IniciosValidos, inicio) < 0)
            errores.Add("inicio inválido: '" + inicio + "' (Deshabilitado/Manual/Automatico/AutomaticoDiferido)");
        return errores;
    }
}
