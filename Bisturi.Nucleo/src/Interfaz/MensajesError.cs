using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;

namespace Bisturi.Nucleo.Interfaz;

// Traduce un error a algo humano y accionable, para los catch de las pantallas.
// La cadena de InnerException se recorre por ENTERO a propósito: con varios niveles
// de "Error al [acción]: ..." envolviendo, truncarla dejaría en pantalla el dump de .NET.
public static class MensajesError
{
    public static string Traducir(Exception e, Textos tx)
    {
        // The first exception in breadth-first order that has a known message wins, so outer
        // wrappers take priority over their causes.
        foreach (var x in Cadena(e))
        {
            var humano = Clasificar(x, tx);
            if (humano != null) return humano;
        }
        return tx.T("err.generico", "Bisturí no pudo completar esto. No se tocó nada más. En Ajustes, usá \"Crear reporte de soporte\" y mandanoslo.");
    }

    // Captura robusta en los catch hondos: se clasifica por la cadena entera; si nada
    // coincide se deja un texto fijo en lugar del ToString() del tipo.
    public static string Inesperado(Exception e, Textos tx)
    {
        foreach (var x in Cadena(e))
        {
            var humano = Clasificar(x, tx);
            if (humano != null) return humano;
        }
        return tx.T("err.inesperado", "Algo falló en esta pantalla y Bisturí lo anotó. Sigue andando, pero lo que estabas haciendo puede haber quedado a medias. En Ajustes, usá \"Crear reporte de soporte\" y mandanoslo.");
    }

    // El mensaje de "Bisturí no pudo abrirse". Distingue el caso en que lo que falló fue
    // no poder usar su carpeta de datos (acceso, E/S o seguridad): ahí lo accionable es
    // comprobar eso (disco, admin, reinstalar); si no, se usa Traducir.
    public static string ArranqueFallido(Exception e, Textos tx, string carpetaDatos)
    {
        var cabeza = tx.T("err.arranque", "Bisturí no pudo abrirse.");
        var cadena = Cadena(e);
        bool EsFalloDeDatos(Exception x) => x is UnauthorizedAccessException
                                || x is System.IO.IOException
                                || x is SecurityException;
        // Any data-folder-type failure anywhere in the chain, even deeply nested, takes priority
        // over the generic translation.
        var detalle = cadena.Any(EsFalloDeDatos)
            ? tx.T("err.arranque.datos", "No pudo usar su carpeta de datos ({0}). Revisá que el disco tenga espacio libre y que tu usuario sea administrador; si sigue igual, reinstalá Bisturí. No se tocó nada de Windows.", carpetaDatos)
            : Traducir(e, tx);
        return cabeza + Environment.NewLine + Environment.NewLine + detalle;
    }

    // BFS sobre la cadena entera: InnerException + AggregateException.Flatten().
    // Con tope de nodos contra ciclos patológicos.
    private static IEnumerable<Exception> Cadena(Exception e)
    {
        var cola = new Queue<Exception>();
        if (e != null) cola.Enqueue(e);
        // At most 20 exceptions are yielded, which caps the loop even if a chain points back into
        // itself.
        for (int vistos = 0; cola.Count > 0 && vistos < 20; vistos++)
        {
            var x = cola.Dequeue();
            yield return x;
            if (x is AggregateException ag)
                foreach (var inner in ag.Flatten().InnerExceptions) cola.Enqueue(inner);
            else if (x.InnerException != null)
                cola.Enqueue(x.InnerException);
        }
    }

    // Los accesos IOException y Win32Exception traen el código nativo en HResult:
    // FACILITY_WIN32 (0x8007) << 16 | código.
    private static int CodigoWin32(int hresult)
        => ((hresult >> 16) & 0xFFFF) == 0x8007 ? hresult & 0xFFFF : 0;

