using System;
using System.Collections.Generic;

namespace IxriZo.Compras.CfdiXml;

public sealed class CfdiComprobante
{
    /// <summary>
    /// Defaults describe a CFDI 4.0 invoice in pesos at a rate of 1; the parser overwrites them
    /// when the XML states otherwise.
    /// </summary>
    public string Version { get; set; } = "4.0";
    public string Fecha { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Moneda { get; set; } = "MXN";
    /// <summary>
    /// Rate actually used to convert amounts; when ConvertidoAPesos is true it only describes the
    /// conversion already applied.
    /// </summary>
    public decimal TipoCambioAplicado { get; set; } = 1m;
    public string TipoComprobante { get; set; } = string.Empty;
    public string EmisorRFC { get; set; } = string.Empty;
    public string EmisorNombre { get; set; } = string.Empty;
    public string EmisorRegimen { get; set; } = string.Empty;
    public string ReceptorRFC { get; set; } = string.Empty;
    public string ReceptorNombre { get; set; } = string.Empty;
    public string FormaPago { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = string.Empty;

    /// <summary>
    /// TipoCambio escrito en el XML (atributo opcional). Null = no informado por el CFDI.
    /// </summary>
    public decimal? TipoCambioXml { get; set; }

    /// <summary>
    /// Los montos ya vienen convertidos a pesos: TipoCambioAplicado es solo descriptivo.
    /// </summary>
    public bool ConvertidoAPesos { get; set; }

    /// <summary>
    /// De donde saco el tipo de cambio la conversion.
    /// </summary>
    public string? FuenteTipoCambio { get; set; }

    /// <summary>Total en la moneda del documento.</summary>
    public decimal? TotalMoneda { get; set; }
    /// <summary>
    /// Fiscal folio from the stamp; stored as UUID_CFDI on the purchase and kept unique in
    /// ImportacionesCFDI, so an empty value would collide on a second import.
    /// </summary>
    public string UUID { get; set; } = string.Empty;
    public string FechaTimbrado { get; set; } = string.Empty;
    public string NoCertificadoSAT { get; set; } = string.Empty;

    /// <summary>
    /// SubTotal and Total are in pesos when ConvertidoAPesos is true; TotalMoneda keeps the
    /// document-currency total.
    /// </summary>
    public decimal SubTotal { get; set; }
    public decimal Total { get; set; }

    /// <summary>
    /// Sumas de impuestos a nivel comprobante (atributos TotalImpuestosTrasladados /
    /// TotalImpuestosRetenidos).
    /// </summary>
    public decimal TotalImpuestosTrasladados { get; set; }
    /// <summary>
    /// Header-level sums from the XML; they need not equal the sum of the per-line taxes in
    /// Conceptos.
    /// </summary>
    public decimal TotalImpuestosRetenidos { get; set; }

    /// <summary>
    /// Desglose por impuesto del comprobante.
    /// </summary>
    public decimal IvaTrasladadoComprobante { get; set; }
    /// <summary>
    /// Per-tax breakdown; for each direction these should add up to the matching header total
    /// above.
    /// </summary>
    public decimal IepsTrasladadoComprobante { get; set; }
    public decimal IvaRetenidoComprobante { get; set; }
    public decimal IsrRetenidoComprobante { get; set; }
    public decimal IepsRetenidoComprobante { get; set; }

    /// <summary>
    /// Impuestos locales (complemento ImpLocales). Se llevan aparte de los
    /// totales de impuestos federales de arriba.
    /// </summary>
    public bool ImpuestosLocales { get; set; }
    /// <summary>
    /// Local taxes are kept out of TotalImpuestosTrasladados and TotalImpuestosRetenidos, so any
    /// reconciliation against Total must add them separately.
    /// </summary>
    public decimal LocalesTrasladados { get; set; }
    public decimal LocalesRetenidos { get; set; }

    /// <summary>
    /// Descuento total del comprobante.
    /// </summary>
    public decimal DescuentoComprobante { get; set; }

    /// <summary>
    /// Marked non-null but starts as null; it must be assigned before anything reads it.
    /// </summary>
    public CfdiRecibido Recibido { get; set; } = null!;

    /// <summary>
    /// Conceptos del comprobante.
    /// </summary>
    public List<CfdiConcepto> Conceptos { get; set; } = new();
}

/// <summary>
/// CFDI recibido con sus datos de encabezado y el XML original.
/// </summary>
public sealed record CfdiRecibido(
    string Uuid,
    string Version,
    string TipoComprobante,
    string RfcEmisor,
    string NombreEmisor,
    string RegimenEmisor,
    string RfcReceptor,
    string NombreReceptor,
    string UsoCfdi,
    string Serie,
    string Folio,
    DateTime? FechaEmision,
    DateTime? FechaTimbrado,
    string NoCertificadoSat,
    decimal SubTotal,
    decimal Descuento,
    decimal TotalTrasladados,
    decimal TotalRetenidos,
    decimal Total,
    string Moneda,
    decimal? TipoCambio,
    string MetodoPago,
    string FormaPago,
    string Xml);
