namespace Bisturi.Nucleo.Corridas;

public interface IDirectivasCorrida
{
    /// <summary>
    /// Whether the group policy editor is open.
    /// </summary>
    bool GpeditAbierto();

    bool GpUpdate(string ambito);

    /// <summary>¿El ámbito ya lleva la mano de Bisturí en alguna directiva? Reabrir gpedit no es motivo para borrarla.</summary>
    bool FiguraEnDirectiva(object estado);
}
