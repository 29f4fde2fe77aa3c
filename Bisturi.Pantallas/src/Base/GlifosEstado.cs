namespace Bisturi.Pantallas;

/// <summary>Los glifos (Segoe Fluent Icons) con los que se marca un estado: bien, error, aviso o información.</summary>
internal static class GlifosEstado
{
    public const int Ok = 0xE73E, Error = 0xE783, Aviso = 0xE7BA, Info = 0xE946;
}
