/*
 * Reads and changes Appx packages, capabilities and optional features, and exposes alternate paths
 * for several changes. An Appx package can be removed directly or through DISM. Capabilities and
 * features can each be changed directly or through an API call. Apps can be installed through
 * winget or opened in the store.
 */
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface IComponentes
    {
        void LimpiarCache();
        IReadOnlyList<AppxRaw> LeerAppx(string paquete);
        void QuitarAppx(string paquete);
        void QuitarAppxConDism(string paquete);
        bool RegistrarAppx(IReadOnlyList<string> ubicaciones);
        string RutaWinget();
        /// <summary>
        /// Takes a package id, a source and tiempoSeg, and returns a ResultadoWinget rather than
        /// throwing away the outcome.
        /// </summary>
        ResultadoWinget InstalarConWinget(string id, string fuente, int tiempoSeg);
        void AbrirEnTienda(string productId);
        LecturaApps LeerAppsInstaladas();
        ComponenteRaw LeerCapacidad(string nombre);
        bool CapacidadEnCurso(string nombre);
        void QuitarCapacidad(string nombre);
        void QuitarCapacidadConApi(string nombre);
        void AgregarCapacidad(string nombre);
        void PrecargarCaracteristicas();
        ComponenteRaw LeerCaracteristica(string nombre);
        void PonerCaracteristica(string nombre, bool habilitada);
        void PonerCaracteristicaConApi(string nombre, bool habilitada);
        DefenderRaw LeerDefender();
    }
}
