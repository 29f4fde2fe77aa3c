namespace Bisturi.Licencia;

/// <summary>
/// Cómo quedó la licencia de esta PC al cargarla o activarla. <see cref="Pro"/> solo es cierto
/// cuando la firma de la licencia es de una llave de confianza; cualquier otro caso trae su
/// <see cref="Codigo"/> (<c>invalida</c>, <c>otra-pc</c>, <c>sin-conexion</c>…) y el porqué en
/// <see cref="Detalle"/>.
/// </summary>
public sealed record Estado
{
    public bool Pro { get; init; }
    public string? Codigo { get; init; }
    public string? Detalle { get; init; }
    public string? Id { get; init; }
    public string? Nombre { get; init; }
    public string? Email { get; init; }

    /// <summary>Vencimiento tal como viene en la licencia (ISO 8601, UTC si no trae zona).</summary>
    public string? Vence { get; init; }

    /// <summary>Días que todavía anda en esta PC una clave que se pasó a otra.</summary>
    public int DiasDeGracia { get; init; }
    public bool HayQueRevisar { get; init; }

    /// <summary>El lector de la huella no llegó al final: un <c>otra-pc</c> no es concluyente.</summary>
    public bool LecturaIncompleta { get; init; }
    public bool MovidaAOtraPc { get; init; }

    /// <summary>Con el código <c>reloj</c>: <c>anterior</c> (la PC está antes de la emisión).</summary>
    public string? RelojCaso { get; init; }

    /// <summary>La fecha mínima que el reloj tendría que mostrar (ISO 8601).</summary>
    public string? RelojPiso { get; init; }

    internal static Estado NoPro(string codigo, string detalle = "") => new() { Codigo = codigo, Detalle = detalle };
}
