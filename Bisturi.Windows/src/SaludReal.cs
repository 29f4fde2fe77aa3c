/*
 * Bundles the Bisturi health, previous-state and equipment components around a single SaludWindows
 * reader built from the session, and offers a helper that creates a support report.
 */
using Bisturi.Nucleo;
using Bisturi.Nucleo.Salud;
using Bisturi.Nucleo.Soporte;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

public sealed record SaludReal(
    SaludBisturi Salud,
    PreviosBisturi Previos,
    EquipoBisturi Equipo,
    SaludWindows Lecturas)
{
    public static SaludReal Crear(
        Sesion sesion)
    {
        // Built once, then handed to all three components and stored as Lecturas, so every part
        // uses this same instance.
        SaludWindows lecturas = new(new Sesiones(
            sesion.Log,
            sesion.Sistema.Procesos,
            sesion.Sistema.Registro));

        return new SaludReal(
            new SaludBisturi(sesion, lecturas),
            new PreviosBisturi(sesion, lecturas, null, null),
            new EquipoBisturi(sesion, lecturas),
            lecturas);
    }

    /// <summary>
    /// datos defaults to null, so callers may pass only the session.
    /// </summary>
    public static ReporteSoporte Soporte(
        Sesion sesion,
        DatosSoporte? datos = null) =>
        new(
            sesion,
            datos);
}
