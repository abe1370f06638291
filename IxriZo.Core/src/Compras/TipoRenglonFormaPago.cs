namespace IxriZo.Core.Compras;

/// <summary>Qué es un renglón del desglose de formas de pago de la compra.</summary>
public enum TipoRenglonFormaPago
{
    /// <summary>Lo pagado con una forma.</summary>
    Pago,
    /// <summary>El saldo que queda por pagar.</summary>
    PorPagar,
    /// <summary>Abonos registrados aparte.</summary>
    OtrosAbonos,
    /// <summary>Lo pagado con la forma del encabezado.</summary>
    DelEncabezado,
    /// <summary>Lo que no tiene forma registrada.</summary>
    SinRegistro,
}
