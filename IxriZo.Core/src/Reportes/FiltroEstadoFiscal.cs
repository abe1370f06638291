namespace IxriZo.Core.Reportes;

/// <summary>Filtro por estado fiscal del reporte de facturas del cliente (en el orden de <see cref="FacturasClienteArbol.OpcionesEstado"/>).</summary>
public enum FiltroEstadoFiscal
{
    Todas,
    Timbradas,
    PendientesDeTimbrar,
    EnCancelacion,
    Canceladas,
}
