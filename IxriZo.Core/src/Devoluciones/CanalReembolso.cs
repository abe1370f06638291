namespace IxriZo.Core.Devoluciones;

/// <summary>Por dónde se le regresa el dinero al cliente en una devolución.</summary>
public enum CanalReembolso
{
    /// <summary>Abono a la cuenta del cliente.</summary>
    AbonoCuenta,
    /// <summary>Vale interno con el folio de la devolución.</summary>
    ValeInterno,
    /// <summary>Por la forma de pago con que se cobró el ticket.</summary>
    FormaOriginal,
}
