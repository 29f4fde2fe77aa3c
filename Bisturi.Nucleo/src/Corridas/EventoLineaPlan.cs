namespace Bisturi.Nucleo.Corridas;

/// <summary>
/// Una línea del plan.
/// </summary>
/// <param name="Estado">Estado de la línea tal como lo presenta la consola.</param>
/// <param name="Id">Identificador de la opción.</param>
/// <param name="Titulo">Título técnico del catálogo.</param>
public sealed record EventoLineaPlan(string Estado, string Id, string Titulo) : EventoApp;
