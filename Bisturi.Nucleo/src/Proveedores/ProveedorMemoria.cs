/*
 * Reads, sets and restores one memory manager feature, named in Ajustes, through the session's
 * memory interface. Leer picks the feature out of the full set that M.Leer returns, matching its
 * name ignoring case, and both the single strategy and Restaurar write through M.Poner. The saved
 * original holds Existe and Valor, and restore only writes when the manager could be read at save
 * time.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Ajuste del administrador de memoria: Enable/Disable-MMAgent.
/// Destino: <c>mm|&lt;ajuste en min&#xFA;sculas&gt;</c>.
/// </summary>
public sealed class ProveedorMemoria(Sesion sesion) : ProveedorBase<EstadoMemoria>
{
    Sesion _sesion = sesion;

    IMemoriaSistema M => _sesion.Sistema.Memoria;

    public override string Tipo => "memoria";

    public override string Destino(Accion a) => "mm|" + a.Cad("ajuste", "").ToLowerInvariant();

    public override string Descripcion(Accion a) => "memoria: " + a.Cad("ajuste", "");

    /// <summary>
    /// Reads the whole manager state on each call; a null result is the only case reported as not
    /// applicable.
    /// </summary>
    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original) => M.Leer() == null ? "no se pudo leer el administrador de memoria (¿SysMain apagado?)" : null;

    protected override EstadoMemoria Leer(Accion a, Contexto c)
    {
        var estado = M.Leer();
        // Existe here means the manager was readable, not that the named feature was found.
        if (estado == null)
            return new EstadoMemoria(false, null);
        var ajuste = a.Cad("ajuste", "");
        // If no key matches, FirstOrDefault returns the default pair and its default Value becomes
        // Valor.
        var valor = estado.FirstOrDefault(k => string.Equals(k.Key, ajuste, StringComparison.OrdinalIgnoreCase)).Value;
        return new EstadoMemoria(true, valor);
    }

    /// <summary>
    /// Needs a readable manager and a Valor equal to the wanted flag; a null Valor equals neither
    /// true nor false.
    /// </summary>
    protected override bool EstaEnDeseado(Accion a, EstadoMemoria e) => e.Existe && e.Valor == a.Bool("valor", false);

    protected override string Formato(EstadoMemoria e) => e.Existe ? (e.Valor == true ? "activada" : "desactivada") : "(no se puede leer)";

    public override string FormatoDeseado(Accion a) => a.Bool("valor", false) ? "activada" : "desactivada";

    /// <summary>
    /// These keys are read back by Restaurar and EstaRestaurado.
    /// </summary>
    protected override JsonObject AJson(EstadoMemoria e) => new() { ["Existe"] = e.Existe, ["Valor"] = e.Valor };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) =>
    [
        new Estrategia("Enable/Disable-MMAgent", (x, _) =>
        {
            M.Poner(x.Cad("ajuste", ""), x.Bool("valor", false));
            return null;
        })
    ];

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        if (!original.Bool("Existe", false))
            return;                                                                     // nada que devolver
        // A missing Valor in the original is treated as false.
        M.Poner(a.Cad("ajuste", ""), original.Bool("Valor", false));
    }

    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoMemoria estado)
    {
        if (!original.Bool("Existe", false))
            return true;
        return estado.Existe && estado.Valor == original.Bool("Valor", false);
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        // Names are checked against Ajustes ignoring case, the same way Leer looks them up.
        if (!Ajustes.Contains(a.Cad("ajuste", ""), StringComparer.OrdinalIgnoreCase))
            problemas.Add("ajuste de memoria desconocido: " + a.Cad("ajuste", ""));
        if (a.Nodo("valor") == null)
            problemas.Add("falta 'valor'");
        return problemas;
    }

    /// <summary>Ajustes que expone el catálogo: nombres que aparecen en la salida de Get-MMAgent.</summary>
    public static readonly IReadOnlyList<string> Ajustes = ["MemoryCompression", "PageCombining", "ApplicationLaunchPrefetching", "ApplicationPreLaunch", "OperationAPI"];
}

/// <summary>
/// Estado del ajuste de memoria.
/// </summary>
public sealed record EstadoMemoria(
    bool Existe,
    bool? Valor);
