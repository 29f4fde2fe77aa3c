/*
 * Encrypts and authenticates byte payloads with AES-256-CBC and HMAC-SHA256, using two subkeys
 * derived from one caller key. Cerrar emits version byte 1, a random 16-byte IV, the ciphertext,
 * then a 32-byte MAC over everything before it. Abrir checks length, version and MAC before
 * decrypting, so both sides must derive keys with the same purpose labels.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Bisturi.Licencia;

/// <summary>Cifrado del canal: AES-CBC + HMAC (clave derivada de la llave del cliente).</summary>
public static class Sobre
{
    public static byte[] Cerrar(byte[] llave, byte[] datos)
    {
        byte[] claveCifra = Derivar(llave, "sobre-cifra");
        byte[] claveHmac = Derivar(llave, "sobre-mac");
        using Aes aes = Aes.Create();
        aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
        aes.Key = claveCifra; aes.GenerateIV();
        byte[] crypt;
        using (var enc = aes.CreateEncryptor()) crypt = enc.TransformFinalBlock(datos, 0, datos.Length);
        // Layout example: a 5-byte input pads to one 16-byte block, giving a 33-byte body and a
        // 65-byte envelope.
        byte[] cuerpo = new byte[1 + 16 + crypt.Length];
        cuerpo[0] = 1;
        Buffer.BlockCopy(aes.IV, 0, cuerpo, 1, 16);
        Buffer.BlockCopy(crypt, 0, cuerpo, 17, crypt.Length);
        byte[] mac;
        using (var h = new HMACSHA256(claveHmac)) mac = h.ComputeHash(cuerpo);
        byte[] sobre = new byte[cuerpo.Length + 32];
        Buffer.BlockCopy(cuerpo, 0, sobre, 0, cuerpo.Length);
        Buffer.BlockCopy(mac, 0, sobre, cuerpo.Length, 32);
        return sobre;
    }

    public static byte[] Abrir(byte[] llave, byte[] sobre)
    {
        // 65 bytes is the minimum: version, IV, one cipher block and MAC.
        if (sobre == null || sobre.Length < 1 + 16 + 16 + 32 || sobre[0] != 1)
            throw new CryptographicException("Sobre inválido."); // también contra downgrade
        byte[] claveCifra = Derivar(llave, "sobre-cifra");
        byte[] claveHmac = Derivar(llave, "sobre-mac");
        int cuerpoLen = sobre.Length - 32;
        byte[] macCalc;
        using (var h = new HMACSHA256(claveHmac)) macCalc = h.ComputeHash(sobre, 0, cuerpoLen);
        byte[] macEsp = new byte[32];
        Buffer.BlockCopy(sobre, cuerpoLen, macEsp, 0, 32);
        // The MAC is checked before decryption, so altered bytes are rejected without reaching
        // padding removal.
        if (!Formato.SecureEquals(macCalc, macEsp)) throw new CryptographicException("HMAC inválido.");
        byte[] iv = new byte[16];
        Buffer.BlockCopy(sobre, 1, iv, 0, 16);
        using Aes aes = Aes.Create();
        aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
        aes.Key = claveCifra; aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(sobre, 17, cuerpoLen - 17);
    }

    /// <summary>
    /// Yields 32 bytes, matching the AES-256 key size; different purposes give unrelated keys.
    /// </summary>
    public static byte[] Derivar(byte[] llave, string proposito)
    {
        using var h = new HMACSHA256(llave);
        return h.ComputeHash(Encoding.UTF8.GetBytes("bis-lic-v1|" + proposito));
    }
}
