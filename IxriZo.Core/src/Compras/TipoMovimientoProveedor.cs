namespace IxriZo.Core.Compras;

/// <summary>Concepto de un renglón del libro del proveedor (se guarda por su nombre).</summary>
public enum TipoMovimientoProveedor
{
    Cargo,
    Abono,
    Compra,
    CompraContado,
    Pago,
    PagoContado,
    NotaCredito,
    SaldoFavorRecibido,
    CancelacionNotaCredito,
}
