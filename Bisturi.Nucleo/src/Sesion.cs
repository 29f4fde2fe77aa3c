using System.Reflection;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo;

/// <summary>
/// La sesión abierta: la raíz del programa (donde están <c>catalog/</c> y <c>data/</c>), las rutas
/// de datos, el log, la plataforma, las guardas, los proveedores y la corrida en curso. Lo que pasa
/// en ella se avisa por <see cref="AlEvento"/>.
/// </summary>
public sealed class Sesion
{
    private Guardas? _guardas;

    public Sesion(string raiz, SistemaWindows sistema, Bitacora log, Rutas rutas, string? version = null)
    {
        Raiz = Path.GetFullPath(raiz);
        Sistema = sistema;
        Log = log;
        Rutas = rutas;
        Version = version ?? VersionDelPrograma();
        ProveedoresBisturi.AgregarTodos(this);
    }

    public string Raiz { get; }
    public Rutas Rutas { get; }
    public Bitacora Log { get; }
    public SistemaWindows Sistema { get; }
    public string Version { get; }
    public RegistroProveedores Proveedores { get; } = new();
    public CorridaActual? Corrida { get; set; }

    /// <summary>Las guardas de <c>data/protegidos.json</c>, leídas la primera vez que se piden.</summary>
    public Guardas Guardas => _guardas ??= Guardas.Cargar(Raiz, Sistema.Registro);

    public event Action<EventoApp>? AlEvento;

    public void Emitir(EventoApp evento) => AlEvento?.Invoke(evento);

    /// <summary>Una sola operación como SYSTEM; si no salió, tira con el detalle.</summary>
    public void ComoSistemaUna(OperacionSistema operacion, bool experto = false)
    {
        var r = Sistema.ComoSistema.Ejecutar([operacion], experto: experto);
        if (r.Count == 0 || !r[0].Ok)
            throw new InvalidOperationException("SYSTEM no pudo hacer el cambio: " + (r.Count == 0 ? "sin resultado" : r[0].Detalle));
    }

    /// <summary>La versión del programa que corre (la informativa, sin el sufijo de compilación).</summary>
    public static string VersionDelPrograma()
    {
        var a = Assembly.GetEntryAssembly() ?? typeof(Sesion).Assembly;
        var v = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return v is null ? a.GetName().Version?.ToString(3) ?? "0.0.0" : v.Split('+')[0];
    }
}
