namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// Datos crudos del hardware y del escritorio recogidos por <c>diagnosticar.ps1 -Json</c>.
/// </summary>
/// <param name="Baterias">Nº de baterías del sistema, o <see langword="null"/> si no informa.</param>
/// <param name="Chasis">Códigos DMTF de <c>Win32_SystemEnclosure.ChassisTypes</c>.</param>
/// <param name="Video">Nombres de los adaptadores de vídeo con controlador.</param>
/// <param name="Impresoras">Impresoras instaladas.</param>
/// <param name="Pnp">Dispositivos Plug and Play con problema.</param>
/// <param name="Perfiles">Recuento de perfiles, o <see langword="null"/> si no informa.</param>
/// <param name="Compartidas">Nombres de las carpetas compartidas.</param>
/// <param name="Placas">Placas de red.</param>
/// <param name="MedioSistema">Medio del sistema, o <see langword="null"/> si no informa.</param>
/// <param name="RamBytes">RAM física instalada, en bytes, o <see langword="null"/> si no informa.</param>
public sealed record EquipoCrudo(
    int? Baterias,
    IReadOnlyList<int> Chasis,
    IReadOnlyList<string> Video,
    IReadOnlyList<ImpresoraRaw> Impresoras,
    IReadOnlyList<PnpRaw> Pnp,
    int? Perfiles,
    IReadOnlyList<string> Compartidas,
    IReadOnlyList<string> Placas,
    int? MedioSistema,
    ulong? RamBytes);
