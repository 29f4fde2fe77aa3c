#pragma warning disable CS8618, CS0067, CA1416

namespace Bisturi.Nucleo.Directivas;

using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo;

/// <summary>
/// One policy entry: registry key, value name, registry type code and raw data.
/// </summary>
public sealed record EntradaPol(
    string Clave,
    string Valor,
    uint Tipo,
    byte[] Datos);

public sealed record DatosPol(
    uint Tipo,
    byte[] Datos);

/// <summary>
/// Un valor de registro ya decodificado: Tipo y Valor no son los bytes crudos sino el dato
/// interpretado (un DWORD llega como UInt32, REG_SZ como string, REG_MULTI_SZ como string[], ...).
/// </summary>
public sealed record ValorPol(string Tipo, object Valor);

/// <summary>
/// Lo que hay efectivo sobre una ruta: ¿hay algo escrito (la política lo está definiendo)?,
/// ¿está borrado?, ¿qué tipo y qué valor?
/// </summary>
public sealed record EfectivoPol(bool Configurada, bool Borra, string? Tipo, object? Valor);

/// <summary>
/// Registry.pol existe, pero está roto: no se le puede pisar a ciegas (se perderían las
/// políticas que otras herramientas ponen en el mismo archivo).
/// </summary>
public sealed class PolMalFormadoException(string mensaje) : FormatException(mensaje);

/// <summary>
/// Lectura y escritura del archivo Registry.pol (políticas del equipo/usuario), formato
/// PReg: cabecera "PReg" + versión 1, seguida de entradas "[Clave;ValorNom;TipoUInt32;
/// TamañoUInt32;Datos]" en UTF-16LE con clave y nombre terminados en NUL.
/// Funciones puras: no tocan archivos.
/// </summary>
public static partial class PolPReg
{
    // CSE de Registry del cliente de Directiva de grupo, su forma mal escrita (se corrige al
    // actualizar gpt.ini) y las herramientas de administración de equipo y de usuario.
    public const string CseRegistro = "{35378EAC-683F-11D2-A89A-00C04FBBCFA2}";
    public const string CseRegistroMal = "{35378EAC-683F-11D2-A89A-0000F8752FEA}";
    public const string ToolMaquina = "{0F6B957D-509E-11D1-A7CC-0000F87571E3}";
    public const string ToolUsuario = "{0F6B957E-509E-11D1-A7CC-0000F87571E3}";

    private static readonly Dictionary<uint, string> NombresPorTipo = new()
    {
        [0] = "None", [1] = "String", [2] = "ExpandString", [3] = "Binary",
        [4] = "DWord", [7] = "MultiString", [11] = "QWord",
    };

    /// <summary>Cabecera de todo Registry.pol: "PReg" + versión 1 (UInt32 LE).</summary>
    public static byte[] Cabecera() => [0x50, 0x52, 0x65, 0x67, 0x01, 0x00, 0x00, 0x00];

    // Texto UTF-16LE terminado en NUL; avanza pos hasta después del NUL.
    private static string LeerTexto(byte[] bytes, ref int pos)
    {
        var sb = new System.Text.StringBuilder();
        // The loop needs two bytes per code unit. An odd trailing byte or a missing NUL ends here
        // and throws.
        while (pos + 1 < bytes.Length)
        {
            int c = bytes[pos] | (bytes[pos + 1] << 8);
            pos += 2;
            if (c == 0) return sb.ToString();
            // Each code unit is appended on its own, so surrogate pairs pass through unchanged and
            // round-trip byte for byte.
            sb.Append((char)c);
        }
        throw new PolMalFormadoException("Registry.pol mal formado: texto sin terminador (NUL)");
    }

    private static void ExigirCaracter(byte[] bytes, int pos, char esperado)
    {
        if (pos + 1 >= bytes.Length || bytes[pos] != (byte)esperado || bytes[pos + 1] != 0)
            throw new PolMalFormadoException($"Registry.pol mal formado: se esperaba '{esperado}' en el byte {pos}");
    }

