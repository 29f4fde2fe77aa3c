// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// El equipo y sus usuarios, del archivo de estado; las rutas, del disco de verdad.
using System.Text.RegularExpressions;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed partial class EquipoLocal : IEquipo
{
    /// <summary>La cuenta con la que corre el trabajo de SYSTEM.</summary>
    internal static readonly Usuario Sistema = new() { Nombre = @"NT AUTHORITY\SYSTEM", Sid = "S-1-5-18" };

    private readonly ArchivoEstado _archivo;

    internal EquipoLocal(ArchivoEstado archivo) => _archivo = archivo;

    /// <summary>Quién corre este proceso: SYSTEM mientras el motor hace un trabajo de SYSTEM, si no el usuario del estado.</summary>
    internal static Usuario DelProceso(Estado e) => EquipoSimulado.EsSistema ? Sistema : e.Equipo.UsuarioProceso;

    public bool EsAdmin() => EquipoSimulado.EsSistema || _archivo.Leer(e => e.Equipo.Admin);

    public UsuarioSistema UsuarioProceso() => _archivo.Leer(e => Como(DelProceso(e)));

    public UsuarioSistema UsuarioInteractivo() => _archivo.Leer(e => Como(e.Equipo.UsuarioInteractivo ?? e.Equipo.UsuarioProceso));

    /// <summary>Cargado es que su clave exista en HKU.</summary>
    public bool HiveUsuarioCargado(string sid) => _archivo.Leer(e => e.Registro.ContainsKey("HKU\\" + sid));

    public bool ExisteRuta(string ruta) => File.Exists(ruta) || Directory.Exists(ruta);

    /// <summary>Las <c>%VARIABLES%</c> del estado; una que no está queda como vino, igual que en Windows.</summary>
    public string ExpandirVariables(string texto)
    {
        var variables = _archivo.Leer(e => e.Equipo.Variables);
        return Variable().Replace(texto, m => variables.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
    }

    public string NombreEquipo() => _archivo.Leer(e => e.Equipo.Nombre);

    private static UsuarioSistema Como(Usuario u) => new(u.Nombre, u.Sid);

    [GeneratedRegex("%([^%]+)%")]
    private static partial Regex Variable();
}
