using System.Text.Json.Nodes;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Vigilancia;

/// <summary>Los avisos al usuario por toast/msg/ntfy. <c>Enviar</c> manda por los canales que pueda
/// sin morir si falta uno, y deja un rastro.</summary>
public static class AvisosVigilancia
{
    /// <summary>Orden de severidad, para que <c>NivelMayor</c> se quede con el peor.</summary>
    private static readonly Dictionary<string, int> Orden = new() { ["info"] = 0, ["aviso"] = 1, ["error"] = 2 };

    /// <summary>Hasta N elementos por nombre y "y N más": el aviso tiene que entrar en una pantalla.</summary>
    public static string ListaCorta(IEnumerable<string> lista, int max = 4)
    {
        // Empty and null names are dropped before counting, so they never inflate the "y N más"
        // remainder.
        var l = lista.Where(x => !string.IsNullOrEmpty(x)).ToList();
        // With max 4, six names give "a, b, c, d y 2 más".
        return l.Count <= max ? string.Join(", ", l) : string.Join(", ", l.Take(max)) + " y " + (l.Count - max) + " más";
    }

    /// <summary>
    /// An unknown level counts as 0, the same as info. On a tie the first argument wins.
    /// </summary>
    public static string NivelMayor(string a, string b) => Orden.GetValueOrDefault(b) > Orden.GetValueOrDefault(a) ? b : a;

    /// <summary>El texto del aviso de una corrida de vigilancia por actualización: lo que pasó en
    /// Windows Update, si falta reiniciar, lo que la corrida encontró roto por salud y lo que volvió
    /// atrás. Nivel: error si falló algo o la reaplicación salió mal; aviso si quedó un reinicio
    /// pendiente o algo volvió atrás.</summary>
    public static AvisoTexto Actualizacion(JsonObject ev)
    {
        var sl = new List<string>();
        string nivel = "info";

        var wu = ev.Nodo("windowsUpdate");
        switch (wu.Cad("estado"))
        {
            case "ok": sl.Add("Windows Update: " + wu.Cad("ok") + " instalada(s) bien."); break;
            case "con-errores":
                sl.Add("Windows Update: " + wu.Cad("conErrores") + " terminaron con errores.");
                nivel = NivelMayor(nivel, "aviso");
                break;
            case "fallo":
                // Only entries whose codigo is 4 or 5 are listed as failures, and at most two are
                // named.
                var fallos = wu.Lista("entradas").Where(x => x is not null && x.Entero("codigo") is 4 or 5)
                    .Select(x => x.Cad("titulo") + " (" + x.Cad("hresult") + ")");
                sl.Add("Windows Update: FALLÓ " + ListaCorta(fallos, 2) + ".");
                nivel = NivelMayor(nivel, "error");
                break;
            case "error":
                sl.Add("Windows Update: no se pudo leer el historial (" + wu.Cad("error") + ").");
                nivel = NivelMayor(nivel, "aviso");
                break;
            default: sl.Add("Windows Update: sin entradas nuevas en el historial."); break;
        }

        var rp = ev.Nodo("reinicioPendiente");
        if (rp is not null && rp.Bool("hay"))
        {
            sl.Add("Reinicio pendiente: " + string.Join(", ", rp.ListaCad("motivos")) + ".");
            nivel = NivelMayor(nivel, "aviso");
        }

        var salud = ev.Nodo("salud");
        var fallas = salud.Lista("fallas").Where(x => x is not null).Select(x => x.Cad("titulo")).ToList();
        if (fallas.Count > 0)
        {
            sl.Add("Salud: " + ListaCorta(fallas, 3) + ".");
            nivel = NivelMayor(nivel, "error");
        }

        var drift = ev.Lista("drift").Where(x => x is not null).ToList();
        // Drift is split by its reaplicado flag. Only entries left unrestored raise the level to
        // aviso.
        var nuevos = drift.Where(x => !x.Bool("reaplicado")).Select(x => x.Cad("id")).ToList();
        var reapl = drift.Where(x => x.Bool("reaplicado")).Select(x => x.Cad("id")).ToList();
        // The all-in-place line depends only on an empty drift list, not on the other sections.
        if (drift.Count == 0) sl.Add("Todo lo que aplicó Bisturí sigue en su lugar.");
        if (reapl.Count > 0) sl.Add("Reaplicados solos (oficiales): " + ListaCorta(reapl) + ".");
        if (nuevos.Count > 0)
        {
            sl.Add($"Volvieron atrás {nuevos.Count}: {ListaCorta(nuevos)}. Reponelos con Bisturí → Aplicar.");
            nivel = NivelMayor(nivel, "aviso");
        }

        var ra = ev.Nodo("reaplicacion");
        if (ra is not null)
        {
            var est = ra.Cad("estado");
            if (est == "omitida") sl.Add("No se reaplicó nada: " + ra.Cad("motivo") + ".");
            else if (est == "parcial" || est == "error")
            {
                sl.Add("La reaplicación tuvo errores: mirá el reporte.");
                nivel = NivelMayor(nivel, "error");
            }
        }

        // Lo último: que reaplicar haya EMPEORADO la salud es lo que el usuario tiene que ver en el aviso
        var regr = salud.Lista("regresiones").Where(x => x is not null).Select(x => x!.ComoTexto()!).ToList();
        if (regr.Count > 0)
        {
            sl.Add("La salud EMPEORÓ después de reaplicar: " + string.Join(", ", regr) + ". Revisá el reporte (Bisturí → Revertir → última corrida).");
            nivel = NivelMayor(nivel, "error");
        }

        return new($"Bisturí: Windows se actualizó ({ev.Cad("buildAnterior")} → {ev.Cad("buildNuevo")})",
            string.Join('\n', sl), nivel);
    }

