namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>
/// Process operations behind InstalacionActualizacion; replaceable with a test double.
/// </summary>
public interface IEjecutorActualizacion
{
    /// <summary>true si el proceso ya no vive (o ya no es el mismo: el pid se reutiliza).</summary>
    bool EsperarSalida(int pid, int segundos);

    /// <summary>Corre el instalador en silencio y devuelve su código de salida.</summary>
    int Correr(string archivo, IReadOnlyList<string> argumentos);

    /// <summary>
    /// Launches the app after the install.
    /// </summary>
    void Abrir(string exe);
}
