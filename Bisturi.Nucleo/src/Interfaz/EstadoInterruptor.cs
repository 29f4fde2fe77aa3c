namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Estado listo para pintar un interruptor: qué nota lleva, si se muestra
/// encendido, si se puede conmutar y el tono del encendido. Lo calcula la capa
/// que sabe el estado real (hosts/estado) sin acarrear su tipo a Bisturi.
/// </summary>
public sealed record EstadoInterruptor(
    bool Encendido,
    bool Habilitado,
    string Nota,
    Tono Tono,
    bool PuedeApagar,
    bool Nativo);

/// <summary>
/// Resultado de leer el estado de UN ajuste en el equipo: el contrato
/// "una lectura por acción, vía el Kit" expresado sin decidir cómo leer.
/// </summary>
public sealed record LecturaEstado(
    string Estado,
    string? Motivo = null,
    IReadOnlyList<AccionVista>? Acciones = null,
    bool PorBisturi = false,
    bool Drift = false,
    bool Novedad = false,
    string? Opcion = null,
    bool Parcial = false,
    bool Fabrica = false,
    bool DeCache = false,
    string? Huella = null);
