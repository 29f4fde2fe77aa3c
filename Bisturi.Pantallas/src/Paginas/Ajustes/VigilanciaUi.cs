using System.Text.Json.Nodes;
using Bisturi.Nucleo;
using Bisturi.Nucleo.Interfaz;
using Bisturi.Nucleo.Vigilancia;
using Bisturi.Pantallas.Base;
using Microsoft.UI.Xaml;

namespace Bisturi.Pantallas.Paginas.Ajustes;

// El estado de la vigilancia automática de las oficiales. Se lee al arrancar la capa gráfica y se
// guarda acá; cuando falló la lectura queda en Nulo.
public static class VigilanciaUi {
  public static EstadoVigilancia Estado { get; private set; }

  // El motivo por el que no se pudo saber (sin permiso, falta PowerShell). Mientras no se sabe a
  // ciencia cierta no se dice ni que está activada ni que no.
  public static string ErrorLectura { get; private set; }

  // Si ya se revisó si una actualización deshizo algo. Se revisa una sola vez por apertura.
  public static bool Revisada { get; private set; }

  // Avisa a las páginas que se están mostrando que el estado cambió, así la banda y la casilla se
  // actualizan SIN esperar a volver a navegar. Todo en el hilo de la interfaz.
  public static event Action Cambio;

  private static void Avisar(FrameworkElement origen) => Ui.EnPantalla(origen, () => Cambio?.Invoke());

  // Una sola lectura por vez: si ya hay una en curso, la otra no espera y sale.
  private static readonly SemaphoreSlim DeAUna = new(1, 1);

  // Lee el estado y, si hay que mirarlo otra vez, lo revisa. Lo llama Inicio al arrancar.
  public static async Task Leer(FrameworkElement origen, IHost host) {
    // WaitAsync(0) does not wait: a second Leer started while one is running returns at once
    // without reading, so a burst of calls costs one background read.
    if (!await DeAUna.WaitAsync(0)) return;
    // Kept outside the try so the review runs after the semaphore is released; running it inside
    // would hold the lock through the whole review.
    EstadoVigilancia revisar = null;
    try {
      var sv = host.Servicios;
      try {
        var b = await Task.Run(() => sv.Vigilancia.LeerEstadoParaApp());
        Estado = b.Estado;
        ErrorLectura = null;
        // A failure to remove the old task is shown as a warning but does not count as a read
        // failure, so Estado still takes the value just read.
        if (!String.IsNullOrEmpty(b.ErrorRegistro)) {
          host.AvisoAdvertencia(host.Textos.T("vig.noquito",
            "No se pudo quitar la tarea vieja de la vigilancia, así que todavía puede abrirse una ventana sola ({0}). Se vuelve a intentar la próxima vez que abras Bisturí.",
            host.Textos.Motor(b.ErrorRegistro)));
        }
        if (VigilanciaBisturi.RevisarAlAbrir(b.Estado, sv.Estado.EsAdmin, Revisada)) revisar = b.Estado;
      } catch (Exception ex) when (ex is not OutOfMemoryException ) {
        ErroresApp.Registrar(sv.Sesion.Rutas, "Vigilancia: leer el estado", ex);
        Estado = null;
        ErrorLectura = MensajesError.Traducir(ex, host.Textos);
      }
      Avisar(origen);
    }
    finally { DeAUna.Release(); }
    // Only set when RevisarAlAbrir agreed, which also gets Revisada, so a later Leer in the same
    // session does not review again.
    if (revisar is not null) await Revisar(origen, host, revisar);
  }

  // Corre la revisión y, si deshizo algo oficial, lo vuelve a aplicar y AVISA.
  public static async Task Revisar(FrameworkElement origen, IHost host, EstadoVigilancia estado) {
    // Set before the work starts, so a review that throws is still not repeated in this session.
    Revisada = true;
    var sv = host.Servicios;

    // The screen is only covered when the review may reapply settings; a plain check runs without
    // blocking the user.
    bool tapar = estado.ReaplicarOficiales;
    if (tapar) host.Bloquear(host.Textos.T("vig.revisando", "Revisando si una actualización deshizo algo…"));
    try {
      var rev = await Task.Run(() => sv.Vigilancia.Revisar());
      Estado = rev.Estado;
      ErrorLectura = null;
      Avisar(origen);
      // Only the reapplied settings are reloaded; with none, the loaded state is left as it was.
      if (rev.Reaplicados.Count > 0) await sv.Estado.CargarAsync(false, rev.Reaplicados);
      var aviso = rev.Aviso;
      if (aviso is not null) host.AvisoBreve(host.Textos.Motor(aviso.Cad("titulo")));
    }
    catch (Exception ex) when (ex is not OutOfMemoryException ) { ErroresApp.Registrar(sv.Sesion.Rutas, "Vigilancia: revisión al abrir", ex); }
    finally { if (tapar) host.Desbloquear(); }
  }

  // Activa o desactiva. Pide permisos (los cambios requieren administrador) y vuelve a mostrar el
  // estado recién escrito para quedar seguro.
  public static async Task Cambiar(FrameworkElement origen, IHost host, bool activar) {
    var t = host.Textos;
    var sv = host.Servicios;
    if (!await AyudasDePagina.RequiereAdmin(origen, host)) { Avisar(origen); return; }

    host.Bloquear(t.T("vig.trabajando", "Configurando la vigilancia…"));
    try {
      Estado = (await Task.Run(() => {
        if (activar) sv.Vigilancia.Activar(si: true);
        else sv.Vigilancia.Desactivar(si: true);
        return sv.Vigilancia.LeerEstadoParaApp();
      })).Estado;
      ErrorLectura = null;
      // Activar ya revisa en el mismo intento, así que marcarlo evita que se mire OTRA vez al abrir.
      if (activar) Revisada = true;
      host.AvisoBreve(activar
        ? t.T("vig.activada", "Vigilancia activada: revisa cada vez que abrís Bisturí.")
        : t.T("vig.desactivada", "Vigilancia apagada."));
    }
    catch (Exception ex) when (ex is not OutOfMemoryException ) {
      ErroresApp.Registrar(sv.Sesion.Rutas, "Vigilancia: " + (activar ? "activar" : "desactivar"), ex);
      // Uncovering here lets the error dialog show on a free page; the Desbloquear in finally runs
      // again afterwards.
      host.Desbloquear();                    // el mensaje tapa la pantalla: si no, queda tapada
      await Dialogos.Avisar(origen, t.T("error.titulo", "Algo falló"), MensajesError.Traducir(ex, t));
      await ReleerSilencioso(origen, host);  // el error se trata con la página ya destapada
    }
    finally { host.Desbloquear(); }
    // Runs after finally on both paths, so the pages redraw after success or after the silent
    // reread.
    Avisar(origen);
  }

  // Vuelve a leer el estado SIN pantallas ni permisos: lo de Cambiar falló, y pedir admin para
  // MIRAR agregaría otro error encima del que el usuario está atendiendo.
  private static async Task ReleerSilencioso(FrameworkElement origen, IHost host) {
    var sv = host.Servicios;
    try {
      // Does not call RequiereAdmin, so it never asks for permissions again.
      Estado = (await Task.Run(() => sv.Vigilancia.LeerEstadoParaApp())).Estado;
      ErrorLectura = null;
    } catch (Exception ex) when (ex is not OutOfMemoryException ) {
      ErroresApp.Registrar(sv.Sesion.Rutas, "Vigilancia: releer el estado", ex);
      Estado = null;
      ErrorLectura = MensajesError.Traducir(ex, host.Textos);
    }
    Avisar(origen);
  }
}
