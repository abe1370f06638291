namespace IxriZo.Core.Contabilidad;

/// <summary>De dónde salen los ingresos y deducciones del pago provisional.</summary>
public enum FuentePagoProvisional
{
    /// <summary>Del libro contable.</summary>
    Libro,
    /// <summary>De los CFDI emitidos y recibidos.</summary>
    Cfdi,
    Contabilidad = Libro
}
