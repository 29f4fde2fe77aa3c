namespace Bisturi.Nucleo.Proveedores;

/// <summary>
/// El código que devuelve DISM dice muy poco si el usuario es quien tiene que decidir
/// qué hacer. Acá se traduce a un motivo y a la recomendación de qué hacer con él.
/// </summary>
public static class MensajesDism
{
    public static string Traducir(int codigo, string que)
    {
        // Negative HRESULTs are formatted as their unsigned hex form, for example -2146498511
        // becomes "0x800F082F".
        var hex = $"0x{codigo:X8}";
        var porque = hex switch
        {
            "0x800F082F" => "Windows tiene un cambio de componentes pendiente de reinicio: reiniciá y probá de nuevo",
            "0x8000FFFF" => "Windows no pudo terminar la operación. Si no reiniciaste desde que lo quitaste, reiniciá y probá de nuevo; si ya reiniciaste, es una falla de Windows con este componente (pasa con el Modo IE en 24H2) y probablemente no se pueda volver a poner",
            "0x800F0954" => "no se pudo bajar de Windows Update (¿una directiva o un servidor WSUS lo impide?)",
            "0x800F081F" or "0x800F0950" => "no están los archivos del componente: hace falta internet (Windows Update)",
            "0x800F0922" => "Windows no pudo terminar la operación: reiniciá y probá de nuevo",
            _ => $"DISM devolvió {hex}",
        };
        return $"No se pudo {que}: {porque} ({hex}).";
    }

    /// <summary>
    /// DISM sigue trabajando aunque se nos venza el plazo. Cortarlo deja el servicio
    /// trabado.
    /// </summary>
    public static string SigueTrabajando(string nombre, int minutos)
        => $"Windows sigue trabajando con {nombre} después de {minutos} minutos (si lo está bajando de Windows Update puede tardar más). No se cortó: sigue solo en segundo plano. Revisá en un rato con Recargar; si no cambió, reiniciá la PC.";

    /// <summary>
    /// 3010 means the operation succeeded but a reboot is required, so it is treated as success.
    /// </summary>
    public static bool Exito(int codigo) => codigo is 0 or 3010;
}
