using System.Text.Json.Nodes;

namespace Bisturi.Nucleo.Corridas;

/// <summary>Lo que el motor necesita de la licencia. La implementa Bisturi.Licencia; en tests alcanza con un doble.</summary>
public interface ILicenciaMotor
{
    /// <summary>
    /// Whether the license unlocks Pro features.
    /// </summary>
    bool EsPro { get; }

    bool ItemEsPro(Bisturi.Nucleo.Catalogo.Item item);

    JsonNode AbrirCifrado(string cifrado);
}
