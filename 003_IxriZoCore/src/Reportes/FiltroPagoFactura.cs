namespace IxriZo.Core.Reportes;

/// <summary>Filtro por pago del reporte de facturas del cliente.</summary>
public enum FiltroPagoFactura
{
}
