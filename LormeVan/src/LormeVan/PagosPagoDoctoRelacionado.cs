/*
 * Maps one pago20:DoctoRelacionado for XmlSerializer, keeping every attribute as the text found in
 * the XML.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Nodo pago20:DoctoRelacionado: la factura que el pago salda.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public class PagosPagoDoctoRelacionado
    {
        [XmlAttribute] public string IdDocumento { get; set; }
        [XmlAttribute] public string Serie { get; set; }
        [XmlAttribute] public string Folio { get; set; }
        [XmlAttribute] public string MonedaDR { get; set; }
        [XmlAttribute] public string EquivalenciaDR { get; set; }
        [XmlAttribute] public string NumParcialidad { get; set; }
        /// <summary>
        /// ImpSaldoAnt, ImpPagado and ImpSaldoInsoluto are kept as text, so nothing here checks
        /// that the earlier balance minus the payment equals the remaining balance.
        /// </summary>
        [XmlAttribute] public string ImpSaldoAnt { get; set; }
        [XmlAttribute] public string ImpPagado { get; set; }
        [XmlAttribute] public string ImpSaldoInsoluto { get; set; }
        [XmlAttribute] public string ObjetoImpDR { get; set; }
    }
}
