namespace Bisturi.Nucleo.Vigilancia;

/// <summary>
/// Resultado del cierre de toda la vigilancia.
/// <para>
/// Los indicadores cuentan las «vías» de persistencia que estaban instaladas
/// al cerrar.
/// </para>
/// </summary>
/// <param name="Activa"><see langword="true"/> si la vigilancia estaba activa.</param>
/// <param name="EstabaActiva">Si había algo instalado.</param>
/// <param name="TareaQuitada">Si se retiró la tarea programada.</param>
/// <param name="Via">La vía que estaba instalada, o <c>null</c> si no había
/// ninguna.</param>
/// <param name="AppQuitada">Si se retiró la vigilancia de la app.</param>
/// <param name="App">Ruta de la app, si la hubo.</param>
public sealed record ResultadoDesactivar(
	bool Activa,
	bool EstabaActiva,
	bool TareaQuitada,
	string? Via,
	bool AppQuitada,
	string? App);
