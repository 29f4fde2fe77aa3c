/*
 * Gathers what Windows starts at logon and how long boots take: Run-key values, the per-user and
 * all-users Startup folders and their files, shortcut targets, file publishers, the folders
 * searched for executables, and boot-duration events. Machine-wide registry reads use the 64-bit
 * view. User reads go under the SID the session's Registro holds when one is set, otherwise under
 * the current user's hive. Most reads treat a missing key, folder, tool or readable value as an
 * empty result and log details at most. Callers can therefore combine the pieces without guarding
 * each one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Sistema;
using Microsoft.Win32;

namespace Bisturi.Windows.Herramientas;

public sealed class ArranqueWindows(Sesiones contexto) : IArranqueSistema
{
    private Sesiones _contexto = contexto;

    private Bitacora Log => _contexto.Log;

    /// <summary>
    /// Opens a key read-only. "HKLM" uses the 64-bit view so a 32-bit process still sees the native
    /// keys. Any other hive string counts as the user's: HKEY_USERS\&lt;sid&gt;\ruta when a SID is
    /// known, else HKCU. It returns null when the key is absent.
    /// </summary>
    private RegistryKey? Abrir(string hive, string ruta)
    {
        if (hive == "HKLM")
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(ruta);
        if (_contexto.Registro.SidUsuario is string sid)
            return Microsoft.Win32.Registry.Users.OpenSubKey($"{sid}\\{ruta}");
        return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ruta);
    }

    /// <summary>
    /// Collects name/command pairs from the key's string values, in the order the registry lists
    /// them. An absent key gives an empty list.
    /// </summary>
    public IReadOnlyList<ValorRun> LeerRun(string hive, string ruta)
    {
        var resultado = new List<ValorRun>();
        using var clave = Abrir(hive, ruta);
        if (clave == null) return resultado;

        foreach (string nombre in clave.GetValueNames())
        {
            // Skips the unnamed default value.
            if (nombre.Length == 0) continue;
            RegistryValueKind tipo = clave.GetValueKind(nombre);
            // Only REG_SZ and REG_EXPAND_SZ are kept; DWORD, binary and multi-string values are
            // dropped.
            if (tipo == RegistryValueKind.String || tipo == RegistryValueKind.ExpandString)
            {
                // Leaves %VARIABLES% unexpanded, so the text is reported exactly as stored.
                object? dato = clave.GetValue(nombre, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                resultado.Add(new ValorRun(nombre, dato?.ToString() ?? ""));
            }
        }

        return resultado;
    }

    /// <summary>
    /// Prefers the paths Explorer records under Shell Folders and falls back to the standard
    /// locations. Either result can still be null if neither source yields a path.
    /// </summary>
    public CarpetasInicio CarpetasInicio()
    {
        string? usuario = null, todos = null;
        // Each registry read has its own try, so a failure on the user side still lets the
        // all-users path be read; only OutOfMemoryException propagates.
        try
        {
            LecturaRegistro relectura = _contexto.Registro.Leer("HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "Startup");
            if (relectura.ExisteValor)
                usuario = Valores.ATexto(relectura.Valor);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Detalle("No se pudo leer la carpeta Inicio del usuario (se usa la de siempre): " + e.Message);
        }

        try
        {
            LecturaRegistro relectura = _contexto.Registro.Leer("HKLM", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "Common Startup");
            if (relectura.ExisteValor)
                todos = Valores.ATexto(relectura.Valor);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Detalle("No se pudo leer la carpeta Inicio de todos (se usa la de siempre): " + e.Message);
        }

        string? appData = Environment.GetEnvironmentVariable("APPDATA");
        string? programData = Environment.GetEnvironmentVariable("ProgramData");
        // The fallback is used only when the registry gave nothing. For example,
        // APPDATA=C:\Users\a\AppData\Roaming becomes
        // C:\Users\a\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup.
        if (string.IsNullOrEmpty(usuario) && !string.IsNullOrEmpty(appData))
            usuario = Path.Combine(appData, "Microsoft\\Windows\\Start Menu\\Programs\\Startup");
        if (string.IsNullOrEmpty(todos) && !string.IsNullOrEmpty(programData))
            todos = Path.Combine(programData, "Microsoft\\Windows\\Start Menu\\Programs\\StartUp");

        return new CarpetasInicio(usuario, todos);
    }

    /// <summary>
    /// Lists only the files directly in the folder, not subfolders, and skips desktop.ini in any
    /// letter case. A blank, missing or unreadable folder yields an empty list.
    /// </summary>
    public IReadOnlyList<ArchivoInicio> ArchivosInicio(string carpeta)
    {
        if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta))
            return Array.Empty<ArchivoInicio>();

        try
        {
            var resultado = new List<ArchivoInicio>();
            // Materialised inside the try because EnumerateFiles is lazy: IO errors raised during
            // enumeration would otherwise surface in the caller, outside this catch.
            resultado.AddRange(Directory.EnumerateFiles(carpeta)
                .Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                .Select(f => new ArchivoInicio(Path.GetFileName(f), f)));
            return resultado;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Detalle($"No se pudo leer la carpeta Inicio {carpeta}: " + e.Message);
            return Array.Empty<ArchivoInicio>();
        }
    }

    /// <summary>
    /// Reads a .lnk target through the WScript.Shell COM object using late binding. It returns null
    /// when that ProgID is not registered, the target is blank, or COM or the runtime binder
    /// throws.
    /// </summary>
    public string? DestinoAcceso(string rutaLnk)
    {
        dynamic? shell = null, acceso = null;
        try
        {
            Type? tipo = Type.GetTypeFromProgID("WScript.Shell");
            if (tipo == null) return null;
            shell = Activator.CreateInstance(tipo)!;
            acceso = shell.CreateShortcut(rutaLnk);
            string? destino = acceso.TargetPath;
            return string.IsNullOrWhiteSpace(destino) ? null : destino;
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return null;
        }
        finally
        {
            // Releases both COM objects here, shortcut first, so they are not kept alive until the
            // garbage collector runs.
            if (acceso != null && Marshal.IsComObject(acceso))
                Marshal.FinalReleaseComObject(acceso);
            if (shell != null && Marshal.IsComObject(shell))
                Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Returns the CompanyName from the file's version resource, trimmed. It is empty when the file
    /// is missing, has no company name, or cannot be read.
    /// </summary>
    public string EditorArchivo(string ruta)
    {
        if (!File.Exists(ruta)) return "";
        try
        {
            return (FileVersionInfo.GetVersionInfo(ruta).CompanyName ?? "").Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    public bool ExisteArchivo(string ruta) => File.Exists(ruta);

    /// <summary>
    /// Adds System32 and the Windows folder first, then every PATH entry in order with spaces and
    /// quotes stripped; duplicates are kept. For example, SystemRoot=C:\Windows\ gives
    /// C:\Windows\System32, then C:\Windows\ unchanged.
    /// </summary>
    public IReadOnlyList<string> CarpetasDeEjecutables()
    {
        var resultado = new List<string>();
        string? systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        if (!string.IsNullOrEmpty(systemRoot))
        {
            resultado.Add(systemRoot.TrimEnd('\\') + "\\System32");
            resultado.Add(systemRoot);
        }

        foreach (string segmento in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string carpeta = segmento.Trim().Trim('"');
            if (carpeta.Length > 0)
                resultado.Add(carpeta);
        }

        return resultado;
    }

    /// <summary>
    /// The event-log XML namespace; every element lookup below must be qualified with it or nothing
    /// matches.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>
    /// Asks wevtutil for up to maximo events with ID 100 from the Diagnostics-Performance log,
    /// newest first, as XML. A non-zero exit or empty output gives an empty list.
    /// </summary>
    public IReadOnlyList<EventoArranque> EventosArranque(int maximo)
    {
        string wevtutil = Path.Combine(Environment.SystemDirectory, "wevtutil.exe");
        ResultadoProceso resultado = _contexto.Procesos.Ejecutar(wevtutil,
            new[] { "qe", "Microsoft-Windows-Diagnostics-Performance/Operational", "/q:*[System[(EventID=100)]]", "/c:" + maximo.ToString(CultureInfo.InvariantCulture), "/rd:true", "/f:xml" },
            60, false, 5000);

        if (resultado.ExitCode != 0 || string.IsNullOrWhiteSpace(resultado.Salida))
            return Array.Empty<EventoArranque>();

        var eventos = new List<EventoArranque>();
        try
        {
            // wevtutil prints a run of <Event> elements with no single root, so they are wrapped
            // in one to form a parseable document.
            XDocument documento = XDocument.Parse("<Eventos>" + resultado.Salida + "</Eventos>");
            foreach (XElement evento in documento.Root!.Elements(Ns + "Event"))
            {
                try
                {
                    XElement? dato = evento.Element(Ns + "EventData")
                        ?.Elements(Ns + "Data")
                        .FirstOrDefault(d => (string?)d.Attribute("Name") == "BootTime");
                    string? cuando = (string?)evento.Element(Ns + "System")?.Element(Ns + "TimeCreated")?.Attribute("SystemTime");
                    // Events lacking BootTime or TimeCreated are skipped without logging.
                    if (dato == null || cuando == null)
                        continue;

                    // BootTime is parsed with the invariant culture, and SystemTime is read as UTC
                    // and then converted to local time. A malformed value drops only that event.
                    eventos.Add(new EventoArranque(
                        double.Parse(dato.Value, CultureInfo.InvariantCulture),
                        DateTime.Parse(cuando, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToLocalTime()));
                }
                catch (Exception e) when (e is FormatException or OverflowException)
                {
                    Log.Detalle("Un evento de arranque no se pudo leer: " + e.Message);
                }
            }
        }
        catch (XmlException e)
        {
            // Parsing covers the whole output at once, so malformed XML yields an empty list.
            Log.Detalle("El registro de eventos del arranque no se pudo leer: " + e.Message);
        }

        return eventos;
    }
}
