using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Bisturi.Nucleo.Sistema;
using Microsoft.Win32;

namespace Bisturi.Windows;

/// <summary>
/// Los servicios de Windows: el estado por el Administrador de control de servicios, el tipo de
/// inicio por tres vías (sc.exe, la API y el valor <c>Start</c> del registro).
/// </summary>
public sealed class ServiciosWindows(IProcesos procesos) : IServicios
{
    private const string RutaServicios = @"SYSTEM\CurrentControlSet\Services\";

    private static RegistryKey Hklm => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>Null si el servicio no existe.</summary>
    public EstadoServicioRaw Leer(string nombre)
    {
        string estado;
        try
        {
            using var sc = new ServiceController(nombre);
            estado = sc.Status.ToString();
        }
        // The SCM answers "not found" with InvalidOperationException: the service does not exist.
        catch (Exception e) when (e is InvalidOperationException or ArgumentException) { return null!; }
        using var k = Hklm.OpenSubKey(RutaServicios + nombre);
        int codigo = k?.GetValue("Start") is int c ? c : -1;
        bool diferido = codigo == 2 && k?.GetValue("DelayedAutostart") is int d && d == 1;
        int tipo = k?.GetValue("Type") is int t ? t : 0;
        bool triggers;
        using (var tk = k?.OpenSubKey("TriggerInfo")) triggers = tk is { SubKeyCount: > 0 };
        return new EstadoServicioRaw(nombre, diferido ? "AutomaticoDiferido" : InicioServicio.PorCodigo(codigo),
            codigo, diferido, estado, tipo, triggers);
    }

    public void InicioSc(string nombre, string inicio)
    {
        string modo = InicioServicio.ParaSc(inicio) ?? throw new ArgumentException("Inicio desconocido: " + inicio);
        var r = procesos.Ejecutar(Path.Combine(Environment.SystemDirectory, "sc.exe"), ["config", nombre, "start=", modo], 30);
        if (r.ExitCode != 0)
            throw new InvalidOperationException($"sc.exe devolvió {r.ExitCode}: {r.Salida.Trim()}");
    }

    public void InicioApi(string nombre, string inicio)
    {
        int codigo = InicioServicio.Codigo(inicio) ?? throw new ArgumentException("Inicio desconocido: " + inicio);
        IntPtr scm = OpenSCManager(null, null, ScConectar);
        if (scm == IntPtr.Zero) throw new Win32Exception();
        try
        {
            IntPtr svc = OpenService(scm, nombre, ServicioCambiarConfig);
            if (svc == IntPtr.Zero) throw new Win32Exception();
            try
            {
                if (!ChangeServiceConfig(svc, SinCambio, (uint)codigo, SinCambio, null, null, IntPtr.Zero, null, null, null, null))
                    throw new Win32Exception();
                // The delayed flag only means something for automatic start; any other start clears it.
                if (codigo == 2)
                {
                    var diferido = new InicioDiferido { Diferido = inicio == "AutomaticoDiferido" };
                    if (!ChangeServiceConfig2(svc, ConfigInicioDiferido, ref diferido)) throw new Win32Exception();
                }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    public void InicioRegistro(string nombre, string inicio)
    {
        int codigo = InicioServicio.Codigo(inicio) ?? throw new ArgumentException("Inicio desconocido: " + inicio);
        using var k = Hklm.OpenSubKey(RutaServicios + nombre, writable: true)
            ?? throw new InvalidOperationException("el servicio " + nombre + " no tiene clave en el registro");
        k.SetValue("Start", codigo, RegistryValueKind.DWord);
        if (codigo == 2) k.SetValue("DelayedAutostart", inicio == "AutomaticoDiferido" ? 1 : 0, RegistryValueKind.DWord);
    }

    public bool Detener(string nombre, int tiempoSeg = 20) => Llevar(nombre, ServiceControllerStatus.Stopped, tiempoSeg);

    public bool Iniciar(string nombre, int tiempoSeg = 20) => Llevar(nombre, ServiceControllerStatus.Running, tiempoSeg);

    /// <summary>Pide el estado y espera a que llegue; false si no se pudo o no llegó a tiempo.</summary>
    private static bool Llevar(string nombre, ServiceControllerStatus meta, int tiempoSeg)
    {
        try
        {
            using var sc = new ServiceController(nombre);
            if (sc.Status == meta) return true;
            if (meta == ServiceControllerStatus.Stopped) sc.Stop(); else sc.Start();
            sc.WaitForStatus(meta, TimeSpan.FromSeconds(tiempoSeg));
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException or Win32Exception)
        {
            return false;
        }
    }

    private const uint ScConectar = 0x0001;
    private const uint ServicioCambiarConfig = 0x0002;
    private const uint SinCambio = 0xFFFFFFFF;
    private const uint ConfigInicioDiferido = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct InicioDiferido { [MarshalAs(UnmanagedType.Bool)] public bool Diferido; }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? maquina, string? baseDatos, uint acceso);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr scm, string nombre, uint acceso);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig(IntPtr servicio, uint tipo, uint inicio, uint control, string? binario,
        string? grupo, IntPtr etiqueta, string? dependencias, string? cuenta, string? clave, string? visible);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig2(IntPtr servicio, uint nivel, ref InicioDiferido info);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr h);
}
