namespace IxriZo.Core.Compras;

/// <summary>De dónde sale un saldo a favor con el proveedor.</summary>
public enum OrigenSaldoProveedor
{
    /// <summary>Un anticipo pagado.</summary>
    Anticipo,
    /// <summary>Una nota de crédito.</summary>
    NotaCredito,
    /// <summary>El crédito de una devolución.</summary>
    Devolucion,
}
