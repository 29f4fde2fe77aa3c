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
    /// Registry reads arrive boxed as uint, int, long or ulong; anything else is parsed as
    /// invariant-culture integer text, so a non-numeric value throws rather than reading as zero.
    /// </summary>
    private static long ALong(object v)
    {
        if (v is uint v64) return v64;
        if (v is int v65) { return v65; }
        if (v is long v66) { return v66; }
        // A ulong above long.MaxValue wraps to a negative number here instead of throwing.
        if (v is ulong v67) { return (long)v67; }
        return long.Parse(Valores.ATexto(v), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
    }

    public bool PlanExiste(string guid)
    {
        // Plan keys are compared in lower case, so the guid is lowered before building the key
        // path.
        return _registro.ExisteClave("HKLM", $@"{RutaPlanes}\{guid.ToLowerInvariant()}");
    }

    public IReadOnlyList<string> Planes()
    {
        List<string> a = new List<string>();
        // Only subkeys shaped like a 36-character guid count as plans; other subkeys under
        // PowerSchemes are skipped.
        a.AddRange(from x in _registro.Subclaves("HKLM", RutaPlanes)
            where PlanEnClave().IsMatch(x)
            select x.ToLowerInvariant());
        return a.AsReadOnly();
    }

    public string? PlanActivo()
    {
        LecturaRegistro a = _registro.Leer("HKLM", RutaPlanes, "ActivePowerScheme");
        if (!a.ExisteValor) return null;
        return Valores.ATexto(a.Valor).ToLowerInvariant();
    }

    public IReadOnlyList<PlanEnergia> ListaPlanes()
    {
        string? activo = PlanActivo();
        // The active plan is read before listing so each entry can be flagged by a plain
        // lower-case string compare.
        ResultadoProceso b = _procesos.Ejecutar(_rutaPowercfg, ["/list"], 30, false, 5000);
        HashSet<string> c = new HashSet<string>();
        List<PlanEnergia> d = new List<PlanEnergia>();
        foreach (string linea in SaltoDeLinea().Split(b.Salida))
        {
            Match e = LineaPlan().Match(linea);
            if (!e.Success) continue;
            string f = e.Groups[1].Value.ToLowerInvariant();
            string g = e.Groups[2].Value.Trim();
            // A guid that powercfg prints twice keeps only its first name.
            if (!c.Add(f)) continue;
            d.Add(new PlanEnergia(f, g, f == activo, PlanesEnergia.EsDeBisturi(f)));
        }
        // If powercfg printed nothing usable (failed, other output format), the plans come from
        // the registry instead, and the guid doubles as the name.
        if (d.Count == 0)
        {
            d.AddRange(from g in Planes()
                select new PlanEnergia(g, g, g == activo, PlanesEnergia.EsDeBisturi(g)));
        }
        return d;
    }

    private void Powercfg(params string[] argumentos)
    {
        ResultadoProceso a = _procesos.Ejecutar(_rutaPowercfg, argumentos, 30, false, 5000);
        if (a.ExitCode == 0) return;
        string b = (a.Salida + a.Error).Trim();
        // Only the verb, the exit code and any output go into the message, so the full argument
        // list is not echoed.
        throw new System.InvalidOperationException($"powercfg {argumentos[0]} devolvió {a.ExitCode} {b}".TrimEnd());
    }

    public void CrearPlan(string baseGuid, string guid, string nombre, string? descripcion)
    {
        // Only guids recognised as the tool's own may be created, which keeps BorrarPlan able to
        // remove whatever this created.
        if (!PlanesEnergia.EsDeBisturi(guid))
        {
            throw new System.InvalidOperationException("Bisturí sólo crea planes propios, y " + guid + " no lo es");
        }
        // The copy must exist before it can be renamed, so duplicate comes first.
        Powercfg("/duplicatescheme", baseGuid, guid);
        // The description is passed only when given, so an empty one leaves the duplicated
        // description as it was.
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
        // Deletion is refused for any plan the tool did not create, including built-in ones.
        if (!PlanesEnergia.EsDeBisturi(guid))
        {
            throw new System.InvalidOperationException("Bisturí nunca borra un plan que no creó (" + guid + ")");
        }
        Powercfg("/delete", guid);
    }

    public ValorEnergia Valor(string plan, string subgrupo, string ajuste)
    {
        string def = $@"{RutaAjustes}\{subgrupo}\{ajuste}";
        // A setting with no definition key reports NoExiste; one that is defined but has no stored
        // index reports present with null AC/DC.
        if (!_registro.ExisteClave("HKLM", def)) return ValorEnergia.NoExiste;
        long? ac = Indice("ACSettingIndex");
        long? dc = Indice("DCSettingIndex");
        return new ValorEnergia(true, ac, dc);

        long? Indice(string idx)
        {
            // The plan's own override wins; otherwise the per-plan default under the setting
            // definition is used, and null when neither exists.
            LecturaRegistro a = _registro.Leer("HKLM", $@"{RutaPlanes}\{plan}\{subgrupo}\{ajuste}", idx);
            if (a.ExisteValor) return ALong(a.Valor);
            LecturaRegistro b = _registro.Leer("HKLM", def + @"\DefaultPowerSchemeValues\" + plan, idx);
            if (!b.ExisteValor) return null;
            return ALong(b.Valor);
        }
    }

    public void PonerValorPowercfg(string plan, string subgrupo, string ajuste, long? ac, long? dc)
    {
        void Una(string orden, long valor)
        {
            ResultadoProceso b = _procesos.Ejecutar(
                _rutaPowercfg,
                [orden, plan, subgrupo, ajuste, valor.ToString(System.Globalization.CultureInfo.InvariantCulture)], 30, false, 5000);
            if (b.ExitCode != 0) throw new System.InvalidOperationException($"powercfg {orden} devolvió {b.ExitCode}");
        }
        // Either side may be null, which leaves that power source untouched.
        if (ac.HasValue)
        {
            Una("/setacvalueindex", ac.GetValueOrDefault());
        }
        if (dc.HasValue)
        {
            Una("/setdcvalueindex", dc.GetValueOrDefault());
        }
        // Changes to the active plan only take effect after it is re-activated, so setactive is
        // reissued for it alone.
        if (string.Equals(plan, PlanActivo(), System.StringComparison.OrdinalIgnoreCase))
        {
            Powercfg("/setactive", plan);
        }
    }

    /// <summary>
    /// Writes the index straight into the plan key, with no re-activation, so an active plan may
    /// not pick it up until activated again.
    /// </summary>
    public void PonerValorRegistro(string plan, string subgrupo, string ajuste, long? ac, long? dc)
    {
        string a = $@"{RutaPlanes}\{plan}\{subgrupo}\{ajuste}";
        if (ac.HasValue)
        {
            _registro.Escribir("HKLM", a, "ACSettingIndex", "DWord", ac.GetValueOrDefault());
        }
        if (dc.HasValue)
        {
            _registro.Escribir("HKLM", a, "DCSettingIndex", "DWord", dc.GetValueOrDefault());
        }
    }

    public bool? Hibernacion()
    {
        // The explicit value wins over the default one; null means neither is stored.
        LecturaRegistro a = _registro.Leer("HKLM", RutaPower, "HibernateEnabled");
        if (a.ExisteValor)
        {
            return ALong(a.Valor) != 0;
        }
        LecturaRegistro b = _registro.Leer("HKLM", RutaPower, "HibernateEnabledDefault");
        if (b.ExisteValor)
        {
            return ALong(b.Valor) != 0;
        }
        return null;
    }

    public void PonerHibernacion(bool activada)
    {
        ResultadoProceso a = _procesos.Ejecutar(_rutaPowercfg, ["/hibernate", activada ? "on" : "off"], 60, false, 5000);
        if (a.ExitCode == 0) return;
        // When enabling fails the flag is written to the registry directly instead of throwing; a
        // failed disable still throws.
        if (activada)
        {
            _registro.Escribir("HKLM", RutaPower, "HibernateEnabled", "DWord", 1);
            return;
        }
        throw new System.InvalidOperationException($"powercfg /hibernate devolvió {a.ExitCode}");
    }

    [GeneratedRegex("^[0-9a-fA-F-]{36}$")]
    private static partial Regex PlanEnClave();

    [GeneratedRegex("\\r?\\n")]
    private static partial Regex SaltoDeLinea();

    [GeneratedRegex("([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\\s+\\((.*)\\)")]
    private static partial Regex LineaPlan();
}
