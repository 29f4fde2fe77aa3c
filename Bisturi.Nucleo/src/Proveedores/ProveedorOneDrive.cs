using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Desinstalación del programa OneDrive con su propio desinstalador. Destino fijo <c>onedrive|usuario</c>.
/// Restaurar lo vuelve a instalar si estaba instalado, para este usuario o para todos según el original.
/// </summary>
public sealed class ProveedorOneDrive(Sesion sesion) : ProveedorComponenteBase<OneDriveRaw>(sesion)
{
    public override string Tipo => "onedrive";

    public override string Destino(Accion a) => "onedrive|usuario";

    public override string Descripcion(Accion a) => "programa OneDrive";

    protected override OneDriveRaw Leer(Accion a, Contexto c) => AppsWin32.LeerOneDrive();

    /// <summary>
    /// Still applies once an original has been saved, so a restore stays possible after OneDrive is
    /// gone; otherwise OneDrive must be installed now.
    /// </summary>
    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original) => original != null || AppsWin32.LeerOneDrive().Instalado ? null : "OneDrive no está instalado";

    protected override bool EstaEnDeseado(Accion a, OneDriveRaw e) => !e.Instalado;

    protected override string Formato(OneDriveRaw e)
    {
        if (!e.Instalado)
            return "no instalado";
        var f = "instalado";
        if (e.Version.Length > 0)
            f += " " + e.Version;
        if (e.TodosLosUsuarios)
            f += " (para todos los usuarios)";
        // The linked account is only shown; AJson does not save it.
        if (e.Cuenta.Length > 0)
            f += " · con cuenta vinculada";
        return f;
    }

    public override string FormatoDeseado(Accion a) => "desinstalado";

    protected override JsonObject AJson(OneDriveRaw e) => new()
    {
        ["Instalado"] = e.Instalado,
        ["Version"] = e.Version,
        ["TodosLosUsuarios"] = e.TodosLosUsuarios
    };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) =>
    [
        new("desinstalador de OneDrive (/uninstall)", (_, _) => { AppsWin32.DesinstalarOneDrive(); return null; })
    ];

    /// <inheritdoc />
    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        if (!original.Bool("Instalado", false))
            return;                                                                     // nada que devolver
        // Reinstalls for all users or only this one according to the saved flag; a false result
        // becomes an exception with a hint for installing by hand.
        if (!AppsWin32.InstalarOneDrive(original.Bool("TodosLosUsuarios", false)))
            throw new InvalidOperationException("no se pudo volver a instalar OneDrive: instalalo desde onedrive.com o con winget (Microsoft.OneDrive)");
    }

    /// <summary>
    /// Counts as restored when OneDrive was not installed originally or is installed again; version
    /// and all-users scope are not compared.
    /// </summary>
    protected override bool EstaRestaurado(Accion a, JsonObject original, OneDriveRaw estado) => !original.Bool("Instalado", false) || estado.Instalado;
}
