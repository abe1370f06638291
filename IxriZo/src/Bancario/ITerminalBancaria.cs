namespace IxriZo.Bancario;

/// <summary>
/// Terminal bancaria integrada (NetPay SmartPOS o Mercado Pago Point): cobra, cancela y
/// reimprime con el orderId de la caja, y devuelve siempre un ResultadoPago.
/// </summary>
public interface ITerminalBancaria
{
    /// <summary>True si la terminal está configurada y se puede usar.</summary>
    bool Habilitada { get; }

    /// <summary>Cobra <paramref name="monto"/> (pesos) en la terminal con el orderId dado.</summary>
    Task<ResultadoPago> CobrarTarjetaAsync(decimal monto, string orderId, CancellationToken ct = default);

    /// <summary>Cancela un cobro aprobado por su orderId.</summary>
    Task<ResultadoPago> CancelarAsync(string orderId, CancellationToken ct = default);

    /// <summary>Reimprime el comprobante de un cobro por su orderId.</summary>
    Task<ResultadoPago> ReimprimirAsync(string orderId, CancellationToken ct = default);
}
