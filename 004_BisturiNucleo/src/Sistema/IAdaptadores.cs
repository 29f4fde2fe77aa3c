using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    /// <summary>
    /// Contract for physical network adapters.
    /// </summary>
    public interface IAdaptadores
    {
        IReadOnlyList<PlacaRed> PlacasFisicas();
        IReadOnlyDictionary<string, string> PropiedadesAvanzadas(string nombrePlaca);
        /// <summary>
        /// sinReiniciar asks that the adapter not be restarted when the value is applied.
        /// </summary>
        void FijarPropiedadAvanzada(string nombrePlaca, string palabra, string valor, bool sinReiniciar);
        IReadOnlyDictionary<string, string> Energia(string nombrePlaca);
        void FijarEnergia(string nombrePlaca, string propiedad, string valor, bool sinReiniciar);
        /// <summary>
        /// Nullable, so an unknown binding is told apart from a disabled one.
        /// </summary>
        bool? Enlace(string nombrePlaca, string componente);
        void FijarEnlace(string nombrePlaca, string componente, bool habilitado);
        /// <summary>
        /// Clears cached reads so later reads see fresh values.
        /// </summary>
        void LimpiarCache();
    }
}
