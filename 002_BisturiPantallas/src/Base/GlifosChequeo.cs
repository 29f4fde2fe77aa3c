namespace Bisturi.Pantallas;

/// <summary>Los glifos (Segoe Fluent Icons) con los que se marca el estado de un chequeo.</summary>
internal static class GlifosChequeo
{
    public const int Ok = 0xE73E, Error = 0xE783, Aviso = 0xE7BA, Info = 0xE946;
}
