/*
 * Maps only the root attributes of a CFDI 3.3 document for XmlSerializer. Child nodes such as
 * Emisor or Conceptos have no property here, so they are skipped when reading.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>
    /// CFDI 3.3 (cfdi:Comprobante de http://www.sat.gob.mx/cfd/3): sólo los atributos del nodo raíz,
    /// que es lo que lee <see cref="CfditoPDF33.CTP"/>.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/3", IsNullable = false)]
    public class Comprobante3
    {
        /// <summary>
        /// Unlike Comprobante, Version has no default, so a new instance writes no Version until
        /// one is set. Every attribute stays as raw text: a missing attribute reads back as null,
        /// and amounts keep the format they had in the XML.
        /// </summary>
        [XmlAttribute] public string Version { get; set; }
        [XmlAttribute] public string Serie { get; set; }
        [XmlAttribute] public string Folio { get; set; }
        [XmlAttribute] public string Fecha { get; set; }
        [XmlAttribute] public string Sello { get; set; }
        [XmlAttribute] public string FormaPago { get; set; }
        [XmlAttribute] public string NoCertificado { get; set; }
        [XmlAttribute] public string Certificado { get; set; }
        [XmlAttribute] public string SubTotal { get; set; }
        [XmlAttribute] public string Descuento { get; set; }
        [XmlAttribute] public string Moneda { get; set; }
        [XmlAttribute] public string TipoCambio { get; set; }
        [XmlAttribute] public string Total { get; set; }
        [XmlAttribute] public string TipoDeComprobante { get; set; }
        [XmlAttribute] public string MetodoPago { get; set; }
        [XmlAttribute] public string LugarExpedicion { get; set; }
    }
}
