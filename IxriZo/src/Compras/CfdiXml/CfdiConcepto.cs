namespace IxriZo.Compras.CfdiXml;

/// <summary>
/// One invoice line as read from the XML, before it is matched to a catalog article.
/// </summary>
public sealed class CfdiConcepto
{
    /// <summary>Clave SAT del producto.</summary>
    public string ClaveProdServ { get; set; } = string.Empty;
    public string NoIdentificacion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public string ClaveUnidad { get; set; } = string.Empty;
    public string Unidad { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Importe is normally Cantidad times ValorUnitario, before Descuento; e.g. 3 x 12.50 = 37.50.
    /// </summary>
    public decimal ValorUnitario { get; set; }
    public decimal Importe { get; set; }
    public decimal Descuento { get; set; }

    /// <summary>Tasa de IVA en formato SAT (0.160000, 0.080000, 0.000000).</summary>
    public decimal IvaTasa { get; set; }
    /// <summary>Importe de IVA trasladado para este concepto.</summary>
    public decimal IvaImporte { get; set; }

    /// <summary>
    /// El concepto trae IEPS trasladado.
    /// </summary>
    public bool TieneIeps { get; set; }
    /// <summary>
    /// TipoFactor del IEPS para este concepto: false=Tasa, true=Cuota.
    /// </summary>
    public bool IepsEsCuota { get; set; }
    /// <summary>
    /// Tasa (si es Tasa) o cuota por unidad (si es Cuota) del IEPS.
    /// </summary>
    public decimal IepsTasaOCuota { get; set; }
    /// <summary>Importe de IEPS trasladado para este concepto.</summary>
    public decimal IepsImporte { get; set; }

    /// <summary>Importe total de retenciones para este concepto.</summary>
    public decimal RetencionImporte { get; set; }
}
