// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// Las placas de red del archivo de estado: sus propiedades avanzadas, su administración de energía y
// sus enlaces de protocolos. No hay caché: cada lectura va al estado.
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class AdaptadoresSimulados : IAdaptadores
{
    private readonly ArchivoEstado _archivo;

    internal AdaptadoresSimulados(ArchivoEstado archivo) => _archivo = archivo;

    public IReadOnlyList<PlacaRed> PlacasFisicas() => _archivo.Leer(e => (IReadOnlyList<PlacaRed>)e.Placas
        .Where(p => p.Value.Fisica)
        .Select(p => new PlacaRed(p.Value.Guid, p.Key, p.Value.Descripcion, p.Value.Conectada,
            VistaDeRed.Velocidad(p.Value.Velocidad), p.Value.Driver))
        .ToList());

    /// <summary>Una placa que no existe no tiene propiedades, como la consulta CIM sin filas.</summary>
    public IReadOnlyDictionary<string, string> PropiedadesAvanzadas(string nombrePlaca) => _archivo.Leer(e =>
        (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(
            e.Placas.TryGetValue(nombrePlaca, out var p) ? p.Propiedades : [], StringComparer.OrdinalIgnoreCase));

    public void FijarPropiedadAvanzada(string nombrePlaca, string palabra, string valor, bool verificar) => _archivo.Cambiar(e =>
    {
        var p = Exigir(e, nombrePlaca);
        if (!p.Propiedades.ContainsKey(palabra))
            throw new InvalidOperationException($"la placa {nombrePlaca} no tiene la opción {palabra}");
        p.Propiedades[palabra] = valor;
    });

    public IReadOnlyDictionary<string, string> Energia(string nombrePlaca) => _archivo.Leer(e =>
        (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(
            e.Placas.TryGetValue(nombrePlaca, out var p) ? p.Energia : [], StringComparer.OrdinalIgnoreCase));

    /// <summary>Sólo Enabled o Disabled, y sólo en una opción que la placa soporta.</summary>
    public void FijarEnergia(string nombrePlaca, string propiedad, string valor, bool verificar)
    {
        if (!valor.Equals("Enabled", StringComparison.OrdinalIgnoreCase) && !valor.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("valor de energía inválido: " + valor);
        _archivo.Cambiar(e =>
        {
            var p = Exigir(e, nombrePlaca);
            if (!p.Energia.TryGetValue(propiedad, out var actual) || actual.Equals("Unsupported", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"la placa {nombrePlaca} no soporta {propiedad}");
            p.Energia[propiedad] = valor;
        });
    }

    public bool? Enlace(string nombrePlaca, string componente) => _archivo.Leer(e =>
        e.Placas.TryGetValue(nombrePlaca, out var p) && p.Enlaces.TryGetValue(componente, out var v) ? v : (bool?)null);

    public void FijarEnlace(string nombrePlaca, string componente, bool habilitado) => _archivo.Cambiar(e =>
    {
        var p = Exigir(e, nombrePlaca);
        if (!p.Enlaces.ContainsKey(componente))
            throw new InvalidOperationException($"la placa {nombrePlaca} no tiene el enlace {componente}");
        p.Enlaces[componente] = habilitado;
    });

    public void LimpiarCache() { }

    private static Placa Exigir(Estado e, string nombre) => e.Placas.TryGetValue(nombre, out var p) ? p
        : throw new InvalidOperationException($"no está la placa {nombre}");
}
