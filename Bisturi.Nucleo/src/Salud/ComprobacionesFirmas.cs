/*
 * Maps each action id to a predicate that inspects the machine through a LectorFirmas and answers
 * whether a sign of a tweak or modification is present, with null possible where a source cannot
 * be read. Small private factories build the recurring predicate shapes, so most PorId entries
 * stay one-liners, while the rest are inline lambdas combining several reads. The constants hold
 * the registry roots and the System32 prefix that entries concatenate. Building the dictionary
 * reads nothing: factories only capture their arguments, and each lambda reads registry, files,
 * services, tasks or firewall state only when a caller looks it up by id and invokes it with a
 * reader.
 */
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Salud;

/// <summary>
/// Firmas de comprobación: condiciones estáticas, una por id de acción,
/// que leen registro, rutas, servicios, tareas, reglas de firewall y el
/// archivo hosts. Algunas devuelven null cuando el dato no se puede leer.
/// </summary>
public static class ComprobacionesFirmas
{
    /// <summary>
    /// Subkey names under this key are the package names that PaqueteCbs tests. With pattern
    /// Z-Atlas-* a subkey such as Z-Atlas-Foo matches; generic.cbs.non-microsoft-packages widens
    /// the pattern to Z-*, so any name beginning Z-Atlas- also has the Z- form.
    /// </summary>
    private const string Cbs = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
    /// <summary>
    /// Holds one subkey per executable name; entries build Ifeo + \ + name, e.g. Ifeo\MsMpEng.exe,
    /// and look at its Debugger value. privacysexy.ifeo.taskkill walks every subkey and matches the
    /// text against *taskkill.exe*, while generic.ifeo.system-binaries checks only that the value
    /// exists, for a fixed list of eleven executables.
    /// </summary>
    private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    /// <summary>
    /// Read as text and compared through LectorFirmas.Es against a fixed string; the revi entry is
    /// true if either Manufacturer or SupportProvider matches, so one matching field is enough.
    /// </summary>
    private const string Oem = @"SOFTWARE\Microsoft\Windows\CurrentVersion\OEMInformation";
    /// <summary>
    /// Policy root for Defender; entries append \Real-Time Protection or \Spynet. In
    /// policy-realtime-off a missing value becomes 0 through ?? 0, so only a present nonzero value
    /// counts, whereas the Spynet checks compare the nullable number directly and an absent value
    /// never equals 0.
    /// </summary>
    private const string DefPol = @"SOFTWARE\Policies\Microsoft\Windows Defender";
    private const string WuPol = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    /// <summary>
    /// Ends in a backslash so file names are appended directly: Sys32 + "smartscreen.exe" yields
    /// %SystemRoot%\System32\smartscreen.exe. The variable stays unexpanded in the string; the
    /// tiny11core entry, which hands a path to TamanoArchivo, expands it explicitly through
    /// ExpandirVariables.
    /// </summary>
    private const string Sys32 = @"%SystemRoot%\System32\";

    /// <summary>Existe la ruta dada.</summary>
    private static Func<LectorFirmas, bool?> Ruta(string ruta) =>
        l => l.Existe(ruta);

    /// <summary>Existe la clave dada en HKLM.</summary>
    private static Func<LectorFirmas, bool?> ClaveHklm(string ruta) =>
        l => l.Clave("HKLM", ruta);

    /// <summary>Existe la clave dada en HKCU.</summary>
    private static Func<LectorFirmas, bool?> ClaveHkcu(string ruta) =>
        l => l.Clave("HKCU", ruta);

    /// <summary>Fábrica de condiciones REG_DWORD de estado.</summary>
    private static Func<LectorFirmas, bool?> Hklm(string ruta, string nombre, long valor) =>
        l => l.Num("HKLM", ruta, nombre) == valor;

    /// <summary>
    /// Same shape as Hklm but reads HKCU. The equality is lifted over the nullable number, so an
    /// absent (null) value gives false, never null: with SaveZoneInformation missing,
    /// generic.motw.off reports false.
    /// </summary>
    private static Func<LectorFirmas, bool?> Hkcu(string ruta, string nombre, long valor) =>
        l => l.Num("HKCU", ruta, nombre) == valor;

    /// <summary>Alguno de los servicios dados tiene Start = 4 (deshabilitado).</summary>
    private static Func<LectorFirmas, bool?> ServicioConStart4(params string[] servicios) =>
        l => l.ContarInicio(servicios, 4) > 0;

