namespace IxriZo.Impresion
{
    /// <summary>
    /// Datos que varían por impresión y no guarda la configuración: si es
    /// reimpresión, el aviso adicional, el estado del documento.
    /// </summary>
    public sealed class ContextoImpresion
    {
        /// <summary>True si el documento viene de una reimpresión.</summary>
        public bool EsReimpresion { get; set; }

        /// <summary>True para mostrar el aviso al pie del documento.</summary>
        public bool AvisoAlPie { get; set; }

        /// <summary>True si el aviso se pide como OBLIGATORIO en esta impresión.
        /// Si así viene, se imprime AUNQUE la opción del documento esté
        /// desactivada.</summary>
        public bool AvisoObligatorio { get; set; }

        /// <summary>Texto del aviso adicional de esta impresión, p.ej. la
        /// fecha de entrega del pedido.</summary>
        public string AvisoExtra { get; set; }

        /// <summary>Estado actual del documento, p.ej. el de un pedido.</summary>
        public string Estado { get; set; }

        /// <summary>Importe del documento con el que se genera la leyenda del
        /// importe con letra. Null si no aplica o se desconoce.</summary>
        public decimal? Importe { get; set; }

        /// <summary>Moneda del importe con letra: "pesos" o "dolares".
        /// Pesos por omisión.</summary>
        public string Moneda { get; set; } = "pesos";

        /// <summary>
        /// Texto del código QR de seguimiento que va al final del documento.
        /// </summary>
        public string TextoQr { get; set; }

        /// <summary>
        /// Texto del código QR para facturar escaneando el ticket.
        /// </summary>
        public string TextoQrAutofactura { get; set; }
    }
}
