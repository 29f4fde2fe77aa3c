using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography;
using Services;

namespace Bisturi.Licencia;

/// <summary>La respuesta de buscar una actualización en un canal.</summary>
public sealed class Actualizacion
{
    /// <summary>Si el canal tiene una versión más nueva que la que corre.</summary>
    public bool Hay { get; set; }
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public long Tamano { get; set; }
    public string? Fecha { get; set; }
    public string? Canal { get; set; }
    public string? Notas { get; set; }
    public string? NotasEn { get; set; }

    /// <summary>Vacío si la búsqueda anduvo; si no, el motivo, con su tipo en <see cref="TipoError"/>.</summary>
    public string Error { get; set; } = "";
    public string? TipoError { get; set; }
}

/// <summary>
/// Buscar y bajar actualizaciones. El manifiesto de cada canal es un texto
/// base64url(JSON de UpdateManifest) + "." + base64url(firma P-256 de ese JSON), en
/// string.Format(dirección, canal). Buscar sólo lo lee para contar qué versión hay; bajar el
/// instalador exige que la firma sea de una llave de confianza.
/// </summary>
public static class Actualizaciones
{
    /// <summary>Variable de entorno con otra dirección de manifiestos (un formato con {0} para el canal).</summary>
    private const string VariableUrl = "BISTURI_ACTUALIZACIONES_URL";

    /// <summary>
    /// El tipo de un fallo, para el texto que se le muestra a la persona: <c>sin-conexion</c>,
    /// <c>bloqueado</c>, <c>servidor-caido</c>, <c>disco-lleno</c>, <c>sin-permiso</c>, <c>tardo</c>,
    /// <c>verificacion</c>, <c>no-esta</c>, <c>cancelado</c> u <c>otro</c>.
    /// </summary>
    public static string TipoDeFallo(Exception e) => e switch
    {
        AggregateException { InnerException: { } i } => TipoDeFallo(i),
        TimeoutException or TaskCanceledException { InnerException: TimeoutException } => "tardo",
        OperationCanceledException => "cancelado",
        CryptographicException or InvalidDataException or SerializationException => "verificacion",
        HttpRequestException h => DeHttp(h),
        HttpIOException => "sin-conexion",
        AuthenticationException => "bloqueado",
        SocketException => "sin-conexion",
        UnauthorizedAccessException => "sin-permiso",
        IOException io when DiscoLleno(io) => "disco-lleno",
        _ => "otro",
    };

    /// <summary>
    /// Mira el manifiesto del canal (sin exigir la firma: sólo informa). No tira: si algo falla vuelve con Hay apagado, Error y
    /// TipoError (un canal sin manifiesto es <c>sin-publicar</c>).
    /// </summary>
    public static Actualizacion Buscar(string canal, string version, int segundos)
    {
        try
        {
            var m = LeerManifiesto(canal, segundos, verificar: false);
            return new Actualizacion
            {
                Hay = EsMasNueva(m.VersionText, version), Canal = canal, Version = m.VersionText, Fecha = m.Date,
                Url = m.Url, Sha256 = m.Sha256, Tamano = m.Size, Notas = m.Notes, NotasEn = m.NotesEn,
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var tipo = TipoDeFallo(ex);
            return new Actualizacion { Canal = canal, Error = ex.Message, TipoError = tipo == "no-esta" ? "sin-publicar" : tipo };
        }
    }

    /// <summary>
    /// Si la versión <paramref name="a"/> es más nueva que <paramref name="b"/>: por números
    /// (2.10 &gt; 2.9, las partes que faltan valen 0) y, con los mismos números, la final le gana a
    /// la previa (2.1 &gt; 2.1-beta.3). Una "v" adelante no cuenta.
    /// </summary>
    public static bool EsMasNueva(string? a, string? b)
    {
        var (na, pa) = Partir(a);
        var (nb, pb) = Partir(b);
        for (var i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            var c = (i < na.Length ? na[i] : 0).CompareTo(i < nb.Length ? nb[i] : 0);
            if (c != 0) return c > 0;
        }
        if (pa.Length == 0 || pb.Length == 0) return pa.Length == 0 && pb.Length > 0;
        for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            var c = Numero(pa[i]) is long x && Numero(pb[i]) is long y
                ? x.CompareTo(y) : string.CompareOrdinal(pa[i], pb[i]);
            if (c != 0) return c > 0;
        }
        return pa.Length > pb.Length;
    }

    /// <summary>"v2.1.3-beta.2+x" da ([2, 1, 3], ["beta", "2"]); lo que no es número vale 0.</summary>
    private static (long[] Numeros, string[] Previa) Partir(string? version)
    {
        var s = (version ?? "").Trim().TrimStart('v', 'V');
        if (s.IndexOf('+') is var mas and >= 0) s = s[..mas];
        var guion = s.IndexOf('-');
        string[] previa = guion >= 0 ? s[(guion + 1)..].Split('.') : [];
        var numeros = (guion >= 0 ? s[..guion] : s).Split('.').Select(x => Numero(x) ?? 0).ToArray();
        return (numeros, previa);
    }

