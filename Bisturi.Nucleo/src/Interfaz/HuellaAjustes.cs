using System.Globalization;
using Bisturi.Nucleo.Catalogo;
using Bisturi.Nucleo.Sistema;

namespace Bisturi.Nucleo.Interfaz;

// Huella de lo que Windows aplica hoy de cada categoría, para no leer todos los ajustes
// en cada arranque. Si la huella no cambió (y no pasaron 7 días), se reaprovecha lo ya
// leído; si no, se hace la lectura completa.
public static class HuellaAjustes
{
    // Cada cuánto se fuerza una lectura completa aunque nadie haya tocado nada.
    public const int DiasLecturaCompleta = 7;

    // Huella barata de una categoría: la fecha de última escritura de las claves de
    // registro que sus ajustes leen, y si cada tarea programada está habilitada.
    // Null cuando una clave o tarea no se puede leer o el tipo no está soportado:
    // en ese caso se relee.
    public static string De(Item item, IRegistro registro, ITareas tareas)
    {
        var partes = new List<string>();
        foreach (var a in item.Acciones)
        {
            string id, fecha;
            switch (a.Tipo)
            {
                case "registro":
                case "politica":
                {
                    var hive = a.Cad("hive", "HKLM");
                    var ruta = a.Cad("ruta", "");
                    fecha = Fecha(registro.UltimaEscritura(hive, ruta));
                    id = "r:" + hive + "\\" + ruta;
                    break;
                }
                case "servicio":
                {
                    var nombre = a.Cad("nombre", "");
                    fecha = Fecha(registro.UltimaEscritura("HKLM",
                        @"SYSTEM\CurrentControlSet\Services\" + nombre));
                    id = "s:" + nombre;
                    break;
                }
                case "tarea":
                {
                    var carpeta = a.Cad("ruta", "");
                    var nombre = a.Cad("nombre", "");
                    EstadoTareaRaw? raw;
                    try { raw = tareas.Leer(carpeta, nombre); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
                    // A missing task gets "-1" rather than null, so its absence is part of the
                    // fingerprint and reuse stays possible.
                    fecha = raw is null ? "-1" : (raw.Habilitada ? "on" : "off");
                    id = "t:" + carpeta + nombre;
                    break;
                }
                default: return null; // tipo no soportado → nunca reaprovecha
            }
            if (fecha is null) return null;
            // Ids are lowercased so the same key written with different casing yields the same
            // fingerprint; example part: "r:hklm\software\x=133..."
            partes.Add(id.ToLowerInvariant() + "=" + fecha);
        }
        // With no actions the result is the empty string, not null, so such a category can always
        // be reused.
        return string.Join("|", partes);
    }

    private static string Fecha(long? f) => f is null ? null : f.Value.ToString(CultureInfo.InvariantCulture);

    // Huella del estado guardado en disco (aplicados + originales: tamaño y hora de
    // escritura de cada uno; "-" si el archivo no existe).
    public static string SelloEstado(Rutas rutas)
    {
        return string.Join("|", new[] { rutas.Aplicados, rutas.Originales }.Select(f =>
        {
            if (!File.Exists(f)) return "-";
            var fi = new FileInfo(f);
            return $"{fi.Length}:{fi.LastWriteTimeUtc.Ticks}";
        }));
    }

    public static bool LecturaCompletaVencida(string ultima, DateTime ahoraUtc)
    {
        if (string.IsNullOrEmpty(ultima)
            || !DateTime.TryParse(ultima, CultureInfo.InvariantCulture,
                                  DateTimeStyles.RoundtripKind, out var u)) return true;
        u = u.ToUniversalTime();
        // Futura (desfase del reloj del sistema o archivo trucho): fail-safe, lectura completa.
        if (u > ahoraUtc.AddMinutes(5)) return true;
        return (ahoraUtc - u).TotalDays >= DiasLecturaCompleta;
    }

    // Decide el reaprovechamiento de Revalidar: el diccionario vista→huella de las vistas
    // existentes o null para lectura completa. Reaprovecha sólo si se está revalidando, la
    // última lectura completa es de menos de 7 días, el sello actual del estado guardado
    // coincide con el guardado y hay al menos una vista existente. Es una función pura
    // aparte para poder probarla sin UI ni el estado guardado.
    public static Dictionary<string, string> ParaCargar(
        bool revalidando, string ultimaCompleta, string selloGuardado, string selloActual,
        IEnumerable<(string vista, bool existe, string huella)> vistas, DateTime ahoraUtc)
    {
        if (!revalidando) return null;
        if (LecturaCompletaVencida(ultimaCompleta, ahoraUtc)) return null;
        // A null saved seal is compared as empty, so it only matches an empty current seal; any
        // change to either state file forces a full read.
        if (selloActual != (selloGuardado ?? "")) return null;
        var reuso = new Dictionary<string, string>();
        foreach (var v in vistas)
            if (v.existe) reuso[v.vista] = v.huella ?? "";
        // An empty dictionary becomes null, so callers only have to check for null to decide on a
        // full read.
        return reuso.Count > 0 ? reuso : null;
    }

    // Texto humano de cuándo se validó por última vez lo mostrado.
    public static string Hace(string fecha, DateTime ahora, TextoApp t = null)
    {
        t ??= TextosApp.Es;
        if (string.IsNullOrEmpty(fecha)
            || !DateTime.TryParse(fecha, CultureInfo.InvariantCulture,
                                  DateTimeStyles.RoundtripKind, out var cuando))
            return "";
        // Days are counted between calendar dates in local time, so a read at 23:50 shown at 00:10
        // already says "yesterday"; a future date gives zero or less and shows "today".
        var dias = (int)Math.Floor((ahora.Date - cuando.ToLocalTime().Date).TotalDays);
        if (dias <= 0) return t("hace.hoy", "hoy");
        if (dias == 1) return t("hace.ayer", "ayer");
        return t("hace.dias", "hace {0} días", dias);
    }
}
