namespace App.Strings;

/// <summary>
/// Textos ocultos del programa (las llaves de confianza). Su contenido no se publica aquí:
/// cada miembro devuelve una cadena vacía, así que ninguna firma de licencia verifica.
/// </summary>
internal static class StringTable
{
    internal static string Literal36() => "";
    internal static string Literal37() => "";
    internal static string Literal38() => "";
    internal static string Literal39() => "";
}
