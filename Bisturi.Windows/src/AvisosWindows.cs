using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Proveedores;
using Bisturi.Nucleo.Sistema;
using Microsoft.Win32;
using global::Windows.Data.Xml.Dom;
using global::Windows.UI.Notifications;

namespace Bisturi.Windows;

/// <summary>
/// Los tres avisos <see cref="IAvisos"/> sobre Windows: el toast va por la API de WinRT, el mensaje
/// por <c>msg.exe</c> y ntfy por HTTP.
/// </summary>
public sealed class AvisosWindows : IAvisos
{
    /// <summary>Identificador de la aplicación ante el broker: el texto no lleva acentos ni espacios.</summary>
    public const string AppId = "Bisturi.App";

    /// <summary>Nombre visible del toast.</summary>
    public const string NombreVisible = "Bisturí";

    /// <summary>
    /// Clave donde viven el nombre y el ícono que Windows muestra para el <c>ApplicationId</c> de los toasts.
    /// </summary>
    private const string ClaveAppId = @"Software\Classes\AppUserModelId\" + AppId;

    public AvisosWindows(Sesiones contexto) => Contexto = contexto;
    public Sesiones Contexto { get; }

    /// <summary>
    /// Ícono del aviso: el PNG que va con el motor, en la carpeta de recursos.
    /// </summary>
    public static string RutaIcono => Path.Combine(AppContext.BaseDirectory, "Recursos", "bisturi.png");

    public void Toast(string titulo, string texto)
    {
        // El toast es por usuario: si quien mira la pantalla no es el que corre Bisturí, no le llegaría.
        var sid = Contexto.Registro.SidUsuario;
        // The identity handle is released at once. A null session SID skips the comparison.
        using (var ident = WindowsIdentity.GetCurrent())
        {
            if (sid != null && !string.Equals(ident.User?.Value, sid, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Bisturí corre con otra cuenta que la de la sesión abierta: el toast no le llegaría a quien mira la pantalla");
        }

        // La identidad se revisa en cada aviso, no una sola vez al instalar: si la ruta del ícono cambia,
        // la referencia se corrige sola. Un fallo no tira el aviso.
        RegistrarIdentidad();

        var xml = new XmlDocument();
        xml.LoadXml(TextoAviso.XmlToast(titulo, texto));
        var toast = new ToastNotification(xml);
        // The notifier id must equal AppId, the key registered above, or Windows has no name or
        // icon to show.
        ToastNotificationManager.CreateToastNotifier(AppId).Show(toast);
    }

    /// <summary>
    /// Pone la identidad en la <c>HKCU</c> del usuario de la sesión y también en la <c>HKCU</c> del proceso.
    /// </summary>
    private void RegistrarIdentidad()
    {
        var ruta = RutaIcono;
        try
        {
            var reg = Contexto.Registro;
            // A value is written only when it differs, so repeated toasts do not rewrite the
            // registry.
            if (!Coincide(reg.Leer("HKCU", ClaveAppId, "DisplayName"), NombreVisible))
                reg.Escribir("HKCU", ClaveAppId, "DisplayName", "String", NombreVisible);
            if (!Coincide(reg.Leer("HKCU", ClaveAppId, "IconUri"), ruta))
                reg.Escribir("HKCU", ClaveAppId, "IconUri", "String", ruta);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            Contexto.Log.Detalle("No se pudo registrar la identidad de las notificaciones para el usuario de la sesión: " + e.Message);
        }

        // La propia HKCU del proceso, por la API de registro.
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise.
            using var clave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClaveAppId);
            if (!string.Equals(clave!.GetValue("DisplayName") as string, NombreVisible, StringComparison.Ordinal))
                clave.SetValue("DisplayName", NombreVisible, RegistryValueKind.String);
            if (!string.Equals(clave.GetValue("IconUri") as string, ruta, StringComparison.Ordinal))
                clave.SetValue("IconUri", ruta, RegistryValueKind.String);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Contexto.Log.Detalle("No se pudo registrar la identidad de las notificaciones para el usuario del proceso: " + e.Message);
        }
    }

    /// <summary>Si el valor ya está puesto no se reescribe.</summary>
    private static bool Coincide(LecturaRegistro l, string esperado)
        => l.ExisteValor && string.Equals(Valores.ATexto(l.Valor!), esperado, StringComparison.Ordinal);

    public void Msg(string texto)
    {
        var r = Contexto.Procesos.Ejecutar(Path.Combine(Environment.SystemDirectory, "msg.exe"),
            ["*", "/TIME:43200", TextoAviso.ParaMsg(texto)], 30);
        if (r.ExitCode != 0) throw new InvalidOperationException($"msg.exe devolvió {r.ExitCode}");
    }

    /// <summary>Una sola instancia, no una por aviso: una por aviso es lo que abre el socket una y otra vez.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public void Ntfy(string url, string titulo, string texto, string prioridad, string etiquetas, string token)
    {
        // El texto va en el cuerpo como UTF-8; título, prioridad y etiquetas, en la URL.
        using var pedido = new HttpRequestMessage(HttpMethod.Post, TextoAviso.UrlNtfy(url, titulo, prioridad, etiquetas));
        // UTF-8 without a byte order mark, so the body does not start with extra bytes.
        pedido.Content = new StringContent(texto, new UTF8Encoding(false), "text/plain");
        // An empty or null token sends no Authorization header.
        if (!string.IsNullOrEmpty(token)) pedido.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The shared client's 15 s timeout applies to every request.
        using var resp = Http.Send(pedido);
        // A status outside 2xx throws, so the caller sees the failure.
        resp.EnsureSuccessStatusCode();
    }
}
