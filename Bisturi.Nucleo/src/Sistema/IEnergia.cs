using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    /// <summary>
    /// Manages power plans identified by GUID strings: it checks, lists, creates from a base plan,
    /// activates and deletes them. It also reads one setting by plan, subgroup and setting, and
    /// writes it through powercfg or the registry. Hibernation is read and set separately.
    /// </summary>
    public interface IEnergia
    {
        bool PlanExiste(string guid);
        IReadOnlyList<string> Planes();
        IReadOnlyList<PlanEnergia> ListaPlanes();
        string? PlanActivo();
        ValorEnergia Valor(string plan, string subgrupo, string ajuste);
        /// <summary>
        /// ac and dc are both nullable, so either side can be passed as null.
        /// </summary>
        void PonerValorPowercfg(string plan, string subgrupo, string ajuste, long? ac, long? dc);
        void PonerValorRegistro(string plan, string subgrupo, string ajuste, long? ac, long? dc);
        void CrearPlan(string baseGuid, string guid, string nombre, string descripcion);
        void ActivarPlan(string guid);
        void BorrarPlan(string guid);
        bool? Hibernacion();
        void PonerHibernacion(bool activada);
    }
}
