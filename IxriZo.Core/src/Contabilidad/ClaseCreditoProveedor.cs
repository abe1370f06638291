namespace IxriZo.Core.Contabilidad;

/// <summary>Qué clase de crédito da el proveedor sobre una compra.</summary>
public enum ClaseCreditoProveedor
{
    Devolucion,
    CancelacionDevolucion,
    Rebaja,
    Descuento,
    Bonificacion
}