    private static string Clasificar(Exception e, Textos tx)
    {
        // Ya viene redactado desde donde se lanza: se muestra tal cual.
        if (e is ErrorParaLaPersona) return e.Message;
        if (e is ExternalException ee)
        {
            // Win32Exception exposes the native code directly; other ExternalException types carry
            // it only inside HResult.
            var codigo = e is Win32Exception w1 ? w1.NativeErrorCode : CodigoWin32(ee.HResult);
            switch (codigo)
            {
                case 225:  // ERROR_VIRUS_INFECTED
                case 1260: // ERROR_VIRUS_DELETED
                    return tx.T("err.bloqueado", "Windows o tu antivirus bloqueó a Bisturí. Agregalo a las excepciones del antivirus (o de Seguridad de Windows) y volvé a intentar.");
                case 5:    // ERROR_ACCESS_DENIED
                    return tx.T("err.denegado", "Bisturí no tuvo permiso para hacer esto: lo frenó Windows o tu antivirus. Si usás un antivirus, agregá Bisturí a sus excepciones; si no, cerrá los programas que puedan estar usándolo y volvé a intentar.");
                case 1051: // ERROR_DEPENDENT_SERVICES_RUNNING
                case 1053: // ERROR_SERVICE_REQUEST_TIMEOUT
                case 1460: // ERROR_TIMEOUT
                    return tx.T("err.servicio", "Un servicio de Windows no respondió a tiempo. Esperá un minuto y volvé a intentar; si sigue igual, reiniciá la PC.");
                case 112:  // ERROR_DISK_FULL
                    return tx.T("err.disco", "No hay espacio suficiente en el disco. Liberá espacio y volvé a intentar.");
            }
        }
        // Timeout de ServiceController, reconocido por nombre de tipo.
        if (e.GetType().FullName == "System.ServiceProcess.TimeoutException")
            return tx.T("err.servicio", "Un servicio de Windows no respondió a tiempo. Esperá un minuto y volvé a intentar; si sigue igual, reiniciá la PC.");
        if (e is UnauthorizedAccessException || e is SecurityException)
            return tx.T("err.permiso", "Windows no le dio permiso a Bisturí para tocar eso. Cerrá otros programas que lo usen, revisá que tu usuario sea administrador y volvé a intentar.");
        if (e is FileNotFoundException || e is DirectoryNotFoundException || e is DriveNotFoundException)
            return tx.T("err.noexiste", "Un archivo o carpeta que Bisturí necesita no existe (¿lo borraron o es un disco desconectado?). Revisalo y volvé a intentar.");
        if (e is PathTooLongException)
            return tx.T("err.rutalarga", "La ruta es demasiado larga para Windows. Usá una carpeta más corta y volvé a intentar.");
        if (e is IOException io)
        {
            switch (CodigoWin32(io.HResult))
            {
                case 32:  // ERROR_SHARING_VIOLATION
                case 33:  // ERROR_LOCK_VIOLATION
                    return tx.T("err.enuso", "El archivo está en uso por otro programa. Cerralo (o esperá un momento) y volvé a intentar.");
                case 39:  // ERROR_HANDLE_DISK_FULL
                case 112: // ERROR_DISK_FULL
                    return tx.T("err.disco", "No hay espacio suficiente en el disco. Liberá espacio y volvé a intentar.");
                case 2:   // ERROR_FILE_NOT_FOUND
                case 3:   // ERROR_PATH_NOT_FOUND
                    return tx.T("err.noexiste", "Un archivo o carpeta que Bisturí necesita no existe (¿lo borraron o es un disco desconectado?). Revisalo y volvé a intentar.");
            }
            // Una IOException sin código Win32 lanzada por Bisturí ya trae un mensaje
            // pensado para la persona: se muestra tal cual.
            if (CodigoWin32(io.HResult) == 0 && LoLanzoBisturi(io) && io.Message.Length > 0)
                return io.Message;
        }
        // De la falla de red se muestra sólo el código de estado, no el mensaje (que trae la URL).
        if (e is HttpRequestException he)
        {
            // Only responses with a status code get the server message; without one the next check
            // treats it as a connection failure.
            if (he.StatusCode is { } s)
                return tx.T("err.servidor", "El servidor contestó con un error ({0}). No es tu conexión: probá de nuevo en unos minutos.", (int)s);
        }
        if (e is HttpRequestException || e is SocketException)
            return tx.T("err.internet", "No se pudo conectar. Revisá tu conexión a internet y volvé a intentar.");
        // A cancellation that wraps a TimeoutException falls through to the timeout message
        // instead of "cancelled".
        if (e is OperationCanceledException && e.InnerException is not TimeoutException)
            return tx.T("err.cancelado", "Se canceló antes de terminar. Podés volver a intentarlo.");
        if (e is TimeoutException || e is OperationCanceledException)
            return tx.T("err.tiempo", "La operación tardó demasiado y se cortó. Volvé a intentar; si sigue igual, reiniciá la PC.");

        if (e is InvalidOperationException || e is InvalidDataException || e is ArgumentException || e is NotSupportedException)
        {
            // Lo lanzó Bisturí mismo: ese texto ya está pensado para la persona, mostrarlo es
            // más útil que cualquier traducción. Los de .NET no tienen nada útil que decir.
            if (LoLanzoBisturi(e) && e.Message.Length > 0) return e.Message;
        }
        // Null means "not recognised" and tells the caller to keep walking the chain.
        return null;
    }

    // ¿La lanzó un assembly de Bisturí (no uno de .NET)? TargetSite es el método donde
    // se lanzó la excepción.
    private static bool LoLanzoBisturi(Exception e)
        => e.TargetSite?.Module.Assembly.GetName().Name
           ?.StartsWith("Bisturi", StringComparison.OrdinalIgnoreCase) ?? false;
}

// Error que Bisturí ya redactó en lenguaje para la persona (con el "qué hago ahora" incluido):
// Clasificar lo muestra tal cual, sin reempaquetarlo en el genérico.
public sealed class ErrorParaLaPersona : InvalidOperationException
{
    public ErrorParaLaPersona(string mensaje) : base(mensaje) { }
    public ErrorParaLaPersona(string mensaje, Exception causa) : base(mensaje, causa) { }
}
