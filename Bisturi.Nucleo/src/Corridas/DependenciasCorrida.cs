/*
 * Groups the services a run relies on: each init-only property of DependenciasCorrida starts as an
 * inert implementation that reads nothing, creates no restore point or returns "desconocido", so
 * callers override only the services they supply. ReporteHtml has no default and stays null unless
 * set. The real implementations delegate to local directives, the Windows system object and a
 * health reader. The records at the end carry one catalog action for a factory reset and what
 * became of it.
 */
using System;
using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Motor;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Reads no rows, so any before/after comparison built on it finds no differences.
/// </summary>
internal sealed class SaludVacia : ISaludMotor
{
    public System.Collections.Generic.IReadOnlyList<JsonObject> Leer(Contexto contexto, string fase = null, bool profundo = false) =>
        System.Array.Empty<JsonObject>();
    public System.Collections.Generic.IReadOnlyList<string> Comparar(
        System.Collections.Generic.IReadOnlyList<JsonObject> antes,
        System.Collections.Generic.IReadOnlyList<JsonObject> despues) => System.Array.Empty<string>();
}

internal sealed class LicenciaVacia : ILicenciaMotor
{
    public bool EsPro => false;
    /// <summary>
    /// Without a license nothing is Pro, yet an item flagged ProBloqueado is still reported as Pro.
    /// </summary>
    public bool ItemEsPro(Item item) => item.ProBloqueado;
    public JsonNode AbrirCifrado(string cifrado) => null;
}

internal sealed class PuntoRestauracionVacio : IPuntoRestauracion
{
    /// <summary>
    /// Uses the same "desactivado" state that DecisionPunto gives when system protection seems off,
    /// so callers handle both alike.
    /// </summary>
    public ResultadoPuntoRestauracion Crear(string descripcion) =>
        new("desactivado", "este equipo no sabe crear puntos de restauración");
}

internal sealed class DirectivasCorridaVacias : IDirectivasCorrida
{
    public bool GpeditAbierto() => false;
    /// <summary>
    /// Reports success and treats every state as present in a directive without touching anything.
    /// </summary>
    public bool GpUpdate(string ambito) => true;
    public bool FiguraEnDirectiva(object estado) => true;
}

internal sealed class PreviosVacios : IPrevios
{
    public System.Collections.Generic.IReadOnlyList<JsonObject> Buscar(Contexto contexto) =>
        System.Array.Empty<JsonObject>();
    public System.Collections.Generic.IReadOnlyList<JsonObject> DesviosFabrica(
        Contexto contexto, System.Collections.Generic.IReadOnlyList<JsonObject> salud)
    {
        // Only failing health rows whose "grupo" is one of these become deviations; other groups
        // are dropped.
        var gruposFabrica = new[]
        {
            "seguridad", "actualizaciones", "arranque",
            "anticheat", "audio", "sistema",
        };
        // Ids marked reparable; for example, a failing row with id "sistema.hora" in group
        // "sistema" yields reparable true, while a failing row with id "audio.otro" in group
        // "audio" yields reparable false.
        var reparables = new[]
        {
            "actualizaciones.servicios", "actualizaciones.politicas",
            "seguridad.certificados-raiz", "seguridad.blocklist-drivers", "arranque.tareas-criticas",
            "sistema.hora", "audio.permiso-microfono",
        };
        var desvios = new System.Collections.Generic.List<JsonObject>();
        // A null salud list is treated as empty and gives no deviations.
        foreach (var fila in salud ?? System.Array.Empty<JsonObject>())
        {
            if (fila.Cad("estado") != "falla") continue;
            if (gruposFabrica.Contains(fila.Cad("grupo")))
                desvios.Add(new JsonObject
                {
                    ["id"] = fila.Cad("id"), ["titulo"] = fila.Cad("titulo"),
                    ["actual"] = fila.Cad("valor"), ["fabrica"] = fila.Cad("esperado"),
                    ["regla"] = "", ["reparable"] = reparables.Contains(fila.Cad("id")),
                });
        }
        return desvios;
    }
}

internal sealed class GanchosVacios : IGanchosCorrida
{
    public void LimpiarCaches() { }
    public void LimpiarRestosSistema() { }
}

