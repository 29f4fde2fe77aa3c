namespace Bisturi.Nucleo.Sistema;
/// <summary>Conjunto de herramientas del sistema.</summary>
public sealed record HerramientasSistema(
    ILimpiezaSistema Limpieza,
    IEspacioSistema Espacio,
    IArranqueSistema Arranque,
    IDiscosSistema Discos,
    IProgramasSistema Programas,
    IArreglosSistema Arreglos);
