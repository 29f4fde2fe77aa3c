/*
 * Manages one registry value, identified by hive, path and name, as a provider over `IRegistro`.
 * It reads the current value and compares it by type against the action's desired value, or
 * against its absence when `borrar` is set. It applies the change through a list of strategies:
 * the API, reg.exe and, for HKLM only, a SYSTEM operation. Before changing anything it can export
 * the key once per run to a .reg backup. It restores from the JSON snapshot built by `AJson`,
 * falling back to SYSTEM on HKLM access denials and then removing recorded keys that were left
 * empty.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

public sealed partial class ProveedorRegistro : ProveedorBase<LecturaRegistro>
{
    public static readonly string[] TiposValor =
        ["DWord", "QWord", "String", "ExpandString", "MultiString", "Binary"];

    private Sesion _sesion;

    private IRegistro R => _sesion.Sistema.Registro;

    public ProveedorRegistro(Sesion sesion)
    {
        _sesion = sesion;
    }

    public override string Tipo => "registro";

    public override string Destino(Accion a)
    {
        // Hive is upper-cased while path and name are lower-cased, so differently cased spellings
        // of one value share a key: hive "hklm", ruta "Software\X", nombre "Val" gives
        // "reg|HKLM|software\x|val".
        return $"reg|{a.Cad("hive", "").ToUpperInvariant()}|{a.Cad("ruta", "").ToLowerInvariant()}|{a.Cad("nombre", "").ToLowerInvariant()}";
    }

    public override string Descripcion(Accion a)
    {
        string nombre = a.Cad("nombre", "");
        return $"{a.Cad("hive", "")}\\{a.Cad("ruta", "")} » {(nombre.Length == 0 ? "(predeterminado)" : nombre)}";
    }

    protected override LecturaRegistro Leer(Accion a, Contexto c)
    {
        return R.Leer(a.Cad("hive", ""), a.Cad("ruta", ""), a.Cad("nombre", ""));
    }

    protected override bool EstaEnDeseado(Accion a, LecturaRegistro e)
    {
        // With `borrar` set, the desired state is simply "value absent"; type and data are not
        // consulted.
        if (a.Bool("borrar", false)) return !e.ExisteValor;
        if (!e.ExisteValor) return false;
        // A type mismatch fails even when the data would compare equal, e.g. a String "1" versus a
        // DWord 1.
        if (e.Tipo != a.Cad("tipo_valor", "")) return false;
        return ValorIgual(a.Cad("tipo_valor", ""), e.Valor, a.Nodo("valor"));
    }

    // Comparación tipada — DWord es número; binarios se comparan como bytes.
    public static bool ValorIgual(string tipo, object? actual, object? deseado)
    {
        // Any type outside the six listed falls to default and returns false, so such a value
        // never counts as matching.
        switch (tipo)
        {
            case "DWord":
                return Valores.AUInt32(actual) == Valores.AUInt32(deseado);
            case "QWord":
                return Valores.AUInt64(actual) == Valores.AUInt64(deseado);
            case "String":
            case "ExpandString":
                return string.Equals(Valores.ATexto(actual), Valores.ATexto(deseado), StringComparison.Ordinal);
            case "MultiString":
                // Element-wise ordinal comparison, so order and count of strings both matter.
                return Valores.ACadenas(actual).AsSpan().SequenceEqual(Valores.ACadenas(deseado).AsSpan(), StringComparer.Ordinal);
            case "Binary":
                return Valores.ABytes(actual).AsSpan().SequenceEqual(Valores.ABytes(deseado));
            default:
                return false;
        }
    }

    protected override string Formato(LecturaRegistro e)
    {
        if (!e.ExisteValor) return e.ExisteClave ? "(valor no existe)" : "(clave no existe)";
        return Valores.Formato(e.Valor) + " " + e.Tipo;
    }

    public override string FormatoDeseado(Accion a)
    {
        return a.Bool("borrar", false) ? "(borrar valor)" : Valores.Formato(a.Nodo("valor")) + " " + a.Cad("tipo_valor", "");
    }

    /// <summary>
    /// The property names written here are the ones `Restaurar` and `EstaRestaurado` read back from
    /// the original snapshot.
    /// </summary>
    protected override JsonObject AJson(LecturaRegistro e)
    {
        return new JsonObject
        {
            ["ExisteClave"] = e.ExisteClave,
            ["ExisteValor"] = e.ExisteValor,
            ["Tipo"] = e.Tipo,
            ["Valor"] = Json.DesdeClr(e.Valor),
        };
    }

    public override void Respaldar(Accion a, Contexto c)
    {
        CorridaActual? corrida = _sesion.Corrida;
        // No run or no backup directory means no export at all.
        if (corrida?.DirRespaldo == null) return;
        string clave = a.Cad("hive", "") + "\\" + a.Cad("ruta", "");
        // `HashSet.Add` returns false for a key already exported this run, so several values under
        // one key produce a single .reg file.
        if (!corrida.ClavesRespaldadas.Add(clave)) return;
        // Each of \ / : * ? " < > | and space becomes an underscore: "HKLM\Software\X" yields
        // "reg_HKLM_Software_X".
        string nombre = "reg_" + CaracteresMalos().Replace(clave, "_");
        // Names over 150 characters are cut to 110 plus "_" plus the first 12 hex digits of the
        // SHA-1 of the unsanitized key (123 characters), so long keys sharing a prefix still get
        // distinct files.
        if (nombre.Length > 150) nombre = nombre[..110] + "_" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(clave)))[..12];
        R.Exportar(a.Cad("hive", ""), a.Cad("ruta", ""), Path.Combine(corrida.DirRespaldo, nombre + ".reg"));
    }

    public override IReadOnlyList<Estrategia> Estrategias(Accion a)
    {
        // Hive comparison is case-insensitive, so "hklm" also gets the SYSTEM strategy.
        bool hklm = a.Cad("hive", "").Equals("HKLM", StringComparison.OrdinalIgnoreCase);
        List<Estrategia> estrategias = [];

        if (a.Bool("borrar", false))
        {
            estrategias.Add(new Estrategia("API", (x, _) => { R.Borrar(x.Cad("hive", ""), x.Cad("ruta", ""), x.Cad("nombre", "")); return null; }));
            estrategias.Add(new Estrategia("reg.exe", (x, _) => { R.BorrarConRegExe(x.Cad("hive", ""), x.Cad("ruta", ""), x.Cad("nombre", "")); return null; }));
            if (hklm) estrategias.Add(new Estrategia("SYSTEM",
                (x, ctx) => { Como(new OperacionSistema("reg-del", "HKLM", x.Cad("ruta", ""), x.Cad("nombre", "")), ctx); return null; }));
        }
        else
        {
            // Only the API write passes a result (what `R.Escribir` returns) into
            // `ResultadoEstrategia`; the other strategies return null.
            estrategias.Add(new Estrategia("API",
                (x, _) => new ResultadoEstrategia(R.Escribir(x.Cad("hive", ""), x.Cad("ruta", ""), x.Cad("nombre", ""), x.Cad("tipo_valor", ""), x.Nodo("valor")), false, false)));
            estrategias.Add(new Estrategia("reg.exe", (x, _) => { R.EscribirConRegExe(x.Cad("hive", ""), x.Cad("ruta", ""), x.Cad("nombre", ""), x.Cad("tipo_valor", ""), x.Nodo("valor")); return null; }));
            if (hklm) estrategias.Add(new Estrategia("SYSTEM",
                (x, ctx) => { Como(new OperacionSistema("reg-set", "HKLM", x.Cad("ruta", ""), x.Cad("nombre", ""), x.Cad("tipo_valor", ""), x.Nodo("valor")), ctx); return null; }));
        }
        return estrategias;
    }

    private void Como(OperacionSistema op, Contexto c)
    {
        _sesion.ComoSistemaUna(op, c.ModoExperto);
    }

    // La ruta puede faltar parcialmente; se crea la parte que falta.
    public override IReadOnlyList<string> ClavesFaltantes(Accion a)
    {
        // A deletion creates no keys, so it reports none missing.
        return a.Bool("borrar", false) ? [] : R.ClavesFaltantes(a.Cad("hive", ""), a.Cad("ruta", ""));
    }

    public override void Restaurar(Accion a, JsonObject original, Contexto c)
    {
        string hive = a.Cad("hive", "");
        string ruta = a.Cad("ruta", "");
        string nombre = a.Cad("nombre", "");
        bool hklm = hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase);

        if (original.Bool("ExisteValor", false))
        {
            string tipo = original.Cad("Tipo", "");
            // Snapshots whose type is not one of `TiposValor` cannot be rewritten, and restoration
            // stops with an exception.
            if (!TiposValor.Contains(tipo))
                throw new InvalidOperationException("El valor original era de tipo '" + tipo + "' y no se puede recrear automáticamente.");
            JsonNode? valor = original.Nodo("Valor");
            // Only an access denial on HKLM is retried as SYSTEM; every other exception, and any
            // denial on another hive, propagates.
            try { R.Escribir(hive, ruta, nombre, tipo, valor); }
            catch (Exception ex) when (hklm && EsDenegado(ex))
            {
                _sesion.ComoSistemaUna(new OperacionSistema("reg-set", "HKLM", ruta, nombre, tipo, valor), c.ModoExperto);
            }
            return;
        }

        try { R.Borrar(hive, ruta, nombre); }
        catch (Exception ex) when (hklm && EsDenegado(ex))
        {
            _sesion.ComoSistemaUna(new OperacionSistema("reg-del", "HKLM", ruta, nombre), c.ModoExperto);
        }

        // Las claves que la corrida tuvo que crear solo se borran si quedaron vacías.
        var creadas = original.ListaCad("ClavesCreadas");
        // Stops at the first key that could not be removed, since the keys before it in the list
        // are not walked once a later one still exists.
        for (int i = creadas.Count - 1; i >= 0; i--) // de la más específica a la más general
        {
            if (!R.BorrarClaveSiVacia(hive, creadas[i])) break;
        }
    }

    // Clasificación por texto porque las APIs de registro reportan el permiso denegado de varias maneras.
    public static bool EsDenegado(Exception e)
    {
        // The message check matches the exception type name joined with its message, so wrapped or
        // text-only denials are also caught.
        return e is UnauthorizedAccessException or System.Security.SecurityException || MensajeDenegado().IsMatch(e.GetType().Name + " " + e.Message);
    }

    protected override bool EstaRestaurado(Accion a, JsonObject original, LecturaRegistro e)
    {
        // If the value did not exist originally, restoration means it is absent again.
        if (!original.Bool("ExisteValor", false)) return !e.ExisteValor;
        if (!e.ExisteValor) return false;
        if (e.Tipo != original.Cad("Tipo", "")) return false;
        return ValorIgual(original.Cad("Tipo", ""), e.Valor, original.Nodo("Valor"));
    }

    public override IReadOnlyList<string> ValidarAccion(Accion a)
    {
        // Every problem is collected rather than stopping at the first, so the caller sees all
        // errors together.
        List<string> errores = [];
        foreach (string clave in new[] { "hive", "ruta" })
            if (a.Cad(clave, "").Length == 0) errores.Add("falta '" + clave + "'");

        string hive = a.Cad("hive", "");
        // An empty hive is already reported above, so only non-empty unknown hives are flagged
        // here.
        if (hive.Length > 0 && hive.ToUpperInvariant() is not ("HKLM" or "HKCU" or "DEFAULT" or "HKU_DEFAULT"))
            errores.Add("hive inválido: " + hive);

        string ruta = a.Cad("ruta", "");
        // Rejects a path starting or ending with a backslash, or starting with "HK" in any case,
        // e.g. "HKLM\Software" or "\Software".
        if (RutaMala().IsMatch(ruta)) errores.Add("ruta mal formada (sin hive ni barras en los extremos): " + ruta);

        // The name must be present and non-null; an empty string is allowed and means the default
        // value.
        if (!a.Tiene("nombre") || a.Nodo("nombre") == null)
            errores.Add("falta 'nombre' (usar '' para el valor predeterminado)");

        if (!a.Bool("borrar", false))
        {
            string tipo = a.Cad("tipo_valor", "");
            if (!TiposValor.Contains(tipo)) errores.Add("tipo_valor inválido: '" + tipo + "'");
            JsonNode? valor = a.Nodo("valor");
            if (valor == null) errores.Add("falta 'valor'");
            // Un DWord fuera de rango se debe detectar en la validación, no al aplicar.
            else if (tipo == "DWord")
            {
                bool ok = false;
                try
                {
                    // Only decimal text parses: "-1" and "4294967296" fall outside 0..0xFFFFFFFF,
                    // and "0x10" throws `FormatException`; each is reported as out of range.
                    long numero = long.Parse(valor.ComoTexto(), CultureInfo.InvariantCulture);
                    ok = numero is >= 0 and <= 0xFFFFFFFF;
                }
                catch (FormatException) { }
                catch (OverflowException) { }
                if (!ok) errores.Add("DWord fuera de rango: " + valor.ComoTexto());
            }
        }
        return errores;
    }

    [GeneratedRegex(@"[\\/:*?""<>| ]")]
    private static partial Regex CaracteresMalos();

    [GeneratedRegex(@"denegad|denied|UnauthorizedAccess|SecurityException|devolvió 5\b|0x80070005", RegexOptions.IgnoreCase)]
    private static partial Regex MensajeDenegado();

    [GeneratedRegex(@"^\\|\\$|^HK", RegexOptions.IgnoreCase)]
    private static partial Regex RutaMala();
}
