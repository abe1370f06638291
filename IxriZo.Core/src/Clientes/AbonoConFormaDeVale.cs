namespace IxriZo.Core.Clientes;

/// <summary>
/// Un movimiento ya escrito en <c>ClienteMov</c> y el vale pagado en él.
///
/// <para>Para cada movimiento indica a qué cliente pertenece, con qué forma de pago
/// de vale se cobró y por cuánto. <see cref="VentaConConsumo"/> indica si el movimiento
/// es el consumo de la venta.</para>
/// </summary>
public readonly record struct AbonoConFormaDeVale(
    long IdMovimiento,
    int  IdCliente,
    int  IdFormaPago,
    decimal Monto,
    bool VentaConConsumo);
