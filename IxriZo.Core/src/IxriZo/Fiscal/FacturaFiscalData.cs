namespace IxriZo.Fiscal;

/// <summary>
/// Datos fiscales reales para generar CFDI.
/// </summary>
public sealed class FacturaFiscalData
{
    public int IdFactura { get; set; }
    public int IdVenta { get; set; }
    public string Serie { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string FormaPago { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = string.Empty;
    public string UsoCFDI { get; set; } = string.Empty;
    public string LugarExpedicion { get; set; } = string.Empty;
    public string Moneda { get; set; } = "MXN";
    /// <summary>
    /// Exchange rate to MXN; stays 1 while Moneda is MXN.
    /// </summary>
    public decimal TipoCambio { get; set; } = 1m;
    public decimal Subtotal { get; set; }
    public decimal IVA { get; set; }
    public decimal Total { get; set; }
    public string EmisorRFC { get; set; } = string.Empty;
    public string EmisorRegimen { get; set; } = string.Empty;
    public string ReceptorRFC { get; set; } = string.Empty;
    public string ReceptorNombre { get; set; } = string.Empty;
    public string ReceptorEmail { get; set; } = string.Empty;
    public string ReceptorCP { get; set; } = string.Empty;
    public string ReceptorRegimen { get; set; } = string.Empty;

    /// <summary>Residencia fiscal del receptor.</summary>
    public string ReceptorResidenciaFiscal { get; set; } = string.Empty;

    /// <summary>Número de registro de identidad tributaria del receptor.</summary>
    public string ReceptorNumRegIdTrib { get; set; } = string.Empty;
    /// <summary>
    /// The Global fields are only meaningful when EsFacturaGlobal is true.
    /// </summary>
    public string GlobalPeriodicidad { get; set; } = string.Empty;
    public string GlobalMeses { get; set; } = string.Empty;
    public string GlobalAnio { get; set; } = string.Empty;
    public List<ConceptoFiscalData> Conceptos { get; set; } = new();

    /// <summary>
    /// Comprobante type and relation codes default to "I" and "01"; UuidsRelacionados lists the
    /// UUIDs tied by TipoRelacion.
    /// </summary>
    public string TipoDeComprobante { get; set; } = "I";
    public List<string> UuidsRelacionados { get; set; } = new();
    public string TipoRelacion { get; set; } = "01";

    /// <summary>
    /// Indica si el receptor desglosa IEPS. null = sin especificar.
    /// </summary>
    public bool? ReceptorDesglosaIeps { get; set; }

    /// <summary>
    /// true = generar CFDI de Factura Global.
    /// false = factura con datos del cliente real.
    /// </summary>
    public bool EsFacturaGlobal { get; set; }

    /// <summary>
    /// Esquema de impuestos configurable (traslado de IVA/IEPS, retenciones de ISR/IVA).
    /// </summary>
    public CfdiImpuestosConfig? EsquemaImpuestos { get; set; }
}

/// <summary>
/// Concepto detallado para facturación (CFDI 4.0).
/// </summary>
public sealed class ConceptoFiscalData
{
    public string ClaveProdServ { get; set; } = string.Empty;
    public string ClaveUnidad { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string NoIdentificacion { get; set; } = string.Empty;
    public decimal ValorUnitario { get; set; }
    public decimal Importe { get; set; }
    public decimal Descuento { get; set; }
    public decimal IVA { get; set; }
    /// <summary>Tasa de IVA trasladada (16%, 8%, 0%).</summary>
    public decimal? TasaTrasladoIva { get; set; }

    /// <summary>Tasa de IEPS cuando el producto aplica.</summary>
    public decimal? TasaTrasladoIeps { get; set; }

    public string ObjetoImp { get; set; } = string.Empty;

    /// <summary>Tipo del factor del IEPS: "Tasa" (ad valorem) o "Cuota" (por unidad de medida).</summary>
    public string IepsTipoFactor { get; set; } = "Tasa";

    /// <summary>Cuota del IEPS por unidad cuando <see cref="IepsTipoFactor"/> es "Cuota".</summary>
    public decimal? IepsCuota { get; set; }

    /// <summary>Tasa explícita de retención ISR (001), opcional del concepto; si es null usa la configurada.</summary>
    public decimal? TasaRetencionIsr { get; set; }

    /// <summary>Tasa explícita de retención IVA (002), opcional del concepto; si es null usa la configurada.</summary>
    public decimal? TasaRetencionIva { get; set; }

    /// <summary>true = concepto exento de IVA.</summary>
    public bool EsExento { get; set; }
    /// <summary>
    /// PrecioIncluyeImpuesto, TasaIvaCobrada and CobradoSinImpuestos are part of the consolidation
    /// signature, so rows differing in them are never merged.
    /// </summary>
    public bool PrecioIncluyeImpuesto { get; set; }
    public decimal? TasaIvaCobrada { get; set; }
    public bool CobradoSinImpuestos { get; set; }
}

/// <summary>
/// Complemento de pago fiscal asociado a una factura origen.
/// </summary>
public sealed class ComplementoPagoFiscalData
{
    public int IdPagoCfdi { get; set; }
    public int IdFactura { get; set; }
    /// <summary>
    /// The header-level payment fields duplicate one payment; Pagos holds the itemized list when
    /// more than one is recorded.
    /// </summary>
    public string Serie { get; set; } = "P";
    public string Folio { get; set; } = string.Empty;
    public DateTime FechaComprobante { get; set; }
    public string LugarExpedicion { get; set; } = string.Empty;
    public string ReceptorRFC { get; set; } = string.Empty;
    public string ReceptorNombre { get; set; } = string.Empty;
    public string ReceptorCP { get; set; } = string.Empty;
    public string ReceptorRegimen { get; set; } = string.Empty;
    public string UuidFacturaRelacionada { get; set; } = string.Empty;
    public string MonedaDR { get; set; } = "MXN";
    /// <summary>
    /// ImpSaldoAnt minus ImpPagado is expected to give ImpSaldoInsoluto, e.g. 1160 - 580 = 580 on
    /// parcialidad 2.
    /// </summary>
    public decimal ImpSaldoAnt { get; set; }
    public decimal ImpPagado { get; set; }
    public decimal ImpSaldoInsoluto { get; set; }
    public int NumParcialidad { get; set; }
    public string FormaPagoP { get; set; } = "03";
    public string MonedaP { get; set; } = "MXN";
    public decimal TipoCambioP { get; set; } = 1m;
    public DateTime FechaPago { get; set; }
    public decimal Monto { get; set; }
    public List<ComplementoPagoDocumentoRelacionado> DocumentosRelacionados { get; set; } = new();
    public string NumOperacion { get; set; } = string.Empty;
    public string RfcEmisorCtaOrd { get; set; } = string.Empty;
    public string NomBancoOrdExt { get; set; } = string.Empty;
    public string CtaOrdenante { get; set; } = string.Empty;
    public string RfcEmisorCtaBen { get; set; } = string.Empty;
    public string CtaBeneficiario { get; set; } = string.Empty;
    public List<PagoComplementoPago> Pagos { get; set; } = new();
}

/// <summary>
/// Pago individual dentro de un complemento de pago.
/// </summary>
public sealed class PagoComplementoPago
{
    public int Orden { get; set; }
    public DateTime FechaPago { get; set; }
    public string FormaPagoP { get; set; } = "03";
    public string MonedaP { get; set; } = "MXN";
    public decimal TipoCambioP { get; set; } = 1m;
    public decimal Monto { get; set; }
    public List<ComplementoPagoDocumentoRelacionado> DocumentosRelacionados { get; set; } = new();
    public string NumOperacion { get; set; } = string.Empty;
    public string RfcEmisorCtaOrd { get; set; } = string.Empty;
    public string NomBancoOrdExt { get; set; } = string.Empty;
    public string CtaOrdenante { get; set; } = string.Empty;
    public string RfcEmisorCtaBen { get; set; } = string.Empty;
    public string CtaBeneficiario { get; set; } = string.Empty;
}

/// <summary>
/// Documento relacionado dentro del complemento de pago.
/// </summary>
public sealed class ComplementoPagoDocumentoRelacionado
{
    public int IdFactura { get; set; }
    public string UuidFacturaRelacionada { get; set; } = string.Empty;
    public string MonedaDR { get; set; } = "MXN";
    public decimal ImpSaldoAnt { get; set; }
    public decimal ImpPagado { get; set; }
    public decimal ImpSaldoInsoluto { get; set; }
    public int NumParcialidad { get; set; }
    public decimal TasaIva { get; set; }
    public decimal TotalDocumento { get; set; }
    /// <summary>
    /// Conversion factor between the document currency and the payment currency; 1 when both match.
    /// </summary>
    public decimal EquivalenciaDR { get; set; } = 1m;
    /// <summary>
    /// Typically filled by CfdiAgregacion.ProrratearImpuestosFactura from the source invoice XML.
    /// </summary>
    public List<ImpuestoComplementoDR> Impuestos { get; set; } = new();
}

/// <summary>
/// Impuesto prorrateado (traslado/retención) dentro de un documento relacionado
/// de un complemento de pago.
/// </summary>
public sealed class ImpuestoComplementoDR
{
    /// <summary>
    /// Tipo is "Traslado" or "Retencion", as written by the prorating code; Impuesto defaults to
    /// IVA ("002").
    /// </summary>
    public string Tipo { get; set; } = "Traslado";
    public string Impuesto { get; set; } = "002";
    public string TipoFactor { get; set; } = "Tasa";
    public decimal TasaOCuota { get; set; }
    public decimal Base { get; set; }
    public decimal Importe { get; set; }
}

/// <summary>
/// Configuración de impuestos aplicada a la generación del CFDI.
/// </summary>
public sealed class CfdiImpuestosConfig
{
    /// <summary>Si true se traslada el IVA (Impuesto=002). Por defecto true.</summary>
    public bool TrasladoIvaActivo { get; init; } = true;

    /// <summary>Tasa de IVA (0.160000, 0.080000, 0.000000).</summary>
    public decimal TasaTrasladoIva { get; init; } = 0.160000m;

    /// <summary>Si true se traslada el IEPS (Impuesto=003).</summary>
    public bool TrasladoIepsActivo { get; init; }

    /// <summary>Tasa de IEPS.</summary>
    public decimal TasaTrasladoIeps { get; init; }

    /// <summary>Si true se retiene ISR (Impuesto=001).</summary>
    public bool RetencionIsrActiva { get; init; }

    /// <summary>Tasa de retención ISR por concepto.</summary>
    public decimal TasaRetencionIsr { get; init; }

    /// <summary>Si true se retiene IVA (Impuesto=002).</summary>
    public bool RetencionIvaActiva { get; init; }

    /// <summary>Tasa de retención IVA por concepto.</summary>
    public decimal TasaRetencionIva { get; init; }

    /// <summary>Devuelve una copia de este esquema sin el traslado de IEPS.</summary>
    public CfdiImpuestosConfig SinTrasladoIeps() => new()
    {
        TrasladoIvaActivo = TrasladoIvaActivo,
        TasaTrasladoIva = TasaTrasladoIva,
        TrasladoIepsActivo = false,
        TasaTrasladoIeps = 0m,
        RetencionIsrActiva = RetencionIsrActiva,
        TasaRetencionIsr = TasaRetencionIsr,
        RetencionIvaActiva = RetencionIvaActiva,
        TasaRetencionIva = TasaRetencionIva,
    };

    /// <summary>True si al menos un impuesto está activo.</summary>
    public bool TieneAlgunaContribucion =>
        TrasladoIvaActivo || TrasladoIepsActivo || RetencionIsrActiva || RetencionIvaActiva;

    /// <summary>Crea una configuración a partir de cadenas.</summary>
    public static CfdiImpuestosConfig Crear(
        string? trasladoIvaActivo,
        string? tasaTrasladoIva,
        string? trasladoIepsActivo,
        string? tasaTrasladoIeps,
        string? retencionIsrActiva,
        string? tasaRetencionIsr,
        string? retencionIvaActiva,
        string? tasaRetencionIva)
    {
        // Every rate is clamped to the range 0 to 1, so a value typed as 16 becomes 1 rather than
        // 0.16; pass fractions.
        return new CfdiImpuestosConfig
        {
            TrasladoIvaActivo = ParseBool(trasladoIvaActivo, defaultValue: true),
            TasaTrasladoIva = ClampRate(ParseDecimal(tasaTrasladoIva, 0.16m)),
            TrasladoIepsActivo = ParseBool(trasladoIepsActivo, defaultValue: false),
            TasaTrasladoIeps = ClampRate(ParseDecimal(tasaTrasladoIeps, 0m)),
            RetencionIsrActiva = ParseBool(retencionIsrActiva, defaultValue: false),
            TasaRetencionIsr = ClampRate(ParseDecimal(tasaRetencionIsr, 0m)),
            RetencionIvaActiva = ParseBool(retencionIvaActiva, defaultValue: false),
            TasaRetencionIva = ClampRate(ParseDecimal(tasaRetencionIva, 0m)),
        };
    }

    private static decimal ParseDecimal(string? value, decimal defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        // A percent sign is removed but the number is not divided, so "16%" reads as 16 and clamps
        // to 1.
        var clean = value.Trim().Replace('%', ' ').Trim();
        // Invariant culture is tried first so "0.16" is read the same on any machine; the current
        // culture is only a fallback for formats like "0,16".
        if (decimal.TryParse(clean, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.InvariantCulture, out var inv))
        {
            return inv;
        }

        if (decimal.TryParse(clean, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.CurrentCulture, out var cur))
        {
            return cur;
        }

        return defaultValue;
    }

    private static bool ParseBool(string? value, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        var clean = value.Trim();
        if (bool.TryParse(clean, out var b))
        {
            return b;
        }

        // Any integer is accepted, with nonzero meaning true, e.g. "2" is true.
        if (int.TryParse(clean, out var i))
        {
            return i != 0;
        }

        // "SI"/"YES" and "NO" are read in any casing; other unrecognized text falls back to the
        // default rather than false.
        if (clean.Equals("SI", System.StringComparison.OrdinalIgnoreCase)
            || clean.Equals("YES", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (clean.Equals("NO", System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return defaultValue;
    }

    private static decimal ClampRate(decimal value)
    {
        if (value < 0m) return 0m;
        if (value > 1m) return 1m;
        return value;
    }
}
