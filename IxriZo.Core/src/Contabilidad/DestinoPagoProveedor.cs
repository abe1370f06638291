namespace IxriZo.Core.Contabilidad;

/// <summary>De dónde salió el dinero de un pago a proveedor, según su forma de pago.</summary>
public enum DestinoPagoProveedor
{
    /// <summary>Salió del cajón (efectivo).</summary>
    Caja,
    /// <summary>Salió del banco.</summary>
    Bancos,
    /// <summary>La forma de pago no mueve dinero.</summary>
    NoEsDinero,
    /// <summary>El pago no tiene forma de pago.</summary>
    SinForma
}
