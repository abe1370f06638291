/*
 * Checks the invoice XML writer and the signing helpers against a throwaway certificate and
 * encrypted key generated with BouncyCastle on each run. HacerCsd writes both files into a
 * per-instance temp folder. The tests write a CFDI 4.0 XML there, derive the original string,
 * certificate and seal, and verify the seal with the certificate's public key through the .NET RSA
 * API. The original-string call runs in a separate AppDomain based at the test output folder,
 * because it reads an XSLT relative to the program.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using LormeVan;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace IxriZo.Tests.LormeVan
{
    /// <summary>NCTools y SelloDigital: el XML que se escribe, la cadena original y su sello.</summary>
    public class SelloDigitalTests
    {
        /// <summary>
        /// Used both as the certificate serial and as the NoCertificado attribute, so No_Cert is
        /// expected to read the same digits back from the .cer.
        /// </summary>
        private const string NoCert = "30001000000500003416";
        /// <summary>
        /// Password for the generated key; validation is expected to pass only with it.
        /// </summary>
        private const string Clave = "12345678a";
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own folder and files such
        /// as f.xml never collide.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lv_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Minimal one-concept invoice without taxes. Its values reappear in order in the expected
        /// original string, where the receptor name's double space is expected to collapse to one.
        /// </summary>
        private static Comprobante Factura() => new Comprobante
        {
            Serie = "A", Folio = "12", Fecha = "2024-01-02T03:04:05", FormaPago = "01", NoCertificado = NoCert, Certificado = "MIIB",
            SubTotal = "100.00", Moneda = "MXN", Total = "100.00", TipoDeComprobante = "I", Exportacion = "01",
            MetodoPago = "PUE", LugarExpedicion = "64000",
            Emisor = new ComprobanteEmisor { Rfc = "EKU9003173C9", Nombre = "ESCUELA KEMPER URGATE", RegimenFiscal = "601" },
            Receptor = new ComprobanteReceptor { Rfc = "XAXX010101000", Nombre = "PUBLICO  EN GENERAL", DomicilioFiscalReceptor = "64000", RegimenFiscalReceptor = "616", UsoCFDI = "S01" },
            Conceptos = new[] { new ComprobanteConcepto { ClaveProdServ = "01010101", Cantidad = "1", ClaveUnidad = "H87", Descripcion = "Cosa", ValorUnitario = "100.00", Importe = "100.00", ObjetoImp = "01" } },
        };

        /// <summary>Un CSD de prueba: .cer DER con el número de serie en dígitos ASCII y .key PKCS#8 cifrada.</summary>
        private (string cer, string key) HacerCsd()
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair par = gen.GenerateKeyPair();
            var cg = new X509V3CertificateGenerator();
            // The serial is the ASCII bytes of the digit string read as a positive big integer.
            cg.SetSerialNumber(new BigInteger(1, Encoding.ASCII.GetBytes(NoCert)));
            cg.SetIssuerDN(new X509Name("CN=AC de prueba"));
            cg.SetSubjectDN(new X509Name("CN=ESCUELA KEMPER URGATE"));
            // Validity starts a day back so clock differences cannot make the certificate not yet
            // valid.
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
            cg.SetPublicKey(par.Public);
            Directory.CreateDirectory(_dir);
            string cer = Path.Combine(_dir, "csd.cer"), key = Path.Combine(_dir, "csd.key");
            File.WriteAllBytes(cer, cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", par.Private)).GetEncoded());
            // PKCS#8 encrypted with SHA-1/3DES under Clave and written as the raw DER content, not
            // as PEM text.
            File.WriteAllBytes(key, new Pkcs8Generator(par.Private, Pkcs8Generator.PbeSha1_3DES) { Password = Clave.ToCharArray() }.Generate().Content);
            return (cer, key);
        }

        [Fact]
        public void GeneraTmpFactura_EscribeRaizCfdiConNamespacesYAtributos()
        {
            NCTools.genera_tmp_factura(Factura(), _dir, "f.xml");

            string texto = File.ReadAllText(_dir + "\\" + "f.xml");
            XElement raiz = XDocument.Parse(texto).Root;
            // Checks the raw text, so the declaration must be followed directly by the prefixed
            // root with no whitespace between them.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><cfdi:Comprobante", texto);
            Assert.Equal(XName.Get("Comprobante", "http://www.sat.gob.mx/cfd/4"), raiz.Name);
            Assert.Equal("cfdi", raiz.GetPrefixOfNamespace("http://www.sat.gob.mx/cfd/4"));
            Assert.Equal("xsi", raiz.GetPrefixOfNamespace("http://www.w3.org/2001/XMLSchema-instance"));
            Assert.Equal("4.0", (string)raiz.Attribute("Version"));
            Assert.Equal("12", (string)raiz.Attribute("Folio"));
            Assert.Equal(NoCert, (string)raiz.Attribute("NoCertificado"));
            Assert.Equal("S01", (string)raiz.Element(XName.Get("Receptor", "http://www.sat.gob.mx/cfd/4")).Attribute("UsoCFDI"));
        }

        [Fact]
        public void CadenaOrg_DaLaCadenaElCertificadoYUnSelloQueVerificaConElCer()
        {
            var (cer, key) = HacerCsd();
            Assert.Equal(NoCert, NCTools.No_Cert(cer));

            NCTools.genera_tmp_factura(Factura(), _dir, "f.xml");
            string xml = Path.Combine(_dir, "cfdi.xml");
            File.Copy(_dir + "\\" + "f.xml", xml);
            // Result slots as read below: [0] original string, [1] base64 certificate, [2] base64
            // seal.
            string[] r = CadenaOrgJuntoAlPrograma(xml, cer, key);

            Assert.Equal("||4.0|A|12|2024-01-02T03:04:05|01|" + NoCert + "|100.00|MXN|100.00|I|01|PUE|64000"
                + "|EKU9003173C9|ESCUELA KEMPER URGATE|601|XAXX010101000|PUBLICO EN GENERAL|64000|616|S01"
                + "|01010101|1|H87|Cosa|100.00|100.00|01||", r[0]);
            var certificado = new X509Certificate2(File.ReadAllBytes(cer));
            Assert.Equal(Convert.ToBase64String(certificado.RawData), r[1]);
            // The seal must be a PKCS#1 v1.5 SHA-256 signature over the UTF-8 bytes of the
            // original string.
            Assert.True(certificado.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(r[0]),
                Convert.FromBase64String(r[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ContrasenaEquivocada_ValidarDaFalsoYSellarLanza()
        {
            var (cer, key) = HacerCsd();

            Assert.True(SelloDigital.validarCERKEY(cer, key, Clave));
            Assert.False(SelloDigital.validarCERKEY(cer, key, "otra"));
            // Sellar is only required to throw some exception on a wrong password; the exact type
            // is not pinned.
            Assert.ThrowsAny<Exception>(() => new SelloDigital().Sellar("||4.0||", key, "otra"));
        }

        /// <summary>
        /// cadena_org lee Include\cadenaoriginal_4_0.xslt junto al programa; con -noappdomain la base
        /// es la del runner, así que se llama en un dominio cuya base es la salida de las pruebas.
        /// </summary>
        private static string[] CadenaOrgJuntoAlPrograma(string xml, string cer, string key)
        {
            // The base is the folder of the assembly holding NCTools, so the relative Include path
            // resolves there.
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(NCTools).Assembly.Location) };
            AppDomain dominio = AppDomain.CreateDomain("cadena", null, setup);
            try
            {
                // Arguments and result cross the domain boundary through SetData/GetData, because
                // DoCallBack takes a parameterless delegate.
                dominio.SetData("args", new[] { xml, cer, key });
                dominio.DoCallBack(LlamarCadenaOrg);
                // Unloading in finally discards the domain and what it loaded even when the call
                // throws.
                return (string[])dominio.GetData("r");
            }
            finally { AppDomain.Unload(dominio); }
        }

        private static void LlamarCadenaOrg()
        {
            var a = (string[])AppDomain.CurrentDomain.GetData("args");
            // Runs inside the new domain, where CurrentDomain is that domain, so the data the
            // caller set is visible here.
            AppDomain.CurrentDomain.SetData("r", NCTools.cadena_org(a[0], a[1], a[2], Clave));
        }
    }
}
