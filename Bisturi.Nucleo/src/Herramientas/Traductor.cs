namespace Bisturi.Nucleo.Herramientas;

/// <summary>Texto traducido a partir de su clave y del texto en español; acepta {0}, {1}...</summary>
public delegate string Traductor(string clave, string textoEspanol, params object[] argumentos);
