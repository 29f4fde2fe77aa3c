using System.Security.Cryptography;
using System.Text;
using Bisturi.Licencia;

namespace Bisturi.Tests;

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
}
