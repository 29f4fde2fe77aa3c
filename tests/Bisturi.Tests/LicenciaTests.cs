using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Bisturi.Licencia;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Licencia;

namespace Bisturi.Tests;

[Collection("Licencia")]
public class LicenciaTests
{
    [Fact]
    public void Sobre_AbreLoQueCierra_YRechazaUnByteCambiado()
    {
        var llave = RandomNumberGenerator.GetBytes(32);
        var datos = Encoding.UTF8.GetBytes("{\"v\":1,\"id\":\"L-1\"}");
        var sobre = Sobre.Cerrar(llave, datos);
        Assert.Equal(datos, Sobre.Abrir(llave, sobre));

        sobre[20] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Sobre.Abrir(llave, sobre));
        Assert.ThrowsAny<CryptographicException>(() => Sobre.Abrir(RandomNumberGenerator.GetBytes(32), Sobre.Cerrar(llave, datos)));
    }

    [Fact]
    public void Firma_VerificaConLaLlaveDelFirmante_YNoConOtra()
    {
        using var propia = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var datos = Encoding.UTF8.GetBytes("licencia");
        var firma = Firma.Firmar(propia, datos);

        Assert.True(Firma.Verificar(Firma.Publica(propia), datos, firma));
        Assert.False(Firma.Verificar(Firma.Publica(otra), datos, firma));
        Assert.False(Firma.Verificar(Firma.Publica(propia), Encoding.UTF8.GetBytes("licencia!"), firma));
    }

    [Fact]
    public void Firma_SinLlavesConfiables_NadaVerifica()
    {
        using var propia = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var datos = Encoding.UTF8.GetBytes("licencia");
        Assert.False(Firma.VerificarConConfiables(datos, Firma.Firmar(propia, datos)));
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>prefijo + base64url(JSON) + "." + base64url(firma) con una llave propia (no de confianza).</summary>
    /// <summary>El motor de licencias como lo arma el programa, sobre una carpeta de datos propia.</summary>
    private static LicenciaMotor Motor() => LicenciaMotor.Produccion(
        new Rutas(Directory.CreateTempSubdirectory().FullName), new ReglasPro(AppContext.BaseDirectory), "1.0");

    internal static string FirmadoPropio(object datos, string prefijo = "")
    {
        using var ms = new MemoryStream();
        new DataContractJsonSerializer(datos.GetType()).WriteObject(ms, datos);
        using var propia = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return prefijo + B64(ms.ToArray()) + "." + B64(Firma.Firmar(propia, ms.ToArray()));
    }

    [Fact]
    public void Licencia_FirmadaConOtraLlave_NoEsPro_NiSeGuarda()
    {
        var motor = Motor();
        var carpeta = motor.Carpeta;
        // Todo lo demás en regla: es de esta PC, no vence y trae una llave Pro envuelta para esta PC.
        var llavePc = Sobre.Derivar(Encoding.UTF8.GetBytes(Licencias.CodigoDeEstaPc()), "kpro");
        var texto = FirmadoPropio(new DatosLicencia
        {
            Version = 1, Id = "L-1", Nombre = "Ana", Plan = "pro", Emitida = "2020-01-01T00:00:00Z",
            PcIds = [Licencias.CodigoDeEstaPc()],
            ProductKeys = [new Envoltura { Code = B64(Sobre.Cerrar(llavePc, RandomNumberGenerator.GetBytes(32))) }],
        }, "BISTURI-LIC-");

        var app = motor.Activar(texto);
        Assert.False(app.Pro);
        Assert.Equal("invalida", app.Codigo);
        Assert.False(Licencias.HayLlavePro);
        Assert.False(File.Exists(Path.Combine(carpeta, "licencia.txt")));

        Directory.CreateDirectory(carpeta);
        File.WriteAllText(Path.Combine(carpeta, "licencia.txt"), texto);
        Assert.False(Licencias.Cargar(carpeta).Pro);
        Assert.False(Licencias.HayLlavePro);
        Assert.ThrowsAny<InvalidOperationException>(() => Licencias.Descifrar("xyz"));
    }

    [Fact]
    public void ActivarConClave_SinServidor_NoEsPro()
    {
        Environment.SetEnvironmentVariable("BISTURI_LICENCIAS_URL", "http://127.0.0.1:9/activar");
        try
        {
            var app = Motor().Activar("Mi clave: BIS-AB12-CD34-EF56", 5);
            Assert.False(app.Pro);
            Assert.Equal("sin-conexion", app.Codigo);
            Assert.False(Licencias.HayLlavePro);
        }
        finally { Environment.SetEnvironmentVariable("BISTURI_LICENCIAS_URL", null); }
    }

    [Fact]
    public void Actualizaciones_OrdenDeVersiones_YTiposDeFallo()
    {
        Assert.True(Actualizaciones.EsMasNueva("2.10", "2.9"));
        Assert.True(Actualizaciones.EsMasNueva("v2.1.1", "2.1"));
        Assert.True(Actualizaciones.EsMasNueva("2.1", "2.1-beta.3"));
        Assert.True(Actualizaciones.EsMasNueva("2.1-beta.10", "2.1-beta.9"));
        Assert.False(Actualizaciones.EsMasNueva("2.1.0", "2.1"));
        Assert.False(Actualizaciones.EsMasNueva("2.0", "2.1-beta.1"));

        Assert.Equal("tardo", Actualizaciones.TipoDeFallo(new TaskCanceledException("t", new TimeoutException())));
        Assert.Equal("cancelado", Actualizaciones.TipoDeFallo(new OperationCanceledException()));
        Assert.Equal("no-esta", Actualizaciones.TipoDeFallo(new HttpRequestException("x", null, HttpStatusCode.NotFound)));
        Assert.Equal("servidor-caido", Actualizaciones.TipoDeFallo(new HttpRequestException("x", null, HttpStatusCode.BadGateway)));
        Assert.Equal("sin-conexion", Actualizaciones.TipoDeFallo(new HttpRequestException(HttpRequestError.NameResolutionError)));
        Assert.Equal("bloqueado", Actualizaciones.TipoDeFallo(new HttpRequestException(HttpRequestError.SecureConnectionError)));
        Assert.Equal("sin-permiso", Actualizaciones.TipoDeFallo(new UnauthorizedAccessException()));
        Assert.Equal("verificacion", Actualizaciones.TipoDeFallo(new CryptographicException()));
        Assert.Equal("otro", Actualizaciones.TipoDeFallo(new InvalidOperationException()));
    }
}
