/*
 * Maps one cfdi:Concepto line of a CFDI 4.0 for XmlSerializer, keeping each attribute as the text
 * found in the XML.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Nodo cfdi:Concepto del CFDI 4.0.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteConcepto
    {
        [XmlAttribute] public string ClaveProdServ { get; set; }
        [XmlAttribute] public string NoIdentificacion { get; set; }
        [XmlAttribute] public string Cantidad { get; set; }
        [XmlAttribute] public string ClaveUnidad { get; set; }
        [XmlAttribute] public string Unidad { get; set; }
        [XmlAttribute] public string Descripcion { get; set; }
        [XmlAttribute] public string ValorUnitario { get; set; }
        /// <summary>
        /// Cantidad, ValorUnitario and Importe are plain strings, so nothing here checks that
        /// Importe matches quantity times unit value.
        /// </summary>
        [XmlAttribute] public string Importe { get; set; }
        [XmlAttribute] public string Descuento { get; set; }
        [XmlAttribute] public string ObjetoImp { get; set; }
    }
}
