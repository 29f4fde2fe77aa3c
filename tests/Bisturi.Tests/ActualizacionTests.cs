using System.Diagnostics;
using System.Security.Cryptography;
using Bisturi.Licencia;
using Bisturi.ServidorSimulado;

namespace Bisturi.Tests;

/// <summary>
/// La actualización de Bisturí contra el servidor de actualizaciones simulado: la búsqueda lee el
/// manifiesto; bajar e instalar exigen la firma de una llave de confianza, que aquí ninguna tiene.
/// </summary>
public sealed class ActualizacionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bisturi-act-").FullName;
    private readonly ServidorActualizaciones _servidor;
    private readonly byte[] _instalador = RandomNumberGenerator.GetBytes(1000);

    public ActualizacionTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "servidor"));
        _servidor = new ServidorActualizaciones(Path.Combine(_dir, "servidor"));
        File.WriteAllBytes(Path.Combine(_dir, "servidor", "Bisturi-Setup-99.0.exe"), _instalador);
    }

    public void Dispose()
    {
        _servidor.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Publica en el canal estable un manifiesto firmado con una llave propia (no de confianza).</summary>
    private void Publicar(string version) =>
        File.WriteAllText(Path.Combine(_dir, "servidor", "estable.txt"), LicenciaTests.FirmadoPropio(new Services.UpdateManifest
        {
            Version = 1, Channel = "estable", VersionText = version, Url = _servidor.Base + "Bisturi-Setup-99.0.exe",
            Sha256 = Convert.ToHexString(SHA256.HashData(_instalador)), Size = _instalador.Length,
        }));

    /// <summary>Corre BisturiMotor como lo corre una persona, con los datos y el servidor de esta prueba.</summary>
    private (int Codigo, string Texto) Motor(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BisturiMotor.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["BISTURI_DATOS"] = Path.Combine(_dir, "datos");
        psi.Environment["BISTURI_ACTUALIZACIONES_URL"] = _servidor.FormatoManifiestos;
        using var p = Process.Start(psi)!;
        var texto = p.StandardError.ReadToEndAsync();
        var salida = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, salida + texto.Result);
    }

    [Fact]
    public void Buscar_CuentaSiHayVersionNueva()
    {
        Publicar("99.0");
        var (codigo, texto) = Motor("--actualizacion", "buscar");
        Assert.Equal(0, codigo);
        Assert.Contains("Hay una versión nueva en el canal estable: 99.0", texto);

        Publicar("1.0.0");
        Assert.Contains("es la última versión del canal estable", Motor("--actualizacion", "buscar").Texto);
        Assert.Equal(64, Motor("--actualizacion", "buscar", "--canal", "nocturno").Codigo);
    }

    [Fact]
    public void Instalar_RechazaLaBajadaSinFirmaDeConfianza_YNoDejaInstalador()
    {
        Publicar("99.0");
        var (codigo, texto) = Motor("--actualizacion", "instalar");
        Assert.Equal(1, codigo);
        Assert.Contains("firma válida", texto);
        var descargas = Path.Combine(_dir, "datos", "actualizaciones");
        Assert.True(!Directory.Exists(descargas) || Directory.GetFiles(descargas).Length == 0);

        // La biblioteca sola tampoco la baja, aunque la ficha diga lo mismo que el manifiesto.
        Environment.SetEnvironmentVariable("BISTURI_ACTUALIZACIONES_URL", _servidor.FormatoManifiestos);
        try
        {
            var ficha = Actualizaciones.Buscar("estable", "1.0", 5);
            Assert.True(ficha.Hay);
            var ex = Assert.ThrowsAny<Exception>(() => Actualizaciones.Descargar(ficha, descargas, 5, null, null, 30));
            Assert.Equal("verificacion", Actualizaciones.TipoDeFallo(ex));
            Assert.Equal("sin-publicar", Actualizaciones.Buscar("beta", "1.0", 5).TipoError);
        }
        finally { Environment.SetEnvironmentVariable("BISTURI_ACTUALIZACIONES_URL", null); }
    }

    [Fact]
    public void InstalarActualizacion_CorreElInstaladorSoloConSuSha256()
    {
        var (codigo, texto) = Motor("--modo", "instalar-actualizacion", "--exe", Path.Combine(_dir, "app", "Bisturi.exe"));
        Assert.Equal(64, codigo);
        Assert.Contains("Falta --ruta.", texto);

        // Un instalador propio: deja una marca y sale con 3.
        var instalador = Path.Combine(_dir, "setup.sh");
        var marca = Path.Combine(_dir, "corrio");
        File.WriteAllText(instalador, $"#!/bin/sh\ntouch '{marca}'\nexit 3\n");
        File.SetUnixFileMode(instalador, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var resultado = Path.Combine(_dir, "resultado.txt");
        string[] Linea(string sha) => ["--modo", "instalar-actualizacion", "--silencioso", "--ruta", instalador, "--sha256", sha,
            "--version", "99.0", "--exe", Path.Combine(_dir, "app", "Bisturi.exe"), "--resultado", resultado];

        Assert.Equal(1, Motor(Linea(new string('0', 64))).Codigo);
        Assert.StartsWith("hash|99.0|", File.ReadAllText(resultado));
        Assert.False(File.Exists(marca));

        Assert.Equal(1, Motor(Linea(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(instalador))))).Codigo);
        Assert.StartsWith("3|99.0|", File.ReadAllText(resultado));
        Assert.True(File.Exists(marca));
    }
}
