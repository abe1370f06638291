/*
 * Maps the receiver's cfdi:Receptor attributes for XmlSerializer as strings. A null property is
 * not written, and a missing attribute reads back as null.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Nodo cfdi:Receptor del CFDI 4.0.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteReceptor
    {
        [XmlAttribute] public string Rfc { get; set; }
        [XmlAttribute] public string Nombre { get; set; }
        [XmlAttribute] public string DomicilioFiscalReceptor { get; set; }
        [XmlAttribute] public string RegimenFiscalReceptor { get; set; }
        [XmlAttribute] public string UsoCFDI { get; set; }
    }
}
