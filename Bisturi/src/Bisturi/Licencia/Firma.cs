/*
 * Checks ECDSA P-256 signatures over SHA-256, using public keys stored as base64url text of the
 * raw 64-byte X then Y point. It can also produce such keys and signatures. VerificarConConfiables
 * walks Endpoints.TrustedKeys, and the shared ConfiarEnLlavesDePrueba flag decides which indices
 * past the first it tries.
 */
using System.Security.Cryptography;
using Services;

namespace Bisturi.Licencia;

public static class Firma
{
    public static bool ConfiarEnLlavesDePrueba { get; set; } = false;

    /// <summary>
    /// With two trusted keys and the flag false, only index 0 is tried. Setting the flag true
    /// admits index 1 as well.
    /// </summary>
    internal static bool IsKeyEnabled(int indice) => indice == 0 || ConfiarEnLlavesDePrueba;

    public static bool Verificar(string publica, byte[] datos, byte[] firma)
    {
        // Malformed base64url or a point off the curve throws, and the catch turns each such case
        // into false.
        try
        {
            var bruto = Formato.FromBase64Url(publica);
            // A P-256 key is two 32-byte coordinates and a signature is 32-byte r then 32-byte s,
            // so any other length fails at once.
            if (bruto.Length != 64 || firma is null || firma.Length != 64) return false;
            var p = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Tramo(bruto, 0, 32), Y = Tramo(bruto, 32, 32) },
            };
            using var ec = ECDsa.Create();
            ec.ImportParameters(p);
            return ec.VerifyData(datos, firma, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    public static bool VerificarConConfiables(byte[] datos, byte[] firma)
    {
        for (var i = 0; i < Endpoints.TrustedKeys.Length; i++)
        {
            if (!IsKeyEnabled(i)) continue;
            if (Verificar(Endpoints.TrustedKeys[i], datos, firma)) return true;
        }
        return false;
    }

    /// <summary>
    /// For P-256 this returns the 64-byte r then s form that Verificar accepts.
    /// </summary>
    public static byte[] Firmar(ECDsa privada, byte[] datos) =>
        privada.SignData(datos, HashAlgorithmName.SHA256);

    /// <summary>
    /// Inverse of Verificar's key parsing: X then Y, 32 bytes each, base64url-encoded.
    /// </summary>
    public static string Publica(ECDsa e)
    {
        var p = e.ExportParameters(false);
        var b = new byte[64];
        Buffer.BlockCopy(p.Q.X!, 0, b, 0, 32);
        Buffer.BlockCopy(p.Q.Y!, 0, b, 32, 32);
        return Formato.ToBase64Url(b);
    }

    private static byte[] Tramo(byte[] b, int i, int n)
    {
        var o = new byte[n];
        Buffer.BlockCopy(b, i, o, 0, n);
        return o;
    }
}
