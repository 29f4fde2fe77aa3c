using Bisturi.Nucleo.Interfaz;

namespace Bisturi.Nucleo.Actualizaciones.Aplicacion;

/// <summary>
/// Lo que Bisturí le dice a la persona cuando algo de la actualización falla.
/// El tipo técnico lo clasifica Bisturi.Licencia.Actualizaciones (sabe de redes y de discos);
/// acá se ordena el texto y nada más, para que el mismo fallo diga la misma frase en todas las pantallas.
/// </summary>
public static class MensajesActualizacion
{
    /// <summary>
    /// Classification lives in Bisturi.Licencia; here its tag is only turned into text.
    /// </summary>
    public static string Tipo(Exception e) => Bisturi.Licencia.Actualizaciones.TipoDeFallo(e);

    /// <summary>Cuando la búsqueda falla, la ficha ya trae el tipo clasificado.</summary>
    public static string DeBusqueda(FichaActualizacion ficha, TextoApp? t = null)
        => Texto(ficha.TipoError ?? "otro", t);

    /// <summary>
    /// Goes through Texto like DeBusqueda, so a given tag always yields the same sentence.
    /// </summary>
    public static string De(Exception e, TextoApp? t = null) => Texto(Tipo(e), t);

    public static string Texto(string tipo, TextoApp? t = null)
    {
        // Without a translator the Spanish defaults shown below are used.
        t ??= TextosApp.Es;
        // Unknown tags fall to the generic "otro" text. Each key's default is the Spanish sentence
        // beside it.
        return tipo switch
        {
            "sin-conexion" => t("act.err.sinconexion", "No hay conexión con el servidor de Bisturí. Revisá que la PC tenga internet y probá de nuevo."),
            // Firewall, antivirus o proxy: se avisa como corte de la red, no como fallo del programa.
            "bloqueado" => t("act.err.bloqueado", "Algo en tu red está cortando la conexión (firewall, antivirus, proxy, o una red que pide iniciar sesión). Probá con otra red, por ejemplo la del celular, o permití producto.example y descargas.producto.example."),
            "servidor-caido" => t("act.err.servidor", "El servidor de Bisturí no está respondiendo ahora. No pasa nada con tu PC: probá de nuevo en unos minutos."),
            "disco-lleno" => t("act.err.disco", "No hay espacio suficiente en el disco para bajar la actualización (hacen falta unos 150 MB libres). Liberá espacio y probá de nuevo."),
            "sin-permiso" => t("act.err.permiso", "Bisturí no pudo guardar la actualización en su carpeta (puede estar bloqueándola el antivirus). Probá de nuevo; si sigue igual, escribinos a hola@producto.example."),
            "tardo" => t("act.err.tardo", "La descarga tardó demasiado y se cortó. Probá de nuevo con mejor conexión."),
            "verificacion" => t("act.err.verificacion", "Lo que se bajó no coincide con el original de Bisturí (se cortó la descarga o algo en tu red lo cambió), así que no se instaló nada. Probá de nuevo; si sigue igual, probá desde otra red."),
            "no-esta" => t("act.err.noesta", "Esa actualización ya no está en el servidor. Buscá actualizaciones de nuevo."),
            "sin-publicar" => t("act.err.sinpublicar", "Todavía no hay versiones publicadas en este canal."),
            "cancelado" => t("act.err.cancelado", "Cancelaste la descarga. No se instaló nada."),
            _ => t("act.err.otro", "No se pudo completar la actualización. Probá de nuevo; si sigue igual, escribinos a hola@producto.example."),
        };
    }
}
