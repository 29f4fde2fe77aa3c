using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Services;

namespace Bisturi.Licencia;

/// <summary>
/// La licencia de esta PC. Vive en <c>licencia.txt</c> dentro de la carpeta que da quien llama, como
/// <c>BISTURI-LIC-</c> + base64url(JSON de DatosLicencia) + "." + base64url(firma P-256 de ese JSON).
/// Vale solo si Firma.VerificarConConfiables acepta la firma; solo entonces se lee el JSON, se
/// guarda el archivo y se abren las llaves Pro que trae.
/// </summary>
public static class Licencias
{
    private const string Prefijo = "BISTURI-LIC-";
    private const string Archivo = "licencia.txt";

    /// <summary>Variable de entorno con otra dirección de activación (p. ej. un servidor de prueba).</summary>
    private const string VariableUrl = "BISTURI_LICENCIAS_URL";

    private static readonly object Candado = new();
    private static byte[][] _llaves = [];
    private static Estado? _actual;

    /// <summary>Los códigos de error del servidor que la app sabe explicar tal cual.</summary>
    private static readonly string[] CodigosDelServidor =
        ["clave-invalida", "clave-usada", "clave-renovada", "revocada", "vencida", "demasiados-intentos", "sin-servidor"];

    /// <summary>El último estado cargado, activado o quitado; null si todavía no se leyó nada.</summary>
    public static Estado? Actual { get { lock (Candado) return _actual; } }

    /// <summary>Si la licencia vigente trajo al menos una llave Pro que se pudo abrir en esta PC.</summary>
    public static bool HayLlavePro { get { lock (Candado) return _llaves.Length > 0; } }

    /// <summary>El código de esta PC: SHA-256 de la huella, 16 cifras hex en grupos de 4.</summary>
    public static string CodigoDeEstaPc() => LeerHuella().Codigo;

    /// <summary>Activa una licencia en bruto. Solo se guarda si verifica y vale en esta PC.</summary>
    public static Estado Activar(string carpeta, string texto)
    {
        var (e, llaves) = Evaluar(texto);
        if (!e.Pro) return e;
        Directory.CreateDirectory(carpeta);
        File.WriteAllText(Path.Combine(carpeta, Archivo), string.Concat(texto.Where(c => !char.IsWhiteSpace(c))) + "\n");
        Fijar(e, llaves);
        return e;
    }

    /// <summary>
    /// Pide la licencia al servidor con la clave de la compra. Nunca tira: si el servidor no
    /// contesta o dice que no, vuelve un estado no Pro con el código del motivo.
    /// </summary>
    public static Estado ActivarConClave(string carpeta, string texto, string version, int segundos)
    {
        var pedido = new PedidoActivacion
        {
            Clave = ClaveNormal(texto), Pc = CodigoDeEstaPc(), Version = version, Equipo = Environment.MachineName,
        };
        HttpStatusCode estado;
        ActivationResponse? r = null;
        try
        {
            using var http = Red.Cliente(segundos);
            using var cuerpo = new ByteArrayContent(Red.AJson(pedido));
            cuerpo.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var pregunta = new HttpRequestMessage(HttpMethod.Post, Red.Direccion(VariableUrl, Endpoints.ActivateUrl)) { Content = cuerpo };
            using var resp = http.Send(pregunta);
            estado = resp.StatusCode;
            // El servidor también explica los "no" en JSON (400 con error); otra cosa (la página de
            // un portal cautivo, un proxy) no se entiende y queda null.
            try { r = Red.DeJson<ActivationResponse>(resp.Content.ReadAsStream()); }
            catch (SerializationException) { }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var codigo = Actualizaciones.TipoDeFallo(ex) switch
            {
                "sin-conexion" or "tardo" => "sin-conexion",
                "bloqueado" => "bloqueado",
                "servidor-caido" => "servidor-caido",
                _ => "error",
            };
            return Estado.NoPro(codigo, $"{ex.GetType().Name}: {ex.Message}");
        }

        if (r is { Ok: true, License.Length: > 0 })
        {
            var e = Activar(carpeta, r.License);
            return e.Codigo == "invalida" ? e with { Detalle = "El servidor respondió con una licencia que no verifica." } : e;
        }
        if (!string.IsNullOrEmpty(r?.Error))
        {
            var codigo = CodigosDelServidor.Contains(r.Error) ? r.Error : "error";
            var detalle = r.RenewedBy is { Length: > 0 } nueva ? $"{r.Error} (renovada por {nueva})" : r.Error;
            return Estado.NoPro(codigo, detalle) with { Vence = r.Expires };
        }
        var porEstado = (int)estado switch
        {
            429 => "demasiados-intentos",
            404 or 410 => "sin-servidor",
            407 => "bloqueado",
            >= 500 => "servidor-caido",
            >= 200 and < 300 => "bloqueado", // contestó otro, no el servidor de licencias
            _ => "error",
        };
        return Estado.NoPro(porEstado, $"El servidor de licencias contestó HTTP {(int)estado} sin licencia.");
    }

    /// <summary>Borra la licencia de la carpeta y olvida las llaves Pro.</summary>
    public static void Quitar(string carpeta)
    {
        var ruta = Path.Combine(carpeta, Archivo);
        if (File.Exists(ruta)) File.Delete(ruta);
        Fijar(Estado.NoPro("sin-licencia"), []);
    }

