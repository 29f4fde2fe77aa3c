/*
 * Immutable record with install flag, version, uninstaller, WebView2 flag and browsers.
 */
namespace Bisturi.Nucleo.Sistema;

public sealed record EdgeRaw(
    bool Instalado,
    string Version,
    string Desinstalador,
    bool WebView2,
    IReadOnlyList<string> Navegadores);
