/*
 * Holds everything needed to print a payment receipt (Complemento de Pago): issuer, receiver,
 * voucher header, SAT stamp data and a list of payments, each with its own list of related
 * documents. Both records are immutable, with init-only properties whose strings and lists default
 * to empty values.
 */
using System.Collections.Generic;
using System.Drawing;

namespace IxriZo.Impresion;

/// <summary>
/// Datos para la representación impresa del Complemento de Pago (REP).
/// </summary>
public sealed record ComplementoPagoDatos
{
    // Datos del Emisor
    public string EmisorRFC { get; init; } = "";
    public string EmisorNombre { get; init; } = "";
    public string EmisorRegimen { get; init; } = "";
    public string LugarExpedicion { get; init; } = "";

    // Datos del Receptor
    public string ReceptorRFC { get; init; } = "";
    public string ReceptorNombre { get; init; } = "";
    public string ReceptorRegimen { get; init; } = "";
    public string ReceptorDomicilio { get; init; } = "";
    public string UsoCFDI { get; init; } = "";

    // Datos del Comprobante
    public string Serie { get; init; } = "";
    public string Folio { get; init; } = "";
    public string Fecha { get; init; } = "";
    public string TipoComprobante { get; init; } = "P - Pago";
    /// <summary>
    /// Defaults to the ISO 4217 code for "no currency"; each payment carries its own real currency
    /// in ComplementoPagoDatosPago.Moneda.
    /// </summary>
    public string Moneda { get; init; } = "XXX";

    // Pagos (un comprobante P puede contener múltiples pagos, normalmente 1)
    public IReadOnlyList<ComplementoPagoDatosPago> Pagos { get; init; } = [];

    // Total
    public decimal MontoTotalPagos { get; init; }

    // Timbre (del SAT)
    public string UUID { get; init; } = "";
    public string FechaTimbrado { get; init; } = "";
    public string RfcPac { get; init; } = "";
    public string SelloCFDI { get; init; } = "";
    public string SelloSAT { get; init; } = "";
    public string CadenaOriginal { get; init; } = "";
    public string NoCertificadoEmisor { get; init; } = "";
    public string NoCertificadoSat { get; init; } = "";
    public string QrSat { get; init; } = "";
    public string Observaciones { get; init; } = "";

    /// <summary>
    /// Optional; record equality compares this by reference, and the record does not dispose the
    /// image.
    /// </summary>
    public Image? Logo { get; init; }
}

/// <summary>
/// Datos individuales de un pago realizado.
/// </summary>
public sealed record ComplementoPagoDatosPago
{
    public int Orden { get; init; }
    public string Fecha { get; init; } = "";
    public string FormaPago { get; init; } = "";
    public string Moneda { get; init; } = "MXN";
    /// <summary>
    /// Defaults to 1 to match the MXN default currency; set both together for foreign payments.
    /// </summary>
    public decimal TipoCambio { get; init; } = 1m;
    public decimal Monto { get; init; }
    public string NumOperacion { get; init; } = "";
    public string RfcEmisorCtaOrd { get; init; } = "";
    public string NomBancoOrdExt { get; init; } = "";
    public string CtaOrdenante { get; init; } = "";
    public string RfcEmisorCtaBen { get; init; } = "";
    public string CtaBeneficiario { get; init; } = "";

    public IReadOnlyList<ComplementoPagoDatosDocumento> Documentos { get; init; } = [];
}