    /// <summary>Lee bytes de Registry.pol. Con bytes nulos o vacíos devuelve una lista sin
    /// entradas. Una cabecera ausente, otra versión o entradas truncadas =
    /// PolMalFormadoException.</summary>
    public static IReadOnlyList<EntradaPol> Leer(byte[] bytes)
    {
        var entradas = new List<EntradaPol>();
        // Null or empty input means no file content, so there are no entries and no error. Any
        // non-empty input must be well formed.
        if (bytes == null || bytes.Length == 0) return entradas;

        // Only the four "PReg" bytes are compared here. The version is checked separately so each
        // case gets its own error message.
        if (bytes.Length < 8 || bytes[0] != 0x50 || bytes[1] != 0x52 || bytes[2] != 0x65 || bytes[3] != 0x67)
            throw new PolMalFormadoException("Registry.pol sin cabecera PReg");
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4));
        if (version != 1) throw new PolMalFormadoException($"Registry.pol con versión desconocida: {version}");

        int pos = 8;
        while (pos < bytes.Length)
        {
            // Every delimiter is one UTF-16LE code unit, two bytes with the high byte 0, which is
            // why pos moves by 2 after each.
            ExigirCaracter(bytes, pos, '[');
            pos += 2;
            string clave = LeerTexto(bytes, ref pos);
            ExigirCaracter(bytes, pos, ';');
            pos += 2;
            string valor = LeerTexto(bytes, ref pos);
            ExigirCaracter(bytes, pos, ';');
            pos += 2;
            if (pos + 4 > bytes.Length) throw new PolMalFormadoException("Registry.pol truncado (tipo)");
            uint tipo = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(pos));
            pos += 4;
            ExigirCaracter(bytes, pos, ';');
            pos += 2;
            if (pos + 4 > bytes.Length) throw new PolMalFormadoException("Registry.pol truncado (tamaño)");
            uint tamano = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(pos));
            pos += 4;
            ExigirCaracter(bytes, pos, ';');
            pos += 2;
            // tamano is a uint, so the sum is computed as long. A huge declared size fails this
            // check instead of wrapping.
            if (pos + tamano > bytes.Length) throw new PolMalFormadoException("Registry.pol truncado (datos)");
            // After the check above, tamano fits in the remaining bytes, so the int cast cannot go
            // negative.
            byte[] datos = bytes.AsSpan(pos, (int)tamano).ToArray();
            pos += (int)tamano;
            ExigirCaracter(bytes, pos, ']');
            pos += 2;
            entradas.Add(new EntradaPol(clave, valor, tipo, datos));
        }
        return entradas;
    }

    /// <summary>Verifica ida y vuelta: lee los bytes, los vuelve a serializar y comprueba que
    /// son los mismos; si no, lanza y no se debe escribir. El lector es inyectable a
    /// propósito: permite probar con un lector defectuoso que la escritura se aborta.</summary>
    public static void VerificarIdaYVuelta(byte[] bytes, Func<byte[], IReadOnlyList<EntradaPol>>? lector = null)
    {
        lector ??= Leer;
        // Serializing what was read must reproduce the input exactly. Anything the reader drops or
        // normalizes, such as the data of a truncated type, makes this throw before a write.
        if (!Serializar(lector(bytes)).AsSpan().SequenceEqual(bytes))
            throw new InvalidOperationException(
                "Registry.pol: la verificación de ida y vuelta falló (los bytes releídos no coinciden); no se escribió.");
    }

    private static void EscribirTexto(MemoryStream ms, string texto)
    {
        Span<byte> cu = stackalloc byte[2];
        foreach (var c in texto) { BinaryPrimitives.WriteUInt16LittleEndian(cu, c); ms.Write(cu); }
        ms.Write([0, 0]); // NUL final UTF-16LE
    }

    /// <summary>Empieza por la cabecera "PReg" + versión 1 (UInt32 LE); en cada entrada,
    /// clave y nombre en UTF-16LE terminados en NUL, el tipo y la longitud de datos como
    /// UInt32 LE y los datos. Lanza si la clave o el nombre llevan NUL.</summary>
    public static byte[] Serializar(IEnumerable<EntradaPol> entradas)
    {
        using var ms = new MemoryStream();
        ms.Write([0x50, 0x52, 0x65, 0x67]); // "PReg"
        // BitConverter uses machine byte order. The format is little-endian, so this matches only
        // on little-endian hosts, as the other BitConverter writes here also assume.
        ms.Write(BitConverter.GetBytes((uint)1));
        var abrir = new byte[] { (byte)'[', 0 };
        var puntoYComa = new byte[] { (byte)';', 0 };
        var cerrar = new byte[] { (byte)']', 0 };
        foreach (var e in entradas)
        {
            // Null entries are skipped silently, so they never appear in the output.
            if (e == null) continue;
            // A NUL inside a key or name would end the text early on reread and shift every
            // following field.
            if (e.Clave.Contains('\0') || e.Valor.Contains('\0'))
                throw new InvalidOperationException(
                    $"Registry.pol: la clave o el nombre no puede llevar el carácter NUL ({e.Clave} / {e.Valor})");
            ms.Write(abrir);
            EscribirTexto(ms, e.Clave);
            ms.Write(puntoYComa);
            EscribirTexto(ms, e.Valor);
            ms.Write(puntoYComa);
            ms.Write(BitConverter.GetBytes(e.Tipo));
            ms.Write(puntoYComa);
            // Null data is written as length 0, so it rereads as an empty array.
            var datos = e.Datos ?? [];
            ms.Write(BitConverter.GetBytes((uint)datos.Length));
            ms.Write(puntoYComa);
            if (datos.Length > 0) ms.Write(datos);
            ms.Write(cerrar);
        }
        return ms.ToArray();
    }

    /// <summary>Tipo PReg + bytes en little-endian del valor dado. Los textos salen con su
    /// NUL final UTF-16 dentro del propio blob.</summary>
    public static DatosPol ADatos(string tipo, object? valor) => tipo switch
    {
        "DWord"        => new DatosPol(4, BitConverter.GetBytes(Valores.AUInt32(valor).GetValueOrDefault())),
        "QWord"        => new DatosPol(11, BitConverter.GetBytes(Valores.AUInt64(valor).GetValueOrDefault())),
        "String"       => new DatosPol(1, System.Text.Encoding.Unicode.GetBytes(Valores.ATexto(valor) + "\0")),
        "ExpandString" => new DatosPol(2, System.Text.Encoding.Unicode.GetBytes(Valores.ATexto(valor) + "\0")),
        "MultiString"  => new DatosPol(7, System.Text.Encoding.Unicode.GetBytes(
            string.Concat(Valores.ACadenas(valor).Select(x => x + "\0")) + "\0")),
        "Binary"       => new DatosPol(3, Valores.ABytes(valor)),
        _ => throw new ArgumentException("Tipo no soportado en Registry.pol: " + tipo),
    };

    /// <summary>Tipo + datos → valor listo para mostrar: un REG_DWORD llega como UInt32, un
    /// REG_SZ/REG_EXPAND_SZ como string sin sus NUL finales, un REG_MULTI_SZ quita hasta dos
    /// NUL finales y trocea por los NUL, un REG_QWORD como UInt64; si no, bytes crudos.</summary>
    public static ValorPol DesdeDatos(uint tipo, byte[] datos)
    {
        var utf16 = System.Text.Encoding.Unicode;
        string nombre = NombresPorTipo.GetValueOrDefault(tipo, "Desconocido");
        switch (tipo)
        {
            // A DWORD shorter than 4 bytes, or a QWORD shorter than 8, falls through to default
            // and is returned as raw bytes.
            case 4 when datos.Length >= 4:
                return new ValorPol(nombre, BinaryPrimitives.ReadUInt32LittleEndian(datos));
            case 11 when datos.Length >= 8:
                return new ValorPol(nombre, BinaryPrimitives.ReadUInt64LittleEndian(datos));
            case 1:
            case 2:
                // All trailing NULs are trimmed, not just the terminator.
                return new ValorPol(nombre, utf16.GetString(datos).TrimEnd('\0'));
            case 7:
            {
                var s = utf16.GetString(datos);
                // At most two trailing NULs are removed: the terminator of the last string and the
                // terminator of the list. Any further NULs remain as empty elements after Split.
                for (int i = 0; i < 2 && s.EndsWith('\0'); i++) s = s[..^1];
                // An empty or all-NUL blob gives an empty array rather than one empty string.
                return new ValorPol(nombre, s.Length == 0 ? Array.Empty<string>() : s.Split('\0'));
            }
            default:
                return new ValorPol(nombre, datos);
        }
    }

    public static bool MismaClave(string a, string b) => a.Trim('\\').Equals(b.Trim('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keys match case-insensitively, ignoring leading and trailing backslashes, so "\Software\X"
    /// and "software\x" are the same path. The "**del." form of the name counts as the same value.
    /// </summary>
    private static bool EsRelevante(EntradaPol e, string clave, string valor) =>
        MismaClave(e.Clave, clave) && (e.Valor.Equals(valor, StringComparison.OrdinalIgnoreCase)
            || e.Valor.Equals("**del." + valor, StringComparison.OrdinalIgnoreCase));

    /// <summary>Las entradas del archivo que afectan a esta ruta, en orden de archivo. La
    /// última es la definitiva.</summary>
    public static IReadOnlyList<EntradaPol> Relevantes(IEnumerable<EntradaPol> entradas, string clave, string valor) =>
        entradas.Where(e => e != null && EsRelevante(e, clave, valor)).ToList();

    /// <summary>Sin entradas → sin definir; la última entrada manda; "**del." delante =
    /// borrada.</summary>
    public static EfectivoPol Efectivo(IEnumerable<EntradaPol> entradas, string clave, string valor)
    {
        var rel = Relevantes(entradas, clave, valor);
        if (rel.Count == 0) return new EfectivoPol(false, false, null, null);
        // Entries keep file order, so the last relevant one decides the effective state.
        var ult = rel[^1];
        // A delete marker counts as configured, since the policy actively removes the value, but
        // it has no type or value.
        if (ult.Valor.StartsWith("**del.", StringComparison.OrdinalIgnoreCase))
            return new EfectivoPol(true, true, null, null);
        var v = DesdeDatos(ult.Tipo, ult.Datos);
        return new EfectivoPol(true, false, v.Tipo, v.Valor);
    }

    /// <summary>Quita todo lo que toque la ruta y añade una entrada con el tipo y datos
    /// pasados. Lanza si la clave o el valor llevan ';' o NUL.</summary>
    public static List<EntradaPol> PonerValor(IEnumerable<EntradaPol> entradas, string clave, string valor,
        string tipo, object? dato)
    {
        // ';' is rejected even though Serializar would accept it. This keeps delimiter characters
        // out of policy keys and names.
        foreach (var x in new[] { clave, valor })
            if (x.Contains(';') || x.Contains('\0'))
                throw new ArgumentException("Registry.pol: la clave o el nombre de una directiva no puede llevar " +
                    "';' ni el carácter NUL: '" + x.Replace("\0", "<NUL>", StringComparison.Ordinal) + "'");
        // All earlier entries for the path are removed, including "**del." markers, so the new
        // entry is the only one and therefore effective.
        var r = QuitarValor(entradas, clave, valor);
        var d = ADatos(tipo, dato);
        // The new entry goes at the end, after every unrelated entry, which keeps their relative
        // order.
        r.Add(new EntradaPol(clave, valor, d.Tipo, d.Datos));
        return r;
    }

    /// <summary>Quita solo las entradas de la ruta; lo demás del archivo queda intacto.</summary>
    public static List<EntradaPol> QuitarValor(IEnumerable<EntradaPol> entradas, string clave, string valor) =>
        entradas.Where(e => e != null && !EsRelevante(e, clave, valor)).ToList();

    /// <summary>Las entradas para «Estado=…» en el guardable: Clave, Valor, Tipo UInt32 y datos
    /// en hex.</summary>
    public static JsonArray AGuardable(IEnumerable<EntradaPol> entradas) => new(
        entradas.Where(e => e != null).Select(e => (JsonNode?)new JsonObject
        {
            // Tipo is stored as int, so types above int.MaxValue are saved as negative numbers,
            // and uint.Parse in DesdeGuardable rejects them.
            ["Clave"] = e.Clave, ["Valor"] = e.Valor, ["Tipo"] = (int)e.Tipo,
            ["DatosHex"] = Convert.ToHexString(e.Datos),
        }).ToArray());

    public static List<EntradaPol> DesdeGuardable(IEnumerable<JsonNode?> guardadas)
    {
        var r = new List<EntradaPol>();
        foreach (var n in guardadas)
        {
            if (n == null) continue;
            var hex = n.Cad("DatosHex");
            // A missing Tipo defaults to 0 (None). A missing or empty DatosHex gives empty data.
            r.Add(new EntradaPol(n.Cad("Clave"), n.Cad("Valor"),
                uint.Parse(n.Cad("Tipo", "0"), CultureInfo.InvariantCulture),
                hex.Length > 0 ? Valores.DesdeHex(hex) : []));
        }
        return r;
    }

    /// <summary>
    /// Mete/actualiza en el gpt.ini el número de versión (que la Directiva de grupo usa para
    /// notar el cambio: equipo en los 16 bits bajos y usuario en los altos, con contadores
    /// independientes; al pasar del máximo de 16 bits vuelven a 1) y «gPCMachineExtensionNames»
    /// o «gPCUserExtensionNames» para que el CSE de Registry tramite el Registry.pol (añade el
    /// CSE de Registry con la herramienta del ámbito si falta).
    /// </summary>
    public static string ActualizarGptIni(string texto, string ambito)
    {
        if (ambito != "Machine" && ambito != "User") throw new ArgumentException("Ámbito inválido: " + ambito);
        bool maquina = ambito == "Machine";

        // Corrige el CSE de Registry mal escrito.
        if (!string.IsNullOrEmpty(texto))
            texto = Regex.Replace(texto, Regex.Escape(CseRegistroMal), CseRegistro, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        var lineas = new List<string>();
        if (!string.IsNullOrEmpty(texto))
            lineas.AddRange(SaltoDeLinea().Split(texto).Where(l => l.Length > 0));
        // A missing [General] header is put first, so the keys added below end up under it.
        if (!lineas.Any(l => SeccionGeneral().IsMatch(l))) lineas.Insert(0, "[General]");

        int iversion = -1, iext = -1, ifunc = -1;
        string clave = maquina ? "gPCMachineExtensionNames" : "gPCUserExtensionNames";
        var reExt = new Regex(@"^\s*" + clave + @"\s*=", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        // If a key appears on several lines, the last occurrence is the one updated.
        for (int i = 0; i < lineas.Count; i++)
        {
            if (LineaVersion().IsMatch(lineas[i])) iversion = i;
            else if (reExt.IsMatch(lineas[i])) iext = i;
            else if (LineaFuncionalidad().IsMatch(lineas[i])) ifunc = i;
        }

        uint dword = 0;
        // A missing or unparsable Version leaves dword at 0, so the first update yields 1 for
        // machine or 65536 for user.
        if (iversion >= 0) UInt32.TryParse(lineas[iversion].Split('=', 2)[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out dword);
        // Machine changes count in the low 16 bits and user changes in the high 16 bits. Wrapping
        // skips 0, so 0xFFFF becomes 1, not 0. For example, Version=65537 (user 1, machine 1)
        // becomes 65538 after a Machine update.
        uint parteMaquina = dword & 0xFFFF, parteUsuario = (dword >> 16) & 0xFFFF;
        if (maquina) { parteMaquina = (parteMaquina + 1) & 0xFFFF; if (parteMaquina == 0) parteMaquina = 1; }
        else { parteUsuario = (parteUsuario + 1) & 0xFFFF; if (parteUsuario == 0) parteUsuario = 1; }
        uint nueva = (parteUsuario << 16) | parteMaquina;
        if (iversion >= 0) lineas[iversion] = $"Version={nueva}";
        else lineas.Add($"Version={nueva}");

        // Herramienta de administración del ámbito.
        string tool = maquina ? ToolMaquina : ToolUsuario;

        var grupos = new List<string>();
        if (iext >= 0)
        {
            var valor = lineas[iext].Split('=', 2)[1];
            foreach (Match m in GrupoExtension().Matches(valor)) grupos.Add(m.Groups[1].Value);
        }
        // Groups are deduplicated case-insensitively, keeping the first spelling seen. They are
        // sorted by their upper-case form so the list is ordered whatever case the file used.
        grupos = grupos.GroupBy(g => g.ToUpperInvariant(), StringComparer.Ordinal).Select(g => g.First())
                       .OrderBy(g => g.ToUpperInvariant(), StringComparer.Ordinal).ToList();

        // The Registry CSE group is found by its upper-case prefix, so a group is matched even
        // when written in lower case. If several groups match, the last one wins.
        int icse = -1;
        for (int i = 0; i < grupos.Count; i++)
            if (grupos[i].ToUpperInvariant().StartsWith(CseRegistro, StringComparison.Ordinal)) icse = i;
        // With no Registry CSE group, a new one is added as CSE followed by the scope's tool. An
        // existing group only gets the tool if it lacks it, so repeated calls never duplicate it;
        // the tools after the CSE stay sorted, as Group Policy expects.
        if (icse < 0) grupos.Add(CseRegistro + tool);
        else if (!grupos[icse].ToUpperInvariant().Contains(tool, StringComparison.Ordinal))
            grupos[icse] = grupos[icse][..CseRegistro.Length] + string.Concat(grupos[icse][CseRegistro.Length..]
                .Split('}', StringSplitOptions.RemoveEmptyEntries).Select(g => g + "}").Append(tool)
                .OrderBy(g => g.ToUpperInvariant(), StringComparer.Ordinal));

        // The list is sorted again because a group may have been added or extended after the first
        // sort.
        grupos = grupos.OrderBy(g => g.ToUpperInvariant(), StringComparer.Ordinal).ToList();
        var extLinea = clave + "=" + string.Concat(grupos.Select(g => $"[{g}]"));
        if (iext >= 0) lineas[iext] = extLinea;
        else lineas.Add(extLinea);

        // The functionality line is inserted right after the first line, which is where [General]
        // sits when it was inserted above.
        if (ifunc < 0) lineas.Insert(1, "gPCFunctionalityVersion=2");

        // The result always uses CRLF line endings with a trailing CRLF. Blank lines from the
        // input are dropped when splitting.
        return string.Join("\r\n", lineas) + "\r\n";
    }

    [GeneratedRegex(@"\r?\n")] private static partial Regex SaltoDeLinea();
    [GeneratedRegex(@"^\s*\[General\]\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex SeccionGeneral();
    [GeneratedRegex(@"^\s*Version\s*=", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex LineaVersion();
    [GeneratedRegex(@"^\s*gPCFunctionalityVersion\s*=", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex LineaFuncionalidad();
    [GeneratedRegex(@"\[([^\]]*)\]")] private static partial Regex GrupoExtension();
}
