using System.Xml.Serialization;

namespace LormeVan
{
    /// <summary>
    /// CFDI 4.0 (nodo cfdi:Comprobante) tal como lo escriben <see cref="NCTools.genera_tmp_factura"/>
    /// y lo lee <see cref="CfditoPDF.CTP"/>. Los atributos van en el orden del esquema del SAT.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/4", IsNullable = false)]
    public class Comprobante
    {
        [XmlAttribute("schemaLocation", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
        public string SchemaLocation { get; set; } = "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd";

        [XmlAttribute] public string Version { get; set; } = "4.0";
        [XmlAttribute] public string Serie { get; set; }
        [XmlAttribute] public string Folio { get; set; }
        [XmlAttribute] public string Fecha { get; set; }
        [XmlAttribute] public string Sello { get; set; }
        [XmlAttribute] public string FormaPago { get; set; }
        [XmlAttribute] public string NoCertificado { get; set; }
        [XmlAttribute] public string Certificado { get; set; }
        [XmlAttribute] public string CondicionesDePago { get; set; }
        [XmlAttribute] public string SubTotal { get; set; }
        [XmlAttribute] public string Descuento { get; set; }
        [XmlAttribute] public string Moneda { get; set; }
        [XmlAttribute] public string TipoCambio { get; set; }
        [XmlAttribute] public string Total { get; set; }
        [XmlAttribute] public string TipoDeComprobante { get; set; }
        [XmlAttribute] public string Exportacion { get; set; }
        [XmlAttribute] public string MetodoPago { get; set; }
        [XmlAttribute] public string LugarExpedicion { get; set; }

        public ComprobanteEmisor Emisor { get; set; }

        public ComprobanteReceptor Receptor { get; set; }

        [XmlArrayItem("Concepto", IsNullable = false)]
        public ComprobanteConcepto[] Conceptos { get; set; }

        public ComprobanteComplemento Complemento { get; set; }

        /// <summary>El timbre, sacado de Complemento al leer el XML; no se escribe aparte.</summary>
        [XmlIgnore] public TimbreFiscalDigital TimbreFiscalDigital { get; set; }

        /// <summary>El complemento de pagos, sacado de Complemento al leer el XML; no se escribe aparte.</summary>
        [XmlIgnore] public Pagos ComplementoPagos { get; set; }
    }
}
