using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La e.firma abierta: el certificado (.cer) y su llave privada (.key, PKCS#8), comprobado que
/// son pareja.
/// </summary>
public sealed class LlaveFirma : IDisposable
{
    private LlaveFirma(RSA rsa, X509Certificate2 cert, string noCertificado, string certificadoBase64)
    {
        Rsa = rsa;
        Certificado = cert;
        NoCertificado = noCertificado;
        CertificadoBase64 = certificadoBase64;
    }

    internal RSA Rsa { get; }

    public X509Certificate2 Certificado { get; }

    public string NoCertificado { get; }

    public string CertificadoBase64 { get; }

    public string RfcDelCertificado => SelladorContabilidad.RfcDe(Certificado);

    public DateTime VenceEl => Certificado.NotAfter;

    public void Dispose()
    {
        Rsa.Dispose();
        Certificado.Dispose();
    }

    /// <summary>
    /// Abre el .cer y el .key. La llave se intenta primero cifrada con la contraseña y luego sin
    /// cifrar; al final se firma un texto de prueba y se verifica con el certificado, para no
    /// aceptar una llave que no es la de ese certificado.
    /// </summary>
    public static LlaveFirma? Abrir(byte[]? cer, byte[]? key, string? contrasena, out string motivo)
    {
        motivo = "";
        if (cer is null || cer.Length == 0)
        {
            motivo = "No se leyó el archivo del certificado (.cer).";
            return null;
        }
        if (key is null || key.Length == 0)
        {
            motivo = "No se leyó el archivo de la llave (.key).";
            return null;
        }

        X509Certificate2? cert = null;
        RSA? rsa = null;
        try
        {
            try
            {
                cert = X509CertificateLoader.LoadCertificate(cer);
            }
            catch (CryptographicException ex)
            {
                motivo = "El archivo .cer no es un certificado que se pueda leer: " + ex.Message;
                return null;
            }

            rsa = RSA.Create();
            try
            {
                // A null password is tried as empty; both import attempts reuse the same RSA
                // instance.
                rsa.ImportEncryptedPkcs8PrivateKey((contrasena ?? "").AsSpan(), key, out _);
            }
            catch (CryptographicException)
            {
                try
                {
                    // Unencrypted PKCS#8 fallback; if both fail the message cannot tell a wrong
                    // password from a wrong file.
                    rsa.ImportPkcs8PrivateKey(key, out _);
                }
                catch (CryptographicException)
                {
                    motivo = "La contraseña de la llave privada no es correcta, o el archivo .key no es la llave de este certificado.";
                    return null;
                }
            }

            // The text is arbitrary: it only has to be signed with the private key and verified
            // with the certificate's public key to prove they match.
            byte[] prueba = Encoding.UTF8.GetBytes("IxriZo pareja cer/key");
            byte[] firma = rsa.SignData(prueba, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (var publica = cert.GetRSAPublicKey())
            {
                if (publica is null)
                {
                    motivo = "El certificado no trae una llave pública RSA utilizable.";
                    return null;
                }
                if (!publica.VerifyData(prueba, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    motivo = "El archivo .key NO corresponde al .cer: son de e.firma distintas. El sello saldría, y el SAT lo rechazaría.";
                    return null;
                }
            }

            string noCertificado = SelladorContabilidad.NumeroDeCertificado(cert);
            // The certificate is stored as Base64 of its raw DER bytes, which is what goes in the
            // Certificado attribute.
            var llave = new LlaveFirma(rsa, cert, noCertificado, Convert.ToBase64String(cert.RawData));
            // La llave ya es dueña de ambos: que el finally no los libere.
            rsa = null;
            cert = null;
            return llave;
        }
        finally
        {
            rsa?.Dispose();
            cert?.Dispose();
        }
    }
}
