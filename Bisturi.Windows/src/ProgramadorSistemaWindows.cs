using Bisturi.Nucleo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// Las tareas de un solo uso que corren como SYSTEM: cada una ejecuta <c>BisturiMotor.exe</c> sobre
/// un archivo de trabajo, en la carpeta <c>\Bisturi\</c> del Programador. Los archivos van en una
/// carpeta que solo SYSTEM y los administradores pueden escribir.
/// </summary>
public sealed class ProgramadorSistemaWindows(Bitacora log, string rutaMotor) : IProgramadorSistema
{
    private const string CarpetaTareas = "\\Bisturi";
    private const string Prefijo = "Sistema-";

    public string CarpetaSistema { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bisturi", "sistema");

    public bool PuedeBarrer => CarpetaProtegida.EsAdmin();

    /// <summary>Un archivo de trabajo que otro usuario pudiera editar correría como SYSTEM.</summary>
    public string PrepararCarpeta() => CarpetaProtegida.Crear(CarpetaSistema);

    private static dynamic Carpeta()
    {
        dynamic svc = ComTareas.Conectar();
        try { return svc.GetFolder(CarpetaTareas); }
        catch (Exception e) when (ComTareas.NoExiste(e)) { return svc.GetFolder("\\").CreateFolder(CarpetaTareas.TrimStart('\\'), null); }
    }

    public void Registrar(string nombre, string archivoTrabajo)
    {
        if (!File.Exists(rutaMotor)) throw new FileNotFoundException("No está BisturiMotor.exe junto al programa.", rutaMotor);
        dynamic svc = ComTareas.Conectar();
        dynamic def = svc.NewTask(0);
        def.RegistrationInfo.Author = "Bisturí";
        def.RegistrationInfo.Description = "Cambio de Bisturí como SYSTEM (se borra al terminar).";
        // Service-account logon (5) as SYSTEM with the highest run level (1).
        def.Principal.UserId = "SYSTEM";
        def.Principal.LogonType = 5;
        def.Principal.RunLevel = 1;
        dynamic s = def.Settings;
        s.Enabled = true;
        s.Hidden = true;
        s.AllowDemandStart = true;
        s.DisallowStartIfOnBatteries = false;
        s.StopIfGoingOnBatteries = false;
        s.ExecutionTimeLimit = "PT30M";
        // No trigger: the task runs only when Iniciar asks for it.
        dynamic accion = def.Actions.Create(0);
        accion.Path = rutaMotor;
        accion.Arguments = "\"" + archivoTrabajo + "\"";
        accion.WorkingDirectory = Path.GetDirectoryName(rutaMotor);
        // 6 = create or update; 5 = service account, with no password.
        Carpeta().RegisterTaskDefinition(nombre, def, 6, "SYSTEM", null, 5, null);
        log.Detalle("Tarea de SYSTEM registrada: " + nombre);
    }

    public void Iniciar(string nombre) => Carpeta().GetTask(nombre).Run(null);

    public void Detener(string nombre) => Carpeta().GetTask(nombre).Stop(0);

    public void Borrar(string nombre) => Carpeta().DeleteTask(nombre, 0);

    public IReadOnlyList<string> TareasTemporales()
    {
        dynamic svc = ComTareas.Conectar();
        dynamic carpeta;
        // No folder means no task was ever left behind.
        try { carpeta = svc.GetFolder(CarpetaTareas); }
        catch (Exception e) when (ComTareas.NoExiste(e)) { return []; }
        var nombres = new List<string>();
        foreach (dynamic t in carpeta.GetTasks(1))
        {
            string n = t.Name;
            if (n.StartsWith(Prefijo, StringComparison.Ordinal)) nombres.Add(n);
        }
        return nombres;
    }
}
