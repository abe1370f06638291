namespace IxriZo.Core.Contabilidad;

/// <summary>Un movimiento de caja hecho A MANO, ya leído y listo para que el plan lo
/// clasifique y arme su renglón.</summary>
/// <param name="IdMovimiento">El identificador del movimiento de caja.</param>
/// <param name="Importe">Lo que dice el recibo, sin tocar el signo.</param>
/// <param name="EsPagoVenta">El movimiento es el pago de una venta.</param>
/// <param name="EsCambio">El recibo marca la casilla de cambio.</param>
/// <param name="EsRetiro">Retiro de efectivo de la caja.</param>
/// <param name="EsIncremento">Incremento del fondo de la caja.</param>
/// <param name="EsDevolucion">El movimiento es una devolución.</param>
/// <param name="EsGasto">Gasto de caja chica.</param>
/// <param name="EsCobranza">Abono a una venta a crédito.</param>
/// <param name="EsFondoInicial">El movimiento es el fondo inicial de la caja.</param>
/// <param name="Motivo">El texto del motivo del recibo.</param>
public readonly record struct MovimientoCaja(int IdMovimiento, decimal Importe,
    bool EsPagoVenta, bool EsCambio, bool EsRetiro, bool EsIncremento, bool EsDevolucion,
    bool EsGasto, bool EsCobranza, bool EsFondoInicial, string? Motivo);