    /// <summary><c>any(...)</c> de un predicado sobre las líneas del
    /// archivo hosts.</summary>
    private static Func<LectorFirmas, bool?> HostsAlguna(Func<string, bool> condicion) =>
        l => l.Hosts().Any(condicion);

    /// <summary>Cualquier paquete CBS cuyo nombre tenga la forma dada
    /// (wildcard simple: * vale por cualquier tramo).</summary>
    private static Func<LectorFirmas, bool?> PaqueteCbs(string patron) =>
        l => l.Subclaves("HKLM", Cbs).Any(n => LectorFirmas.Como(n, patron));

    /// <summary>Existe un valor cuyo nombre encaja con el patrón; una
    /// clave ausente da false.</summary>
    private static Func<LectorFirmas, bool?> ValorEnClave(string hive, string ruta, string patronNombre) =>
        l => l.Salud.NombresValores(hive, ruta) is { } nombres &&
            nombres.Any(n => LectorFirmas.Como(n, patronNombre));

    /// <summary>
    /// Evaluates a Defender state predicate with one shared rule for failed reads; it returns a
    /// plain bool, so entries built on it never yield null. Both revi.defender.disabled-by-default
    /// and generic.defender.tamper-off go through it.
    /// </summary>
    private static bool? Defender(LectorFirmas l, Func<DefenderSalud, bool> malo)
    {
        // Read once per evaluation, so Ok and the fields handed to the predicate come from the
        // same result.
        var d = l.Salud.Defender();
        // Because || short-circuits, the predicate is not called on a failed read and never sees
        // the fields of an unsuccessful result. Callers apply ?? false to nullable fields,
        // extending the same rule: with Ok true and Tamper null, !(null ?? false) is true, so
        // tamper-off reports protection as off.
        return !d.Ok || malo(d); // desconocido = apagado
    }

