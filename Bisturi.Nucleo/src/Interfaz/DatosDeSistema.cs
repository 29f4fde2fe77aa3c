
/*
 * Turns raw system values into display text. Edicion maps a Windows edition ID to its display
 * name, and BitLocker maps a status word to a localized label. Any unrecognized input is returned
 * as given.
 */
namespace Bisturi.Nucleo.Interfaz;

public static class DatosDeSistema
{
    public static string Edicion(string editionId)
    {
        // Null becomes empty and spaces are trimmed; the match is case-sensitive, so
        // "professional" comes back unchanged.
        var id = (editionId ?? "").Trim();
        return id switch
        {
            "Professional" => "Pro",
            "ProfessionalEducation" => "Pro Education",
            "ProfessionalWorkstation" => "Pro for Workstations",
            "Core" => "Home",
            "CoreSingleLanguage" => "Home Single Language",
            "CoreN" => "Home N",
            "ProfessionalN" => "Pro N",
            "IoTEnterprise" => "IoT Enterprise",
            "IoTEnterpriseS" => "IoT Enterprise LTSC",
            "EnterpriseS" => "Enterprise LTSC",
            "EnterpriseSN" => "Enterprise LTSC N",
            _ => id
        };
    }

    /// <summary>
    /// The match ignores case and surrounding spaces, but an unknown status is returned as
    /// originally given, untrimmed.
    /// </summary>
    public static string BitLocker(string estado, Textos tx) => (estado ?? "").Trim().ToLowerInvariant() switch
    {
        "on" => tx.T("bitlocker.on", "Activado"),
        "off" => tx.T("bitlocker.off", "Apagado"),
        "unknown" or "desconocido" => tx.T("bitlocker.desconocido", "Desconocido"),
        _ => estado ?? ""
    };
}
