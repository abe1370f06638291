using System.Data;
using System.Drawing;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Datos para imprimir factura en formato ticket. Cualquier campo vacío se omite en la impresión.
    /// </summary>
    public sealed record FacturaTicketDatos
    {
        /// <summary>RFC del emisor (obligatorio para factura).</summary>
        public string EmisorRFC { get; init; } = "";
        /// <summary>Nombre o razón social del emisor.</summary>
        public string EmisorNombre { get; init; } = "";
        /// <summary>Clave del régimen fiscal del emisor (ej. 601).</summary>
        public string EmisorRegimen { get; init; } = "";
        /// <summary>Lugar de expedición (código postal).</summary>
        public string LugarExpedicion { get; init; } = "";
        /// <summary>RFC del receptor (cliente).</summary>
        public string ReceptorRFC { get; init; } = "";
        /// <summary>Nombre del receptor (cliente).</summary>
        public string ReceptorNombre { get; init; } = "";
        /// <summary>Clave de régimen fiscal del receptor (opcional; omitir si vacío).</summary>
        public string ReceptorRegimen { get; init; } = "";
        /// <summary>Domicilio fiscal del receptor (dirección).</summary>
        public string ReceptorDomicilio { get; init; } = "";
        /// <summary>Clave de Uso CFDI.</summary>
        public string UsoCFDI { get; init; } = "";
        /// <summary>Título del comprobante (ej. "FACTURA").</summary>
        public string Titulo { get; init; } = "FACTURA";
        /// <summary>Serie del comprobante.</summary>
        public string Serie { get; init; } = "";
        /// <summary>Folio del comprobante.</summary>
        public string Folio { get; init; } = "";
        /// <summary>Fecha de emisión (texto, ej. dd/MM/yyyy HH:mm).</summary>
        public string Fecha { get; init; } = "";
        /// <summary>Tipo de comprobante (I, E, P, etc.).</summary>
        public string TipoComprobante { get; init; } = "";
        /// <summary>Método de pago (PUE, PPD, etc.).</summary>
        public string MetodoPago { get; init; } = "";
        /// <summary>Forma de pago (01, 02, etc.).</summary>
        public string FormaPago { get; init; } = "";
        /// <summary>Moneda (MXN, USD, etc.).</summary>
        public string Moneda { get; init; } = "MXN";
        /// <summary>Información global (CFDI 4.2) – justificación SAT cuando aplica. Se muestra si algún campo tiene valor.</summary>
        public string InformacionGlobal { get; init; } = "";
        /// <summary>Tipo de cambio (texto, ej. "1.00" o fecha-moneda según formato).</summary>
        public string TipoCambio { get; init; } = "";
        /// <summary>Clave de exportación (01, 02, 03, 04). CFDI 4.2. Se muestra si tiene valor.</summary>
        public string Exportacion { get; init; } = "";
        /// <summary>Condiciones de pago (ej. CREDITO, CONTADO, PPD). CFDI 4.2. Se muestra si tiene valor.</summary>
        public string CondicionesPago { get; init; } = "";
        /// <summary>CFDI relacionados (sustitución, anticipo, etc.). CFDI 4.2 – TipoRelacionCFDIRelacionado. Se muestra si tiene valor.</summary>
        public string Relacionados { get; init; } = "";
        /// <summary>Datos del receptor en el extranjero (NumRegIdTrib, ResidenciaFiscal, NumRegIdTribNacionalidad). CFDI 4.2. Se muestra si tiene valor.</summary>
        public string ReceptorExtranjero { get; init; } = "";
        /// <summary>Domicilio fiscal del receptor separado (DomicilioFiscalReceptor). CFDI 4.2. Se muestra si tiene valor y es distinto.</summary>
        public string DomicilioFiscal { get; init; } = "";
        /// <summary>Domicilio de entrega (DomicilioEntrega). CFDI 4.2. Se muestra si tiene valor.</summary>
        public string DomicilioEntrega { get; init; } = "";
        /// <summary>Marca de estado (VIGENTE, CANCELADO). CFDI 4.2 – alerta cuando el comprobante está cancelado.</summary>
        public string EstadoMarca { get; init; } = "";
        /// <summary>Leyenda del estado (ej. con fecha de cancelación). CFDI 4.2. Se muestra si tiene valor.</summary>
        public string EstadoLeyenda { get; init; } = "";
        /// <summary>Subtotal antes de impuestos y descuentos.</summary>
        public decimal Subtotal { get; init; }
        /// <summary>Descuentos aplicados.</summary>
        public decimal Descuentos { get; init; }
        /// <summary>IVA (16% u otro).</summary>
        public decimal IVA { get; init; }
        /// <summary>IEPS (si aplica).</summary>
        public decimal IEPS { get; init; }
        /// <summary>Retenciones de IVA.</summary>
        public decimal RetencionIVA { get; init; }
        /// <summary>Retenciones de ISR.</summary>
        public decimal RetencionISR { get; init; }
        /// <summary>Total cobrado.</summary>
        public decimal Total { get; init; }
        /// <summary>Total en letras (ej. MIL QUINIENTOS CUARENTA Y CINCO PESOS 00/100 M.N.).</summary>
        public string TotalLetras { get; init; } = "";
        /// <summary>UUID CFDI timbrado.</summary>
        public string UUID { get; init; } = "";
        /// <summary>Fecha de timbrado (timestamp o texto).</summary>
        public string FechaTimbrado { get; init; } = "";
        /// <summary>RFC del proveedor de certificación (PAC).</summary>
        public string RfcPac { get; init; } = "";
        /// <summary>Sello digital del CFDI.</summary>
        public string SelloCFDI { get; init; } = "";
        /// <summary>Sello digital del SAT.</summary>
        public string SelloSAT { get; init; } = "";
        /// <summary>Cadena original del complemento de certificación.</summary>
        public string CadenaOriginal { get; init; } = "";
        /// <summary>Número de certificado del emisor del facturador (CSD). CFDI 4.2 requerido.</summary>
        public string NoCertificadoEmisor { get; init; } = "";
        /// <summary>Número de certificado del SAT (PAC).</summary>
        public string NoCertificadoSat { get; init; } = "";
        /// <summary>Contenido para el código QR (opcional).</summary>
        public string QrSat { get; init; } = "";
        /// <summary>Observaciones o notas finales (opcional).</summary>
        public string Observaciones { get; init; } = "";
        /// <summary>Conceptos de la factura (columnas: Cantidad, Unidad, Descripción, Precio, Importe).</summary>
        public DataTable? Conceptos { get; init; }
        /// <summary>Logo opcional en la cabecera.</summary>
        public Image? Logo { get; init; }
    }
}
