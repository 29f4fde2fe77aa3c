/*
 * Applies local Group Policy changes for the Machine or User scope through the session's
 * IDirectivas store. EscribirArchivo is the central path: it refuses to run while the policy
 * editor is open, backs up the current Registry.pol and gpt.ini once per run, chooses to write,
 * delete or skip the file, bumps gpt.ini and marks the scope pending. GpUpdatePendiente later runs
 * gpupdate for each pending scope. ViaLgpo is a second route that imports text through LGPO.exe
 * and also marks the scope pending. The pending flags live on the session's run or, when there is
 * no run, in a per-session table.
 */
#pragma warning disable CS8618, CS0067, CA1416
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Directivas;

public sealed partial class DirectivasLocales
{
    private Sesion _sesion;
    /// <summary>
    /// Holds the last editor check, and _gpeditCuando holds its TickCount64 stamp; GpeditAbierto
    /// reuses the result for 15 seconds.
    /// </summary>
    private bool? _gpeditAbierto;
    private long _gpeditCuando;
    /// <summary>
    /// Pending flags for sessions without a run; the weak table lets an entry disappear along with
    /// its session.
    /// </summary>
    private static readonly ConditionalWeakTable<Sesion, Dictionary<string, bool>> SinCorrida =
        new ConditionalWeakTable<Sesion, Dictionary<string, bool>>();
    /// <summary>
    /// Maps the registry type names used elsewhere to the type prefixes written in LGPO text;
    /// TextoLgpo rejects any other type.
    /// </summary>
    private static readonly Dictionary<string, string> TiposLgpo = new Dictionary<string, string>
    {
        ["DWord"] = "DWORD",
        ["QWord"] = "QWORD",
        ["String"] = "SZ",
        ["ExpandString"] = "EXSZ",
        ["MultiString"] = "MULTISZ",
        ["Binary"] = "BINARY",
    };

    public DirectivasLocales(Sesion sesion)
    {
        _sesion = sesion;
    }

    private IDirectivas Archivos => _sesion.Sistema.Directivas;

    public static Dictionary<string, bool> Pendientes(Sesion s)
    {
        // Prefers the run's own dictionary. Otherwise it creates, once per session, a dictionary
        // with both scopes false, so later writes through the returned reference persist.
        return s.Corrida?.GpUpdatePendiente ?? SinCorrida.GetValue(s, _ => new Dictionary<string, bool>
        {
            ["Machine"] = false, ["User"] = false
        });
    }

    private static string System32(string exe)
    {
        // Falls back to C:\Windows when SystemRoot is unset.
        return Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows", "System32", exe);
    }

    private static void ExigirAmbito(string ambito)
    {
        if (!(ambito == "Machine" || ambito == "User"))
        {
            throw new ArgumentException("Ámbito inválido: " + ambito);
        }
    }

    public byte[]? LeerArchivo(string ambito)
    {
        ExigirAmbito(ambito);
        return Archivos.LeerPol(ambito);
    }

    public bool GpeditAbierto()
    {
        if (_gpeditAbierto is bool enCache)
        {
            // Example: cached at tick 100000 and asked at 110000 gives 10000 < 15000, so the
            // cached answer is reused; at 116000 the store is asked again.
            if (Environment.TickCount64 - _gpeditCuando < 15000L)
            {
                return enCache;
            }
        }
        bool abierto = Archivos.GpeditAbierto();
        _gpeditAbierto = abierto;
        _gpeditCuando = Environment.TickCount64;
        return abierto;
    }

