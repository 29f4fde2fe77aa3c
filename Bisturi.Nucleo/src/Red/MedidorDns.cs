using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Bisturi.Nucleo.Red;

/// <summary>
/// Mide la latencia de servidores DNS con consultas UDP estándar.
/// </summary>
public static class MedidorDns
{
    /// <summary>
    /// Upper bound for a single query's wait, in milliseconds. Consultar also stops earlier if the
    /// overall time limit runs out.
    /// </summary>
    public const int EsperaPorConsultaMs = 1500;

    /// <summary>
    /// Manda a cada servidor hasta "intentos" consultas DNS UDP, alternando entre los dominios,
    /// durante como mucho "tiempoSeg" segundos, y registra los milisegundos de cada respuesta
    /// (-1 = ninguna dentro de la espera, o respuesta con error).
    /// </summary>
    public static IReadOnlyDictionary<string, double[]> Medir(IReadOnlyList<string> servidores, IReadOnlyList<string> dominios, int intentos, int tiempoSeg, int puerto = 53, int esperaPorConsultaMs = EsperaPorConsultaMs)
    {
        // Duplicate servers are measured once. Every slot starts at -1, so any attempt the time
        // limit cuts off, or that never runs, still reads as "no answer". If intentos is 0, each
        // array is empty and nothing is sent.
        var salida = servidores.Distinct().ToDictionary(s => s, _ => Enumerable.Repeat(-1.0, intentos).ToArray());
        // El tope corta las mediciones de todos los servidores cuando se acaba el tiempo.
        using var tope = new CancellationTokenSource(TimeSpan.FromSeconds(tiempoSeg));
        // Each task writes only into its own array. Because of that, the arrays need no locking.
        var tareas = salida.Select(kv => Task.Run(() => MedirServidor(kv.Key, dominios, kv.Value, puerto, esperaPorConsultaMs, tope.Token))).ToArray();
        try
        {
            // Two seconds beyond the limit give the last in-flight query time to see the
            // cancellation. Tasks still running after that are abandoned, and their pending slots
            // remain -1.
            Task.WaitAll(tareas, TimeSpan.FromSeconds(tiempoSeg) + TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // Un servidor inalcanzable: se sigue con los demás.
        }
        return salida;
    }

    private static async Task MedirServidor(string servidor, IReadOnlyList<string> dominios, double[] salida, int puerto, int esperaMs, CancellationToken tope)
    {
        // An unparsable address is skipped, so its array stays all -1.
        if (!IPAddress.TryParse(servidor, out var ip)) return; // IP mal escrita: no da tiempos
        var destino = new IPEndPoint(ip, puerto);
        for (var i = 0; i < salida.Length; i++)
        {
            if (tope.IsCancellationRequested) return;
            try
            {
                // Domains are used round-robin. With 3 domains and 5 attempts, the order is d0,
                // d1, d2, d0, d1. An empty domain list throws DivideByZeroException, which the
                // filter below does not catch.
                salida[i] = await Consultar(destino, dominios[i % dominios.Count], esperaMs, tope).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                salida[i] = -1;
            }
        }
    }

    private static async Task<double> Consultar(IPEndPoint destino, string dominio, int esperaMs, CancellationToken tope)
    {
        // A fresh random id and a fresh socket for every query keep a late reply to an earlier
        // query from being timed against this one.
        var pregunta = ArmarConsulta(dominio, out var id);
        using var udp = new UdpClient(destino.AddressFamily);
        udp.Connect(destino);
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(tope);
        // The per-query wait is linked to the overall limit, so whichever expires first cancels
        // the receive.
        limite.CancelAfter(esperaMs);
        var reloj = Stopwatch.StartNew();
        await udp.SendAsync(pregunta, limite.Token).ConfigureAwait(false);
        for (;;)
        {
            var recibido = await udp.ReceiveAsync(limite.Token).ConfigureAwait(false);
            // The clock is paused while a datagram is checked and resumes if that datagram is
            // ignored. Only time spent waiting on the network is counted.
            reloj.Stop();
            if (EsRespuestaCorrecta(recibido.Buffer, id)) return reloj.Elapsed.TotalMilliseconds;
            // Respuesta a esta consulta, pero con error: no se cuenta.
            if (EsRespuestaDe(recibido.Buffer, id)) return -1;
            // A datagram with a different id, or one without the QR bit, is not an answer to this
            // query, so the loop keeps waiting until the limit.
            reloj.Start();
        }
    }

    /// <summary>Arma una consulta DNS UDP estándar (QTYPE A, QCLASS IN) y devuelve su id.</summary>
    public static byte[] ArmarConsulta(string dominio, out ushort id)
    {
        // The id covers the full 0..65535 range. The upper bound of GetInt32 is exclusive.
        id = (ushort)RandomNumberGenerator.GetInt32(0, 1 << 16);
        var datos = new List<byte>(32 + dominio.Length);
        // The header is 12 bytes: id in big-endian, flags 0x0100 (only RD set), QDCOUNT=1, and AN,
        // NS and AR counts at 0.
        datos.AddRange([(byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0]); // RD=1, QDCOUNT=1
        // A trailing dot is dropped first, so "a.b." and "a.b" encode the same. An empty label, as
        // in "a..b" or an empty domain, throws.
        foreach (var etiqueta in dominio.TrimEnd('.').Split('.'))
        {
            var b = Encoding.ASCII.GetBytes(etiqueta);
            // A DNS label holds 1 to 63 bytes. Example: "www" is written as length 3 followed by
            // its 3 bytes.
            if (b.Length is > 63 or 0) throw new ArgumentException("Dominio inválido: " + dominio, nameof(dominio));
            datos.Add((byte)b.Length);
            datos.AddRange(b);
        }
        datos.AddRange([0, 0x00, 0x01, 0x00, 0x01]); // fin del nombre, QTYPE=A, QCLASS=IN
        return datos.ToArray();
    }

    /// <summary>¿La respuesta corresponde a la consulta de este id?</summary>
    public static bool EsRespuestaDe(byte[] datos, ushort id)
        => datos.Length >= 12 && BinaryPrimitives.ReadUInt16BigEndian(datos) == id && (datos[2] & 0x80) != 0;

    /// <summary>Como <see cref="EsRespuestaDe"/>, pero además sin error (RCODE 0).</summary>
    public static bool EsRespuestaCorrecta(byte[] datos, ushort id)
        => EsRespuestaDe(datos, id) && (datos[3] & 0x0F) == 0;
}
