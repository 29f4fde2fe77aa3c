using Bisturi.Nucleo.Interfaz;

namespace Bisturi.Tests;

/// <summary>El inglés de la app: el diccionario App/en.json que se entrega, leído por <see cref="Textos"/>.</summary>
public sealed class TextosTests
{
    [Fact]
    public void EnJson_DaElInglesDeUnaClaveDeSuPluralYDeUnMensajeDelMotor()
    {
        var tx = new Textos(Path.Combine(AppContext.BaseDirectory, "App"), "en");

        Assert.Equal("Apply changes", tx.T("cambios.aplicar", "Aplicar cambios"));
        Assert.Equal("Apply 1 change?", tx.TN("aplicar.titulo", 1, "¿Aplicar {0} cambio?", "¿Aplicar {0} cambios?"));
        Assert.Equal("Apply 3 changes?", tx.TN("aplicar.titulo", 3, "¿Aplicar {0} cambio?", "¿Aplicar {0} cambios?"));
        Assert.Equal("could not be read", tx.Motor("no se pudo leer"));
    }
}