    private static long? Numero(string s) =>
        long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// Baja el instalador de la ficha y devuelve su ruta, verificado. Antes de bajar nada vuelve a
    /// leer el manifiesto firmado del canal, que tiene que decir lo mismo que la ficha; después
    /// comprueba tamaño y SHA-256. Cualquier falla tira (TipoDeFallo la clasifica) y no deja el archivo.
    /// </summary>
    public static string Descargar(Actualizacion a, string carpeta, int segundos, Action<long, long>? progreso,
        Func<bool>? cancelado, int maxSegundos)
    {
        if (a is not { Hay: true, Url.Length: > 0 }) throw new InvalidOperationException("No hay una actualización para bajar.");
        var m = LeerManifiesto(a.Canal ?? "estable", Math.Min(segundos, 60), verificar: true);
        if (m.VersionText != a.Version || m.Url != a.Url || m.Size != a.Tamano
            || !string.Equals(m.Sha256, a.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("La ficha no coincide con el manifiesto firmado del canal.");

        Directory.CreateDirectory(carpeta);
        var nombre = new string(m.VersionText!.Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-').ToArray());
        var destino = Path.Combine(carpeta, $"Bisturi-Setup-{nombre}.exe");
        var parcial = destino + ".parcial";
        var listo = false;
        try
        {
            Bajar(m, parcial, Math.Max(1, segundos), progreso, cancelado, Math.Max(1, maxSegundos));
            File.Move(parcial, destino, overwrite: true);
            listo = true;
            return destino;
        }
        finally
        {
            if (!listo) try { File.Delete(parcial); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Baja a <paramref name="ruta"/> con un tope por paquete y otro total, y verifica tamaño y SHA-256.</summary>
    private static void Bajar(UpdateManifest m, string ruta, int segundos, Action<long, long>? progreso,
        Func<bool>? cancelado, int maxSegundos)
    {
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var total = new CancellationTokenSource(TimeSpan.FromSeconds(maxSegundos));
        using var paso = CancellationTokenSource.CreateLinkedTokenSource(total.Token);
        try
        {
            paso.CancelAfter(TimeSpan.FromSeconds(segundos));
            using var resp = http.Send(new HttpRequestMessage(HttpMethod.Get, m.Url), HttpCompletionOption.ResponseHeadersRead, paso.Token);
            resp.EnsureSuccessStatusCode();
            using var origen = resp.Content.ReadAsStream(paso.Token);
            using var archivo = File.Create(ruta);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[81920];
            long bajados = 0;
            while (true)
            {
                if (cancelado?.Invoke() == true) throw new OperationCanceledException("Se canceló la descarga.");
                paso.CancelAfter(TimeSpan.FromSeconds(segundos));
                var n = origen.ReadAsync(buf, paso.Token).AsTask().GetAwaiter().GetResult();
                if (n == 0) break;
                bajados += n;
                if (bajados > m.Size) throw new CryptographicException("El instalador es más grande que lo anunciado.");
                sha.AppendData(buf, 0, n);
                archivo.Write(buf, 0, n);
                progreso?.Invoke(bajados, m.Size);
            }
            if (bajados != m.Size) throw new CryptographicException($"El instalador llegó incompleto ({bajados} de {m.Size} bytes).");
            if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), m.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("El SHA-256 del instalador no es el del manifiesto.");
        }
        catch (OperationCanceledException) when (paso.IsCancellationRequested)
        {
            throw new TimeoutException(total.IsCancellationRequested
                ? $"La descarga superó los {maxSegundos} s."
                : $"La descarga estuvo {segundos} s sin recibir datos.");
        }
    }

    /// <summary>Lee el manifiesto del canal; con <paramref name="verificar"/>, lo cree solo si la firma es de una llave de confianza.</summary>
    private static UpdateManifest LeerManifiesto(string canal, int segundos, bool verificar)
    {
        var url = string.Format(CultureInfo.InvariantCulture, Red.Direccion(VariableUrl, Endpoints.UpdatesUrlFormat), Uri.EscapeDataString(canal));
        using var http = Red.Cliente(segundos);
        using var resp = http.Send(new HttpRequestMessage(HttpMethod.Get, url));
        resp.EnsureSuccessStatusCode();
        using var lector = new StreamReader(resp.Content.ReadAsStream());
        var texto = lector.ReadToEnd();
        var datos = (verificar ? Red.AbrirFirmado(texto, "") : Red.Partir(texto, "")?.Datos)
            ?? throw new CryptographicException("El manifiesto de actualizaciones no trae una firma válida de Bisturí.");
        var m = Red.DeJson<UpdateManifest>(datos);
        // Firmado y todo, tiene que ser de este canal y traer qué bajar y cómo comprobarlo.
        if (m is null || m.Channel != canal || string.IsNullOrEmpty(m.VersionText) || string.IsNullOrEmpty(m.Url)
            || m.Sha256 is not { Length: 64 } || m.Size <= 0)
            throw new InvalidDataException("El manifiesto está incompleto o es de otro canal.");
        return m;
    }

    private static string DeHttp(HttpRequestException h) => (int?)h.StatusCode switch
    {
        404 or 410 => "no-esta",
        407 => "bloqueado",
        >= 500 => "servidor-caido",
        not null => "otro",
        null => h.HttpRequestError switch
        {
            HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError
                or HttpRequestError.InvalidResponse => "bloqueado",
            _ => h.InnerException is AuthenticationException ? "bloqueado" : "sin-conexion",
        },
    };

    /// <summary>Disco lleno: ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL en Windows, ENOSPC (28) en el resto.</summary>
    private static bool DiscoLleno(IOException io) =>
        OperatingSystem.IsWindows() ? (io.HResult & 0xFFFF) is 0x70 or 0x27 : io.HResult == 28;
}
