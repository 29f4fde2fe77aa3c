namespace Bisturi.Nucleo.Interfaz;

/// <summary>El medidor de verdad: pasa a la comprobación de "antes/después" lo que mide la salud del sistema.</summary>
public sealed class MedidorReal(Bisturi.Nucleo.Sistema.ISaludSistema salud) : IMedidor
{
    public AntesDespues.MedicionRaw Medir()
    {
        Bisturi.Nucleo.Sistema.MedicionRaw medicion = salud.Medir();
        return new AntesDespues.MedicionRaw(
            medicion.Apps,
            medicion.ServiciosAuto,
            medicion.Tareas,
            (long?)medicion.LibreBytes,
            medicion.Procesos,
            medicion.Fecha);
    }
}
