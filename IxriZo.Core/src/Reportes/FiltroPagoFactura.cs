namespace IxriZo.Core.Reportes;

/// <summary>Filtro por pago del reporte de facturas del cliente (en el orden de <see cref="FacturasClienteArbol.OpcionesPago"/>).</summary>
public enum FiltroPagoFactura
{
    Todas,
    ConSaldo,
    Pagadas,
    ConSaldoAFavor,
}
