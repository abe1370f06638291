namespace IxriZo.Core.Contabilidad;

/// <summary>El libro de terceros de un movimiento: clientes (cuentas por cobrar) o proveedores (por pagar).</summary>
public enum LibroTercero
{
    Clientes,
    Proveedores,
    Cliente = Clientes,
    Proveedor = Proveedores
}
