using System.Text;

namespace Bisturi.Nucleo;

/// <summary>
/// El log: cada línea va a <c>bisturi.log</c> en la carpeta de logs y, mientras hay una corrida,
/// también a su archivo propio; quien mira (la consola, la ventana) se entera por
/// <see cref="AlEscribir"/>. Escribir nunca tira: un disco lleno no corta una corrida.
/// </summary>
public sealed class Bitacora(string carpeta)
{
    private static readonly UTF8Encoding Utf8SinBom = new(false);
    private readonly object _candado = new();

    /// <summary>El archivo de la corrida en curso; null fuera de una corrida.</summary>
    public string? ArchivoCorrida { get; set; }

    /// <summary>Cada línea escrita: nivel, mensaje y la línea completa como quedó en el archivo.</summary>
    public event Action<NivelLog, string, string>? AlEscribir;

    public void Info(string mensaje) => Escribir(NivelLog.Info, mensaje);
    public void Ok(string mensaje) => Escribir(NivelLog.Ok, mensaje);
    public void Aviso(string mensaje) => Escribir(NivelLog.Aviso, mensaje);
    public void Error(string mensaje) => Escribir(NivelLog.Error, mensaje);
    public void Paso(string mensaje) => Escribir(NivelLog.Paso, mensaje);
    public void Detalle(string mensaje) => Escribir(NivelLog.Detalle, mensaje);

    public void Escribir(NivelLog nivel, string mensaje)
    {
        var linea = $"{Reloj.Ahora()} [{nivel.ToString().ToUpperInvariant()}] {mensaje}";
        lock (_candado)
        {
            foreach (var archivo in new[] { Path.Combine(carpeta, "bisturi.log"), ArchivoCorrida })
            {
                if (archivo is null) continue;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
                    File.AppendAllText(archivo, linea + Environment.NewLine, Utf8SinBom);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* la línea no llega al disco */ }
            }
        }
        AlEscribir?.Invoke(nivel, mensaje, linea);
    }
}
