/*
 * Generates RSA key pairs in PEM form, and signs or verifies byte arrays with SHA-256 and PKCS#1
 * v1.5 padding.
 */
using System;
using System.Security.Cryptography;

namespace RenraVan.Licenciamiento;

/// <summary>
/// Firma (con la <b>llave privada</b>) y verificación (con la pública) RSA + SHA256 del archivo de
/// licencia (<c>licencia.lic</c>).
/// </summary>
public static class LicenseSigning
{
    public static (string PrivadaPem, string PublicaPem) GenerarParDeLlaves(int bits = 3072)
    {
        using var rsa = RSA.Create(bits);
        // Exports the private key as PKCS#1 PEM and the public key as SubjectPublicKeyInfo PEM;
        // ImportFromPem reads either form.
        return (rsa.ExportRSAPrivateKeyPem(), rsa.ExportSubjectPublicKeyInfoPem());
    }

    public static string Firmar(byte[] datos, string privadaPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privadaPem);
        byte[] firma = rsa.SignData(datos, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(firma);
    }

    public static bool Verificar(byte[] datos, string firmaB64, string publicaPem)
    {
        // A blank key or signature returns false at once. Import, base64 or verification
        // exceptions also give false rather than propagating.
        if (string.IsNullOrWhiteSpace(publicaPem) || string.IsNullOrWhiteSpace(firmaB64)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicaPem);
            byte[] firma = Convert.FromBase64String(firmaB64);
            return rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }
}
