/*
 * Manages power plans by combining powercfg runs with direct reads and writes of the power keys
 * under HKLM. The plan list, the active plan and setting values are read from the registry.
 * ListaPlanes parses powercfg /list output for plan names and falls back to registry subkeys.
 * Creating, activating and deleting plans and setting indexes go through powercfg, which throws
 * with the exit code on failure, while PonerValorRegistro writes indexes directly instead.
 * Creation and deletion are limited to GUIDs that PlanesEnergia.EsDeBisturi accepts.
 */
#pragma warning disable CS8618, CS0067, CA1416
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Energia;

public partial class EnergiaPowercfg : IEnergia
{
    private IProcesos _procesos;
    private IRegistro _registro;
    private string _rutaPowercfg;
    private const string RutaPlanes = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    private const string RutaAjustes = @"SYSTEM\CurrentControlSet\Control\Power\PowerSettings";
    private const string RutaPower = @"SYSTEM\CurrentControlSet\Control\Power";

    public EnergiaPowercfg(IProcesos procesos, IRegistro registro, string rutaPowercfg)
    {
        _procesos = procesos;
        _registro = registro;
        _rutaPowercfg = rutaPowercfg;
    }

    /// <summary>
    /// Converts registry values to long: numeric types directly, anything else parsed as invariant
    /// integer text, which throws on non-numeric text.
    /// </summary>
    private static long ALong(object v)
    {
        if (v is uint u) return u;
        if (v is int i) { return i; }
        if (v is long l) { return l; }
        if (v is ulong ul) { return (long)ul; }
        return long.Parse(Valores.ATexto(v), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
    }

    public bool PlanExiste(string guid)
    {
        // The plan subkey is looked up in lower case, matching how Planes and PlanActivo normalize
        // GUIDs.
        return _registro.ExisteClave("HKLM", $@"{RutaPlanes}\{guid.ToLowerInvariant()}");
    }

    public IReadOnlyList<string> Planes()
    {
        List<string> planes = new List<string>();
        // Keeps only subkey names of exactly 36 hex digits or dashes, and lower-cases them.
        planes.AddRange(from x in _registro.Subclaves("HKLM", RutaPlanes)
            where PlanEnClave().IsMatch(x)
            select x.ToLowerInvariant());
        return planes.AsReadOnly();
    }

    public string? PlanActivo()
    {
        LecturaRegistro lectura = _registro.Leer("HKLM", RutaPlanes, "ActivePowerScheme");
        if (!lectura.ExisteValor) return null;
        return Valores.ATexto(lectura.Valor).ToLowerInvariant();
    }

    public IReadOnlyList<PlanEnergia> ListaPlanes()
    {
        string? activo = PlanActivo();
        ResultadoProceso salida = _procesos.Ejecutar(_rutaPowercfg, ["/list"], 30, false, 5000);
        HashSet<string> vistos = new HashSet<string>();
        List<PlanEnergia> planes = new List<PlanEnergia>();
        // Each line with a GUID followed by a parenthesized name becomes a plan; for example, a
        // GUID followed by "  (Balanced) *" yields the name Balanced. A repeated GUID keeps its
        // first entry.
        foreach (string linea in SaltoDeLinea().Split(salida.Salida))
        {
            Match coincidencia = LineaPlan().Match(linea);
            if (!coincidencia.Success) continue;
            string guid = coincidencia.Groups[1].Value.ToLowerInvariant();
            string nombre = coincidencia.Groups[2].Value.Trim();
            if (!vistos.Add(guid)) continue;
            planes.Add(new PlanEnergia(guid, nombre, guid == activo, PlanesEnergia.EsDeBisturi(guid)));
        }
        // If no output line matched, falls back to the registry subkeys and uses each GUID as its
        // own name.
        if (planes.Count == 0)
        {
            planes.AddRange(from guid in Planes()
                select new PlanEnergia(guid, guid, guid == activo, PlanesEnergia.EsDeBisturi(guid)));
        }
        return planes;
    }

    private void Powercfg(params string[] argumentos)
    {
        ResultadoProceso r = _procesos.Ejecutar(_rutaPowercfg, argumentos, 30, false, 5000);
        if (r.ExitCode == 0) return;
        string texto = (r.Salida + r.Error).Trim();
        // The message uses the first argument as the verb and appends the trimmed stdout and
        // stderr.
        throw new System.InvalidOperationException($"powercfg {argumentos[0]} devolvió {r.ExitCode} {texto}".TrimEnd());
    }

    public void CrearPlan(string baseGuid, string guid, string nombre, string? descripcion)
    {
        if (!PlanesEnergia.EsDeBisturi(guid))
        {
            throw new System.InvalidOperationException("Bisturí sólo crea planes propios, y " + guid + " no lo es");
        }
        Powercfg("/duplicatescheme", baseGuid, guid);
        // The description argument is passed only when it is non-empty.
        if (string.IsNullOrEmpty(descripcion))
        {
            Powercfg("/changename", guid, nombre);
        }
        else
        {
            Powercfg("/changename", guid, nombre, descripcion);
        }
    }

    public void ActivarPlan(string guid)
    {
        Powercfg("/setactive", guid);
    }

    public void BorrarPlan(string guid)
    {
        if (!PlanesEnergia.EsDeBisturi(guid))
        {
            throw new System.InvalidOperationException("Bisturí nunca borra un plan que no creó (" + guid + ")");
        }
        Powercfg("/delete", guid);
    }

    /// <summary>
    /// Returns NoExiste when the setting's definition key is missing. Each index comes from the
    /// plan's own override first, then from the definition's DefaultPowerSchemeValues for that
    /// plan, and otherwise is null.
    /// </summary>
    public ValorEnergia Valor(string plan, string subgrupo, string ajuste)
    {
        string def = $@"{RutaAjustes}\{subgrupo}\{ajuste}";
        if (!_registro.ExisteClave("HKLM", def)) return ValorEnergia.NoExiste;
        long? ac = Indice("ACSettingIndex");
        long? dc = Indice("DCSettingIndex");
        return new ValorEnergia(true, ac, dc);

        long? Indice(string idx)
        {
            LecturaRegistro propio = _registro.Leer("HKLM", $@"{RutaPlanes}\{plan}\{subgrupo}\{ajuste}", idx);
            if (propio.ExisteValor) return ALong(propio.Valor);
            LecturaRegistro predeterminado = _registro.Leer("HKLM", def + @"\DefaultPowerSchemeValues\" + plan, idx);
            if (!predeterminado.ExisteValor) return null;
            return ALong(predeterminado.Valor);
        }
    }

    public void PonerValorPowercfg(string plan, string subgrupo, string ajuste, long? ac, long? dc)
    {
        // Runs one powercfg index command; a non-zero exit throws, so a failing AC write stops
        // before DC is attempted.
        void Una(string orden, long valor)
        {
            ResultadoProceso r = _procesos.Ejecutar(
                _rutaPowercfg,
                [orden, plan, subgrupo, ajuste, valor.ToString(System.Globalization.CultureInfo.InvariantCulture)], 30, false, 5000);
            if (r.ExitCode != 0) throw new System.InvalidOperationException($"powercfg {orden} devolvió {r.ExitCode}");
        }
        if (ac.HasValue)
        {
            Una("/setacvalueindex", ac.GetValueOrDefault());
        }
        if (dc.HasValue)
        {
            Una("/setdcvalueindex", dc.GetValueOrDefault());
        }
        // Runs /setactive again when the changed plan is the active one, comparing
        // case-insensitively because PlanActivo is lower-cased.
        if (string.Equals(plan, PlanActivo(), System.StringComparison.OrdinalIgnoreCase))
        {
            Powercfg("/setactive", plan);
        }
    }

    /// <summary>
    /// Writes the indexes as DWORDs straight into the plan key, without powercfg and without
    /// reactivating the plan.
    /// </summary>
    public void PonerValorRegistro(string plan, string subgrupo, string ajuste, long? ac, long? dc)
    {
        string clave = $@"{RutaPlanes}\{plan}\{subgrupo}\{ajuste}";
        if (ac.HasValue)
        {
            _registro.Escribir("HKLM", clave, "ACSettingIndex", "DWord", ac.GetValueOrDefault());
        }
        if (dc.HasValue)
        {
            _registro.Escribir("HKLM", clave, "DCSettingIndex", "DWord", dc.GetValueOrDefault());
        }
    }

    public bool? Hibernacion()
    {
        // An explicit HibernateEnabled wins over HibernateEnabledDefault; with neither present the
        // result is null.
        LecturaRegistro explicito = _registro.Leer("HKLM", RutaPower, "HibernateEnabled");
        if (explicito.ExisteValor)
        {
            return ALong(explicito.Valor) != 0;
        }
        LecturaRegistro porDefecto = _registro.Leer("HKLM", RutaPower, "HibernateEnabledDefault");
        if (porDefecto.ExisteValor)
        {
            return ALong(porDefecto.Valor) != 0;
        }
        return null;
    }

    public void PonerHibernacion(bool activada)
    {
        ResultadoProceso r = _procesos.Ejecutar(_rutaPowercfg, ["/hibernate", activada ? "on" : "off"], 60, false, 5000);
        if (r.ExitCode == 0) return;
        // When enabling fails, writes HibernateEnabled=1 directly instead of throwing; a failed
        // disable throws.
        if (activada)
        {
            _registro.Escribir("HKLM", RutaPower, "HibernateEnabled", "DWord", 1);
            return;
        }
        throw new System.InvalidOperationException($"powercfg /hibernate devolvió {r.ExitCode}");
    }

    [GeneratedRegex("^[0-9a-fA-F-]{36}$")]
    private static partial Regex PlanEnClave();

    [GeneratedRegex("\\r?\\n")]
    private static partial Regex SaltoDeLinea();

    /// <summary>
    /// Group 1 captures the GUID; group 2 is greedy, so it runs up to the last closing parenthesis
    /// on the line.
    /// </summary>
    [GeneratedRegex("([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\\s+\\((.*)\\)")]
    private static partial Regex LineaPlan();
}
