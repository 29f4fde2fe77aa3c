using System.Globalization;
using System.Runtime.InteropServices;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Sistema;
using Microsoft.Win32;

namespace Bisturi.Windows;

/// <summary>
/// El registro de Windows por su API, con <c>reg.exe</c> como segunda vía. Hives: <c>HKLM</c> (vista
/// de 64 bits), <c>HKCU</c> (el del usuario de la sesión si hay <see cref="SidUsuario"/>) y
/// <c>DEFAULT</c>/<c>HKU_DEFAULT</c> (el perfil de los usuarios nuevos, montado aparte).
/// </summary>
public sealed class RegistroWindows(IProcesos procesos) : IRegistro
{
    /// <summary>Dónde queda montado el perfil Default bajo HKEY_USERS.</summary>
    public const string MontajeDefault = "Bisturi_Default";

    public string? SidUsuario { get; set; }

    public bool DefaultMontado
    {
        get { using var k = Registry.Users.OpenSubKey(MontajeDefault); return k != null; }
    }

    /// <summary>La raíz y el prefijo bajo ella para un hive del catálogo.</summary>
    private (RegistryKey Raiz, string Prefijo) Base(string hive) => hive.ToUpperInvariant() switch
    {
        "HKLM" => (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), ""),
        "HKCU" => SidUsuario is { } sid ? (Registry.Users, sid + "\\") : (Registry.CurrentUser, ""),
        "DEFAULT" or "HKU_DEFAULT" => (Registry.Users, MontajeDefault + "\\"),
        "HKCR" => (Registry.ClassesRoot, ""),
        "HKU" => (Registry.Users, ""),
        _ => throw new ArgumentException("Hive desconocido: " + hive),
    };

    /// <summary>La ruta completa como la escribe reg.exe.</summary>
    private string RutaRegExe(string hive, string ruta)
    {
        var (raiz, prefijo) = Base(hive);
        string nombreRaiz = raiz == Registry.Users ? "HKU" : raiz == Registry.CurrentUser ? "HKCU" : raiz == Registry.ClassesRoot ? "HKCR" : "HKLM";
        return nombreRaiz + "\\" + prefijo + ruta;
    }

    private RegistryKey? Abrir(string hive, string ruta, bool escribir = false)
    {
        var (raiz, prefijo) = Base(hive);
        return raiz.OpenSubKey(prefijo + ruta, escribir);
    }

    public LecturaRegistro Leer(string hive, string ruta, string nombre)
    {
        using var k = Abrir(hive, ruta);
        if (k == null) return new LecturaRegistro(false, false, null, null);
        // The value is read unexpanded, so an ExpandString keeps its %variables% as written.
        var v = k.GetValue(nombre, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (v == null) return new LecturaRegistro(true, false, null, null);
        var tipo = k.GetValueKind(nombre);
        // DWORD and QWORD come back signed; they are given as the unsigned number the registry holds.
        object valor = tipo switch
        {
            RegistryValueKind.DWord => unchecked((uint)(int)v),
            RegistryValueKind.QWord => unchecked((ulong)(long)v),
            _ => v,
        };
        return new LecturaRegistro(true, true, tipo.ToString(), valor);
    }

    public bool ExisteClave(string hive, string ruta)
    {
        using var k = Abrir(hive, ruta);
        return k != null;
    }

    public IReadOnlyList<string> Subclaves(string hive, string ruta)
    {
        using var k = Abrir(hive, ruta);
        return k?.GetSubKeyNames() ?? [];
    }

    public IReadOnlyList<string> ClavesFaltantes(string hive, string ruta)
    {
        // From the most general to the most specific: for A\B\C with only A present, A\B and A\B\C.
        var partes = ruta.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var faltan = new List<string>();
        for (int i = 1; i <= partes.Length; i++)
        {
            var sub = string.Join('\\', partes[..i]);
            if (faltan.Count > 0 || !ExisteClave(hive, sub)) faltan.Add(sub);
        }
        return faltan;
    }

    public IReadOnlyList<string> Escribir(string hive, string ruta, string nombre, string tipo, object? valor)
    {
        var faltantes = ClavesFaltantes(hive, ruta);
        var (raiz, prefijo) = Base(hive);
        using var k = raiz.CreateSubKey(prefijo + ruta, true)
            ?? throw new InvalidOperationException("No se pudo abrir " + hive + "\\" + ruta);
        var (dato, clase) = Convertir(tipo, valor);
        k.SetValue(nombre, dato, clase);
        return faltantes;
    }

    private static (object Dato, RegistryValueKind Clase) Convertir(string tipo, object? valor) => tipo switch
    {
        "DWord" => (unchecked((int)(Valores.AUInt32(valor) ?? throw new ArgumentException("DWord sin valor"))), RegistryValueKind.DWord),
        "QWord" => (unchecked((long)(Valores.AUInt64(valor) ?? throw new ArgumentException("QWord sin valor"))), RegistryValueKind.QWord),
        "String" => (Valores.ATexto(valor), RegistryValueKind.String),
        "ExpandString" => (Valores.ATexto(valor), RegistryValueKind.ExpandString),
        "MultiString" => (Valores.ACadenas(valor), RegistryValueKind.MultiString),
        "Binary" => (Valores.ABytes(valor), RegistryValueKind.Binary),
        _ => throw new ArgumentException("Tipo de valor desconocido: " + tipo),
    };

    public void Borrar(string hive, string ruta, string nombre)
    {
        using var k = Abrir(hive, ruta, escribir: true);
        k?.DeleteValue(nombre, throwOnMissingValue: false);
    }

    public bool BorrarClaveSiVacia(string hive, string ruta)
    {
        using (var k = Abrir(hive, ruta))
        {
            // A key that is already gone counts as removed, so the caller goes on to its parent.
            if (k == null) return true;
            if (k.SubKeyCount > 0 || k.ValueCount > 0) return false;
        }
        var (raiz, prefijo) = Base(hive);
        raiz.DeleteSubKey(prefijo + ruta, throwOnMissingSubKey: false);
        return true;
    }

    public void EscribirConRegExe(string hive, string ruta, string nombre, string tipo, object? valor)
    {
        string dato = tipo switch
        {
            "DWord" => (Valores.AUInt32(valor) ?? 0).ToString(CultureInfo.InvariantCulture),
            "QWord" => (Valores.AUInt64(valor) ?? 0).ToString(CultureInfo.InvariantCulture),
            "String" or "ExpandString" => Valores.ATexto(valor),
            // reg.exe separates the strings of a REG_MULTI_SZ with \0 unless told otherwise.
            "MultiString" => string.Join("\\0", Valores.ACadenas(valor)),
            "Binary" => Convert.ToHexString(Valores.ABytes(valor)),
            _ => throw new ArgumentException("Tipo de valor desconocido: " + tipo),
        };
        string clase = tipo switch
        {
            "DWord" => "REG_DWORD", "QWord" => "REG_QWORD", "String" => "REG_SZ",
            "ExpandString" => "REG_EXPAND_SZ", "MultiString" => "REG_MULTI_SZ", _ => "REG_BINARY",
        };
        RegExe(["add", RutaRegExe(hive, ruta), .. NombreRegExe(nombre), "/t", clase, "/d", dato, "/f", "/reg:64"]);
    }

    public void BorrarConRegExe(string hive, string ruta, string nombre)
    {
        // reg.exe fails on a value that is not there; a missing value is already the goal.
        if (!Leer(hive, ruta, nombre).ExisteValor) return;
        RegExe(["delete", RutaRegExe(hive, ruta), .. NombreRegExe(nombre), "/f", "/reg:64"]);
    }

    private static string[] NombreRegExe(string nombre) => nombre.Length == 0 ? ["/ve"] : ["/v", nombre];

    private ResultadoProceso RegExe(IReadOnlyList<string> argumentos, bool exigir = true)
    {
        var r = procesos.Ejecutar(Path.Combine(Environment.SystemDirectory, "reg.exe"), argumentos, 30);
        if (exigir && r.ExitCode != 0)
            throw new InvalidOperationException($"reg.exe devolvió {r.ExitCode}: {(r.Error + " " + r.Salida).Trim()}");
        return r;
    }

    public bool Exportar(string hive, string ruta, string destino)
    {
        if (!ExisteClave(hive, ruta)) return false;
        return RegExe(["export", RutaRegExe(hive, ruta), destino, "/y", "/reg:64"], exigir: false).ExitCode == 0;
    }

    public void MontarPerfilDefault()
    {
        if (DefaultMontado) return;
        // The Default profile folder comes from ProfileList, so a moved Users folder is followed.
        var l = Leer("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", "Default");
        string carpeta = l.ExisteValor
            ? Environment.ExpandEnvironmentVariables(Valores.ATexto(l.Valor))
            : Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users", "Default");
        RegExe(["load", "HKU\\" + MontajeDefault, Path.Combine(carpeta, "NTUSER.DAT")]);
    }

    public void DesmontarPerfilDefault()
    {
        if (!DefaultMontado) return;
        // Handles still open on the hive block the unload; the finalizers release the ones the
        // runtime holds, and a few retries cover handles closing late.
        ResultadoProceso r = null!;
        for (int i = 0; i < 5; i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            r = RegExe(["unload", "HKU\\" + MontajeDefault], exigir: false);
            if (r.ExitCode == 0) return;
            Thread.Sleep(500);
        }
        throw new InvalidOperationException($"No se pudo desmontar el perfil Default (reg.exe devolvió {r.ExitCode}).");
    }

    public long? UltimaEscritura(string hive, string ruta)
    {
        using var k = Abrir(hive, ruta);
        if (k == null) return null;
        return RegQueryInfoKey(k.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                   IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long fecha) == 0 ? fecha : null;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle clave, IntPtr clase, IntPtr largoClase,
        IntPtr reservado, IntPtr subclaves, IntPtr maxSubclave, IntPtr maxClase, IntPtr valores, IntPtr maxNombre,
        IntPtr maxDato, IntPtr seguridad, out long ultimaEscritura);
}
