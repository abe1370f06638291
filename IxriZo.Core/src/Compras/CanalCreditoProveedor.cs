namespace IxriZo.Core.Compras;

/// <summary>Por dónde se le acredita al proveedor una devolución (se guarda como letra).</summary>
public enum CanalCreditoProveedor
{
    /// <summary>«N»: nota de crédito.</summary>
    NotaCredito,
    /// <summary>«D»: dinero devuelto por una forma de pago.</summary>
    FormaPago,
    /// <summary>«S»: saldo a favor.</summary>
    SaldoFavor,
}
