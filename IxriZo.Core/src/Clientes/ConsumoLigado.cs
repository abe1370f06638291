namespace IxriZo.Core.Clientes;

/// <summary>
/// El movimiento en cuenta del ticket que es el consumo de la venta, con su monto.
/// </summary>
public readonly record struct ConsumoLigado(
    long    IdMovimientoCliente,
    decimal Monto);
