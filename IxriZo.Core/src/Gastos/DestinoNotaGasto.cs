namespace IxriZo.Core.Gastos;

/// <summary>A dónde vuelve el dinero de una nota de crédito del proveedor sobre un gasto.</summary>
public enum DestinoNotaGasto
{
    /// <summary>Regresa a la caja.</summary>
    Caja,
    /// <summary>Regresa por banco.</summary>
    Banco,
    /// <summary>Baja lo que se le debe al proveedor.</summary>
    Deuda,
    /// <summary>Queda como saldo a favor con el proveedor.</summary>
    Saldo,
    DeudaProveedor = Deuda,
    SaldoAFavor = Saldo
}
