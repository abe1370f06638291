/*
 * Maps the tfd:TimbreFiscalDigital node with its own XML root and namespace. It can therefore be
 * deserialized on its own from the element taken out of the Complemento node. All of its
 * attributes are kept as strings.
 */
using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>Timbre Fiscal Digital 1.1 (tfd:TimbreFiscalDigital) que el PAC agrega al Complemento.</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
    [XmlRoot("TimbreFiscalDigital", Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital", IsNullable = false)]
    public class TimbreFiscalDigital
    {
        [XmlAttribute] public string Version { get; set; }
        /// <summary>
        /// UUID is kept exactly as written, and nothing here checks its format.
        /// </summary>
        [XmlAttribute] public string UUID { get; set; }
        [XmlAttribute] public string FechaTimbrado { get; set; }
        [XmlAttribute] public string RfcProvCertif { get; set; }
        [XmlAttribute] public string Leyenda { get; set; }
        [XmlAttribute] public string SelloCFD { get; set; }
        [XmlAttribute] public string NoCertificadoSAT { get; set; }
        [XmlAttribute] public string SelloSAT { get; set; }
    }
}
