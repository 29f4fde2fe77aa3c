namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// Las lecturas de DISM se hacen con timeout; si una falla, el error se recuerda por
/// nombre y no se vuelve a intentar hasta olvidarlo.
/// </summary>
public sealed class LecturasServicing
{
    public const int SegundosPorDefecto = 180;

    private readonly Dictionary<string, string> _errores = new(StringComparer.Ordinal);
    private readonly Lock _candado = new();

    public T Leer<T>(string nombre, Func<T> bloque, int segundos = SegundosPorDefecto)
    {
        // A name that already failed throws its stored error at once, without running the block
        // again, until Olvidar is called.
        lock (_candado) if (_errores.TryGetValue(nombre, out var antes)) throw new InvalidOperationException(antes);

        string porque;
        try
        {
            // The block runs on the thread pool so the wait can time out. On timeout the block
            // keeps running and only the caller gives up.
            var tarea = Task.Run(bloque);
            if (tarea.Wait(TimeSpan.FromSeconds(segundos))) return tarea.Result;
            porque = $"Windows no respondió en {segundos} s";
        }
        catch (AggregateException ex)
        {
            // Unwraps to the innermost exception so the message shows the real cause and not the
            // AggregateException wrapper.
            Exception causa = ex;
            while (causa.InnerException is not null) causa = causa.InnerException;
            porque = causa.Message;
        }

        var error = $"no se pudo leer {nombre}: {porque}";
        // Both timeouts and exceptions are remembered, so later reads fail fast.
        lock (_candado) _errores[nombre] = error;
        throw new InvalidOperationException(error);
    }

    public void Olvidar() { lock (_candado) _errores.Clear(); }
}