    /// <summary>
    /// Chooses the file action using a marker in the state folder that records this tool created
    /// Registry.pol. With entries, the answer is always escribir, and the marker is stamped with
    /// the current time when neither the file nor a marker exists yet. Without entries, an existing
    /// marker is consumed: an existing file is deleted (borrar) and a missing one is left alone
    /// (nada). With no marker, an existing file is rewritten header-only (escribir) and a missing
    /// one stays missing (nada).
    /// </summary>
    private string Resolver(string ambito, bool existeAhora, bool sinEntradas)
    {
        string rutaMarcador = Path.Combine(_sesion.Rutas.Estado, "Registry." + ambito + ".pol.creado-por-bisturi");
        if (sinEntradas)
        {
            if (File.Exists(rutaMarcador))
            {
                File.Delete(rutaMarcador);
                if (!existeAhora)
                {
                    return "nada";
                }
                return "borrar";
            }
            if (!existeAhora)
            {
                return "nada";
            }
            return "escribir";
        }
        if (!existeAhora && !File.Exists(rutaMarcador))
        {
            Directory.CreateDirectory(_sesion.Rutas.Estado);
            File.WriteAllText(rutaMarcador, Reloj.Ahora(), new System.Text.UTF8Encoding(false));
        }
        return "escribir";
    }

    public void EscribirArchivo(string ambito, byte[] bytes)
    {
        ExigirAmbito(ambito);
        if (GpeditAbierto())
        {
            throw new System.InvalidOperationException("El Editor de directivas de grupo (gpedit) está abierto: al cerrarse pisaría Registry.pol. Cerralo y volvé a aplicar.");
        }
        CorridaActual? corrida = _sesion.Corrida;
        string? dirRespaldo = corrida?.DirRespaldo;
        // Backs up each scope at most once per run, because PolRespaldados.Add returns false on
        // repeats. When CopiarPol finds no file, an empty .no-existia marker records that there
        // was nothing to restore.
        if (corrida != null && dirRespaldo != null && corrida.PolRespaldados.Add(ambito) && !Archivos.CopiarPol(ambito, Path.Combine(dirRespaldo, "Registry." + ambito + ".pol")))
        {
            File.WriteAllText(Path.Combine(dirRespaldo, "Registry." + ambito + ".pol.no-existia"), "", new System.Text.UTF8Encoding(false));
        }
        // Eight bytes is the PReg header alone, so null or at most 8 bytes means there are no
        // entries.
        bool sinEntradas = bytes == null || !(bytes.Length > 8);
        switch (Resolver(ambito, !(Archivos.LeerPol(ambito) == null), sinEntradas))
        {
            case "borrar":
                Archivos.BorrarPol(ambito);
                break;
            case "nada":
                break;
            default:
                // With no entries, writes just the header instead of the given bytes.
                Archivos.EscribirPol(ambito, sinEntradas ? PolPReg.Cabecera() : bytes);
                break;
        }
        string? gptIni = Archivos.LeerGptIni();
        // gpt.ini shares the once-per-run set under the key gpt and is backed up only if it
        // exists.
        if (corrida != null && dirRespaldo != null && gptIni != null && corrida.PolRespaldados.Add("gpt"))
        {
            Archivos.CopiarGptIni(Path.Combine(dirRespaldo, "gpt.ini"));
        }
        // gpt.ini is bumped even when the policy file was deleted or skipped; a missing gpt.ini
        // starts from empty text.
        Archivos.EscribirGptIni(PolPReg.ActualizarGptIni(gptIni ?? "", ambito));
        Pendientes(_sesion)[ambito] = true;
    }

    public bool GpUpdate(string ambito, bool esperar = false)
    {
        ExigirAmbito(ambito);
        string destino = ambito == "Machine" ? "computer" : "user";
        // Pending is cleared before gpupdate runs, so GpUpdatePendiente does not retry a failed
        // run.
        Pendientes(_sesion)[ambito] = false;
        string rutaGpupdate = System32("gpupdate.exe");
        try
        {
            if (esperar)
            {
                // Waiting mode forces the update with /wait:120 and counts only exit code 0 as
                // success.
                return _sesion.Sistema.Procesos.Ejecutar(rutaGpupdate, ["/target:" + destino, "/force", "/wait:120"], 180, false, 5000).ExitCode == 0;
            }
            // Non-waiting mode counts a timed-out result as success, as well as exit code 0.
            ResultadoProceso resultado = _sesion.Sistema.Procesos.Ejecutar(rutaGpupdate, ["/target:" + destino], 1, true, 5000);
            return resultado.TiempoAgotado || resultado.ExitCode == 0;
        }
        catch (Exception exc) when (exc is Win32Exception || exc is InvalidOperationException || exc is IOException)
        {
            // Only start failures of these three exception types become false; any other exception
            // propagates.
            _sesion.Log.Detalle("gpupdate no arrancó: " + exc.Message);
            return false;
        }
    }

