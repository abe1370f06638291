// Compat: stand-in for the .NET Core RSA key import/export methods (PKCS#8, PEM) that net48 lacks;
// BouncyCastle reads and writes the key formats, and the key goes into the RSA object as parameters.
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

/// <summary>Importación y exportación de llaves RSA como en .NET Core.</summary>
public static class RsaCompat
{
    /// <summary>Importa una llave privada PKCS#8 cifrada con contraseña (el .key del SAT).</summary>
    public static void ImportEncryptedPkcs8PrivateKey(this RSA rsa, ReadOnlySpan<char> password, ReadOnlySpan<byte> source, out int bytesRead)
        => ImportEncryptedPkcs8PrivateKey(rsa, password.ToString(), source, out bytesRead);

    /// <summary>Importa una llave privada PKCS#8 cifrada con contraseña (el .key del SAT).</summary>
    public static void ImportEncryptedPkcs8PrivateKey(this RSA rsa, string password, ReadOnlySpan<byte> source, out int bytesRead)
    {
        byte[] datos = source.ToArray();
        Importar(rsa, () => PrivateKeyFactory.DecryptKey((password ?? string.Empty).ToCharArray(), datos));
        bytesRead = datos.Length;
    }

    /// <summary>Importa una llave privada PKCS#8 sin cifrar.</summary>
    public static void ImportPkcs8PrivateKey(this RSA rsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        byte[] datos = source.ToArray();
        Importar(rsa, () => PrivateKeyFactory.CreateKey(datos));
        bytesRead = datos.Length;
    }

    /// <summary>Importa una llave RSA en PEM: privada (PKCS#1 o PKCS#8) o pública.</summary>
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        object leido;
        using (var lector = new StringReader(pem ?? string.Empty))
            leido = new PemReader(lector).ReadObject();
        Importar(rsa, () => leido is AsymmetricCipherKeyPair par ? par.Private : (AsymmetricKeyParameter)leido);
    }

    /// <summary>La llave privada en PEM PKCS#1 ("RSA PRIVATE KEY").</summary>
    public static string ExportRSAPrivateKeyPem(this RSA rsa)
        => Pem(DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private);

    /// <summary>La llave privada en PEM PKCS#8 ("PRIVATE KEY").</summary>
    public static string ExportPkcs8PrivateKeyPem(this RSA rsa)
        => Pem(new Org.BouncyCastle.OpenSsl.Pkcs8Generator(DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private).Generate());

    /// <summary>La llave pública en PEM SubjectPublicKeyInfo ("PUBLIC KEY").</summary>
    public static string ExportSubjectPublicKeyInfoPem(this RSA rsa)
        => Pem(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));

    private static string Pem(object llave)
    {
        using var escritor = new StringWriter();
        var pem = new PemWriter(escritor);
        pem.WriteObject(llave);
        pem.Writer.Flush();
        return escritor.ToString();
    }

    // Los errores de lectura (contraseña equivocada, archivo que no es llave) salen como
    // CryptographicException, que es lo que atrapan los llamadores.
    private static void Importar(RSA rsa, Func<AsymmetricKeyParameter> leer)
    {
        AsymmetricKeyParameter llave;
        try { llave = leer(); }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("La llave RSA no se pudo leer: " + ex.Message, ex);
        }
        RSAParameters parametros = llave switch
        {
            RsaPrivateCrtKeyParameters privada => DotNetUtilities.ToRSAParameters(privada),
            RsaKeyParameters publica when !publica.IsPrivate => DotNetUtilities.ToRSAParameters(publica),
            _ => throw new CryptographicException("La llave no es una llave RSA."),
        };
        rsa.ImportParameters(parametros);
    }
}
