// Compat: stand-in for the .NET 9 X509CertificateLoader. The served Microsoft.Bcl.Cryptography
// package calls crypt32.dll on .NET Framework, which Mono lacks; the certificate constructor does
// the same work on both runtimes.
namespace System.Security.Cryptography.X509Certificates;

/// <summary>Carga certificados X.509 desde sus bytes (DER o PEM).</summary>
public static class X509CertificateLoader
{
    /// <summary>El certificado contenido en <paramref name="data"/>.</summary>
    public static X509Certificate2 LoadCertificate(byte[] data) => new X509Certificate2(data);
}