    public void GpUpdatePendiente()
    {
        foreach (string ambito in new string[] { "Machine", "User" })
        {
            if (Pendientes(_sesion).GetValueOrDefault(ambito))
            {
                _sesion.Log.Info("Aplicando directiva local (" + ambito + ") con gpupdate...");
                if (GpUpdate(ambito))
                {
                    _sesion.Log.Ok("gpupdate " + ambito + " OK");
                }
                else
                {
                    _sesion.Log.Aviso("gpupdate " + ambito + " no terminó bien: los valores igual quedaron escritos en el registro");
                }
            }
        }
    }

    /// <summary>
    /// Builds one LGPO text record: a comment line, the Computer or User section, the key, the
    /// value name and TYPE:data, each ended by CRLF. MultiString items are joined by the literal
    /// two characters backslash-zero. A Binary string is stripped to hex digits, e.g. "0a 1B-ff"
    /// becomes "0a1Bff"; other Binary data is hex-encoded.
    /// </summary>
    public static string TextoLgpo(string ambito, string clave, string valor, string tipo, object? dato)
    {
        ExigirAmbito(ambito);
        if (!TiposLgpo.TryGetValue(tipo, out string? tipoLgpo))
        {
            throw new InvalidOperationException("LGPO: tipo " + tipo + " no soportado");
        }
        string datoTexto;
        switch (tipo)
        {
            case "MultiString":
                datoTexto = string.Join("\\0", Valores.ACadenas(dato));
                break;
            case "Binary":
                {
                    string? hex = dato as string;
                    datoTexto = ((hex != null) ? NoHex().Replace(hex, "") : Convert.ToHexString(Valores.ABytes(dato)));
                    break;
                }
            default:
                datoTexto = Valores.ATexto(dato);
                break;
        }
        string seccion = ambito == "Machine" ? "Computer" : "User";
        return $"; Bisturí\r\n{seccion}\r\n{clave}\r\n{valor}\r\n{tipoLgpo}:{datoTexto}\r\n";
    }

    public void ViaLgpo(string ambito, string clave, string valor, string tipo, object? dato)
    {
        string lgpoExe = Path.Combine(_sesion.Raiz, "tools", "LGPO", "LGPO.exe");
        if (!File.Exists(lgpoExe))
        {
            throw new InvalidOperationException("LGPO.exe no está en tools\\LGPO (opcional)");
        }
        string contenido = TextoLgpo(ambito, clave, valor, tipo, dato);
        string archivoTemp = Path.Combine(Path.GetTempPath(), "bisturi-lgpo-" + Guid.NewGuid().ToString("N") + ".txt");
        // Written as UTF-16LE with a byte order mark.
        File.WriteAllText(archivoTemp, contenido, new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
        try
        {
            ResultadoProceso resultadoProceso = _sesion.Sistema.Procesos.Ejecutar(lgpoExe, ["/t", archivoTemp, "/q"], 60, false, 5000);
            if (resultadoProceso.ExitCode != 0)
            {
                throw new InvalidOperationException($"LGPO.exe devolvió {resultadoProceso.ExitCode}");
            }
        }
        finally
        {
            // The temp file is deleted whether LGPO succeeds or throws; the pending flag below is
            // set only on success.
            File.Delete(archivoTemp);
        }
        Pendientes(_sesion)[ambito] = true;
    }

    [global::System.Text.RegularExpressions.GeneratedRegex("[^0-9A-Fa-f]")]
    private static partial global::System.Text.RegularExpressions.Regex NoHex();
}
