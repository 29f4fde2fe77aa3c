/*
 * Sorts disk paths into kinds such as Windows, hibernation, paging, Recycle Bin, programs,
 * OneDrive, app data, the user's own files, another account's files or data drives, and decides
 * which files may be cleaned. It also works out the Recycle Bin cap and whether an item fits in
 * it, splits unexplained used space, and turns kinds and reasons into translated texts. Clasificar
 * relies on EsCanonica and RutaDentro. The result of ResolverPapelera feeds EntraEnLaPapelera. The
 * reason strings from EntraEnLaPapelera and MotivoDeCodigoPapelera are the keys TextoMotivo
 * renders.
 */
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Herramientas.Espacio;

public static partial class ClasesEspacio
{
    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

    // Carpetas del raíz de la unidad que son de Windows.
    private static readonly string[] DeSistema =
    [
        "Windows", "System Volume Information", "Recovery", "$WinREAgent",
        "$SysReset", "$Windows.~BT", "$Windows.~WS", "$GetCurrent",
        "Config.Msi", "Boot", "EFI",
    ];

    // Archivos de arranque en el raíz de la unidad.
    private static readonly string[] ArranqueEnRaiz = ["bootmgr", "BOOTNXT", "BOOTSECT.BAK"];

    // Carpetas de programas.
    private static readonly string[] DeProgramas =
        ["Program Files", "Program Files (x86)", "ProgramData", "WindowsApps", "XboxGames"];

