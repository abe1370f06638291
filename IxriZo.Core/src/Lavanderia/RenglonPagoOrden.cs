namespace IxriZo.Core.Lavanderia;

/// <summary>Una línea del cobro de una orden: forma de pago, monto y si es la <b>aplicación</b> de un
/// anticipo.</summary>
public readonly struct RenglonPagoOrden
{
    /// <summary>Forma de pago del cobro.</summary>
    public int IdFormaPago { get; }
    /// <summary>Monto cobrado en esa forma de pago.</summary>
    public decimal Monto { get; }
    /// <summary>
    /// True = el renglón es la <b>aplicación</b> de un anticipo vigente al total de la orden: el cliente pagó
    /// antes, y aquí ese monto salda el total <b>sin cobrar otra vez</b>.
    /// </summary>
    public bool EsAplicacionAnticipo { get; }

    /// <param name="idFormaPago">Forma de pago del cobro.</param>
    /// <param name="monto">Monto cobrado en la forma de pago.</param>
    /// <param name="esAplicacionAnticipo">True = aplicación de un anticipo vigente, sin cobrar otro pago.</param>
    public RenglonPagoOrden(int idFormaPago, decimal monto, bool esAplicacionAnticipo = false)
    {
        // With esAplicacionAnticipo true, the amount settles the order total from an earlier
        // deposit and is not a new charge to the customer.
        IdFormaPago = idFormaPago;
        Monto = monto;
        EsAplicacionAnticipo = esAplicacionAnticipo;
    }
}
