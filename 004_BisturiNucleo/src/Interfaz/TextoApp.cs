namespace Bisturi.Nucleo.Interfaz;

/// <summary>Texto con traducción; acepta {0}, {1}...</summary>
public delegate string TextoApp(string clave, string porDefecto, params object[] args);
