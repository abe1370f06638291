using System;
using System.Security.Cryptography;
using System.Text;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Security.Huella;

/// <summary>
/// Protección AES-GCM de las plantillas de huella digital antes de guardarlas en BD.
/// Formato del blob: prefijo "ENC1:" + nonce(12) + tag(16) + payload.
/// La llave se deriva de la configuración HUELLA_KEY; sin ella se usa una llave embebida.
/// Si la desencriptación falla, se devuelven los bytes en bruto al llamador.
/// </summary>
public static class HuellaCrypto
{
    /// <summary>
    /// This 5-byte marker is how Unprotect recognizes an encrypted blob. Changing it makes stored
    /// blobs look unencrypted.
    /// </summary>
    private static readonly byte[] Prefijo = Encoding.ASCII.GetBytes("ENC1:");
    /// <summary>
    /// The nonce and tag lengths are fixed by the stored format. Changing them breaks reading
    /// existing blobs.
    /// </summary>
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private static bool _avisoFallback;   // avisa una sola vez por proceso

    /// <summary>
    /// SHA-256 of the configured text gives a 32-byte AES-256 key. Changing HUELLA_KEY changes the
    /// key, so blobs stored under the old one no longer decrypt. It is re-read on every call, and a
    /// failed read counts as missing.
    /// </summary>
    private static byte[] DeriveKey()
    {
        string? material;
        try { material = new ConfigService().Get("HUELLA_KEY"); }
        catch { material = null; }

        if (string.IsNullOrWhiteSpace(material))
        {
            if (!_avisoFallback)
            {
                _avisoFallback = true;
                AppLogger.Warn("[HuellaCrypto] HUELLA_KEY no configurada — usando llave embebida compartida. " +
                               "Fije una HUELLA_KEY por despliegue en Configuración para no compartir la misma " +
                               "llave de plantillas biométricas entre instalaciones.");
            }
            material = "HUELLA_FALLBACK_KEY_PLACEHOLDER"; // llave por defecto, sólo si falta la clave de config
        }

        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    /// <summary>Cifra la plantilla con AES-GCM y devuelve el blob prefijado (ENC1:...).</summary>
    public static byte[] Protect(byte[] plain)
    {
        // Null becomes an empty array, and an empty array is returned unchanged.
        if (plain == null || plain.Length == 0) return plain ?? Array.Empty<byte>();
        try
        {
            var key = DeriveKey();
            // A fresh random nonce per call. Reusing a nonce under the same GCM key breaks its
            // confidentiality.
            var nonce = RandomNumberGenerator.GetBytes(NonceLen);

            // GCM ciphertext has the same length as the plaintext.
            var cipher = new byte[plain.Length];
            var tag = new byte[TagLen];
            using var gcm = new AesGcm(key, TagLen);
            gcm.Encrypt(nonce, plain, cipher, tag);

            // A 400-byte template gives 5 + 12 + 16 + 400 = 433 bytes.
            var blob = new byte[Prefijo.Length + NonceLen + TagLen + cipher.Length];
            int p = 0;
            Buffer.BlockCopy(Prefijo, 0, blob, p, Prefijo.Length); p += Prefijo.Length;
            Buffer.BlockCopy(nonce, 0, blob, p, NonceLen); p += NonceLen;
            Buffer.BlockCopy(tag, 0, blob, p, TagLen); p += TagLen;
            Buffer.BlockCopy(cipher, 0, blob, p, cipher.Length);
            return blob;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[HuellaCrypto.Protect] " + ex.Message);
            return plain;
        }
    }

    /// <summary>
    /// Descifra un blob ENC1: recuperando el payload original. Si los bytes no tienen el
    /// prefijo ENC1:, o si la desencriptación falla (tag inválido), devuelve los bytes en bruto.
    /// </summary>
    public static byte[] Unprotect(byte[] data)
    {
        if (data == null || data.Length == 0) return data ?? Array.Empty<byte>();
        // Anything shorter than 33 bytes (5 + 12 + 16) or lacking the prefix is not treated as a
        // blob.
        if (data.Length < Prefijo.Length + NonceLen + TagLen || !TienePrefijo(data)) return data;

        try
        {
            var key = DeriveKey();
            int p = Prefijo.Length;

            var nonce = new byte[NonceLen];
            Buffer.BlockCopy(data, p, nonce, 0, NonceLen); p += NonceLen;

            var tag = new byte[TagLen];
            Buffer.BlockCopy(data, p, tag, 0, TagLen); p += TagLen;

            // This may be 0 when the blob is exactly 33 bytes.
            int cipherLen = data.Length - p;
            var cipher = new byte[cipherLen];
            Buffer.BlockCopy(data, p, cipher, 0, cipherLen);

            var plain = new byte[cipherLen];
            using var gcm = new AesGcm(key, TagLen);
            gcm.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[HuellaCrypto.Unprotect] " + ex.Message);
            return data;
        }
    }

    private static bool TienePrefijo(byte[] data)
    {
        for (int i = 0; i < Prefijo.Length; i++)
            if (data[i] != Prefijo[i]) return false;
        return true;
    }
}
