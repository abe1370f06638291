/*
 * Maps pago20:Totales, and only MontoTotalPagos is kept, so other total attributes are skipped
 * when reading.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Nodo pago20:Totales.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public class PagosTotales
    {
        [XmlAttribute] public string MontoTotalPagos { get; set; }
    }
}
