/*
 * Immutable record with install flag, version, uninstaller, all-users flag and account.
 */
namespace Bisturi.Nucleo.Sistema;

public sealed record OneDriveRaw(
    bool Instalado,
    string Version,
    string Desinstalador,
    bool TodosLosUsuarios,
    string Cuenta);
