/*
 * Optional AC and DC values plus an existence flag; NoExiste is the shared absent case, with both
 * values null.
 */
namespace Bisturi.Nucleo.Sistema;

public sealed record ValorEnergia(bool Existe, long? AC, long? DC)
{
    public static readonly ValorEnergia NoExiste = new(false, null, null);
}
