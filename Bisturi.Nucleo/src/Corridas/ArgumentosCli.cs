// Bisturí Windows — núcleo · parseo de línea de comandos.

namespace Bisturi.Nucleo.Corridas;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Parseo de la línea de comandos: <c>Bisturi.exe audit --perfil x --salida r.json</c>.</summary>
public sealed class ArgumentosCli
{
    /// <summary>
    /// The list is kept as received. Flag names are compared ignoring case, but values are returned
    /// with their original casing.
    /// </summary>
    private readonly IReadOnlyList<string> _args;
    public ArgumentosCli(IReadOnlyList<string> args) { _args = args; }

    /// <summary>
    /// Matches any token anywhere in the list, including one that is really another option's value.
    /// With "--salida --si", Tiene("--si") is true.
    /// </summary>
    public bool Tiene(string nombre) => _args.Contains(nombre, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the token after the first match, or null when the flag is absent or is the last
    /// token. The value is not checked against other flags, so "--perfil --si" yields "--si".
    /// </summary>
    public string? Valor(string nombre)
    {
        for (var i = 0; i < _args.Count; i++)
            if (_args[i].Equals(nombre, StringComparison.OrdinalIgnoreCase))
                return i + 1 < _args.Count ? _args[i + 1] : null;
        return null;
    }

    /// <summary>
    /// Splits the value on commas, trimming each entry and dropping empty ones. "a, ,b" gives
    /// ["a","b"]. A missing flag gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> Lista(string nombre) =>
        Valor(nombre)?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        ?? [];
}

/// <summary>
/// Despacho de los modos del programa de consola sobre la <see cref="ComandosBisturi"/>.
/// </summary>
public static class ModosBisturi
{
    /// <summary>Los modos que entiende <see cref="Ejecutar"/>.</summary>
    public static readonly IReadOnlyList<string> Modos = ["audit", "plan", "apply", "verify", "revert", "factory", "list"];

    /// <summary>
    /// The comparison here is ordinal and case-sensitive, unlike flag matching, so "Audit" is not
    /// recognised. A null mode returns false.
    /// </summary>
    public static bool Conoce(string modo) =>
        modo is not null && Modos.Contains(modo);

    /// <param name="confirmar">
    /// La confirmación interactiva de revert/factory; es opcional.
    /// </param>
    public static int Ejecutar(string modo, ArgumentosCli a, ComandosBisturi cmd, TextWriter salida, Func<string, bool>? confirmar = null)
    {
        // Read once, before subscribing. The handler then reuses this value for every event.
        var silencioso = a.Tiene("--silencioso");
        // Prints only plan-line events, one per line, as a status mark, the id left-aligned in 44
        // columns, and the title. Unknown states print "[??]".
        void alEvento(EventoApp e)
        {
            if (silencioso || e is not EventoLineaPlan l) return;
            var marca = l.Estado switch
            {
                "pendiente" => "[->]", "aplicado" => "[OK]", "na" => "[--]",
                "error" => "[XX]", "bloqueado" => "[##]", "pro" => "[PRO]", _ => "[??]"
            };
            salida.WriteLine($"{marca} {l.Id,-44} {l.Titulo}");
        }
        // Subscribing before the run and removing the handler in finally keeps it from staying
        // attached to the session after this call, even when Correr throws.
        cmd.Sesion.AlEvento += alEvento;
        try { return Correr(modo, a, cmd, salida, confirmar); }
        finally { cmd.Sesion.AlEvento -= alEvento; }
    }

