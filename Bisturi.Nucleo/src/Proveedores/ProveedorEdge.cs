/*
 * Removes Microsoft Edge and can reinstall it on restore; reading, uninstalling and reinstalling
 * all go through AppsWin32. A new removal is refused unless Edge is installed, WebView2 is present
 * and at least one other browser is installed. The snapshot keeps only whether Edge was installed
 * and its version. Restore reinstalls only when the snapshot says Edge was there.
 */
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Microsoft Edge. El motor (WebView2) lo usan un montón de programas para mostrar páginas;
/// sacarlo apaga esos programas en silencio, sin un aviso.
/// </summary>
public sealed class ProveedorEdge(Sesion sesion) : ProveedorComponenteBase<EdgeRaw>(sesion)
{
    public override string Tipo => "edge";

    public override string Destino(Accion a) => "edge|navegador";
    public override string Descripcion(Accion a) => "navegador Microsoft Edge";

    protected override EdgeRaw Leer(Accion a, Contexto c) => AppsWin32.LeerEdge();

    /// <summary>
    /// The checks run in order, so the first unmet condition is the reason reported; a saved
    /// original means a restore and skips all of them.
    /// </summary>
    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
    {
        if (original != null) return null;
        var raw = AppsWin32.LeerEdge();
        if (!raw.Instalado) return "Edge no está instalado";
        if (!raw.WebView2) return "falta WebView2 (lo usan muchas apps de Windows): con eso así no se toca Edge";
        if (raw.Navegadores.Count == 0)
            return "no hay otro navegador instalado: instalá uno antes (por ejemplo desde Instalar programas), si no te quedás sin navegador";
        return null;
    }

    protected override bool EstaEnDeseado(Accion a, EdgeRaw e) => !e.Instalado;

    /// <summary>
    /// Trim drops the trailing space when Version is empty.
    /// </summary>
    protected override string Formato(EdgeRaw e)
        => !e.Instalado ? "no instalado" : $"instalado {e.Version}".Trim();

    public override string FormatoDeseado(Accion a) => "desinstalado (WebView2 queda)";

    protected override JsonObject AJson(EdgeRaw e) => new()
    {
        ["Instalado"] = e.Instalado,
        ["Version"]   = e.Version,
    };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) =>
    [
        new("desinstalador de Edge (--force-uninstall)", (_, _) => { AppsWin32.DesinstalarEdge(); return null; }),
    ];

    /// <summary>
    /// A false result from InstalarEdge is turned into an exception so the restore is reported as
    /// failed.
    /// </summary>
    public override void Restaurar(Accion a, JsonObject? original, Contexto c)
    {
        if (!original.Bool("Instalado")) return;    // ya estaba fuera, nada que reponer
        if (!AppsWin32.InstalarEdge())
            throw new InvalidOperationException("no se pudo volver a instalar Edge: bajalo de microsoft.com/edge o con winget (Microsoft.Edge)");
    }

    /// <summary>
    /// Restored when Edge was not installed originally or is installed now; the version is not
    /// compared.
    /// </summary>
    protected override bool EstaRestaurado(Accion a, JsonObject? original, EdgeRaw e)
        => !original.Bool("Instalado") || e.Instalado;
}
