using System.Globalization;

namespace Bisturi.Licencia;

/// <summary>
/// Los datos de la máquina con que se arma el código de esta PC (Licencias.CodigoDeEstaPc).
/// La app puede poner un lector propio; el de fábrica lee el nombre del equipo, la cantidad de
/// procesadores y el id de la instalación (MachineGuid en Windows, /etc/machine-id en Linux).
/// </summary>
public static class Huella
{
    public static Func<string[]> Lector { get; set; } = Leer;

    private static string[] Leer()
    {
        var datos = new List<string> { Environment.MachineName, Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture) };
        string? id = null;
        if (OperatingSystem.IsWindows())
            id = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        else if (File.Exists("/etc/machine-id"))
            id = File.ReadAllText("/etc/machine-id").Trim();
        if (!string.IsNullOrEmpty(id)) datos.Add(id);
        return [.. datos];
    }
}
