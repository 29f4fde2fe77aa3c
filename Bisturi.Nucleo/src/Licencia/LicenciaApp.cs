using Bitacora = Bisturi.Nucleo.Bitacora;
using Bisturi.Nucleo.Licencia;
using Bisturi.Nucleo.Interfaz;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bisturi.Nucleo.Licencia;

/// <summary>Lo que hay que saber del estado de la licencia.</summary>
public sealed partial record LicenciaApp(
    bool Pro,
    string Nombre,
    string Email,
    string Origen,

    /// <summary>Codigo del estado (<c>ok</c>, <c>vencida</c>, <c>otra-pc</c>, <c>sin-licencia</c>, <c>error</c>…).
    /// El texto para la persona se saca con <see cref="Texto"/>.</summary>
    string Codigo,

    /// <summary>Id de la licencia (clave), para mostrar a quien soporta.</summary>
    string Id,
    bool HayQueRevisar,
    int DiasDeGracia,
    string Vence,
    string VenceTexto,
    int? DiasRestantes,
    string Detalle)
{
    /// <summary>Sin licencia: el programa gratis.</summary>
    /// <param name="codigo">Código del estado (<c>sin-licencia</c>, <c>error</c>, <c>sin-conexion</c>…), para que
    /// <see cref="Texto"/> sepa qué decirle al cliente.</param>
    public static LicenciaApp Gratis(string codigo = "sin-licencia", string detalle = "") =>
        new(false, "", "", "gratis", codigo, "", false, 0, null, "", null, detalle);

    /// <summary>La edición libre (no hay nada que activar ni vigilar).</summary>
    public static LicenciaApp Libre() => new(true, "", "", "gratis", "ok", "", false, 0, null, "", null, "");

    /// <summary>True si esta clave se pasó a <em>otra</em> PC y en esta todavía anda
    /// por unos días (<see cref="DiasDeGracia"/>).</summary>
    public bool MovidaAOtraPc { get; init; }

    /// <summary>Qué pasa con el reloj cuando el código es <c>reloj</c>: <c>atrasada</c>,
    /// <c>anterior</c> o <c>adulterada</c>. Vacío si no hay nada que decir.</summary>
    public string RelojCaso { get; init; } = "";

    /// <summary>El piso del reloj, en hora local, para decírselo al cliente. Vacío cuando
    /// no se conoce.</summary>
    public string RelojPisoTexto { get; init; } = "";

    /// <summary>Que la lectura de los datos de esta PC no llegó al final: un <c>otra-pc</c>
    /// en ese caso no es una licencia de otra computadora.</summary>
    public bool LecturaIncompleta { get; init; }

    /// <summary>Arma el estado desde el del motor de licencias.
    ///
    /// Con <paramref name="log"/> deja en el log el detalle de la causa cuando la
    /// licencia no funciona (error, sin conexión, red bloqueada o servidor caído).</summary>
    public static LicenciaApp Desde(global::Bisturi.Licencia.Estado e, DateTime? ahoraUtc = null, Bitacora? log = null)
    {
        if (e is null)
        {
            return Gratis("sin-licencia", "");
        }

        var vence = "";
        int? restantes = null;
        if (!string.IsNullOrEmpty(e.Vence))
        {
            // Expiry is read culture-independently and treated as UTC when it has no zone, so days
            // left do not shift with the PC's locale or time zone.
            if (DateTime.TryParse(e.Vence, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var v))
            {
                vence = FechasVisibles.Dia(v.ToLocalTime());
                // Days left are rounded up: 1.2 days left gives 2, and 0.1 gives 1; a past date
                // gives zero or a negative number.
                restantes = (int)Math.Ceiling((v - (ahoraUtc ?? DateTime.UtcNow)).TotalDays);
            }
            else
            {
                // An unreadable expiry leaves VenceTexto empty and DiasRestantes null; the raw
                // text is still kept in Vence.
                log?.Detalle("No se pudo leer el vencimiento de la licencia: " + e.Vence);
            }
        }

        // El piso del reloj, en hora local, para el aviso de fecha atrasada.
        var relojPisoTexto = "";
        // An unparseable clock floor stays empty rather than failing, so the clock message shows
        // an empty date.
        if (!string.IsNullOrEmpty(e.RelojPiso) &&
            DateTime.TryParse(e.RelojPiso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var piso))
        {
            relojPisoTexto = FechasVisibles.Dia(piso.ToLocalTime());
        }

        // Only network and engine failures are logged in detail; other non-PRO codes such as
        // expired or moved are expected states.
        if (!e.Pro && !string.IsNullOrEmpty(e.Detalle)
            && e.Codigo is "error" or "sin-conexion" or "bloqueado" or "servidor-caido")
        {
            log?.Detalle($"Licencia ({e.Codigo}): {e.Detalle}");
        }

        // Null strings from the engine become empty, except Vence, which is passed on as is and
        // may be null.
        return new LicenciaApp(
            e.Pro,
            e.Nombre ?? "",
            e.Email ?? "",
            e.Pro ? "licencia" : "gratis",
            e.Codigo ?? "",
            e.Id ?? "",
            e.HayQueRevisar,
            e.DiasDeGracia,
            e.Vence,
            vence,
            restantes,
            e.Detalle ?? "")
        {
            MovidaAOtraPc = e.MovidaAOtraPc,
            RelojCaso = e.RelojCaso ?? "",
            RelojPisoTexto = relojPisoTexto,
            LecturaIncompleta = e.LecturaIncompleta,
        };
    }

    /// <summary>Lo que se le muestra al cliente según el código del estado, y lo que el
    /// subcomando <c>licencia revisar</c> imprime.</summary>
    public string Texto(TextoApp? t = null)
    {
        t ??= TextosApp.Es;
        // Any unlisted code, including sin-licencia, falls through to the free-edition text.
        return Codigo switch
        {
            "ok" => t("lic.ok", "Bisturí PRO activo"),
            "invalida" => t("lic.invalida", "La licencia no es válida: fijate de haberla copiado entera, sin cortes."),
            "otra-pc" => LecturaIncompleta
                // No se llegó a leer todo: no es una licencia de otra PC.
                ? t("lic.otrapcincompleta", "Bisturí no pudo leer los datos de esta PC "
                    + "en este momento. Cerralo y abrilo de nuevo: tu licencia no tiene "
                    + "ningún problema.")
                : t("lic.otrapc", "Esta licencia es de otra computadora. Cada licencia de "
                    + "Bisturí PRO sirve para una sola PC. Si cambiaste de computadora o "
                    + "reinstalaste Windows: entrá a Mi cuenta (licencias.example/cuenta.html), "
                    + "liberá la clave con el mail de tu compra y activala de nuevo en "
                    + "esta PC."),
            "vencida" => VenceTexto.Length > 0
                ? t("lic.vencidael", "Tu licencia de Bisturí PRO venció el {0}. Renovala "
                    + "para seguir usando lo PRO (lo que ya activaste queda como está y lo "
                    + "podés apagar).", VenceTexto)
                : t("lic.vencida", "La licencia venció."),
            "revocada" => t("lic.revocada", "La licencia fue dada de baja."),
            "sin-revision" => t("lic.sinrevision", "Hace más de 60 días que Bisturí no "
                + "puede revisar tu licencia por internet. Conectate a internet y abrí "
                + "Bisturí de nuevo."),
            "movida" => t("lic.movida", "Esta clave se pasó a otra computadora, así que "
                + "acá Bisturí vuelve a ser Gratis. Lo que ya aplicaste queda como está. "
                + "Si querés usarla de nuevo en esta PC, entrá a Mi cuenta "
                + "(licencias.example/cuenta.html), liberala y activala otra vez acá."),
            "reloj" => RelojCaso switch
            {
                "atrasada" => t("lic.relojatrasada", "La fecha de esta PC está atrasada: Bisturí ya vio una "
                    + "más nueva ({0}). Corregí la fecha y la hora de Windows (Configuración > Hora e "
                    + "idioma > Establecer la hora automáticamente) y abrí Bisturí con internet: se "
                    + "destraba sola.", RelojPisoTexto),
                "anterior" => t("lic.relojanterior", "La fecha de esta PC es anterior a la de tu "
                    + "licencia ({0}). Corregí la fecha y la hora de Windows (Configuración > Hora e "
                    + "idioma > Establecer la hora automáticamente).", RelojPisoTexto),
                "adulterada" => t("lic.relojadulterado", "Bisturí no pudo confirmar la fecha de esta PC. Corregí la fecha y la "
                    + "hora de Windows, conectate a internet y abrí Bisturí de nuevo. Si sigue igual, escribinos a hola@licencias.example."),
                _ => t("lic.reloj", "La fecha de la PC está atrasada: corregila para usar Bisturí PRO."),
            },
            "sin-modulo" => t("lic.sinmodulo", "Falta el módulo de licencias: reinstalá Bisturí."),
            "clave-invalida" => t("lic.claveinvalida", "Esa clave no existe. Fijate que esté bien escrita (BIS-XXXX-XXXX-XXXX)."),
            "clave-usada" => t("lic.claveusada", "Esa clave ya está activada en otra computadora: cada clave sirve para una sola PC. "
                + "Si cambiaste de computadora o reinstalaste Windows, entrá a Mi cuenta (licencias.example/cuenta.html), liberala con el mail de tu "
                + "compra y activala de nuevo acá."),
            // Una clave renovada deja de valer: sus días pasan a la más nueva.
            "clave-renovada" => t("lic.clarenovada", "Esa clave ya se renovó: sus días pasaron a la clave más nueva que activaste. "
                + "Usá esa. Si no la tenés, escribinos a hola@licencias.example."),
            "sin-conexion" => t("lic.sinconexion", "No hay conexión con el servidor de licencias. Revisá que la "
                + "PC tenga internet y probá de nuevo."),
            "bloqueado" => t("lic.bloqueado", "Algo en tu red está cortando la conexión con el servidor "
                + "de licencias (firewall, antivirus, proxy, o una red que pide iniciar sesión). "
                + "Probá con otra red, por ejemplo la del celular, o permití licencias.example."),
            "servidor-caido" => t("lic.servidorcaido", "El servidor de licencias no está respondiendo ahora. "
                + "No es tu clave ni tu PC: probá de nuevo en unos minutos."),
            "sin-servidor" => t("lic.sinservidor", "Esta versión no puede activar claves: actualizá Bisturí."),
            "demasiados-intentos" => t("lic.intentos", "Demasiados intentos seguidos: esperá un rato y probá de nuevo."),
            "error" => t("lic.error", "No se pudo comprobar la licencia. Probá de nuevo; si sigue igual, "
                + "escribinos a hola@licencias.example."),
            _ => t("lic.gratis", "Bisturí Gratis"),
        };
    }

    /// <summary>Aviso para cuando la clave se pasó a otra PC y en esta todavía anda.
    /// Vacío en cualquier otro caso.</summary>
    public string AvisoMovida(TextoApp? t = null)
    {
        // The moved-key warning only applies while PRO still works here during the grace days.
        if (!Pro || !MovidaAOtraPc)
        {
            return "";
        }

        return (t ?? TextosApp.Es)("lic.movidaaviso", "Esta clave se pasó a otra computadora. En esta PC Bisturí PRO deja de funcionar en {0} días y vuelve a Gratis (lo que aplicaste queda como está).", DiasDeGracia);
    }

    /// <summary>True si el estado debería llevar al cliente a Mi cuenta: la licencia no quedó
    /// en su PC porque la clave está en otra, y ahí puede liberarla.</summary>
    public bool SugiereMiCuenta =>
        !Pro
        && !LecturaIncompleta
        && Codigo is "otra-pc" or "clave-usada" or "movida";

    /// <summary>Saca, de un texto pegado, la CLAVE de licencia (<c>BIS-XXXX-XXXX-XXXX</c>)
    /// y la devuelve en mayúsculas. Si no aparece ninguna clave reconocible, devuelve
    /// <c>null</c>. Si el texto arranca con <c>BISTURI-LIC-</c> (un blob de licencia),
    /// también devuelve <c>null</c>.</summary>
    public static string? ExtraerClave(string? texto)
    {
        // A full licence blob starting BISTURI-LIC- yields no key even if a key-shaped block
        // appears later in it.
        if (string.IsNullOrWhiteSpace(texto)
            || texto.TrimStart().StartsWith("BISTURI-LIC-", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only the first matching key in the text is taken.
        var m = ClaveEnTexto().Match(texto);
        if (!m.Success)
        {
            return null;
        }

        // Matching ignores case, so the result is uppercased to give one canonical form.
        return m.Value.ToUpperInvariant();
    }

    /// <summary>El texto (clave pegada) es UNA clave corta tipeable. Insensible a
    /// mayúsculas, separadores (<c>BISF8-L6DR-…</c>, <c>bisf8l6dr…</c>) y al prefijo
    /// <c>BIS</c> opcional (acepta los 12 alfanuméricos a secas).</summary>
    public static bool EsClaveCorta(string? texto) =>
        ClaveCorta().IsMatch(NoAlfanumerico().Replace((texto ?? "").ToUpperInvariant(), ""));

    /// <summary>Bloque <c>BIS-XXXX-XXXX-XXXX</c> dentro de un texto libre, sin importar
    /// mayúsculas. Cada bloque tiene que ser <b>exactamente</b> de 4 alfanuméricos y la
    /// clave no puede estar pegada a otra letra o número por ninguno de los dos lados.</summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])BIS-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}(?![A-Za-z0-9])", RegexOptions.IgnoreCase)]
    private static partial Regex ClaveEnTexto();

    /// <summary>Todo lo que no es letra mayúscula ni dígito.</summary>
    [GeneratedRegex("[^A-Z0-9]")]
    private static partial Regex NoAlfanumerico();

    /// <summary>La clave corta ya limpia: <c>BIS</c> opcional y 12 alfanuméricos.</summary>
    [GeneratedRegex("^(BIS)?[A-Z0-9]{12}$")]
    private static partial Regex ClaveCorta();

    /// <summary>
    /// Expiry line for the customer; empty when the date could not be read.
    /// </summary>
    public string TextoVencimiento(TextoApp? t = null)
    {
        t ??= TextosApp.Es;
        if (VenceTexto.Length == 0)
        {
            return "";
        }

        // One day or less, including already expired (zero or negative), shows the "tomorrow"
        // text; null falls to the plain date because the earlier arms do not match null.
        return DiasRestantes switch
        {
            <= 1 => t("lic.venceman", "Vence el {0} (¡mañana!)", VenceTexto),
            int d => t("lic.vencedias", "Vence el {0} (quedan {1} días)", VenceTexto, d),
            null => t("lic.vence", "Vence el {0}", VenceTexto),
        };
    }

    /// <summary>True si la licencia de pago vence en 5 días o menos: el aviso de
    /// renovación.</summary>
    public bool PorVencer =>
        Pro && DiasRestantes is int d && d <= 5;
}
