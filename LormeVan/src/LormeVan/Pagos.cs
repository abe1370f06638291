/*
 * Maps the pago20:Pagos complement as its own XML root, so it can be read apart from the CFDI.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Complemento de pagos 2.0 (pago20:Pagos).</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    [XmlRoot("Pagos", Namespace = "http://www.sat.gob.mx/Pagos20", IsNullable = false)]
    public class Pagos
    {
        [XmlAttribute] public string Version { get; set; } = "2.0";

        public PagosTotales Totales { get; set; }

        /// <summary>
        /// XmlElement puts each item as a Pago child directly under Pagos, with no wrapping
        /// element.
        /// </summary>
        [XmlElement("Pago")] public PagosPago[] Pago { get; set; }
    }
}
