/*
 * Maps the issuer's cfdi:Emisor attributes for XmlSerializer, and a null property is left out of
 * the written XML.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Nodo cfdi:Emisor del CFDI 4.0.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteEmisor
    {
        [XmlAttribute] public string Rfc { get; set; }
        [XmlAttribute] public string Nombre { get; set; }
        [XmlAttribute] public string RegimenFiscal { get; set; }
    }
}
