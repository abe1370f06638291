// Compat: stand-in for the .NET Core System.Security.Cryptography.AesGcm, which net48 lacks; BouncyCastle's
// GCM mode does the cipher work.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>Cifrado autenticado AES-GCM con llave y tamaño de etiqueta fijos.</summary>
public sealed class AesGcm : IDisposable
{
    private readonly byte[] _llave;
    private readonly int _etiqueta;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _llave = (byte[])key.Clone();
        _etiqueta = tagSizeInBytes;
    }

    /// <summary>Cifra <paramref name="plaintext"/> en <paramref name="ciphertext"/> y deja la etiqueta en <paramref name="tag"/>.</summary>
    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[] associatedData = null)
    {
        byte[] salida = Procesar(true, nonce, plaintext, associatedData);
        Buffer.BlockCopy(salida, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(salida, plaintext.Length, tag, 0, _etiqueta);
    }

    /// <summary>Descifra y comprueba la etiqueta; lanza <see cref="CryptographicException"/> si no cuadra.</summary>
    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[] associatedData = null)
    {
        var entrada = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, entrada, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, entrada, ciphertext.Length, tag.Length);
        byte[] salida;
        try { salida = Procesar(false, nonce, entrada, associatedData); }
        catch (InvalidCipherTextException ex) { throw new CryptographicException("La etiqueta de autenticación no coincide.", ex); }
        Buffer.BlockCopy(salida, 0, plaintext, 0, salida.Length);
    }

    private byte[] Procesar(bool cifrar, byte[] nonce, byte[] datos, byte[] asociados)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(cifrar, new AeadParameters(new KeyParameter(_llave), _etiqueta * 8, nonce, asociados));
        var salida = new byte[gcm.GetOutputSize(datos.Length)];
        int n = gcm.ProcessBytes(datos, 0, datos.Length, salida, 0);
        gcm.DoFinal(salida, n);
        return salida;
    }

    public void Dispose() => Array.Clear(_llave, 0, _llave.Length);
}
