namespace IxriZo.Core.Recargas;

/// <summary>Regla de una referencia del producto EMIDA: nombre del campo, prefijo, longitud, más la ayuda del usuario para capturarla.</summary>
public sealed class ReglaReferencia
{
    /// <summary>
    /// Orden gives the position of this rule among the product's references.
    /// </summary>
    public int Orden { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string TipoCampo { get; set; } = string.Empty;
    public string Prefijo { get; set; } = string.Empty;
    /// <summary>
    /// Both lengths are nullable, and null means that bound is not set.
    /// </summary>
    public int? LongitudMinima { get; set; }
    public int? LongitudMaxima { get; set; }
    public string Ayuda { get; set; } = string.Empty;
    public string UrlImagen { get; set; } = string.Empty;
    /// <summary>Dato adicional que EMIDA pide al lado de esta referencia.</summary>
    public string ExtraNombre { get; set; } = string.Empty;
    /// <summary>
    /// The Extra* fields describe the additional field with the same meaning as the reference
    /// fields above. An empty ExtraNombre means no additional field was given.
    /// </summary>
    public string ExtraTipoCampo { get; set; } = string.Empty;
    public string ExtraPrefijo { get; set; } = string.Empty;
    public int? ExtraLongitudMinima { get; set; }
    public int? ExtraLongitudMaxima { get; set; }
    public string ExtraAyuda { get; set; } = string.Empty;
    /// <summary>Si EMIDA exige el dato adicional al lado de esta referencia.</summary>
    public bool ExtraObligatoria { get; set; }
}

/// <summary>Producto EMIDA normalizado a lo que necesita el cobro de recargas y servicios.</summary>
public sealed class ProductoEmida
{
    public string ProductId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string CarrierId { get; set; } = string.Empty;
    public string CarrierName { get; set; } = string.Empty;
    public string FlowType { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string Subcategoria { get; set; } = string.Empty;
    /// <summary>
    /// Importe is expressed in Moneda, like MontoMinimo and MontoMaximo.
    /// </summary>
    public decimal Importe { get; set; }
    /// <summary>La moneda en la que EMIDA fija el importe y los mínimo/máximo.</summary>
    public string Moneda { get; set; } = string.Empty;
    public string TipoPago { get; set; } = string.Empty;
    /// <summary>
    /// Null MontoMinimo or MontoMaximo means that limit is not reported. Either way, capture is
    /// still capped by CapturaRecarga.MontoMaximo.
    /// </summary>
    public decimal? MontoMinimo { get; set; }
    public decimal? MontoMaximo { get; set; }
    /// <summary>Comisión que EMIDA reporta para el establecimiento por el producto.</summary>
    public decimal? ComisionProveedor { get; set; }
    public bool EnCatalogoAsignado { get; set; }            // si el producto está en el catálogo asignado al establecimiento
    /// <summary>
    /// An empty list means the product defines no reference rule, and ReferenciaValidada then
    /// carries a null Regla.
    /// </summary>
    public List<ReglaReferencia> Referencias { get; set; } = new();
}
