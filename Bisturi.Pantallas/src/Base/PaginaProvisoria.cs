using Bisturi.Nucleo.Interfaz;
namespace Bisturi.Pantallas.Base;
/// <summary>
/// Página que todavía no se pasó: avisa que está en construcción y queda lista para reemplazarse por la
/// definitiva sin tocar nada más.
/// </summary>
public sealed class PaginaProvisoria : PaginaBase
{
    public PaginaProvisoria(IHost host, PaginaApp pagina) : base(host, pagina)
    {
        // This uses the same body as any other page, so swapping in the final page only changes
        // which class the factory builds.
        Cuerpo.Children.Add(Ui.Aviso("En construcción", "Esta página todavía no se pasó a la versión nueva."));
    }
}
