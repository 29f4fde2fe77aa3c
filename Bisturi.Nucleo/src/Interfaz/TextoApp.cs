namespace Bisturi.Nucleo.Interfaz;

/// <summary>Texto con traducción; acepta {0}, {1}...</summary>
public delegate string TextoApp(string clave, string porDefecto, params object[] args);

/// <summary>Los <see cref="TextoApp"/> de siempre.</summary>
public static class TextosApp
{
    /// <summary>El texto en español, con los argumentos aplicados: lo que se usa si nadie pasa un traductor.</summary>
    public static readonly TextoApp Es = Herramientas.Textos.Espanol;
}
