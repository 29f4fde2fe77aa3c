using System.Linq;


namespace Bisturi.Nucleo;

/// <summary>
/// Raw facts read from the Windows version registry.
/// <c>CurrentVersion</c> no longer changes beyond 6.3 — for Windows 10 and 11 it says 6.3.
/// </summary>
public sealed record InfoSo(
    string EditionID, string CompositionEditionID,
    string ProductName, string ProductNameRegistro, string DisplayVersion,
    int Build, int UBR, string InstallationType,
    string BuildLabEx);
