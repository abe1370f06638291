namespace IxriZo.Core.Reportes;

/// <summary>Filtro por estado fiscal del reporte de facturas del cliente.</summary>
public enum FiltroEstadoFiscal
{
}
