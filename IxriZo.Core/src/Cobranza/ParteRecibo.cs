namespace IxriZo.Core.Cobranza;

/// <summary>A quién se hace un recibo de pago: cliente o proveedor.</summary>
public enum ParteRecibo
{
    Cliente,
    Proveedor,
}
