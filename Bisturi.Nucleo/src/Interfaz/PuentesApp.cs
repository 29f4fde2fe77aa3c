namespace Bisturi.Nucleo.Interfaz;

/// <summary>
/// Los servicios del sistema que la interfaz recibe de afuera.
/// </summary>
public sealed record PuentesApp(
    Bisturi.Nucleo.Sistema.ISaludSistema Salud,
    Bisturi.Nucleo.Sistema.IVigilanciaSistema Vigilancia,
    Bisturi.Nucleo.Sistema.HerramientasSistema Herramientas,
    Bisturi.Nucleo.Corridas.IPuntoRestauracion PuntoRestauracion,
    System.Action<int>? BarrerRestos = null,
    System.Func<string[]>? LectorHuella = null,
    bool Produccion = false);
