/*
 * Queries system health and returns raw result types. It covers boot security, TPM, device guard,
 * the antivirus, activation, disk encryption and connectivity. It also reads service events since
 * a DateTime, last boot, update history, hotfixes and measured-boot logs, and does file, registry,
 * firewall and paging lookups. No member is void.
 */
using System;
using System.Collections.Generic;

namespace Bisturi.Nucleo.Sistema
{
    public interface ISaludSistema
    {
        SecureBootRaw SecureBoot();
        TpmRaw Tpm();
        DeviceGuardRaw DeviceGuard();
        DefenderSalud Defender();
        ActivacionRaw Activacion();
        BitLockerRaw BitLocker();
        ConectividadRaw Conectividad();
        IReadOnlyList<EventoScm> EventosScm(DateTime desde);
        DateTime UltimoArranque();
        /// <summary>
        /// cantidad sets how many history entries are asked for.
        /// </summary>
        IReadOnlyList<EntradaHistorialWU> HistorialWU(int cantidad);
        CodeIntegrityRaw CodeIntegrity();
        DepRaw Dep();
        IReadOnlyList<HotfixRaw> HotfixRecientes();
        IReadOnlyList<LogMeasuredBoot> LogsMeasuredBoot();
        IReadOnlyList<ServicioAntiCheat> ServiciosAntiCheatDescubiertos();
        EspRaw Esp();
        EquipoCrudo LeerEquipo();
        MedicionRaw Medir();
        bool ExisteRuta(string rutaConComodines);
        IReadOnlyList<string> LineasArchivo(string ruta);
        long? TamanoArchivo(string ruta);
        IReadOnlyList<string> NombresValores(string hive, string ruta);
        IReadOnlyList<ReglaFirewall> ReglasFirewall();
        PaginacionRaw Paginacion();
        /// <summary>
        /// This and WinreDeshabilitado return bool?, so null is a third answer besides true and
        /// false.
        /// </summary>
        bool? HayTareasEnCarpeta(string ruta);
        bool? WinreDeshabilitado();
        IReadOnlyList<string> CaracteristicasSinArchivos();
    }
}