    /// <summary>
    /// True when the path equals the base or lies below it, matched whole component by component.
    /// For example, with base "C:\Users", "C:\Users\x" matches but "C:\UsersX" does not.
    /// </summary>
    public static bool RutaDentro(string ruta, string @base)
    {
        if (string.IsNullOrEmpty(ruta) || string.IsNullOrEmpty(@base)) return false;
        // Trimming both sides makes "C:\a\" and "C:\a" compare equal. A base of "C:\" becomes
        // "C:", so every path on that drive matches.
        string b = @base.TrimEnd('\\');
        string r = ruta.TrimEnd('\\');
        return r.Equals(b, StringComparison.OrdinalIgnoreCase) ||
               r.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase);
    }

    // Forma canónica: "L:\algo", sin "..", ni repetidos, ni barra al final, ni nombres cortos.
    public static bool EsCanonica(string ruta)
    {
        // The regex needs a drive letter, colon, backslash and one more character, so a bare "C:\"
        // is not canonical.
        if (string.IsNullOrEmpty(ruta) || !InicioCanonico().IsMatch(ruta) || ruta.Contains('/'))
            return false;
        // Only the drive colon is allowed; any later colon rejects the path.
        if (ruta.IndexOf(':', 2) >= 0) return false;
        // Slicing from index 3 is in range because the regex guarantees at least four characters.
        foreach (string n in ruta[3..].Split('\\'))
        {
            // Doubled backslashes or a trailing backslash leave an empty component, and that is
            // rejected here.
            if (n.Length == 0 || n == "." || n == "..") return false;
            if (n.EndsWith('.') || n.EndsWith(' ')) return false;
            // Any component containing "~" followed by a digit is rejected, such as "PROGRA~1",
            // even when it is a real long name.
            if (NombreCorto().IsMatch(n)) return false;
        }
        return true;
    }

    // Lo que es de Windows se mira antes de la pertenencia al usuario.
    public static ClaseEspacio Clasificar(string ruta, bool esCarpeta, ContextoEspacio ctx)
    {
        // The trailing backslash is trimmed before the check, so "C:\x\" is accepted.
        // Non-canonical paths fall to "otro" and are never cleanable.
        if (!EsCanonica(ruta.TrimEnd('\\')))
            return new ClaseEspacio("otro", false);
        string r = ruta.TrimEnd('\\');
        string unidad = r.Length >= 2 && r[1] == ':' ? char.ToUpperInvariant(r[0]).ToString() : "";
        string rel = r.Length > 3 ? r[3..] : "";
        string[] partes = rel.Split('\\');
        string prim = partes[0];
        // True only for a single component directly under the drive, as in "C:\pagefile.sys".
        bool enRaiz = rel.Length > 0 && !rel.Contains('\\');

        string clase = "otro";
        // The first matching branch wins, so WinDir beats everything. In the "otro-usuario" test,
        // && binds tighter than ||: it matches a path strictly inside Perfiles, or any path whose
        // first folder is "Users" with a further part. "datos" applies only to drives other than
        // ctx.Sistema.
        if (RutaDentro(r, ctx.WinDir)) clase = "sistema";
        else if (enRaiz && !esCarpeta && Ci.Equals(prim, "hiberfil.sys")) clase = "hibernacion";
        else if (enRaiz && !esCarpeta && (Ci.Equals(prim, "pagefile.sys") || Ci.Equals(prim, "swapfile.sys")))
            clase = "memoria";
        else if (DeSistema.Contains(prim, Ci)) clase = "sistema";
        else if (enRaiz && !esCarpeta && ArranqueEnRaiz.Contains(prim, Ci)) clase = "sistema";
        else if (Ci.Equals(prim, "Windows.old")) clase = "windows-anterior";
        else if (Ci.Equals(prim, "$Recycle.Bin")) clase = "papelera";
        else if (DeProgramas.Contains(prim, Ci)) clase = "programas";
        else if (ctx.OneDrive.Any(o => RutaDentro(r, o))) clase = "onedrive";
        else if (!string.IsNullOrEmpty(ctx.Perfil) && RutaDentro(r, ctx.Perfil))
            clase = RutaDentro(r, ctx.Perfil.TrimEnd('\\') + "\\AppData") ? "appdata" : "tuyo";
        else if (partes.Contains("AppData", Ci)) clase = "appdata";
        else if (!string.IsNullOrEmpty(ctx.Perfiles) && RutaDentro(r, ctx.Perfiles) &&
                 !r.Equals(ctx.Perfiles.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
                 Ci.Equals(prim, "Users") && partes.Length >= 2)
            clase = "otro-usuario";
        else if (unidad.Length > 0 &&
                 !unidad.Equals(ctx.Sistema.TrimEnd(':').ToUpperInvariant(), StringComparison.Ordinal))
            clase = "datos";

        // Only files classed "tuyo" or "datos" qualify, and only when MismaCuenta is set and the
        // drive letter is listed in Fijas.
        bool limpiable = !esCarpeta && (clase is "tuyo" or "datos") && ctx.MismaCuenta &&
                         ctx.Fijas.Contains(unidad, Ci);
        return new ClaseEspacio(clase, limpiable);
    }

    // Tope de la Papelera: el configurado o, si no hay, el 5% del volumen.
    public static InfoPapelera ResolverPapelera(bool fija, long? maxCapacidadMb, bool apagada,
                                                long tamanoVolumen, bool desconocida = false)
    {
        // A positive cap in MB is turned into bytes; for example, 2048 gives 2147483648. A null,
        // zero or negative cap falls back to 5% of the volume, truncated; 500000000000 bytes gives
        // 25000000000.
        long tope = maxCapacidadMb is > 0 ? maxCapacidadMb.Value * 1024 * 1024 : (long)(tamanoVolumen * 0.05);
        return new InfoPapelera(fija, apagada, tope, !desconocida);
    }

    public static EntraEnPapelera EntraEnLaPapelera(long bytes, InfoPapelera info)
    {
        // The checks run in a fixed order, so an item on a drive that is not fixed reports
        // "no-fija" even if the bin is also off.
        if (!info.Fija) return new EntraEnPapelera(false, "no-fija");
        if (!info.Conocida) return new EntraEnPapelera(false, "desconocida");
        if (info.Apagada) return new EntraEnPapelera(false, "apagada");
        // A MaxBytes of 0 skips the size test. An item exactly as large as the cap counts as
        // "grande".
        if (info.MaxBytes > 0 && bytes >= info.MaxBytes) return new EntraEnPapelera(false, "grande");
        return new EntraEnPapelera(true, "");
    }

    public static CuentaEspacio ResolverResultado(long usado, long recorrido, long? restauracion)
    {
        // Used space the walk did not reach, floored at zero. Restore-point space is capped at
        // that amount and taken out of it. For example, usado 100, recorrido 70 and restauracion
        // 50 give comun 30, rst 30 and a result of (0, 30). With no restore value the result is
        // (30, null).
        long comun = Math.Max(0, usado - recorrido);
        long? rst = restauracion is { } v ? Math.Min(v, comun) : null;
        return new CuentaEspacio(comun - (rst ?? 0), rst);
    }

    /// <summary>
    /// Returns null for "tuyo", "datos", "otro" and any unknown class. The second value names the
    /// section to send the user to, or is empty.
    /// </summary>
    public static TextoClase? TextoDeClase(string clase, Traductor? t = null)
    {
        t ??= Textos.PorDefecto;
        return clase switch
        {
            "sistema" => new TextoClase(t("esp.c.sistema", "Es de Windows: no se toca a mano. Lo que se puede achicar sin riesgo está en Limpieza."), "limpieza"),
            "hibernacion" => new TextoClase(t("esp.c.hibernacion", "Es la hibernación de Windows. Si no la usás, apagala desde Rendimiento y este archivo desaparece."), "hibernacion"),
            "memoria" => new TextoClase(t("esp.c.memoria", "Es la memoria virtual de Windows: no se borra."), ""),
            "windows-anterior" => new TextoClase(t("esp.c.anterior", "Es tu instalación anterior de Windows: se borra desde Limpieza."), "limpieza"),
            "papelera" => new TextoClase(t("esp.c.papelera", "Es la Papelera: se vacía desde Limpieza."), "limpieza"),
            "programas" => new TextoClase(t("esp.c.programas", "Son programas instalados: el lugar se libera desinstalándolos."), ""),
            "appdata" => new TextoClase(t("esp.c.appdata", "Son datos de tus programas: borrarlos a mano puede romperlos. Las cachés se limpian desde Limpieza."), "limpieza"),
            "onedrive" => new TextoClase(t("esp.c.onedrive", "Está en OneDrive: borrarlo lo borra también de la nube. Para liberar lugar sin borrarlo: clic derecho, \"Liberar espacio\"."), ""),
            "otro-usuario" => new TextoClase(t("esp.c.otro", "Es de otra cuenta de esta PC: no se toca."), ""),
            _ => null,
        };
    }

    /// <summary>
    /// Unlisted codes become "codigo:" plus the number in invariant digits, which TextoMotivo
    /// unpacks.
    /// </summary>
    public static string MotivoDeCodigoPapelera(int codigo) => codigo switch
    {
        0 or 32 or 33 => "en-uso",
        5 => "sin-permiso",
        117 or 1223 => "cancelado",
        2 or 3 or 124 => "no-existe",
        _ => "codigo:" + codigo.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    public static string TextoMotivo(string motivo, Traductor? t = null)
    {
        t ??= Textos.PorDefecto;
        // Unknown reasons are returned unchanged. For "codigo:N", slicing from 7 skips the
        // seven-character prefix and passes N as the format argument.
        return motivo switch
        {
            "no-existe" => t("esp.m.noexiste", "Ya no está (¿lo borraste o lo moviste?)."),
            "protegido" => t("esp.m.protegido", "Ya no se puede mandar desde acá."),
            "nube-o-enlace" => t("esp.m.nube", "Está sincronizado con una nube o es un acceso directo."),
            "no-fija" => t("esp.m.nofija", "Esa unidad no tiene Papelera: se borraría para siempre."),
            "desconocida" => t("esp.m.desconocida", "No se pudo saber cómo está la Papelera de esa unidad: por las dudas, no se manda."),
            "cambio" => t("esp.m.cambio", "Algo cambió en esa carpeta desde que revisaste: volvé a revisar."),
            "apagada" => t("esp.m.apagada", "La Papelera está apagada en esa unidad: se borraría para siempre. Borralo desde el Explorador si querés."),
            "grande" => t("esp.m.grande", "Es más grande que tu Papelera: Windows lo borraría para siempre. Borralo desde el Explorador si querés."),
            "larga" => t("esp.m.larga", "La ruta es demasiado larga: borralo desde el Explorador."),
            "en-uso" => t("esp.m.enuso", "Está abierto en un programa: cerralo y probá de nuevo."),
            "grande-tanda" => t("esp.m.tanda", "Entre todo lo que marcaste no entra en tu Papelera: Windows borraría para siempre lo más viejo. Mandá menos cosas de una vez."),
            "sin-permiso" => t("esp.m.permiso", "Windows no te dejó moverlo (sin permiso). Probá borrarlo desde el Explorador."),
            "cancelado" => t("esp.m.cancelado", "Se canceló: no se movió."),
            _ => motivo.StartsWith("codigo:", StringComparison.Ordinal)
                ? t("esp.m.codigo", "Windows no pudo mandarlo a la Papelera (código {0}).", motivo[7..])
                : motivo,
        };
    }

    [GeneratedRegex(@"^[A-Za-z]:\\[^\\]")]
    private static partial Regex InicioCanonico();

    // Un "~" seguido de un dígito es el nombre corto 8.3 que Windows esconde detrás
    // de nombres largos.
    [GeneratedRegex(@"~\d")]
    private static partial Regex NombreCorto();
}
