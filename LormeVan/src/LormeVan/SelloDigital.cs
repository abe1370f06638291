using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IxriZo.Core.Contabilidad;
using IxriZo.Fiscal;

namespace LormeVan
{
    /// <summary>
    /// Certificado (.cer) y llave privada (.key) del CSD: lectura del certificado, sello de la
    /// cadena original y prueba de que el par sirve.
    /// </summary>
    public class SelloDigital
    {
        /// <summary>
        /// Lee el .cer (DER X.509): vigencia, serie en hexadecimal y el número de certificado
        /// de 20 dígitos que va en NoCertificado.
        /// </summary>
        public static void leerCER(string rutaCer, out DateTime vigenteDesde, out DateTime vigenteHasta,
            out string serie, out string noCertificado)
        {
            using (var cert = new X509Certificate2(File.ReadAllBytes(rutaCer)))
            {
                vigenteDesde = cert.NotBefore;
                vigenteHasta = cert.NotAfter;
                serie = cert.SerialNumber;
                noCertificado = ValidacionCsd.NumeroDeCertificado(cert);
            }
        }

        /// <summary>El certificado en Base64 (sus bytes DER), para el atributo Certificado.</summary>
        public string Certificado(string rutaCer)
        {
            using (var cert = new X509Certificate2(File.ReadAllBytes(rutaCer)))
            {
                return Convert.ToBase64String(cert.RawData);
            }
        }

        /// <summary>
        /// Sella la cadena original: RSA con SHA-256 (PKCS#1 v1.5) sobre sus bytes UTF-8, con la
        /// llave de la .key; devuelve el sello en Base64. Lanza si la contraseña no abre la .key.
        /// </summary>
        public string Sellar(string cadenaOriginal, string rutaKey, string password)
        {
            using (RSA rsa = AbrirLlave(rutaKey, password))
            {
                byte[] firma = rsa.SignData(Encoding.UTF8.GetBytes(cadenaOriginal),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return Convert.ToBase64String(firma);
            }
        }

        /// <summary>
        /// ¿La contraseña abre la .key y la .key es la del .cer? Falso si no; lanza sólo si el
        /// .cer o los archivos no se pueden leer.
        /// </summary>
        public static bool validarCERKEY(string rutaCer, string rutaKey, string password)
        {
            // LlaveFirma abre el par y firma un texto de prueba que verifica con el certificado.
            using (LlaveFirma llave = LlaveFirma.Abrir(File.ReadAllBytes(rutaCer), File.ReadAllBytes(rutaKey), password, out _))
                return llave != null;
        }

        /// <summary>Abre la .key del SAT (PKCS#8 cifrada con la contraseña).</summary>
        private static RSA AbrirLlave(string rutaKey, string password)
        {
            RSA rsa = RSA.Create();
            rsa.ImportEncryptedPkcs8PrivateKey(password ?? "", File.ReadAllBytes(rutaKey), out _);
            return rsa;
        }
    }
}
