namespace Bisturi.Nucleo.Herramientas.Espacio;

/// <summary>
/// Una clase y si mezcla la papelera entre el contenido que recolecta.
/// </summary>
public sealed record ClaseEspacio(string Clase, bool Papelera);

/// <summary>
/// Cuanto cabe en la papelera y si esta encendida.
/// </summary>
/// <param name="Fija">
/// <c>NukeOnDelete</c> activo: cada borrado deja de ir a la papelera y se borra
/// de verdad.
/// </param>
/// <param name="Apagada">La papelera existe pero no se usa.</param>
/// <param name="MaxBytes">Cuanto cabe, en bytes.</param>
/// <param name="Conocida">Si se supo decir cuanto cabe.</param>
public sealed record InfoPapelera(bool Fija, bool Apagada, long MaxBytes, bool Conocida);

/// <summary>
/// Si algo entra en la papelera y, si no, por que.
/// </summary>
/// <param name="Ok"><c>true</c> si entra.</param>
/// <param name="Motivo">Por que no entra.</param>
public sealed record EntraEnPapelera(bool Ok, string? Motivo);

/// <summary>
/// Texto de una clase y la accion que lleva asociada.
/// </summary>
/// <param name="Texto">Una linea lista para decirse; nulo si no hay nada que contar.</param>
/// <param name="Accion">Una clave de la tabla de acciones, o nulo.</param>
public sealed record TextoClase(string? Texto, string? Accion);

/// <summary>
/// Cuenta de un espacio en general. <see cref="Restauracion"/> puede ser nulo,
/// que no es lo mismo que valer cero.
/// </summary>
public sealed record CuentaEspacio(long Sistema, long? Restauracion);
