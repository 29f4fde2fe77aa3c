using System.Text.Json.Nodes;
using Bisturi.Nucleo.Corridas;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Salud;

/// <summary>Diagnóstico de salud del sistema. Solo lectura.</summary>
public sealed partial class SaludBisturi : ISaludMotor
{
    private readonly Sesion Ses;
    private readonly ISaludSistema Sis;

    /// <summary>
    /// Both dependencies are stored as given; checks read the system only through "salud" and the
    /// session.
    /// </summary>
    public SaludBisturi(Sesion sesion, ISaludSistema salud)
    {
        Ses = sesion;
        Sis = salud;
    }
}
