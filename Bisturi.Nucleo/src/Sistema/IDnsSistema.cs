/*
 * Lists DNS adapters and sets their servers either by index through an API or by alias and family
 * through netsh. It also resets an adapter, clears the client cache and measures servers.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IDnsSistema
    {
        IReadOnlyList<AdaptadorDnsRaw> Adaptadores();
        void FijarConApi(int indice, IReadOnlyList<string> servidores);
        void ReiniciarConApi(int indice);
        void FijarConNetsh(string alias, string familia, IReadOnlyList<string> servidores);
        void VaciarCacheCliente();
        /// <summary>
        /// The result maps each string key to an array of doubles.
        /// </summary>
        IReadOnlyDictionary<string, double[]> Medir(IReadOnlyList<string> servidores,
            IReadOnlyList<string> dominios, int intentos, int tiempoSeg);
    }
}