internal sealed class ActualizacionesVacias : IEstadoActualizaciones
{
    public JsonNode Leer() => null;
}

internal sealed class BitLockerVacio : IEstadoBitLocker
{
    public string Leer() => "desconocido";
}

public sealed class DependenciasCorrida
{
    public ISaludMotor Salud { get; init; } = new SaludVacia();
    public ILicenciaMotor Licencia { get; init; } = new LicenciaVacia();
    public IPuntoRestauracion PuntoRestauracion { get; init; } = new PuntoRestauracionVacio();
    public IDirectivasCorrida Directivas { get; init; } = new DirectivasCorridaVacias();
    public IPrevios Previos { get; init; } = new PreviosVacios();
    public IGeneradorReporteHtml ReporteHtml { get; init; }
    /// <summary>
    /// Read once when the instance is built; it is null if the variable is unset.
    /// </summary>
    public string CopiarAPorDefecto { get; init; } = Environment.GetEnvironmentVariable("BISTURI_SALIDA");
    public IGanchosCorrida Ganchos { get; init; } = new GanchosVacios();
    public IEstadoActualizaciones Actualizaciones { get; init; } = new ActualizacionesVacias();
    public IEstadoBitLocker BitLocker { get; init; } = new BitLockerVacio();
}

public sealed class DirectivasCorridaReales : IDirectivasCorrida
{
    private readonly Directivas.DirectivasLocales _locales;
    public DirectivasCorridaReales(Sesion sesion) => _locales = new Directivas.DirectivasLocales(sesion);
    public bool GpeditAbierto() => _locales.GpeditAbierto();
    public bool GpUpdate(string ambito) => _locales.GpUpdate(ambito, esperar: false);
    /// <summary>
    /// True only for an EstadoPolitica whose Pol.Efectivo.Configurada is true; any other object,
    /// including null, gives false.
    /// </summary>
    public bool FiguraEnDirectiva(object estado) =>
        estado is EstadoPolitica { Pol.Efectivo.Configurada: true };
}

public sealed class GanchosCorridaReales : IGanchosCorrida
{
    private readonly SistemaWindows _sistema;
    private readonly Action<int> _barrerRestos;
    /// <summary>
    /// Age in minutes passed to the sweep callback; with no callback, LimpiarRestosSistema does
    /// nothing.
    /// </summary>
    public const int MinutosRestos = 30;
    public GanchosCorridaReales(SistemaWindows sistema, Action<int> barrerRestos = null)
    { _sistema = sistema; _barrerRestos = barrerRestos; }
    public void LimpiarCaches()
    {
        _sistema.Componentes.LimpiarCache();
        _sistema.Adaptadores.LimpiarCache();
    }
    public void LimpiarRestosSistema() => _barrerRestos?.Invoke(MinutosRestos);
}

public sealed class BitLockerReal : IEstadoBitLocker
{
    private readonly ISaludSistema _salud;
    public BitLockerReal(ISaludSistema salud) => _salud = salud;
    public string Leer()
    {
        var r = _salud.BitLocker();
        // Falls back to "desconocido" when the read fails or gives empty protection text, matching
        // BitLockerVacio.
        return r.Ok && !string.IsNullOrEmpty(r.Proteccion) ? r.Proteccion : "desconocido";
    }
}

public sealed class EstadoActualizacionesDiferido : IEstadoActualizaciones
{
    private readonly System.Func<IEstadoActualizaciones> _real;
    public EstadoActualizacionesDiferido(System.Func<IEstadoActualizaciones> real) => _real = real;
    /// <summary>
    /// Calls the factory on every Leer, so the real reader is not obtained until first needed and
    /// nothing it returns is kept here.
    /// </summary>
    public JsonNode Leer() => _real().Leer();
}

/// <summary>Para ejecutar una acción del catálogo suelta.</summary>
public sealed record ObjetivoFabrica(
    Accion Accion,
    string Tipo,
    string Destino,
    JsonObject Fabrica,
    System.Collections.Generic.IReadOnlyList<JsonObject> Tambien);

/// <summary>Qué pasó con lo de devolver a fábrica.</summary>
public sealed record ResultadoFabrica(
    string Id,
    string Titulo,
    string Estado,
    System.Collections.Generic.IReadOnlyList<ResultadoAccion> Resultados);
