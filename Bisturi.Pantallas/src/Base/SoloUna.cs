namespace Bisturi.Pantallas.Base;

/// <summary>
/// Un turno que sólo uno puede tener a la vez: quien lo pide mientras otro lo tiene se queda sin él
/// en vez de esperar (por ejemplo, para que un botón no abra dos veces el mismo diálogo).
/// </summary>
public sealed class SoloUna
{
    private int _tomado;

    /// <summary>
    /// El turno, que se suelta al liberarlo; <c>null</c> si otro lo tiene todavía.
    /// </summary>
    public IDisposable? Intentar()
        // Exchange moves the flag from 0 to 1 for exactly one caller, whatever the thread.
        => Interlocked.Exchange(ref _tomado, 1) == 0 ? new Turno(this) : null;

    private sealed class Turno(SoloUna duena) : IDisposable
    {
        private int _soltado;

        // Releasing twice frees the turn only once, so a second Dispose cannot free a turn that
        // someone else took in between.
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _soltado, 1) == 0) Volatile.Write(ref duena._tomado, 0);
        }
    }
}
