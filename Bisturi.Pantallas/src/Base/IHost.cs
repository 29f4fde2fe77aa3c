using Bisturi.Nucleo.Interfaz;

namespace Bisturi.Pantallas.Base;

/// <summary>
/// Lo que las pantallas (Bisturi.Pantallas) necesitan de la ventana para armarse.
/// </summary>
public interface IHost
{
    /// <summary>
    /// Services shared by every screen, taken from the window.
    /// </summary>
    ServiciosApp Servicios { get; }

    /// <summary>
    /// Texts that screens read their labels from.
    /// </summary>
    Textos Textos { get; }

    /// <summary>Va a una página por identificador. False si no existe.</summary>
    bool IrA(string idPagina);

    /// <summary>
    /// Abre un ajuste concreto por su identificador.
    /// </summary>
    bool IrAAjuste(string idAjuste);

    /// <summary>
    /// Root value the window exposes to screens as it stands.
    /// </summary>
    string Raiz { get; }

    /// <summary>Abre el destino indicado: ajuste concreto o página entera.</summary>
    bool IrADestino(Destino destino);

    /// <summary>Cubre la ventana con un aviso de trabajo en curso.</summary>
    void Bloquear(string titulo);

    /// <summary>Cambia el detalle del bloqueo (etapa en curso o avance) estando a la vista.</summary>
    void ActualizarBloqueo(string detalle, double? porcentaje = null);

    /// <summary>
    /// Pairs with Bloquear and removes the cover it showed.
    /// </summary>
    void Desbloquear();

    /// <summary>Aviso corto que se desvanece solo.</summary>
    void AvisoBreve(string mensaje);

    /// <summary>Fuerza el modo claro u oscuro o sigue al sistema.</summary>
    void AplicarTema(string tema);

    /// <summary>Marca un resultado propio hasta que se libere el objeto devuelto.</summary>
    System.IDisposable ResultadoPropio();

    /// <summary>La ventana, para abrirle encima los diálogos que necesitan dueño.</summary>
    nint VentanaHwnd { get; }

    /// <summary>Muestra un fallo bajo la cabecera.</summary>
    void AvisoError(string mensaje);

    /// <summary>Muestra una advertencia bajo la cabecera.</summary>
    void AvisoAdvertencia(string mensaje);

    /// <summary>Aplica todo lo pendiente.</summary>
    System.Threading.Tasks.Task AplicarCambiosAsync();

    /// <summary>
    /// Comparte una imagen PNG con la hoja de compartir de Windows. True si la hoja la tomó; false si
    /// Windows no la ofrece, y entonces la imagen queda en el portapapeles.
    /// </summary>
    System.Threading.Tasks.Task<bool> CompartirPngAsync(string nombre, string titulo, string texto, byte[] png);
}