    /// <summary>El aviso de un chequeo que encontró ajustes volviendo atrás sin que actualizara
    /// Windows: qué volvió, cuáles de ellos son nuevos, y el build en el que ocurrió.</summary>
    public static AvisoTexto Drift(IReadOnlyList<string> drift, IReadOnlyList<string> nuevos, string build)
    {
        // The count ignores empty ids, so the title can show fewer than nuevos.Count when blanks
        // are present.
        int nn = nuevos.Count(x => !string.IsNullOrEmpty(x));
        string titulo = nn == 1 ? "Bisturí: un ajuste volvió atrás" : $"Bisturí: {nn} ajustes volvieron atrás";
        string texto = $"Sin actualización de por medio (build {build}): {ListaCorta(nuevos)}. Revisalo con Bisturí → Verificar y reponelo con Aplicar.";
        // Settings already reported before are listed apart so they are not presented as new.
        var siguen = drift.Where(x => !string.IsNullOrEmpty(x) && !nuevos.Contains(x)).ToList();
        if (siguen.Count > 0) texto += "\nSiguen de antes: " + ListaCorta(siguen) + ".";
        return new(titulo, texto, "aviso");
    }

    /// <summary>Manda un aviso por toast nativo (o msg.exe si el toast falla) y por ntfy según
    /// <paramref name="config"/>. Lo que no se pueda mandar no frena al resto: un error de ntfy no puede
    /// borrar el toast. Deja un rastro en la bitácora y devuelve el registro del evento.</summary>
    public static JsonObject Enviar(IAvisos avisos, Bitacora log, string titulo, string texto, string nivel, JsonObject config)
    {
        var usados = new List<string>(); var quedaron = new List<string>();

        // msg.exe is tried only when the toast fails, so at most one local channel is used.
        try { avisos.Toast(titulo, texto); usados.Add("toast"); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            quedaron.Add("toast: " + ex.Message);
            try { avisos.Msg(titulo + ": " + texto); usados.Add("msg"); }
            catch (Exception ex2) when (ex2 is not OutOfMemoryException) { quedaron.Add("msg.exe: " + ex2.Message); }
        }

        var nt = config.Nodo("ntfy");
        var url = nt.Cad("url").Trim();
        // An empty or blank URL turns ntfy off without logging an error.
        if (url.Length > 0)
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                quedaron.Add("ntfy: la URL de config.json tiene que empezar con http:// o https://");
            else
            {
                // Priority and tag are derived from the level: only info sends default priority,
                // and any level other than info or aviso gets the error tag.
                var prio = nivel == "info" ? "default" : "high";
                var etiq = nivel switch { "info" => "information_source", "aviso" => "warning", _ => "rotating_light" };
                try { avisos.Ntfy(url, titulo, texto, prio, etiq, nt.Cad("token")); usados.Add("ntfy"); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { quedaron.Add("ntfy: " + ex.Message); }
            }
        }

        // Every channel that failed is logged, even when another one succeeded.
        foreach (var q in quedaron) log.Aviso("No se pudo avisar por " + q);
        if (usados.Count > 0) log.Info("Aviso enviado por " + string.Join(" + ", usados) + ": " + titulo);

        return new JsonObject { ["titulo"] = titulo, ["texto"] = texto, ["nivel"] = nivel,
            ["canales"] = Informes.Lista(usados), ["errores"] = Informes.Lista(quedaron) };
    }
}
