namespace IxriZo.Core.Fiscal;

/// <summary>Por qué una venta cuenta (o no) como facturada.</summary>
public enum RazonFacturado
{
    /// <summary>Ninguna factura viva la ampara.</summary>
    NoFacturado,
    /// <summary>Una factura viva la ampara.</summary>
    FacturaViva,
    /// <summary>La venta está marcada como facturada pero no se hallaron sus facturas.</summary>
    BanderaSinFacturas
}