    /// <summary>Lee y verifica <c>licencia.txt</c> de la carpeta; deja el resultado en <see cref="Actual"/>.</summary>
    public static Estado Cargar(string carpeta)
    {
        var ruta = Path.Combine(carpeta, Archivo);
        (Estado, byte[][]) r;
        try { r = File.Exists(ruta) ? Evaluar(File.ReadAllText(ruta)) : (Estado.NoPro("sin-licencia"), []); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { r = (Estado.NoPro("error", ex.Message), []); }
        Fijar(r.Item1, r.Item2);
        return r.Item1;
    }

    /// <summary>
    /// Abre un item cifrado (base64url de un Sobre) con alguna de las llaves Pro de la licencia.
    /// Sin llave Pro no hay nada que hacer: tira.
    /// </summary>
    public static string Descifrar(string cifrado)
    {
        byte[][] llaves;
        lock (Candado) llaves = _llaves;
        if (llaves.Length == 0) throw new InvalidOperationException("No hay llave Pro: hace falta una licencia válida.");
        var sobre = Formato.FromBase64Url(cifrado);
        foreach (var llave in llaves)
        {
            try { return Encoding.UTF8.GetString(Sobre.Abrir(llave, sobre)); }
            catch (CryptographicException) { }
        }
        throw new CryptographicException("Ninguna llave Pro de la licencia abre este item.");
    }

    /// <summary>Verifica la licencia y la mira contra esta PC y la fecha. Las llaves solo si vale.</summary>
    private static (Estado, byte[][]) Evaluar(string texto)
    {
        var datos = Red.AbrirFirmado(texto, Prefijo);
        if (datos is null) return (Estado.NoPro("invalida", "La licencia está incompleta o su firma no es de Bisturí."), []);
        DatosLicencia? d;
        try { d = Red.DeJson<DatosLicencia>(datos); }
        catch (SerializationException) { d = null; }
        if (d is null) return (Estado.NoPro("invalida", "La licencia firmada no se puede leer."), []);

        var (codigo, incompleta) = LeerHuella();
        var e = new Estado
        {
            Id = d.Id, Nombre = d.Nombre, Email = d.Email, Vence = d.Vence,
            HayQueRevisar = d.Revisar, LecturaIncompleta = incompleta,
        };
        var ahora = DateTime.UtcNow;
        if (d.PcIds is null || !d.PcIds.Contains(codigo, StringComparer.OrdinalIgnoreCase))
            return (e with { Codigo = "otra-pc", Detalle = $"La licencia no incluye esta PC ({codigo})." }, []);
        // Un reloj antes de la emisión (con un día de margen por las zonas) es un reloj mal puesto.
        if (Fecha(d.Emitida) is DateTime emitida && ahora < emitida.AddDays(-1))
            return (e with { Codigo = "reloj", RelojCaso = "anterior", RelojPiso = d.Emitida }, []);
        if (Fecha(d.Vence) is DateTime vence && ahora > vence)
            return (e with { Codigo = "vencida" }, []);

        var llavePc = Sobre.Derivar(Encoding.UTF8.GetBytes(codigo), "kpro");
        var llaves = new List<byte[]>();
        foreach (var k in d.ProductKeys ?? [])
        {
            try { llaves.Add(Sobre.Abrir(llavePc, Formato.FromBase64Url(k.Code ?? ""))); }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        return (e with { Pro = true, Codigo = "ok" }, [.. llaves]);
    }

    private static void Fijar(Estado e, byte[][] llaves)
    {
        lock (Candado) { _actual = e; _llaves = llaves; }
    }

    /// <summary>El código de la huella y si la lectura quedó a medias (el lector falló o dio vacíos).</summary>
    private static (string Codigo, bool Incompleta) LeerHuella()
    {
        string[] datos;
        try { datos = Huella.Lector() ?? []; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { datos = []; }
        var incompleta = datos.Length == 0 || datos.Any(string.IsNullOrWhiteSpace);
        var texto = string.Join("|", datos.Select(x => (x ?? "").Trim().ToUpperInvariant()));
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)))[..16];
        return (string.Join("-", hex.Chunk(4).Select(c => new string(c))), incompleta);
    }

    /// <summary>La clave como <c>BIS-XXXX-XXXX-XXXX</c>, sin importar mayúsculas ni separadores.</summary>
    private static string ClaveNormal(string texto)
    {
        var s = new string(texto.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        if (s.Length == 15 && s.StartsWith("BIS", StringComparison.Ordinal)) s = s[3..];
        return s.Length == 12 ? $"BIS-{s[..4]}-{s[4..8]}-{s[8..]}" : texto.Trim();
    }

    private static DateTime? Fecha(string? texto) =>
        DateTime.TryParse(texto, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var f) ? f : null;

    /// <summary>Lo que se le manda al servidor para activar una clave.</summary>
    [DataContract]
    private sealed class PedidoActivacion
    {
        [DataMember(Name = "clave", Order = 1)] public string? Clave { get; set; }
        [DataMember(Name = "pc", Order = 2)] public string? Pc { get; set; }
        [DataMember(Name = "version", Order = 3)] public string? Version { get; set; }
        [DataMember(Name = "equipo", Order = 4)] public string? Equipo { get; set; }
    }
}
