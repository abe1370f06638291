using System.Xml;
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Nodo cfdi:Complemento: cada complemento (timbre, pagos...) queda como elemento suelto.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteComplemento
    {
        [XmlAnyElement] public XmlElement[] Any { get; set; }
    }
}
