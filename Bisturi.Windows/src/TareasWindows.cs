using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// Las tareas programadas: por el servicio COM del Programador y, como segunda vía, por schtasks.
/// Las rutas de carpeta empiezan y terminan con <c>\</c>.
/// </summary>
public sealed class TareasWindows(IProcesos procesos) : ITareas
{
    /// <summary>Los estados de IRegisteredTask.State con los nombres que da PowerShell.</summary>
    private static string Estado(int estado) => estado switch
    { 1 => "Disabled", 2 => "Queued", 3 => "Ready", 4 => "Running", _ => "Unknown" };

    private static dynamic? Tarea(string ruta, string nombre)
    {
        try { return ComTareas.Obtener(ruta, nombre); }
        catch (Exception e) when (ComTareas.NoExiste(e)) { return null; }
    }

    public EstadoTareaRaw? Leer(string ruta, string nombre)
    {
        var t = Tarea(ruta, nombre);
        if (t == null) return null;
        return new EstadoTareaRaw(ruta, nombre, Estado((int)t.State), (bool)t.Enabled);
    }

    public void HabilitarCom(string ruta, string nombre, bool habilitada)
    {
        var t = Tarea(ruta, nombre) ?? throw new InvalidOperationException($"la tarea {ruta}{nombre} no existe");
        t.Enabled = habilitada;
    }

    public void HabilitarSchtasks(string ruta, string nombre, bool habilitada)
    {
        var r = procesos.Ejecutar(Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
            ["/Change", "/TN", ruta + nombre, habilitada ? "/ENABLE" : "/DISABLE"], 30);
        if (r.ExitCode != 0)
            throw new InvalidOperationException($"schtasks.exe devolvió {r.ExitCode}: {(r.Error + " " + r.Salida).Trim()}");
    }

    public bool ExportarXml(string ruta, string nombre, string destino)
    {
        try
        {
            var t = Tarea(ruta, nombre);
            if (t == null) return false;
            File.WriteAllText(destino, (string)t.Xml, System.Text.Encoding.Unicode);
            return true;
        }
        catch (Exception e) when (ComTareas.EsErrorDeCom(e)) { return false; }
    }

    public string Sddl(string ruta, string nombre)
    {
        try
        {
            // Owner, group and DACL (1 | 2 | 4): the SACL needs a privilege the check does not use.
            return (string?)Tarea(ruta, nombre)?.GetSecurityDescriptor(7) ?? "";
        }
        catch (Exception e) when (ComTareas.EsErrorDeCom(e)) { return ""; }
    }

    /// <summary>Las tareas fuera de <c>\Microsoft\</c>, ocultas incluidas.</summary>
    public IReadOnlyList<TareaProgramadaInfo> ListarTerceros()
    {
        var lista = new List<TareaProgramadaInfo>();
        Recorrer(ComTareas.Carpeta(ComTareas.Conectar(), "\\"), lista);
        return lista;
    }

    private static void Recorrer(dynamic carpeta, List<TareaProgramadaInfo> lista)
    {
        string ruta = ((string)carpeta.Path).TrimEnd('\\') + "\\";
        if (ruta.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) return;
        foreach (dynamic t in carpeta.GetTasks(1))
        {
            try
            {
                dynamic def = t.Definition;
                var acciones = new List<string>();
                // Only exec actions (type 0) have a command line; COM handlers and others are skipped.
                foreach (dynamic a in def.Actions)
                    if ((int)a.Type == 0) acciones.Add(((string)a.Path + " " + (string?)a.Arguments).Trim());
                var tipos = new List<int>();
                foreach (dynamic d in def.Triggers) tipos.Add((int)d.Type);
                lista.Add(new TareaProgramadaInfo(ruta, (string)t.Name, (bool)t.Enabled, string.Join(" ; ", acciones),
                    (string?)def.RegistrationInfo.Author ?? "", Disparador(tipos)));
            }
            catch (Exception e) when (ComTareas.EsErrorDeCom(e)) { /* una tarea ilegible no corta la lista */ }
        }
        foreach (dynamic sub in carpeta.GetFolders(0)) Recorrer(sub, lista);
    }

    /// <summary>
    /// Cuándo arranca la tarea, como lo lee la página de Salud: <c>boot</c> (al arrancar, tipo 8),
    /// <c>logon</c> (al iniciar sesión, tipo 9) o <c>programada</c> (cualquier otro disparador).
    /// </summary>
    private static string Disparador(List<int> tipos) => tipos.Contains(8) ? "boot" : tipos.Contains(9) ? "logon" : "programada";
}
