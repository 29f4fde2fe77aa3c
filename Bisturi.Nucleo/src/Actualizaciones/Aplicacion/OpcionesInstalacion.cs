/*
 * Carries the install-mode options between the app and the helper process. Desde builds them from
 * parsed command-line arguments, and ComoArgumentos writes them back as a flag list led by the
 * mode and --silencioso.
 */
using Bisturi.Nucleo.Corridas;

namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>Opciones del modo instalar-actualizacion; la app escribe la línea de comando del ayudante desde acá.</summary>
public sealed record OpcionesInstalacion(string Ruta, int EsperarPid, bool Reabrir, string Sha256, string Version, string Exe, string Resultado, int EsperarSeg = 120)
{
    /// <summary>
    /// --ruta, --exe and --resultado must be non-empty, or an ArgumentException names the missing
    /// one. --pid and --esperar-seg accept only plain digits (NumberStyles.None), so '-5' or ' 7'
    /// fall back to 0 and 120.
    /// </summary>
    public static OpcionesInstalacion Desde(ArgumentosCli a)
    {
        string Req(string n) => a.Valor(n) is { Length: > 0 } v ? v : throw new ArgumentException($"Falta {n}.");
        return new OpcionesInstalacion(
            Req("--ruta"),
            int.TryParse(a.Valor("--pid"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pid) ? pid : 0,
            a.Tiene("--reabrir"),
            a.Valor("--sha256") ?? "",
            a.Valor("--version") ?? "",
            Req("--exe"),
            Req("--resultado"),
            int.TryParse(a.Valor("--esperar-seg"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seg) ? seg : 120);
    }

    /// <summary>Siempre con modo y silencioso.</summary>
    public IReadOnlyList<string> ComoArgumentos()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var a = new List<string>
        {
            "--modo", "instalar-actualizacion", "--silencioso",
            "--ruta", Ruta,
            "--pid", EsperarPid.ToString(inv),
            "--sha256", Sha256,
            "--version", Version,
            "--exe", Exe,
            "--resultado", Resultado,
            "--esperar-seg", EsperarSeg.ToString(inv),
        };
        // --reabrir is a bare flag, added only when true, to match the Tiene check in Desde.
        if (Reabrir) { a.Add("--reabrir"); }
        return a;
    }
}
