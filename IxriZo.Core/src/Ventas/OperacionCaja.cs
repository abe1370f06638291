namespace IxriZo.Core.Ventas;

/// <summary>Operaciones de una caja que pueden estar vedadas en una caja sólo de cotizaciones.</summary>
public enum OperacionCaja
{
    Venta,
    Suspender,
    Devolucion,
    MovimientoCaja,
    CorteZ,
}
