namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// El estado de unas cuantas placas de red a la vez: una por cada adaptador físico
/// que tenga esa característica.
/// </summary>
/// <typeparam name="T">tipo del valor de cada placa: un interruptor bajo de estado, un número, una lista de texto…</typeparam>
/// <param name="Existe">si hay al menos una placa a la que aplique: sin ninguna no hay qué cambiar y el paso se omite</param>
/// <param name="Valores">por guid de placa, el valor que tiene: el mismo formato para medirla y para restaurar</param>
/// <param name="Nombres">el nombre de cada placa, para los informes</param>
public sealed record EstadoPlacas<T>(
    bool Existe,
    IReadOnlyDictionary<string, T> Valores,
    IReadOnlyList<string> Nombres);
