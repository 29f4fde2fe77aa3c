/*
 * Manages whether a scheduled task, identified by the action's ruta and nombre, is enabled,
 * through the ProveedorBase<EstadoTarea> hooks. Reads go through the session's ITareas and produce
 * an EstadoTarea, which the desired-state and restored-state checks compare against. Respaldar
 * exports the task XML. Changes and restores go through COM Schedule.Service, schtasks.exe, or an
 * operation run as SYSTEM by the session.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Catalogo;
using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Proveedores;

public sealed partial class ProveedorTarea : ProveedorBase<EstadoTarea>
{
    private readonly Sesion sesion;

    public ProveedorTarea(Sesion sesion) { this.sesion = sesion; }

    private Sistema.ITareas T => sesion.Sistema.Tareas;

    public override string Tipo => "tarea";
    /// <summary>
    /// Lowercasing the joined path and name makes the target key case-insensitive.
    /// </summary>
    public override string Destino(Accion a) => $"task|{(a.Cad("ruta") + a.Cad("nombre")).ToLowerInvariant()}";
    public override string Descripcion(Accion a) => $"tarea {a.Cad("ruta")}{a.Cad("nombre")}";

    public override string? MotivoNoAplica(Accion a, Contexto c, JsonObject? original)
        => T.Leer(a.Cad("ruta"), a.Cad("nombre")) is null
            ? $"la tarea {a.Cad("ruta")}{a.Cad("nombre")} no existe en este sistema"
            : null;

    protected override EstadoTarea Leer(Accion a, Contexto c)
    {
        // A task that cannot be read is reported as not existing, with both other fields null.
        if (T.Leer(a.Cad("ruta"), a.Cad("nombre")) is not { } r)
            return new EstadoTarea(false, null, null);
        return new EstadoTarea(true, r.Habilitada, r.Estado);
    }

    /// <summary>
    /// Only the exact text "Habilitada" asks for enabling. A missing estado defaults to
    /// "Deshabilitada", and any other value also means disable.
    /// </summary>
    private static bool Quiere(Accion a) => a.Cad("estado", "Deshabilitada") == "Habilitada";

    /// <summary>
    /// A missing task is never in the desired state, whatever estado asks for.
    /// </summary>
    protected override bool EstaEnDeseado(Accion a, EstadoTarea e) => e.Existe && e.Habilitada == Quiere(a);
    protected override string Formato(EstadoTarea e) => !e.Existe ? "(no existe)" : e.Habilitada == true ? "Habilitada" : "Deshabilitada";
    public override string FormatoDeseado(Accion a) => a.Cad("estado", "Deshabilitada");
    protected override JsonObject AJson(EstadoTarea e) => new()
    {
        ["Existe"] = e.Existe,
        ["Habilitada"] = e.Habilitada,
    };

    public override void Respaldar(Accion a, Contexto c)
    {
        if (sesion.Corrida?.DirRespaldo is not { } dir) return;
        // Characters not allowed in file names, plus spaces, become '_'. For example, ruta
        // "\Microsoft\Windows\X\" with nombre "Y" gives "tarea__Microsoft_Windows_X_Y.xml". An
        // existing file is not overwritten, so the earliest export in that directory is kept.
        var destino = Path.Combine(dir, "tarea_" + CaracteresMalos().Replace(a.Cad("ruta") + a.Cad("nombre"), "_") + ".xml");
        if (File.Exists(destino)) return;
        T.ExportarXml(a.Cad("ruta"), a.Cad("nombre"), destino);
    }

    public override IReadOnlyList<Estrategia> Estrategias(Accion a) => new[]
    {
        new Estrategia("COM Schedule.Service", (x, _) => { T.HabilitarCom(x.Cad("ruta"), x.Cad("nombre"), Quiere(x)); return null; }),
        new Estrategia("schtasks.exe", (x, _) => { T.HabilitarSchtasks(x.Cad("ruta"), x.Cad("nombre"), Quiere(x)); return null; }),
        new Estrategia("SYSTEM", (x, ctx) =>
        {
            sesion.ComoSistemaUna(new Sistema.OperacionSistema("tarea", null, x.Cad("ruta"), x.Cad("nombre"), null, null, Quiere(x)), ctx.ModoExperto);
            return null;
        }),
    };

    public override void Restaurar(Accion a, JsonObject? original, Contexto c)
    {
        // Nothing is restored when the saved state does not mark the task as existing.
        if (!original.Bool("Existe")) return;
        var volver = original.Bool("Habilitada");
        var ruta = a.Cad("ruta");
        var nombre = a.Cad("nombre");
        var fallas = new List<string>();

        // COM is tried before schtasks. The first route that returns without throwing ends the
        // restore, and each failure message is collected.
        foreach (Action<string, string, bool> intenta in new Action<string, string, bool>[]
        {
            T.HabilitarCom,
            T.HabilitarSchtasks,
        })
        {
            try { intenta(ruta, nombre, volver); return; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { fallas.Add(ex.Message); }
        }

        try { sesion.ComoSistemaUna(new Sistema.OperacionSistema("tarea", null, ruta, nombre, null, null, volver), c.ModoExperto); return; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { fallas.Add(ex.Message); }

        // This is reached only after all three routes threw. The message joins their errors with "
        // | " in the order they were tried.
        throw new InvalidOperationException("no se pudo restaurar la tarea: " + string.Join(" | ", fallas));
    }

    /// <summary>
    /// A task that did not exist originally counts as restored, whatever its current state.
    /// </summary>
    protected override bool EstaRestaurado(Accion a, JsonObject original, EstadoTarea e)
        => !original.Bool("Existe") || (e.Existe && e.Habilitada == original.Bool("Habilitada"));

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        var problemas = new List<string>();
        var ruta = a.Cad("ruta");
        // A single "\" passes this check, while an empty ruta fails both conditions.
        if (!ruta.StartsWith('\\') || !ruta.EndsWith('\\'))
                 problemas.Add($"ruta de tarea debe empezar y terminar con '\\': '{ruta}'");
        if (a.Cad("nombre").Length == 0) problemas.Add("falta 'nombre'");
        var estado = a.Cad("estado", "Deshabilitada");
        if (estado is not ("Deshabilitada" or "Habilitada")) problemas.Add($"estado inválido: {estado}");
        return problemas;
    }

    [GeneratedRegex(@"[\\/:*?""<>| ]")]
    private static partial Regex CaracteresMalos();
}
