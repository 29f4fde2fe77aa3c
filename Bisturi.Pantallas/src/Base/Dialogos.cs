using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Base;

// Los diálogos del programa: se muestran de a uno por vez.
public static class Dialogos {
  /// <summary>
  /// Only one ContentDialog can be open per XamlRoot, so calls queue here instead of failing.
  /// </summary>
  private static readonly SemaphoreSlim DeAUno = new(1, 1);

  // El texto del botón Aceptar. Lo reemplazan con el del idioma activo.
  public static string TextoAceptar { get; set; } = "Aceptar";

  // Muestra el diálogo; si ya hay otro abierto, espera a que se cierre.
  public static async Task<ContentDialogResult> Mostrar(FrameworkElement origen, ContentDialog dialogo) {
    // Waits with no time limit: a dialog that never closes keeps all the others waiting.
    await DeAUno.WaitAsync();
    try {
      var raiz = await RaizAsync(origen);
      // With no root after waiting, None is returned as if it had been closed, so Confirmar reads
      // it as "no".
      if (raiz is null) return ContentDialogResult.None;
      dialogo.XamlRoot = raiz;
      // Toma el tema del origen; si todavía no está en pantalla, el del respaldo.
      dialogo.RequestedTheme = (origen.XamlRoot is null ? Respaldo ?? origen : origen).ActualTheme;
      return await dialogo.ShowAsync();
    } finally { DeAUno.Release(); }
  }

  // Un *FrameworkElement* que siempre tiene *XamlRoot* y del que se puede tomar el tema.
  public static FrameworkElement Respaldo { get; set; }

  // Un diálogo necesita *XamlRoot*, y una página recién cargada de *Frame* todavía no tiene uno.
  // Espera el evento *Loaded* y, por las dudas, no más de 10 segundos.
  private static async Task<XamlRoot> RaizAsync(FrameworkElement origen) {
    if (origen.XamlRoot is { } enVivo) return enVivo;
    // Using the backup's root means a page that is still loading does not delay the dialog.
    if (Respaldo?.XamlRoot is { } respaldo) return respaldo;
    var cargado = new TaskCompletionSource();
    void Alcarga(object s, RoutedEventArgs a) => cargado.TrySetResult();
    origen.Loaded += Alcarga;
    try {
      // Checked again after subscribing, in case Loaded fired just before the subscription.
      if (origen.XamlRoot is null)
        await Task.WhenAny(cargado.Task, Task.Delay(TimeSpan.FromSeconds(10)));
      return origen.XamlRoot;
    } finally { origen.Loaded -= Alcarga; }
  }

  // Un aviso de un solo botón, para cuando no hay nada que elegir.
  public static async Task Avisar(FrameworkElement origen, string titulo, string mensaje, string cerrar = null) {
    var avisar = new ContentDialog {
      Title = titulo, Content = Ui.Texto(mensaje), CloseButtonText = cerrar ?? TextoAceptar, DefaultButton = ContentDialogButton.Close
    };
    await Mostrar(origen, avisar);
  }

  // El texto del botón Cancelar de las preguntas, si no se pasa otro.
  public static string TextoCancelar { get; set; } = "Cancelar";

  public static async Task<bool> Confirmar(FrameworkElement origen, string titulo, string mensaje, string si, string no = null) {
    var dc = new ContentDialog {
      Title = titulo, Content = Ui.Texto(mensaje), PrimaryButtonText = si, CloseButtonText = no ?? TextoCancelar, DefaultButton = ContentDialogButton.Close
    };
    return await Mostrar(origen, dc) == ContentDialogResult.Primary;
  }
}