    /// <summary>
    /// Returns the process exit code. It is 0 unless revert or factory report a failed item, in
    /// which case it is 2. Options that a mode does not use are read but ignored.
    /// </summary>
    private static int Correr(string modo, ArgumentosCli a, ComandosBisturi cmd, TextWriter salida, Func<string, bool>? confirmar)
    {
        var perfil = a.Valor("--perfil");
        var ids = a.Lista("--ids");
        var salidaArchivo = a.Valor("--salida");

        switch (modo)
        {
            case "audit":
                cmd.Auditar(new OpcionesAuditoria
                {
                    Perfil = perfil, Profundo = a.Tiene("--profundo"),
                    SinSalud = a.Tiene("--sin-salud"), IgnorarEdicion = a.Tiene("--ignorar-edicion"),
                    CopiarA = salidaArchivo
                });
                return 0;

            case "plan":
                {
                    var plan = cmd.Plan(new OpcionesPlan
                    {
                        Perfil = perfil, Ids = ids, Categorias = a.Lista("--categorias"),
                        Excluir = a.Lista("--excluir"), Todo = a.Tiene("--todo"),
                        IgnorarEdicion = a.Tiene("--ignorar-edicion")
                    });
                    // The plan is written to a file only when --salida is given. Otherwise the
                    // result is seen only through the printed events.
                    if (salidaArchivo is not null) Json.EscribirTexto(salidaArchivo, JsonSerializer.Serialize(plan.Plan, Json.Lindo), false);
                    return 0;
                }

            case "apply":
                {
                    cmd.Aplicar(new OpcionesAplicar
                    {
                        Perfil = perfil, Ids = ids, Categorias = a.Lista("--categorias"),
                        Excluir = a.Lista("--excluir"), Si = a.Tiene("--si"),
                        SinPuntoRestauracion = a.Tiene("--sin-punto-restauracion"),
                        IncluirPerfilDefault = a.Tiene("--incluir-perfil-default"),
                        Forzar = a.Tiene("--forzar"), SinSalud = a.Tiene("--sin-salud"),
                        IgnorarEdicion = a.Tiene("--ignorar-edicion"),
                        CopiarA = salidaArchivo, Confirmar = confirmar
                    });
                    return 0;
                }

            case "verify":
                cmd.Verificar(new OpcionesVerificacion
                {
                    Perfil = perfil, Profundo = a.Tiene("--profundo"),
                    IgnorarEdicion = a.Tiene("--ignorar-edicion"), CopiarA = salidaArchivo
                });
                return 0;

            case "revert":
                {
                    var informe = cmd.Revertir(new OpcionesRevertir
                    {
                        Ids = ids, Corrida = a.Valor("--corrida"), Todo = a.Tiene("--todo"),
                        Si = a.Tiene("--si"), SinSalud = a.Tiene("--sin-salud"),
                        CopiarA = salidaArchivo, Confirmar = confirmar
                    });
                    // Exit code 2 when any item's estado is anything other than "revertido". A
                    // null report counts as success (0).
                    return informe is not null && informe.Lista("items").Any(x => x.Cad("estado") != "revertido") ? 2 : 0;
                }

            case "factory":
                {
                    var informe = cmd.VolverAFabrica(new OpcionesFabrica
                    {
                        Ids = ids, Todo = ids.Count == 0, Si = a.Tiene("--si"),
                        SinSalud = a.Tiene("--sin-salud"), SinPuntoRestauracion = a.Tiene("--sin-punto-restauracion"),
                        CopiarA = salidaArchivo, Confirmar = confirmar
                    });
                    // Only "parcial" or "error" turn the exit code into 2. Any other estado still
                    // gives 0.
                    return informe is not null && informe.Lista("items").Any(x => x.Cad("estado") is "parcial" or "error") ? 2 : 0;
                }

            case "list":
                // Fixed-width columns: id in 52, then estado, veredicto and nivel in 10 each, then
                // the title.
                foreach (var f in cmd.Catalogo())
                    salida.WriteLine($"{f.Id,-52} {f.Estado,-10} {f.Veredicto,-10} {f.Nivel,-10} {f.Titulo}");
                return 0;

            default:
                // Only a mode missing from the cases above reaches here, for example "Audit" with
                // different casing.
                throw new ArgumentException($"Modo desconocido: '{modo}'.");
        }
    }
}