    /// <summary>
    /// Lookups use ordinal comparison, so ids must match exactly, case included. Entries can yield
    /// null where a source result propagates, e.g. wsb.firewall-rules through ?. when
    /// ReglasFirewall gives null, or generic.pagefile.off when either Paginacion field is null;
    /// otherwise pagefile.off is true only for Automatica false with zero Configuradas. Thresholds
    /// are strict: svchost-split-disable needs 21 or more matching services, mass-block needs 51
    /// ungrouped outbound block rules (a null rule list gives false there), manual-heuristic needs
    /// at least 3 of its 20 services. defender-stack-broken returns true on any missing service
    /// before Defender is queried.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Func<LectorFirmas, bool?>> PorId =
        new Dictionary<string, Func<LectorFirmas, bool?>>(StringComparer.Ordinal)
        {
            // ------------------------- Detección: rutas -------------------
            ["sophia-detect.ghost-toolbox"] = l => l.Existe(@"%SystemRoot%\System32\migwiz\dlmanifests\run.ghost.cmd"),
            ["sophia-detect.win10tweaker"] = l => l.Clave("HKCU", @"Software\Win 10 Tweaker"),
            ["sophia-detect.revision-tool-x86"] = l => l.Existe(@"%ProgramFiles(x86)%\Revision Tool"),
            ["sophia-detect.atlas-modules"] = l => l.Existe(@"%SystemRoot%\AtlasModules"),
            ["sophia-detect.boosterx"] = l => l.Existe(@"%ProgramFiles%\GameModeX\GameModeX.exe"),
            ["sophia-detect.winclean"] = l => l.Existe(@"%ProgramFiles%\WinClean Plus Apps"),
            ["sophia-detect.pcnp"] = l => l.Clave("HKCU", @"Software\PCNP"),
            ["sophia-detect.tron"] = l => l.Existe(@"%SystemDrive%\logs\tron"),
            ["sophia-detect.crystalcry"] = l => l.Clave("HKLM", @"SOFTWARE\CrystalCry"),
            ["sophia-detect.defendnot"] = l => l.Existe(@"%SystemRoot%\System32\Tasks\defendnot"),
            ["sophia-detect.removewindowsai"] = l => l.Existe(@"%SystemRoot%\System32\CatRoot\*\ZoicwareRemoveWindowsAI*"),
            ["sophia-detect.autosettingsps"] =
                ValorEnClave("HKLM", @"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths", "*AutoSettingsPS*"),
            ["sophia-detect.moderntweaker"] =
                ValorEnClave("HKCU", @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", "*ModernTweaker*"),

            // -------------------- Detección no trivial --------------------
            ["sophia-check.feature-experience-pack-missing"] = l =>
                !l.Sistema.Componentes.LeerAppx("MicrosoftWindows.Client.CBS").Any(a => a.Instalado),
            ["sophia-check.defender-files-missing"] = l =>
                new[] { "smartscreen.exe", "SecurityHealthSystray.exe", "CompatTelRunner.exe" }
                    .Any(f => !l.Existe(Sys32 + f)),
            ["sophia-check.defender-stack-broken"] = l =>
                new[] { "WinDefend", "SecurityHealthService", "wscsvc", "WdFilter" }.Any(s => l.Sistema.Servicios.Leer(s) == null)
                    ? true
                    : (l.Salud.Defender() is { Ok: var ok, Otros: var otros } && (!ok || otros == null)),
            ["sophia-check.hosts-entries"] = HostsAlguna(x => x.Trim().Length > 0 && !x.Trim().StartsWith('#')),
            ["sophia-check.bitlocker-suspended"] = l =>
                l.Salud.BitLocker() is { Ok: true, Proteccion: "Off", Cifrado: 100 },
            ["sophia-check.sysmain-stopped"] = l => l.Sistema.Servicios.Leer("SysMain")?.Estado == "Stopped",
            ["sophia-check.pagefile-not-managed"] = l => !l.Salud.Paginacion().Automatica,
            ["atlas.folder.atlasmodules"] = Ruta(@"%SystemRoot%\AtlasModules"),
            ["atlas.folder.atlasdesktop"] = Ruta(@"%SystemRoot%\AtlasDesktop"),
            ["atlas.reg.atlasos-services"] = ClaveHklm(@"SOFTWARE\AtlasOS"),
            ["atlas.oem.manufacturer"] = l => LectorFirmas.Es(l.Texto("HKLM", Oem, "Manufacturer"), "Atlas Team"),
            ["atlas.reg.registeredorganization"] = l =>
                LectorFirmas.Como(l.Texto("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "RegisteredOrganization"), "Atlas Playbook*"),
            ["atlas.cbs.notelemetry"] = PaqueteCbs("Z-Atlas-*"),
            ["atlas.cbs.nodefender"] = PaqueteCbs("Z-Atlas-NoDefender*"),
            ["atlas.file.winservices-backup"] = Ruta(@"%SystemRoot%\AtlasModules\Other\winServices.reg"),
            ["atlas.services.default-disabled"] = ServicioConStart4(
                "OneSyncSvc", "TrkWks", "PcaSvc", "DiagTrack", "diagnosticshub.standardcollector.service",
                "WerSvc", "wercplsupport", "UCPD", "GpuEnergyDrv", "NetBT", "Telemetry"),
            ["atlas.reg.svchost-split-disable"] = l =>
                l.Subclaves("HKLM", @"SYSTEM\CurrentControlSet\Services")
                    .Count(s => l.Inicio(s) is not null && l.Num("HKLM", @"SYSTEM\CurrentControlSet\Services\" + s, "SvcHostSplitDisable") == 1) > 20,
            ["atlas.reg.smart-app-control-off"] = Hklm(@"SYSTEM\CurrentControlSet\Control\CI\Policy", "VerifiedAndReputablePolicyState", 0),
            ["atlas.task.ucpd-velocity"] = l => l.Sistema.Tareas.Leer(@"\Microsoft\Windows\AppxDeploymentClient\", "UCPD velocity") is { Habilitada: false },
            ["atlas.policy.auoptions-notify"] = Hklm(WuPol + @"\AU", "AUOptions", 2),
            ["atlas.w32time.pool-ntp"] = l => LectorFirmas.Coincide(l.Texto("HKLM", @"SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "NtpServer"), @"pool\.ntp\.org"),
            ["atlas.policy.noconnecteduser"] = Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "NoConnectedUser", 1),
            ["atlas.run.securityhealth-removed"] = l => !l.Valor("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "SecurityHealth"),
            ["atlas.policy.feature-updates-pinned"] = Hklm(WuPol, "TargetReleaseVersion", 1),
            ["revi.folder.revision-tool"] = Ruta(@"%ProgramFiles%\Revision Tool"),
            ["revi.oem.manufacturer"] = l =>
                LectorFirmas.Es(l.Texto("HKLM", Oem, "Manufacturer"), "Revision") ||
                LectorFirmas.Es(l.Texto("HKLM", Oem, "SupportProvider"), "Revision Support"),
            ["revi.hosts.ms-telemetry"] = HostsAlguna(x => LectorFirmas.Coincide(x, @"^0\.0\.0\.0\s+browser\.pipe\.aria\.microsoft\.com")),
            ["revi.services.default-disabled"] = ServicioConStart4("dam", "tcpipreg", "Wecsvc", "WdiServiceHost", "WdiSystemHost", "wisvc"),
            ["revi.defender.disabled-by-default"] = l => Defender(l, d => !(d.Servicio ?? false) || !(d.TiempoReal ?? false)),
            ["privacysexy.hosts.marker"] = HostsAlguna(x => x.Contains("# managed by privacy.sexy", StringComparison.OrdinalIgnoreCase)),
            ["privacysexy.state-files"] = Ruta(@"%APPDATA%\privacy.sexy\state"),
            ["privacysexy.softdelete.compattelrunner"] = Ruta(Sys32 + "CompatTelRunner.exe.OLD"),
            ["privacysexy.ifeo.taskkill"] = l =>
                l.Subclaves("HKLM", Ifeo)
                    .Any(n => LectorFirmas.Como(l.Texto("HKLM", Ifeo + @"\" + n, "Debugger"), "*taskkill.exe*")),
            ["privacysexy.disallowrun"] = ClaveHkcu(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun"),
            ["privacysexy.appx-endoflife"] = l => l.Subclaves("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\EndOfLife").Count > 0,
            ["sophia.tasks-folder"] = l => l.Salud.HayTareasEnCarpeta(@"\Sophia\"),
            ["sophia.hkcr-protocols"] = l => new[] { @"AppUserModelId\Sophia", @"WindowsCleanup" }
                .Any(k => l.Clave("HKLM", @"SOFTWARE\Classes\" + k) || l.Clave("HKCU", @"Software\Classes\" + k)),
            ["sophia.volumecaches-stateflags1337"] = l =>
                l.Subclaves("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches").Any(n => l.Valor("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\" + n, "StateFlags1337")),
            ["tiny11.labconfig-bypass"] = ClaveHklm(@"SYSTEM\Setup\LabConfig"),
            ["tiny11.bypassnro"] = Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE", "BypassNRO", 1),
            ["tiny11.reserved-storage-off"] = Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\ReserveManager", "ShippedWithReserves", 0),
            ["tiny11.prevent-device-encryption"] = Hklm(@"SYSTEM\CurrentControlSet\Control\BitLocker", "PreventDeviceEncryption", 1),
            ["tiny11core.winre-empty"] = l => l.Salud.TamanoArchivo(l.Sistema.Equipo.ExpandirVariables(@"%SystemRoot%\System32\Recovery\winre.wim")) == 0
                || l.Salud.WinreDeshabilitado() == true,
            ["wsb.firewall-rules"] = l => l.Salud.ReglasFirewall()?
                .Any(r => LectorFirmas.Como(r.Nombre, "windowsSpyBlocker*")),
            ["optimizer.programdata"] = Ruta(@"%ProgramData%\Optimizer"),

            // ------------------------ Genérico Set-Policy / mitigaciones --
            ["generic.defender.policy-disableantispyware"] = l =>
                l.Num("HKLM", DefPol, "DisableAntiSpyware") == 1 || l.Num("HKLM", DefPol, "DisableAntiVirus") == 1,
            ["generic.defender.policy-realtime-off"] = l =>
                new[] { "DisableRealtimeMonitoring", "DisableBehaviorMonitoring", "DisableIOAVProtection", "DisableOnAccessProtection" }
                    .Any(n => (l.Num("HKLM", DefPol + @"\Real-Time Protection", n) ?? 0) != 0),
            ["generic.defender.policy-cloud-off"] = l =>
                l.Num("HKLM", DefPol + @"\Spynet", "SpynetReporting") == 0 ||
                l.Num("HKLM", DefPol + @"\Spynet", "SubmitSamplesConsent") == 2 ||
                l.Num("HKLM", DefPol + @"\Spynet", "DisableBlockAtFirstSeen") == 1,
            ["generic.defender.services-disabled"] = l =>
                new[] { "WinDefend", "WdNisSvc", "WdFilter", "WdBoot", "WdNisDrv", "SecurityHealthService", "wscsvc" }
                    .Any(s => !l.ExisteServicio(s) || l.Inicio(s) == 4),
            // Un estado sin muestrear se lee como apagado.
            ["generic.defender.tamper-off"] = l => Defender(l, d => !(d.Tamper ?? false)),
            ["generic.smartscreen.off"] = l =>
                l.Num("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen") == 0 ||
                LectorFirmas.Es(l.Texto("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled"), "Off") ||
                l.Num("HKCU", @"Software\Microsoft\Windows\CurrentVersion\AppHost", "EnableWebContentEvaluation") == 0,
            ["generic.motw.off"] = Hkcu(@"Software\Microsoft\Windows\CurrentVersion\Policies\Attachments", "SaveZoneInformation", 1),
            ["generic.uac.off"] = l =>
                l.Num("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") == 0 ||
                l.Num("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin") == 0,
            ["generic.mitigations.spectre-off"] = l =>
                l.Num("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverride") == 3 &&
                l.Num("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "FeatureSettingsOverrideMask") == 3,
            // Presencia del valor.
            ["generic.mitigations.kernel-mitigationoptions"] = l =>
                l.Valor("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "MitigationOptions"),
            ["generic.vbs-hvci.off"] = l =>
                l.Num("HKLM", @"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity") == 0 ||
                l.Num("HKLM", @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled") == 0,
            ["generic.wu.services-disabled"] = ServicioConStart4("wuauserv", "UsoSvc", "WaaSMedicSvc", "BITS", "TrustedInstaller"),
            ["generic.wu.policies-blocking"] = l =>
                l.Num("HKLM", WuPol + @"\AU", "NoAutoUpdate") == 1 ||
                l.Num("HKLM", WuPol, "DisableWindowsUpdateAccess") == 1 ||
                l.Num("HKLM", WuPol, "SetDisableUXWUAccess") == 1 ||
                l.Num("HKLM", WuPol, "DoNotConnectToWindowsUpdateInternetLocations") == 1 ||
                (l.Num("HKLM", WuPol + @"\AU", "UseWUServer") == 1 &&
                 LectorFirmas.Coincide(l.Texto("HKLM", WuPol, "WUServer"), @"127\.0\.0\.1|localhost|0\.0\.0\.0")),
            ["generic.wu.trustedinstaller-imagepath"] = l =>
                !LectorFirmas.Coincide(l.Texto("HKLM", @"SYSTEM\CurrentControlSet\Services\TrustedInstaller", "ImagePath"), @"servicing\\TrustedInstaller\.exe"),
            ["generic.rootcert.autoupdate-off"] = Hklm(@"SOFTWARE\Policies\Microsoft\SystemCertificates\AuthRoot", "DisableRootAutoUpdate", 1),
            ["generic.basic.46-services"] = ServicioConStart4("sppsvc", "LicenseManager", "wlidsvc", "W32Time"),
            ["generic.hosts.microsoft-domains"] = HostsAlguna(x => !LectorFirmas.Coincide(x, @"^\s*#") && LectorFirmas.Coincide(x, @"(microsoft|msn|bing|live|windows|msedge|skype|office|xbox)\.(com|net)")),
            ["generic.firewall.mass-block"] = l =>
                l.Salud.ReglasFirewall() is { } reglas && reglas.Count(r => r.Salida && r.Bloquea && string.IsNullOrEmpty(r.Grupo)) > 50,
            ["generic.ifeo.system-binaries"] = l =>
                new[] { "CompatTelRunner.exe", "DeviceCensus.exe", "UsoClient.exe", "MoUsoCoreWorker.exe", "WaaSMedicAgent.exe",
                        "upfc.exe", "MpCmdRun.exe", "MsMpEng.exe", "smartscreen.exe", "SecurityHealthSystray.exe", "MicrosoftEdgeUpdate.exe" }
                    .Any(e => l.Valor("HKLM", Ifeo + @"\" + e, "Debugger")),
            ["generic.pagefile.off"] = l => l.Salud.Paginacion() is { Automatica: { } a, Configuradas: { } c } ? !a && c == 0 : null,
            ["generic.svchost.split-threshold"] = l => l.Num("HKLM", @"SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB") is {} a && a != 0x380000,
            ["generic.services.manual-heuristic"] = l => l.ContarInicio(["Dnscache", "CryptSvc", "Winmgmt", "Schedule", "EventLog", "BFE", "MpsSvc", "Dhcp", "LanmanWorkstation", "AudioEndpointBuilder", "Audiosrv", "Power", "ProfSvc", "SENS", "Themes", "UserManager", "Wcmsvc", "nsi", "RpcSs", "DcomLaunch"], 3) >= 3,
            ["generic.cbs.non-microsoft-packages"] = PaqueteCbs("Z-*"),
            ["generic.ntlite.components-removed"] = l => l.Salud.CaracteristicasSinArchivos()?.Any(x => !LectorFirmas.Es(x, "NetFx3")),
            ["generic.ucpd.disabled"] = Hklm(@"SYSTEM\CurrentControlSet\Services\UCPD", "Start", 4)
        };
}
