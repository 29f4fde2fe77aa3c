// Reemplazo del servidor de actualizaciones de Bisturí (que desde estas máquinas no se alcanza):
// sirve en loopback los archivos de una carpeta — los manifiestos <canal>.txt que escribe una
// prueba o una corrida, y los instaladores que nombran. No firma nada ni decide nada.
using System.Net;
using System.Net.Sockets;

namespace Bisturi.ServidorSimulado;

public sealed class ServidorActualizaciones : IDisposable
{
    private readonly HttpListener _http = new();

    public ServidorActualizaciones(string carpeta, int puerto = 0)
    {
        if (puerto == 0)
        {
            // Un puerto libre de loopback: se pide uno al sistema y se suelta para el servidor.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }
        Base = $"http://127.0.0.1:{puerto}/";
        _http.Prefixes.Add(Base);
        _http.Start();
        _ = Task.Run(() => Servir(Path.GetFullPath(carpeta)));
    }

    /// <summary>La dirección base, con la barra final.</summary>
    public string Base { get; }

    /// <summary>El formato de dirección de manifiestos que espera <c>BISTURI_ACTUALIZACIONES_URL</c>.</summary>
    public string FormatoManifiestos => Base + "{0}.txt";

    private async Task Servir(string carpeta)
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var ruta = Path.GetFullPath(Path.Combine(carpeta, Uri.UnescapeDataString(c.Request.Url!.AbsolutePath.TrimStart('/'))));
            // Sólo lo que está dentro de la carpeta.
            if (ruta.StartsWith(carpeta + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(ruta))
            {
                var bytes = await File.ReadAllBytesAsync(ruta);
                c.Response.ContentLength64 = bytes.Length;
                await c.Response.OutputStream.WriteAsync(bytes);
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    public void Dispose() => _http.Close();

    /// <summary><c>ServidorActualizaciones &lt;carpeta&gt; [puerto]</c>: sirve hasta que se lo corta.</summary>
    public static void Main(string[] args)
    {
        if (args.Length is < 1 or > 2) { Console.Error.WriteLine("Uso: ServidorActualizaciones <carpeta> [puerto]"); Environment.Exit(64); }
        using var s = new ServidorActualizaciones(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"BISTURI_ACTUALIZACIONES_URL={s.FormatoManifiestos}");
        Thread.Sleep(Timeout.Infinite);
    }
}
