/*
 * Removes a Windows capability and reinstalls it on undo, treating pending states as done. Leer
 * turns a missing capability into Existe=false, and MotivoNoAplica uses that state to skip fresh
 * actions on capabilities that are absent or not installed. Both removal strategies resolve the
 * full name at run time and report that a reboot is needed. Restaurar refreshes the cache and
 * re-reads the state before adding the capability back. It refuses while a servicing reboot is
 * pending.
 */
namespace Bisturi.Nucleo.Proveedores;

using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

public sealed record EstadoCapacidad(bool Existe, string? Estado, string? Nombre);

public sealed class ProveedorCapacidad(Sesion sesion) : ProveedorComponenteBase<EstadoCapacidad>(sesion)
{
    /// <summary>
    /// The existence of this HKLM key is what ServicingPendiente reports as a pending
    /// component-servicing reboot.
    /// </summary>
    private const string RutaRebootPending = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
    public override string Tipo => "capability";
    public override string Destino(Accion a) => "cap|" + a.Cad("nombre").ToLowerInvariant();
    public override string Descripcion(Accion a) => "capacidad " + a.Cad("nombre");

    protected override EstadoCapacidad Leer(Accion a, Contexto c)
    {
        var raw = Componentes.LeerCapacidad(a.Cad("nombre"));
        return raw is not null ? new EstadoCapacidad(true, raw.Estado, raw.Nombre) : new EstadoCapacidad(false, null, null);
    }

    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
    {
        if (original is not null) return null;
        var e = Leer(a, c);
        if (!e.Existe) return "la capacidad " + a.Cad("nombre") + " no existe en esta imagen";
        // Only an "Installed" capability can be removed, so states such as "NotPresent" skip the
        // action and show the current state in the reason.
        if (e.Estado != "Installed") return $"la capacidad {a.Cad("nombre")} no está instalada ({e.Estado})";
        return null;
    }

    protected override bool EstaEnDeseado(Accion a, EstadoCapacidad e)
        => !e.Existe || En(e.Estado, "NotPresent", "UninstallPending", "Removed");
    protected override string Formato(EstadoCapacidad e) => e.Existe ? e.Estado ?? "" : "(no existe)";
    public override string FormatoDeseado(Accion a) => "NotPresent";
    protected override JsonObject AJson(EstadoCapacidad e) => new()
    {
        ["Existe"] = e.Existe, ["Estado"] = e.Estado, ["Nombre"] = e.Nombre,
    };

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) => [
        new("DISM /Remove-Capability", (x, _) => { Componentes.QuitarCapacidad(NombreCompleto(x)); return PideReinicio; }),
        new("API nativa de DISM", (x, _) => { Componentes.QuitarCapacidadConApi(NombreCompleto(x)); return PideReinicio; }),
    ];

    private string NombreCompleto(Accion a)
    {
        var nombre = Componentes.LeerCapacidad(a.Cad("nombre"))?.Nombre;
        if (nombre is null) throw new InvalidOperationException("la capacidad " + a.Cad("nombre") + " no existe en esta imagen");
        return nombre;
    }

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        // Only a capability that was "Installed" before the change is added back.
        if (original.Cad("Estado") != "Installed") return;
        Componentes.LimpiarCache(); // el estado puede haber quedado en caché; refrescar evita reinstalar algo que ya está.
        var nombre = original.Cad("Nombre");
        var ahora = Componentes.LeerCapacidad(nombre);
        // "InstallPending" counts as restored, so a reinstall already waiting for reboot is not
        // queued again.
        if (ahora is not null && En(ahora.Estado, "Installed", "InstallPending")) return;
        // A removal still awaiting reboot, or any pending servicing, blocks the add, and the user
        // is told to reboot first.
        if (ahora?.Estado == "UninstallPending" || ServicingPendiente())
            throw new InvalidOperationException($"Windows todavía tiene pendiente de reinicio un cambio de componentes. Reiniciá la PC y después deshacé esto desde Historial (volver a poner {nombre} lo baja de Windows Update: hace falta internet).");
        Componentes.AgregarCapacidad(nombre);
    }

    private bool ServicingPendiente() => Sesion.Sistema.Registro.ExisteClave("HKLM", RutaRebootPending);

    /// <summary>
    /// Uses the same installed-or-pending rule as Restaurar's early return.
    /// </summary>
    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoCapacidad e) => original.Cad("Estado") != "Installed" || En(e.Estado, "Installed", "InstallPending");
    public override IReadOnlyList<string> ValidarAccion(Accion a) => a.Cad("nombre").Length == 0 ? ["falta 'nombre'"] : [];
}
