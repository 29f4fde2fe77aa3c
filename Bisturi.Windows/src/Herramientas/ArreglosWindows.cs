/*
 * Carries out repair actions: finding and killing same-session processes by name, starting
 * Explorer through runas.exe, reading and restarting physical network adapters, and deleting
 * registry trees. Adapter work uses the MSFT_NetAdapter WMI class in root\StandardCimv2.
 * PlacasFisicas and LeerPlaca both build each PlacaFisicaEstado through the same helper.
 * ReiniciarPlaca disables and then re-enables one adapter found by interface index. Registry
 * deletion picks the hive the same way the startup reader does.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Herramientas.Arreglos;
using Bisturi.Nucleo.Sistema;
using Microsoft.Win32;

namespace Bisturi.Windows.Herramientas;

public sealed class ArreglosWindows(Sesiones contexto) : IArreglosSistema
{
    private Sesiones _contexto = contexto;
    private Bitacora Log => _contexto.Log;

    /// <summary>
    /// Names are matched the way Process.GetProcessesByName takes them. Only processes in this
    /// process's own session are returned, so other users' copies are left out. A name given twice
    /// lists its processes twice.
    /// </summary>
    public IReadOnlyList<int> IdsProcesosSesion(IReadOnlyList<string> nombres)
    {
        int propia;
        using (Process actual = Process.GetCurrentProcess())
            propia = actual.SessionId;

        var resultado = new List<int>();
        foreach (string nombre in nombres)
        {
            foreach (Process proceso in Process.GetProcessesByName(nombre))
            {
                // Every Process handle is disposed, including those from other sessions.
                using (proceso)
                {
                    try
                    {
                        if (proceso.SessionId == propia)
                            resultado.Add(proceso.Id);
                    }
                    catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                    {
                        // El proceso terminó antes de que pudiera leer la sesión.
                    }
                }
            }
        }

        return resultado;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException if no process has that ID; Kill can also throw, for
    /// example when access is denied.
    /// </summary>
    public void CortarProceso(int id)
    {
        using Process proceso = Process.GetProcessById(id);
        proceso.Kill();
    }

    /// <summary>
    /// Launches Explorer through runas.exe with a /trustlevel switch and no console window. The
    /// started process is not waited on; its handle is only disposed.
    /// </summary>
    public void AbrirExploradorSinElevar()
    {
        string runas = Path.Combine(Environment.SystemDirectory, "runas.exe");
        string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        var arranque = new ProcessStartInfo(runas, new[] { "/trustlevel:0x20000", explorer })
        {
            UseShellExecute = false, CreateNoWindow = true
        };

        Process.Start(arranque)?.Dispose();
    }

    public IReadOnlyList<PlacaFisicaEstado> PlacasFisicas()
    {
        var resultado = new List<PlacaFisicaEstado>();
        // Solo las físicas: las de VPN, Hyper-V, WSL y demás virtuales quedan fuera.
        using var busqueda = new ManagementObjectSearcher(Ambito,
            "SELECT Name, InterfaceIndex, State, InterfaceOperationalStatus, MediaConnectState, HardwareInterface FROM MSFT_NetAdapter WHERE HardwareInterface = TRUE");
        using ManagementObjectCollection adaptadores = busqueda.Get();
        foreach (ManagementObject adaptador in adaptadores)
        {
            using (adaptador)
                resultado.Add(Placa(adaptador));
        }
        return resultado;
    }

    /// <summary>
    /// A missing Name becomes empty, and a null InterfaceIndex becomes 0 through Convert. The three
    /// status fields reach EstadoPlacaFisica.Calcular as nullable values.
    /// </summary>
    private static PlacaFisicaEstado Placa(ManagementObject a)
    {
        return new PlacaFisicaEstado(
            a["Name"]?.ToString() ?? "",
            Convert.ToInt32(a["InterfaceIndex"], CultureInfo.InvariantCulture),
            EstadoPlacaFisica.Calcular(Num(a, "State"), Num(a, "InterfaceOperationalStatus"), Num(a, "MediaConnectState")));
    }

    /// <summary>
    /// Returns null when WMI left the property unset, so Calcular can tell "missing" apart from 0.
    /// </summary>
    private static uint? Num(ManagementObject a, string nombre)
    {
        object? valor = a[nombre];
        return valor == null ? null : Convert.ToUInt32(valor, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Re-reads one adapter by interface index and returns null when none matches. Unlike
    /// PlacasFisicas, it does not filter on HardwareInterface.
    /// </summary>
    public PlacaFisicaEstado? LeerPlaca(int ifIndex)
    {
        string consulta = $"SELECT Name, InterfaceIndex, State, InterfaceOperationalStatus, MediaConnectState FROM MSFT_NetAdapter WHERE InterfaceIndex = {ifIndex}";
        using var busqueda = new ManagementObjectSearcher(Ambito, consulta);
        using ManagementObjectCollection adaptadores = busqueda.Get();
        foreach (ManagementObject adaptador in adaptadores)
        {
            // Returning inside the loop uses only the first match; the using statements still
            // dispose the object and the collection.
            using (adaptador)
                return Placa(adaptador);
        }
        return null;
    }

    /// <summary>
    /// Calls Disable and then Enable on the first adapter with that index. It throws
    /// InvalidOperationException when no adapter matches or either call returns non-zero. If Enable
    /// fails, the adapter stays disabled.
    /// </summary>
    public void ReiniciarPlaca(int ifIndex)
    {
        string consulta = $"SELECT * FROM MSFT_NetAdapter WHERE InterfaceIndex = {ifIndex}";
        using var busqueda = new ManagementObjectSearcher(Ambito, consulta);
        using ManagementObjectCollection adaptadores = busqueda.Get();
        foreach (ManagementObject adaptador in adaptadores)
        {
            using (adaptador)
            {
                Llamar(adaptador, "Disable");
                Llamar(adaptador, "Enable");
            }
            return;
        }
        throw new InvalidOperationException($"No se encontró la placa {ifIndex}.");
    }

    /// <summary>
    /// Invokes a WMI method with no arguments and treats a non-zero ReturnValue as failure. A
    /// missing ReturnValue counts as 0.
    /// </summary>
    private static void Llamar(ManagementObject a, string metodo)
    {
        using ManagementBaseObject? respuesta = a.InvokeMethod(metodo, null, null);
        object? valor = respuesta?["ReturnValue"];
        uint codigo = valor != null ? Convert.ToUInt32(valor, CultureInfo.InvariantCulture) : 0;
        if (codigo != 0)
            throw new InvalidOperationException($"{metodo} devolvió {codigo}");
    }

    private const string Ambito = @"\\.\root\StandardCimv2";

    /// <summary>
    /// Deletes the key and all its subkeys; the false argument means a missing key is not an error.
    /// HKLM uses the 64-bit view, and other hives use HKEY_USERS\&lt;sid&gt; when a SID is set,
    /// otherwise HKCU.
    /// </summary>
    public void BorrarArbolRegistro(string hive, string ruta)
    {
        if (hive == "HKLM")
        {
            using RegistryKey maquina = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            maquina.DeleteSubKeyTree(ruta, false);
        }
        else if (_contexto.Registro.SidUsuario is string sid)
        {
            Microsoft.Win32.Registry.Users.DeleteSubKeyTree($"{sid}\\{ruta}", false);
        }
        else
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ruta, false);
        }
    }
}
