namespace IxriZo.Fiscal.Motor;

/// <summary>Un nodo de <c>&lt;cfdi:Traslado&gt;</c>/<c>&lt;cfdi:Retencion&gt;</c> ya calculado.</summary>
public sealed class ImpuestoDetalle
{
    /// <summary>Clave SAT del impuesto: 001 ISR, 002 IVA, 003 IEPS.</summary>
    public string Impuesto { get; set; } = "002";
    /// <summary>
    /// For exempt nodes, Base is still filled in even though TasaOCuota and Importe stay null.
    /// </summary>
    public TipoFactor TipoFactor { get; set; }
    public decimal Base { get; set; }
    /// <summary>Null cuando <see cref="TipoFactor"/> es Exento.</summary>
    public decimal? TasaOCuota { get; set; }
    /// <summary>Null cuando <see cref="TipoFactor"/> es Exento.</summary>
    public decimal? Importe { get; set; }
    public bool EsRetencion { get; set; }
}

/// <summary>Impuestos calculados de un concepto del comprobante.</summary>
public sealed class ConceptoResultado
{
    public string Clave { get; set; } = string.Empty;
    public decimal ImporteBruto { get; set; }
    public decimal Descuento { get; set; }
    public decimal BaseConcepto { get; set; }
    /// <summary>IEPS de la línea, ya redondeado. Cero si no causa IEPS.</summary>
    public decimal ImporteIeps { get; set; }
    /// <summary>Base gravada de IVA de la línea: base + IEPS.</summary>
    public decimal BaseIva { get; set; }
    /// <summary>IVA de la línea, ya redondeado. Cero si la línea no causa o no aplica IVA.</summary>
    public decimal ImporteIva { get; set; }
    public decimal RetIva { get; set; }
    public decimal RetIsr { get; set; }

    /// <summary>Nodos de traslado a nivel concepto (sólo cuando el concepto desglosa impuestos).</summary>
    public List<ImpuestoDetalle> Traslados { get; } = new List<ImpuestoDetalle>();
    public List<ImpuestoDetalle> Retenciones { get; } = new List<ImpuestoDetalle>();
}

/// <summary>Un renglón de <c>&lt;cfdi:Traslados&gt;</c>/<c>&lt;cfdi:Retenciones&gt;</c> del resumen: agrupación por impuesto, tipo de factor y tasa/cuota, ya redondeada.</summary>
public sealed class ResumenImpuesto
{
    /// <summary>Clave SAT del impuesto: 001 ISR, 002 IVA, 003 IEPS.</summary>
    public string Impuesto { get; set; } = "002";
    public TipoFactor TipoFactor { get; set; }
    public decimal? TasaOCuota { get; set; }
    public decimal Base { get; set; }
    public decimal Importe { get; set; }
}

/// <summary>Resultado completo del cálculo de impuestos de un documento.</summary>
public sealed class ResultadoImpuestos
{
    public List<ConceptoResultado> Conceptos { get; } = new List<ConceptoResultado>();
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal TotalTraslados { get; set; }
    public decimal TotalRetenciones { get; set; }
    public decimal Total { get; set; }

    public List<ResumenImpuesto> ResumenTraslados { get; } = new List<ResumenImpuesto>();
    public List<ResumenImpuesto> ResumenRetenciones { get; } = new List<ResumenImpuesto>();
}
