/*
 * Signs CFDI 4.0 XML using the certificate, key and key password paths from FiscalConfig, with
 * NCTools and SelloDigital doing the certificate and seal work. FirmarXml writes the unsigned XML
 * to a uniquely named temp file, because cadena_org reads from a path, and then adds the seal as a
 * Sello attribute.
 */
using System;
using System.IO;
using LormeVan;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Sello digital SAT (CSD) reutilizable para CFDI 4.0.
    /// </summary>
    internal sealed class CfdiSellador
    {
        private readonly FiscalConfig _config;

        public CfdiSellador(FiscalConfig config) => _config = config;

        public string NumeroCertificado() => NCTools.No_Cert(_config.RutaCER);

        public string CertificadoBase64() => new SelloDigital().Certificado(_config.RutaCER);

        /// <summary>
        /// Element [0] returned by cadena_org is the original string, and FirmarXml takes element
        /// [2] as the seal.
        /// </summary>
        public string CadenaOriginal(string rutaXml) =>
            NCTools.cadena_org(rutaXml, _config.RutaCER, _config.RutaKEY, _config.PasswordKEY)[0];

        public string FirmarXml(string xmlSinTimbre)
        {
            var tempPath = Path.Combine(Path.GetTempPath(), $"cfdi_{Guid.NewGuid():N}.xml");
            File.WriteAllText(tempPath, xmlSinTimbre, System.Text.Encoding.UTF8);
            try
            {
                // If the text has no "<cfdi:Comprobante " followed by a space, the string comes
                // back with no seal.
                return xmlSinTimbre.Replace("<cfdi:Comprobante ", "<cfdi:Comprobante Sello=\"" + NCTools.cadena_org(tempPath, _config.RutaCER, _config.RutaKEY, _config.PasswordKEY)[2] + "\" ");
            }
            finally
            {
                // The temp file is deleted whether the seal succeeds or throws.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }
    }
}
