using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Herramientas.Espacio;

public sealed class ResultadoEspacio
{
    public required string Unidad { get; init; }
    public bool EsSistema { get; init; }

    public required NodoEspacio Raiz { get; init; }
    public required List<ArchivoGrande> Grandes { get; init; }

    public long Archivos { get; init; }
    public long Carpetas { get; init; }
    public long SinLeer { get; init; }
    public long Enlaces { get; init; }
    public long EnlacesDuros { get; init; }

    public bool Cancelado { get; init; }
    public double Segundos { get; init; }

    // Datos del volumen.
    public long Tamano { get; init; }
    public long Libre { get; init; }
    public long Usado { get; init; }
    /// <summary>
    /// Kept next to Restauracion, which ResolverResultado clamps to the space the walk did not
    /// cover.
    /// </summary>
    public long Sistema { get; init; }
    public long? Restauracion { get; init; }

    public required ContextoEspacio Ctx { get; init; }
    public DateTime Fecha { get; init; }

    // Para distinguir "se escaneó y está vacío" de "no se pudo escanear": cada caso
    // necesita un mensaje distinto.
    public bool Respondio { get; init; } = true;
}
