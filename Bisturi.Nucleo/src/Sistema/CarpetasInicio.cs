namespace Bisturi.Nucleo.Sistema;

/// <summary>Las dos carpetas Startup del shell: la del usuario y la de todos los usuarios.</summary>
public sealed record CarpetasInicio(string Usuario, string Todos);
