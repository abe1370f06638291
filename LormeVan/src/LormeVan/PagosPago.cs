/*
 * Maps one pago20:Pago for XmlSerializer, with its attributes as strings and the documents it
 * settles as child elements.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Nodo pago20:Pago: un pago recibido y los documentos que salda.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public class PagosPago
    {
        /// <summary>
        /// Repeated DoctoRelacionado elements sit straight under Pago with no wrapper element, one
        /// for each settled document.
        /// </summary>
        [XmlElement("DoctoRelacionado")] public PagosPagoDoctoRelacionado[] DoctoRelacionado { get; set; }

        [XmlAttribute] public string FechaPago { get; set; }
        [XmlAttribute] public string FormaDePagoP { get; set; }
        [XmlAttribute] public string MonedaP { get; set; }
        [XmlAttribute] public string TipoCambioP { get; set; }
        [XmlAttribute] public string Monto { get; set; }
        [XmlAttribute] public string NumOperacion { get; set; }
    }
}
