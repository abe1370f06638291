namespace IxriZo.Core.Compras;

/// <summary>Para qué sirve una forma de pago al pagarle al proveedor.</summary>
public enum UsoFormaProveedor
{
    /// <summary>Dinero que sale de verdad.</summary>
    Dinero,
    /// <summary>El crédito que el proveedor nos otorga.</summary>
    CreditoDelProveedor,
    /// <summary>Un saldo a favor nuestro: no es pago.</summary>
    CreditoAFavorNuestro,
    /// <summary>No se puede usar.</summary>
    Rechazada,
}
