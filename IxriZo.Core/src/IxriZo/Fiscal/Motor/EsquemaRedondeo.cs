namespace IxriZo.Fiscal.Motor;

/// <summary>La política de redondeo de los totales del ticket.</summary>
public enum EsquemaRedondeo
{
    /// <summary>Los redondeos por concepto son a seis decimales.</summary>
    SeisDecimalesPorConcepto = 0,

    /// <summary>El impuesto se redondea a seis decimales y el total del concepto a dos.</summary>
    DosDecimalesPorConcepto = 1,

    /// <summary>Otro nombre de <see cref="SeisDecimalesPorConcepto"/>: el redondeo a la moneda queda para el comprobante.</summary>
    PorComprobante = SeisDecimalesPorConcepto,
}
