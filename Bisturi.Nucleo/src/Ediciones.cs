namespace Bisturi.Nucleo;

/// <summary>
/// Las familias de ediciones de Windows con las que el catálogo dice a qué sistemas aplica un ítem
/// o una acción (<c>home</c>, <c>pro</c>, <c>enterprise</c>, <c>education</c>, <c>ltsc</c>, <c>iot</c>, <c>server</c>).
/// </summary>
public static class Ediciones
{
    public static readonly IReadOnlySet<string> Familias =
        new HashSet<string>(["home", "pro", "enterprise", "education", "ltsc", "iot", "server"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Los EditionID del canal de servicio a largo plazo.</summary>
    public static readonly IReadOnlySet<string> Ltsc =
        new HashSet<string>(["EnterpriseS", "EnterpriseSN", "IoTEnterpriseS", "IoTEnterpriseSK"], StringComparer.OrdinalIgnoreCase);

    /// <summary>La familia de un EditionID (una de evaluación cuenta como la edición que evalúa); "" si no se conoce.</summary>
    public static string Familia(string editionId)
    {
        var e = editionId.EndsWith("Eval", StringComparison.OrdinalIgnoreCase) ? editionId[..^4] : editionId;
        if (Ltsc.Contains(e)) return "ltsc";
        if (e.StartsWith("Server", StringComparison.OrdinalIgnoreCase)) return "server";
        if (e.StartsWith("IoT", StringComparison.OrdinalIgnoreCase)) return "iot";
        if (e.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) return "home";
        if (e.StartsWith("Professional", StringComparison.OrdinalIgnoreCase)) return "pro";
        if (e.StartsWith("Education", StringComparison.OrdinalIgnoreCase)) return "education";
        if (e.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)) return "enterprise";
        return "";
    }

    /// <summary>Si la edición del contexto está en la lista: por <c>todas</c>, por su familia o por su EditionID.</summary>
    public static bool Esta(IEnumerable<string> ediciones, Contexto c) =>
        ediciones.Any(e => e.Equals("todas", StringComparison.OrdinalIgnoreCase)
            || e.Equals(c.Familia, StringComparison.OrdinalIgnoreCase)
            || e.Equals(c.EditionID, StringComparison.OrdinalIgnoreCase));
}
