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
        /// Con verificar, después de escribir se relee el valor y se lanza si no quedó el pedido.
        /// </summary>
        void FijarPropiedadAvanzada(string nombrePlaca, string palabra, string valor, bool verificar);
        IReadOnlyDictionary<string, string> Energia(string nombrePlaca);
        void FijarEnergia(string nombrePlaca, string propiedad, string valor, bool verificar);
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
