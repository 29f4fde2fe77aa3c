using System.Text.Json.Nodes;
using Bisturi.Nucleo.Catalogo;

namespace Bisturi.Nucleo.Sistema;

/// <summary>
/// Revisa una operación de Nivel System antes de hacerla, del lado de quien la pide y del lado de
/// SYSTEM: que sea del vocabulario, que traiga lo que necesita y que ninguna guarda la prohíba.
/// </summary>
public static class OperacionesSistema
{
    private static readonly string[] Inicios = ["Boot", "System", "Automatic", "AutomaticDelayed", "Manual", "Disabled"];

    /// <summary>La operación lista para hacerse (el hive en mayúsculas, la ruta sin barras de sobra); tira si no se puede hacer.</summary>
    public static OperacionSistema Normalizar(OperacionSistema o, Guardas guardas, bool experto)
    {
        static string Falta(string? v, string campo, string op) =>
            string.IsNullOrWhiteSpace(v) ? throw new InvalidDataException($"La operación {op} no trae {campo}.") : v.Trim();

        OperacionSistema lista;
        Accion accion;
        switch (o.Op)
        {
            case "reg-set" or "reg-del":
                var hive = Falta(o.Hive, "hive", o.Op).ToUpperInvariant();
                // SYSTEM sólo toca la máquina: su HKCU no es el del usuario.
                if (hive != "HKLM") throw new InvalidOperationException($"SYSTEM sólo escribe en HKLM, no en {hive}.");
                var ruta = Falta(o.Ruta, "ruta", o.Op).Trim('\\');
                var nombre = o.Nombre ?? throw new InvalidDataException($"La operación {o.Op} no trae nombre.");
                lista = o.Op == "reg-set"
                    ? o with { Hive = hive, Ruta = ruta, Tipo = Falta(o.Tipo, "tipo", o.Op), Valor = o.Valor ?? throw new InvalidDataException("La operación reg-set no trae valor.") }
                    : o with { Hive = hive, Ruta = ruta, Tipo = null, Valor = null };
                accion = new Accion(new JsonObject { ["tipo"] = "registro", ["hive"] = hive, ["ruta"] = ruta, ["nombre"] = nombre });
                break;
            case "tarea":
                lista = o with { Ruta = Falta(o.Ruta, "ruta", o.Op), Nombre = Falta(o.Nombre, "nombre", o.Op),
                    Habilitada = o.Habilitada ?? throw new InvalidDataException("La operación tarea no dice si habilitar o deshabilitar.") };
                accion = new Accion(new JsonObject { ["tipo"] = "tarea", ["ruta"] = lista.Ruta, ["nombre"] = lista.Nombre });
                break;
            case "servicio":
                var inicio = Falta(o.Inicio, "inicio", o.Op);
                if (!Inicios.Contains(inicio)) throw new InvalidDataException("Inicio desconocido: " + inicio);
                lista = o with { Nombre = Falta(o.Nombre, "nombre", o.Op), Inicio = inicio };
                accion = new Accion(new JsonObject { ["tipo"] = "servicio", ["nombre"] = lista.Nombre });
                break;
            default:
                throw new InvalidDataException("Operación de SYSTEM desconocida: " + o.Op);
        }
        if (guardas.Revisar(accion, experto) is { } razon) throw new InvalidOperationException("BLOQUEADO por guarda: " + razon);
        return lista;
    }
}
