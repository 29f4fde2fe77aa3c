// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// El registro: claves y valores dentro del archivo de estado.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

/// <summary>
/// El registro simulado. Los hives son HKLM, HKU, HKCU (la clave del usuario en HKU: la de
/// <see cref="SidUsuario"/> si se fijó, si no la del usuario del proceso) y DEFAULT (el perfil de
/// usuarios nuevos, sólo mientras está montado). Claves y nombres de valor no distinguen mayúsculas.
/// Los valores se leen como los da Windows: DWord int, QWord long, String y ExpandString string
/// (sin expandir), MultiString string[] y Binary byte[].
/// </summary>
public sealed class RegistroSimulado : IRegistro
{
    private static readonly string[] Tipos = ["DWord", "QWord", "String", "ExpandString", "MultiString", "Binary"];

    private readonly ArchivoEstado _archivo;

    internal RegistroSimulado(ArchivoEstado archivo) => _archivo = archivo;

    public string? SidUsuario { get; set; }

    /// <summary>El montaje dura lo que dura este objeto, como un hive cargado por este proceso.</summary>
    public bool DefaultMontado { get; private set; }

    // ─────────────────────────────────────────────── lecturas

    public LecturaRegistro Leer(string hive, string ruta, string nombre) => _archivo.Leer(e =>
    {
        var completa = Completa(e, hive, ruta);
        if (!Existe(e, completa)) return new LecturaRegistro(false, false, null, null);
        if (EsRaiz(completa) || !e.Registro[completa].Valores.TryGetValue(nombre ?? "", out var v))
            return new LecturaRegistro(true, false, null, null);
        return new LecturaRegistro(true, true, v.Tipo, AClr(v));
    });

    public bool ExisteClave(string hive, string ruta) => _archivo.Leer(e => Existe(e, Completa(e, hive, ruta)));

