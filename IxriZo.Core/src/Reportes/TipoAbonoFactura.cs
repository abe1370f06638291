namespace IxriZo.Core.Reportes;

/// <summary>Qué abona a una factura: un pago o una nota de crédito.</summary>
public enum TipoAbonoFactura
{
    Pago,
    NotaCredito,
}
