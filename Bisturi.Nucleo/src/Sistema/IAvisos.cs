/*
 * Sends a notice three ways; Ntfy also takes a url, priority, tags and token.
 */
namespace Bisturi.Nucleo.Sistema
{
    public interface IAvisos
    {
        void Toast(string titulo, string texto);
        void Msg(string texto);
        void Ntfy(string url, string titulo, string texto, string prioridad, string etiquetas, string token);
    }
}