    public IReadOnlyList<string> Subclaves(string hive, string ruta) => _archivo.Leer(e =>
    {
        var prefijo = Completa(e, hive, ruta) + "\\";
        return (IReadOnlyList<string>)e.Registro.Keys
            .Where(k => k.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase) && k.IndexOf('\\', prefijo.Length) < 0)
            .Select(k => k[prefijo.Length..])
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
    });

    /// <summary>Las claves de la ruta que no existen, de la más general a la más específica.</summary>
    public IReadOnlyList<string> ClavesFaltantes(string hive, string ruta) => _archivo.Leer(e =>
    {
        var raiz = Raiz(e, hive);
        return (IReadOnlyList<string>)Prefijos(ruta).Where(p => !Existe(e, raiz + "\\" + p)).ToList();
    });

    public long? UltimaEscritura(string hive, string ruta) => _archivo.Leer(e =>
        e.Registro.TryGetValue(Completa(e, hive, ruta), out var c) && c.Escrita != 0 ? c.Escrita : (long?)null);

    // ─────────────────────────────────────────────── cambios

    /// <summary>Escribe el valor creando las claves que falten; devuelve las que creó, de la más general a la más específica.</summary>
    public IReadOnlyList<string> Escribir(string hive, string ruta, string nombre, string tipo, object? valor)
    {
        var dato = AJson(tipo, valor);
        return _archivo.Cambiar(e =>
        {
            var raiz = Raiz(e, hive);
            var completa = Completa(e, hive, ruta);
            ExigirCambio(e, completa);
            var creadas = new List<string>();
            foreach (var p in Prefijos(ruta))
                if (!Existe(e, raiz + "\\" + p))
                {
                    e.Registro[raiz + "\\" + p] = new ClaveRegistro { Escrita = Ahora() };
                    creadas.Add(p);
                }
            if (EsRaiz(completa)) throw new InvalidOperationException("El equipo simulado no guarda valores en la raíz de un hive.");
            var clave = e.Registro[completa];
            clave.Valores[nombre ?? ""] = new ValorRegistro { Tipo = tipo, Valor = dato };
            clave.Escrita = Ahora();
            return (IReadOnlyList<string>)creadas;
        });
    }

    /// <summary>Borra el valor; si no está (o no está la clave) no pasa nada.</summary>
    public void Borrar(string hive, string ruta, string nombre) => _archivo.Cambiar(e =>
    {
        var completa = Completa(e, hive, ruta);
        if (EsRaiz(completa) || !e.Registro.TryGetValue(completa, out var clave)) return;
        ExigirCambio(e, completa);
        if (clave.Valores.Remove(nombre ?? "")) clave.Escrita = Ahora();
    });

    /// <summary>Borra la clave sólo si no tiene valores ni subclaves. Una clave que ya no está cuenta como borrada.</summary>
    public bool BorrarClaveSiVacia(string hive, string ruta) => _archivo.Cambiar(e =>
    {
        var completa = Completa(e, hive, ruta);
        if (EsRaiz(completa)) return false;
        if (!e.Registro.TryGetValue(completa, out var clave)) return true;
        if (clave.Valores.Count > 0 || e.Registro.Keys.Any(k => k.StartsWith(completa + "\\", StringComparison.OrdinalIgnoreCase)))
            return false;
        ExigirCambio(e, completa);
        e.Registro.Remove(completa);
        return true;
    });

    /// <summary>Lo mismo que <see cref="Escribir"/>: aquí reg.exe no es otro camino.</summary>
    public void EscribirConRegExe(string hive, string ruta, string nombre, string tipo, object? valor) =>
        Escribir(hive, ruta, nombre, tipo, valor);

    public void BorrarConRegExe(string hive, string ruta, string nombre) => Borrar(hive, ruta, nombre);

    /// <summary>Escribe la clave y sus subclaves en un .reg de texto (UTF-16, como regedit). Falso si la clave no existe.</summary>
    public bool Exportar(string hive, string ruta, string destino)
    {
        var texto = _archivo.Leer(e =>
        {
            var completa = Completa(e, hive, ruta);
            if (!Existe(e, completa)) return null;
            var nombreVisible = NombreLargo(hive) + (ruta.Trim('\\').Length > 0 ? "\\" + ruta.Trim('\\') : "");
            var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            var claves = e.Registro.Keys
                .Where(k => k.Equals(completa, StringComparison.OrdinalIgnoreCase)
                         || k.StartsWith(completa + "\\", StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
            foreach (var k in claves)
            {
                sb.Append("\r\n[").Append(nombreVisible).Append(k[completa.Length..]).Append("]\r\n");
                foreach (var (nombre, v) in e.Registro[k].Valores)
                    sb.Append(nombre.Length == 0 ? "@" : Comillas(nombre)).Append('=').Append(DatoReg(v)).Append("\r\n");
            }
            return sb.ToString();
        });
        if (texto is null) return false;
        var carpeta = Path.GetDirectoryName(Path.GetFullPath(destino));
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
        File.WriteAllText(destino, texto, Encoding.Unicode);
        return true;
    }

    public void MontarPerfilDefault()
    {
        // Cargar un hive pide ser administrador.
        if (!_archivo.Leer(e => e.Equipo.Admin) && !EquipoSimulado.EsSistema)
            throw new UnauthorizedAccessException("Acceso denegado: montar el perfil Default pide ser administrador.");
        DefaultMontado = true;
    }

    public void DesmontarPerfilDefault() => DefaultMontado = false;

    // ─────────────────────────────────────────────── rutas

    /// <summary>La ruta completa del estado para un hive y una ruta relativa.</summary>
    private string Completa(Estado e, string hive, string ruta)
    {
        var raiz = Raiz(e, hive);
        var limpia = (ruta ?? "").Trim('\\');
        return limpia.Length == 0 ? raiz : raiz + "\\" + limpia;
    }

    private string Raiz(Estado e, string hive) => (hive ?? "").ToUpperInvariant() switch
    {
        "HKLM" or "HKEY_LOCAL_MACHINE" => "HKLM",
        "HKU" or "HKEY_USERS" => "HKU",
        "HKCU" or "HKEY_CURRENT_USER" => "HKU\\" + (SidUsuario ?? EquipoLocal.DelProceso(e).Sid),
        "DEFAULT" or "HKU_DEFAULT" => DefaultMontado ? "DEFAULT"
            : throw new InvalidOperationException("El perfil Default (usuarios nuevos) no está montado."),
        _ => throw new ArgumentException("Hive desconocido para el equipo simulado: " + hive),
    };

    private static string NombreLargo(string hive) => (hive ?? "").ToUpperInvariant() switch
    {
        "HKLM" or "HKEY_LOCAL_MACHINE" => "HKEY_LOCAL_MACHINE",
        "HKCU" or "HKEY_CURRENT_USER" => "HKEY_CURRENT_USER",
        "HKU" or "HKEY_USERS" => "HKEY_USERS",
        _ => "HKEY_USERS\\DEFAULT",
    };

    internal static bool EsRaiz(string completa) =>
        completa.Equals("HKLM", StringComparison.OrdinalIgnoreCase)
        || completa.Equals("HKU", StringComparison.OrdinalIgnoreCase)
        || completa.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase);

    internal static bool Existe(Estado e, string completa) => EsRaiz(completa) || e.Registro.ContainsKey(completa);

    /// <summary>Los padres de una ruta completa, sin la raíz: <c>HKLM\A\B\C</c> da <c>HKLM\A</c> y <c>HKLM\A\B</c>.</summary>
    internal static IEnumerable<string> Ancestros(string completa)
    {
        for (int i = completa.IndexOf('\\'), j; i >= 0 && (j = completa.IndexOf('\\', i + 1)) >= 0; i = j)
            yield return completa[..j];
    }

    /// <summary>Cada tramo de una ruta relativa: <c>A\B\C</c> da <c>A</c>, <c>A\B</c> y <c>A\B\C</c>.</summary>
    private static IEnumerable<string> Prefijos(string ruta)
    {
        var partes = (ruta ?? "").Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 1; i <= partes.Length; i++) yield return string.Join('\\', partes.Take(i));
    }

    /// <summary>
    /// Quien cambia una clave: un administrador para todo salvo su propio perfil; y una clave (o
    /// una de sus madres) marcada <c>soloSistema</c>, sólo SYSTEM.
    /// </summary>
    internal static void ExigirCambio(Estado e, string completa)
    {
        if (EquipoSimulado.EsSistema) return;
        var propio = "HKU\\" + EquipoLocal.DelProceso(e).Sid;
        bool esPropio = completa.Equals(propio, StringComparison.OrdinalIgnoreCase)
                        || completa.StartsWith(propio + "\\", StringComparison.OrdinalIgnoreCase);
        if (!esPropio && !e.Equipo.Admin)
            throw new UnauthorizedAccessException($"Acceso denegado: cambiar {completa} pide ser administrador.");
        foreach (var k in Ancestros(completa).Append(completa))
            if (e.Registro.TryGetValue(k, out var c) && c.SoloSistema)
                throw new UnauthorizedAccessException($"Acceso denegado: {k} sólo lo puede cambiar SYSTEM.");
    }

    internal static long Ahora() => DateTime.UtcNow.ToFileTimeUtc();

    // ─────────────────────────────────────────────── valores

    /// <summary>Un valor que llega (del catálogo, de un original o de .NET) en la forma en que se guarda.</summary>
    internal static JsonNode AJson(string tipo, object? valor) => tipo switch
    {
        "DWord" => JsonValue.Create(Valores.AUInt32(valor) ?? throw new ArgumentException("Un DWord necesita un número.")),
        "QWord" => JsonValue.Create(Valores.AUInt64(valor) ?? throw new ArgumentException("Un QWord necesita un número.")),
        "String" or "ExpandString" => JsonValue.Create(Valores.ATexto(valor)),
        "MultiString" => new JsonArray(Valores.ACadenas(valor).Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
        "Binary" => JsonValue.Create(Convert.ToHexString(Valores.ABytes(valor))),
        _ => throw new ArgumentException("Tipo de valor desconocido: '" + tipo + "' (" + string.Join(", ", Tipos) + ")."),
    };

    /// <summary>El valor guardado como lo devuelve Windows.</summary>
    internal static object? AClr(ValorRegistro v) => v.Tipo switch
    {
        "DWord" => unchecked((int)(Valores.AUInt32(v.Valor) ?? 0)),
        "QWord" => unchecked((long)(Valores.AUInt64(v.Valor) ?? 0)),
        "String" or "ExpandString" => Valores.ATexto(v.Valor),
        "MultiString" => Valores.ACadenas(v.Valor),
        "Binary" => Valores.ABytes(v.Valor),
        _ => v.Valor?.DeepClone(),
    };

    private static string Comillas(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Hex(IEnumerable<byte> bytes) => string.Join(',', bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

    /// <summary>El dato en la sintaxis de un .reg.</summary>
    private static string DatoReg(ValorRegistro v)
    {
        byte[] Utf16(IEnumerable<string> partes) => partes.SelectMany(p => Encoding.Unicode.GetBytes(p + "\0")).ToArray();
        return v.Tipo switch
        {
            "DWord" => "dword:" + (Valores.AUInt32(v.Valor) ?? 0).ToString("x8", CultureInfo.InvariantCulture),
            "QWord" => "hex(b):" + Hex(BitConverter.GetBytes(Valores.AUInt64(v.Valor) ?? 0)),
            "String" => Comillas(Valores.ATexto(v.Valor)),
            "ExpandString" => "hex(2):" + Hex(Utf16([Valores.ATexto(v.Valor)])),
            "MultiString" => "hex(7):" + Hex(Utf16(Valores.ACadenas(v.Valor).Append(""))),
            "Binary" => "hex:" + Hex(Valores.ABytes(v.Valor)),
            _ => Comillas(Valores.ATexto(v.Valor)),
        };
    }
}
