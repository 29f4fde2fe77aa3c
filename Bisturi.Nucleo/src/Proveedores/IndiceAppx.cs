/*
 * Indexes installed packages and provisioned entries by lowercased name, then answers each query
 * by merging both sources into one AppxRaw per package name. Buscar uses an exact lookup or a
 * wildcard scan through Coinciden, folds every hit into an Acumulado, and caches the finished list
 * under the exact query text. The indexes are filled only in the constructor.
 */
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Proveedores;

public sealed record PaqueteInstalado(string Nombre, string NombreCompleto, string Ubicacion, bool SinRemover);

/// <summary>
/// Busca paquetes por nombre (admite comodines) sobre los paquetes instalados y
/// provisionados ya leídos, y recuerda el resultado de cada búsqueda.
/// </summary>
public sealed partial class IndiceAppx
{
    /// <summary>
    /// Both indexes are keyed by the lowercased name and keep every entry under that key, so
    /// repeated names accumulate instead of replacing each other.
    /// </summary>
    private readonly Dictionary<string, List<PaqueteInstalado>> _instalados = new();
    private readonly Dictionary<string, List<(string, string)>> _provisionados = new();
    /// <summary>
    /// Keys compare ordinally, so "Foo" and "foo" are cached as two entries even though they
    /// produce the same matches.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<AppxRaw>> _memo = new(StringComparer.Ordinal);

    public IndiceAppx(IEnumerable<PaqueteInstalado> instalados, IEnumerable<(string Nombre, string PackageName)> provisionados)
    {
        foreach (var p in instalados)
        {
            var clave = p.Nombre.ToLowerInvariant();
            if (!_instalados.TryGetValue(clave, out var lista)) _instalados[clave] = lista = [];
            lista.Add(p);
        }
        foreach (var p in provisionados)
        {
            var clave = p.Nombre.ToLowerInvariant();
            if (!_provisionados.TryGetValue(clave, out var lista)) _provisionados[clave] = lista = [];
            lista.Add(p);
        }
    }

    public IReadOnlyList<AppxRaw> Buscar(string paquete)
    {
        if (_memo.TryGetValue(paquete, out var memo)) return memo;

        var encontrados = new Dictionary<string, Acumulado>(StringComparer.OrdinalIgnoreCase);
        // Any '*', '?' or '[' in the query switches to a pattern scan over every key. Anything
        // else is a single dictionary lookup.
        var comodin = Comodin().IsMatch(paquete);
        var clave = paquete.ToLowerInvariant();

        IEnumerable<PaqueteInstalado> instalados = Coinciden(_instalados, clave, comodin);
        foreach (var p in instalados)
        {
            // Hits with the same Nombre merge into one accumulator regardless of casing. For
            // example, two installed entries named X both add their full names to Completos, and a
            // provisioned X sets Provisionado on that same result.
            if (!encontrados.TryGetValue(p.Nombre, out var a)) encontrados[p.Nombre] = a = new(p.Nombre);
            a.Instalado = true;
            a.Completos.Add(p.NombreCompleto);
            if (!string.IsNullOrEmpty(p.Ubicacion)) a.Ubicaciones.Add(p.Ubicacion);
            if (p.SinRemover) a.SinRemover = true;
        }

        IEnumerable<(string Nombre, string PackageName)> provisionados = Coinciden(_provisionados, clave, comodin);
        foreach (var p in provisionados)
        {
            if (!encontrados.TryGetValue(p.Nombre, out var a)) encontrados[p.Nombre] = a = new(p.Nombre);
            a.Provisionado = true;
            a.Provisiones.Add(p.PackageName);
        }

        var resultado = encontrados.Values
            .Select(r => new AppxRaw(r.Nombre, r.Instalado, r.Provisionado, r.Completos, r.Provisiones, r.Ubicaciones, r.SinRemover))
            .ToList();
        _memo[paquete] = resultado;
        return resultado;
    }

    private static IEnumerable<T> Coinciden<T>(Dictionary<string, List<T>> indice, string clave, bool comodin)
    {
        // The query is lowercased like the index keys, so exact lookups ignore case. If nothing
        // matches, the result is an empty sequence.
        if (!comodin) return indice.TryGetValue(clave, out var lista) ? lista : [];
        return indice.Where(kv => Patron.Coincide(kv.Key, clave)).SelectMany(kv => kv.Value);
    }

    private sealed class Acumulado(string nombre)
    {
        public string Nombre { get; } = nombre;
        public bool Instalado { get; set; }
        public bool Provisionado { get; set; }
        public List<string> Completos { get; } = [];
        public List<string> Provisiones { get; } = [];
        public List<string> Ubicaciones { get; } = [];
        public bool SinRemover { get; set; }
    }

    [GeneratedRegex(@"[\*\?\[]")]
    private static partial Regex Comodin();
}
