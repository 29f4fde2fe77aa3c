// Parte del equipo simulado: el Windows de reemplazo con el que el núcleo corre en Linux.
// El Programador de tareas: cada tarea por su ruta completa, habilitada o no.
using System.Text;
using System.Xml.Linq;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.EquipoSimulado;

public sealed class TareasSimuladas : ITareas
{
    private readonly ArchivoEstado _archivo;

    internal TareasSimuladas(ArchivoEstado archivo) => _archivo = archivo;

    /// <summary>La carpeta con sus barras (<c>\Carpeta\</c>) más el nombre.</summary>
    private static string Completa(string ruta, string nombre)
    {
        var carpeta = (ruta ?? "").Trim();
        if (!carpeta.StartsWith('\\')) carpeta = "\\" + carpeta;
        if (!carpeta.EndsWith('\\')) carpeta += "\\";
        return carpeta + nombre;
    }

    public EstadoTareaRaw? Leer(string ruta, string nombre) => _archivo.Leer(e =>
    {
        var completa = Completa(ruta, nombre);
        if (!e.Tareas.TryGetValue(completa, out var t)) return null;
        var (carpeta, nombreReal) = RutasTarea.Dividir(e.Tareas.Keys.First(k => k.Equals(completa, StringComparison.OrdinalIgnoreCase)));
        return new EstadoTareaRaw(carpeta, nombreReal, t.Habilitada ? "Ready" : "Disabled", t.Habilitada);
    });

    // El COM del Programador y schtasks.exe terminan en lo mismo.
    public void HabilitarCom(string ruta, string nombre, bool habilitada) => Habilitar(ruta, nombre, habilitada);
    public void HabilitarSchtasks(string ruta, string nombre, bool habilitada) => Habilitar(ruta, nombre, habilitada);

    private void Habilitar(string ruta, string nombre, bool habilitada) => _archivo.Cambiar(e =>
    {
        var completa = Completa(ruta, nombre);
        if (!e.Tareas.TryGetValue(completa, out var t))
            throw new FileNotFoundException($"La tarea {completa} no existe.");
        if (!EquipoSimulado.EsSistema && t.SoloSistema)
            throw new UnauthorizedAccessException($"Acceso denegado: la tarea {completa} sólo la puede cambiar SYSTEM.");
        if (!EquipoSimulado.EsSistema && !e.Equipo.Admin)
            throw new UnauthorizedAccessException($"Acceso denegado: cambiar la tarea {completa} pide ser administrador.");
        t.Habilitada = habilitada;
    });

    /// <summary>Un XML de tarea sencillo (UTF-16, como schtasks /XML). Falso si la tarea no existe.</summary>
    public bool ExportarXml(string ruta, string nombre, string destino)
    {
        var completa = Completa(ruta, nombre);
        var t = _archivo.Leer(e => e.Tareas.GetValueOrDefault(completa));
        if (t is null) return false;
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var xml = new XDocument(new XDeclaration("1.0", "UTF-16", null),
            new XElement(ns + "Task", new XAttribute("version", "1.2"),
                new XElement(ns + "RegistrationInfo",
                    new XElement(ns + "Author", t.Autor),
                    new XElement(ns + "URI", completa)),
                new XElement(ns + "Settings", new XElement(ns + "Enabled", t.Habilitada ? "true" : "false")),
                new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(ns + "Exec", new XElement(ns + "Command", t.Accion)))));
        var carpeta = Path.GetDirectoryName(Path.GetFullPath(destino));
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
        File.WriteAllText(destino, xml.Declaration + Environment.NewLine + xml.Root, Encoding.Unicode);
        return true;
    }

    /// <summary>El equipo simulado no guarda permisos de tareas.</summary>
    public string Sddl(string ruta, string nombre) => "";
}
