namespace Bisturi.Nucleo;

/// <summary>
/// Dónde guarda Bisturí lo suyo: configuración, estado (originales y aplicados), historial,
/// respaldos, reportes y logs, todo bajo una carpeta base.
/// </summary>
public sealed class Rutas(string @base)
{
    /// <summary>La variable de entorno que cambia la carpeta base por defecto.</summary>
    public const string VariableBase = "BISTURI_DATOS";

    public string Base { get; } = Path.GetFullPath(@base);
    public string Log => Path.Combine(Base, "logs");
    public string Config => Path.Combine(Base, "config.json");
    public string Estado => Path.Combine(Base, "estado");
    public string Originales => Path.Combine(Estado, "originales.json");
    public string Aplicados => Path.Combine(Estado, "aplicados.json");
    public string Historial => Path.Combine(Estado, "historial.jsonl");
    public string Transacciones => Path.Combine(Estado, "transacciones.jsonl");
    public string Respaldos => Path.Combine(Base, "respaldos");
    public string Reportes => Path.Combine(Base, "reportes");
    public string Vigilancia => Path.Combine(Base, "vigilancia");
    public string Red => Path.Combine(Base, "red");
    /// <summary>La copia de la app que usa la vigilancia para correr sin la carpeta del programa.</summary>
    public string App => Path.Combine(Base, "app");
    /// <summary>El archivo que, abierto en exclusiva, impide dos corridas a la vez.</summary>
    public string Bloqueo => Path.Combine(Base, "bisturi.lock");

    /// <summary>La carpeta de datos de todos los usuarios (<c>%ProgramData%\Bisturi</c>), o la de <c>BISTURI_DATOS</c>.</summary>
    public static Rutas PorDefecto()
    {
        var elegida = Environment.GetEnvironmentVariable(VariableBase);
        return new Rutas(string.IsNullOrWhiteSpace(elegida)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bisturi")
            : elegida);
    }

    /// <summary>Crea las carpetas que una corrida escribe.</summary>
    public void Crear()
    {
        foreach (var d in new[] { Base, Log, Estado, Respaldos, Reportes }) Directory.CreateDirectory(d);
    }
}
