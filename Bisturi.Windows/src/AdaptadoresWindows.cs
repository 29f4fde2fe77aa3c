using System.Collections.Concurrent;
using System.Globalization;
using System.Management;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// Las placas de red físicas por CIM (<c>root\StandardCimv2</c>): propiedades avanzadas, ahorro de
/// energía y enlaces de protocolos. Las lecturas quedan en caché hasta <see cref="LimpiarCache"/>.
/// </summary>
public sealed class AdaptadoresWindows : IAdaptadores
{
    private readonly ConcurrentDictionary<string, object> _cache = new(StringComparer.OrdinalIgnoreCase);

    private T Cacheado<T>(string clave, Func<T> leer) where T : class => (T)_cache.GetOrAdd(clave, _ => leer());

    public void LimpiarCache() => _cache.Clear();

    public IReadOnlyList<PlacaRed> PlacasFisicas() => Cacheado("placas", () =>
        (IReadOnlyList<PlacaRed>)Cim.Leer(Cim.EspacioRed, "SELECT * FROM MSFT_NetAdapter WHERE HardwareInterface = TRUE", n =>
            new PlacaRed(Cim.Cad(n, "InterfaceGuid"), Cim.Cad(n, "Name"), Cim.Cad(n, "InterfaceDescription"),
                Cim.Num(n, "MediaConnectState") == 1,
                Cim.Prop(n, "Speed") is { } v ? VistaDeRed.Velocidad(Convert.ToUInt64(v, CultureInfo.InvariantCulture)) : "",
                Cim.Cad(n, "DriverVersionString"))));

    private static string Donde(string clase, string placa) => $"SELECT * FROM {clase} WHERE Name = '{Cim.Texto(placa)}'";

    public IReadOnlyDictionary<string, string> PropiedadesAvanzadas(string nombrePlaca) => Cacheado("adv|" + nombrePlaca, () =>
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The registry value is what a catalogue action names; the first entry is the set value.
        foreach (var (palabra, valor) in Cim.Leer(Cim.EspacioRed, Donde("MSFT_NetAdapterAdvancedPropertySettingData", nombrePlaca),
                     o => (Cim.Cad(o, "RegistryKeyword"), (Cim.Prop(o, "RegistryValue") as string[])?.FirstOrDefault() ?? "")))
            if (palabra.Length > 0) d[palabra] = valor;
        return (IReadOnlyDictionary<string, string>)d;
    });

    public void FijarPropiedadAvanzada(string nombrePlaca, string palabra, string valor, bool verificar)
    {
        Escribir(Donde("MSFT_NetAdapterAdvancedPropertySettingData", nombrePlaca) + $" AND RegistryKeyword = '{Cim.Texto(palabra)}'",
            o => o["RegistryValue"] = new[] { valor }, $"la placa {nombrePlaca} no tiene la opción {palabra}");
        _cache.TryRemove("adv|" + nombrePlaca, out _);
        if (verificar && !string.Equals(PropiedadesAvanzadas(nombrePlaca).GetValueOrDefault(palabra), valor, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{palabra} no quedó en {valor} en la placa {nombrePlaca}");
    }

    /// <summary>Los valores de MSFT_NetAdapterPowerManagementSettingData: 0 sin soporte, 1 apagado, 2 prendido.</summary>
    private static string TextoEnergia(object v) => Convert.ToInt32(v, CultureInfo.InvariantCulture) switch
    { 1 => "Disabled", 2 => "Enabled", 0 => "Unsupported", var n => n.ToString(CultureInfo.InvariantCulture) };

    public IReadOnlyDictionary<string, string> Energia(string nombrePlaca) => Cacheado("pm|" + nombrePlaca, () =>
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fila in Cim.Leer(Cim.EspacioRed, Donde("MSFT_NetAdapterPowerManagementSettingData", nombrePlaca),
                     o => ProveedorAdaptadorEnergia.PropiedadesPermitidas.Select(p => (p, Cim.Prop(o, p))).ToList()))
            foreach (var (n, v) in fila)
                if (v is not null) d[n] = TextoEnergia(v);
        return (IReadOnlyDictionary<string, string>)d;
    });

    public void FijarEnergia(string nombrePlaca, string propiedad, string valor, bool verificar)
    {
        uint codigo = valor.Equals("Enabled", StringComparison.OrdinalIgnoreCase) ? 2u
            : valor.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ? 1u
            : throw new ArgumentException("valor de energía inválido: " + valor);
        Escribir(Donde("MSFT_NetAdapterPowerManagementSettingData", nombrePlaca), o => o[propiedad] = codigo,
            $"la placa {nombrePlaca} no tiene administración de energía");
        _cache.TryRemove("pm|" + nombrePlaca, out _);
        if (verificar && !string.Equals(Energia(nombrePlaca).GetValueOrDefault(propiedad), valor, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{propiedad} no quedó en {valor} en la placa {nombrePlaca}");
    }

    public bool? Enlace(string nombrePlaca, string componente)
    {
        var filas = Cim.Leer(Cim.EspacioRed, Donde("MSFT_NetAdapterBindingSettingData", nombrePlaca) + $" AND ComponentID = '{Cim.Texto(componente)}'",
            o => Cim.Bool(o, "Enabled"));
        return filas.Count == 0 ? null : filas[0];
    }

    public void FijarEnlace(string nombrePlaca, string componente, bool habilitado)
    {
        var objetos = Cim.Consultar(Donde("MSFT_NetAdapterBindingSettingData", nombrePlaca) + $" AND ComponentID = '{Cim.Texto(componente)}'");
        try
        {
            if (objetos.Count == 0) throw new InvalidOperationException($"la placa {nombrePlaca} no tiene el enlace {componente}");
            using var r = objetos[0].InvokeMethod(habilitado ? "Enable" : "Disable", null, null);
            if (r?["ReturnValue"] is { } rv && Convert.ToUInt32(rv, CultureInfo.InvariantCulture) != 0)
                throw new InvalidOperationException($"{(habilitado ? "Enable" : "Disable")} de {componente} devolvió {rv}");
        }
        finally { Cim.Liberar(objetos); }
    }

    /// <summary>Cambia la primera instancia que trae la consulta y la guarda.</summary>
    private static void Escribir(string wql, Action<ManagementObject> cambiar, string siNoHay)
    {
        var objetos = Cim.Consultar(wql);
        try
        {
            if (objetos.Count == 0) throw new InvalidOperationException(siNoHay);
            cambiar(objetos[0]);
            objetos[0].Put();
        }
        finally { Cim.Liberar(objetos); }
    }
}
