using System.Text.Json;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Windows;

/// <summary>
/// El administrador de memoria (compresión, combinación de páginas, prefetch…) por
/// <c>Get-MMAgent</c>, <c>Enable-MMAgent</c> y <c>Disable-MMAgent</c>.
/// </summary>
public sealed class MemoriaWindows(IProcesos procesos) : IMemoriaSistema
{
    private static string PowerShell => Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");

    private ResultadoProceso Correr(string comando)
        => procesos.Ejecutar(PowerShell, ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", comando], 60);

    /// <summary>Null si no se pudo leer (por ejemplo, con SysMain apagado).</summary>
    public IReadOnlyDictionary<string, bool> Leer()
    {
        var campos = string.Join(',', ProveedorMemoria.Ajustes);
        var r = Correr($"Get-MMAgent | Select-Object {campos} | ConvertTo-Json -Compress");
        if (r.ExitCode != 0 || string.IsNullOrWhiteSpace(r.Salida)) return null!;
        try
        {
            using var doc = JsonDocument.Parse(r.Salida);
            var d = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Settings the cmdlet does not report on this build are left out rather than guessed.
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) d[p.Name] = p.Value.GetBoolean();
            return d;
        }
        catch (JsonException) { return null!; }
    }

    public void Poner(string ajuste, bool valor)
    {
        // Only the known setting names reach the command line.
        var nombre = ProveedorMemoria.Ajustes.FirstOrDefault(a => a.Equals(ajuste, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("ajuste de memoria desconocido: " + ajuste);
        var r = Correr($"{(valor ? "Enable" : "Disable")}-MMAgent -{nombre} -ErrorAction Stop");
        if (r.ExitCode != 0)
            throw new InvalidOperationException($"{(valor ? "Enable" : "Disable")}-MMAgent -{nombre} falló: {(r.Error + " " + r.Salida).Trim()}");
    }
}
