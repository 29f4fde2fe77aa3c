namespace Bisturi.Nucleo;

/// <summary>Lo que la sesión le avisa a quien la mira (la consola, las páginas): la base de cada evento.</summary>
public abstract record EventoApp;
