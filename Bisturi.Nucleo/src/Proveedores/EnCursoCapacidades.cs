namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Lleva la cuenta de las operaciones que siguen en segundo plano más allá del plazo
/// que se les dio. Cada una sabe preguntar si sigue corriendo.
/// </summary>
public sealed class EnCursoCapacidades
{
    private readonly Dictionary<string, Func<bool>> _enCurso = new(StringComparer.Ordinal);
    private readonly Lock _candado = new();

    public void Anotar(string nombre, Func<bool> sigueCorriendo)
    {
        lock (_candado) _enCurso[nombre] = sigueCorriendo;
    }

    public bool Sigue(string nombre)
    {
        Func<bool>? pregunta;
        lock (_candado) _enCurso.TryGetValue(nombre, out pregunta);
        // An unknown name counts as not running.
        if (pregunta is null) return false;

        bool corriendo = false;
        // If the check throws InvalidOperationException, the operation is taken as finished.
        try { corriendo = pregunta(); }
        catch (InvalidOperationException) { }

        if (!corriendo)
        {
            // Finished operations are removed, so the next check for this name is false without
            // calling the function.
            lock (_candado) _enCurso.Remove(nombre);
        }
        return corriendo;
    }

    public void ExigirLibre(string nombre)
    {
        if (Sigue(nombre))
            throw new InvalidOperationException(
                $"Windows todavía está trabajando con {nombre} (sigue en segundo plano desde el intento anterior). " +
                "Esperá unos minutos y volvé a intentar; si no termina, reiniciá la PC.");
    }
}
