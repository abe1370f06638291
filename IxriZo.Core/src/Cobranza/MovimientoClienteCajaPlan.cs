namespace IxriZo.Core.Cobranza;

/// <summary>
/// Si un movimiento manual en la cuenta del cliente entra al corte de caja: sólo un pago (dinero
/// que entra) con su forma de pago; los demás conceptos sólo mueven la cuenta.
/// </summary>
public static class MovimientoClienteCajaPlan
{
    /// <summary>El tipo del movimiento de caja de un pago.</summary>
    public const string TipoIncremento = "Incremento";

    /// <summary>El origen del documento con que se cuelga el pago en la caja.</summary>
    public const string OrigenCobranza = "Cobranza";

    /// <summary>Qué se hace en la caja y por qué.</summary>
    public sealed record Plan(bool Asienta, bool ExigeCajaAbierta, string TipoMovimiento, decimal Monto,
        int? IdFormaPago, string OrigenDocumento, string Motivo);

    /// <param name="concepto">El concepto del movimiento ("Pago", "Bonificacion", ...).</param>
    /// <param name="monto">El importe capturado.</param>
    /// <param name="idFormaPago">La forma de pago elegida, si hubo.</param>
    /// <param name="hayFormasPago">Si el catálogo de formas de pago tiene alguna.</param>
    public static Plan Planear(string? concepto, decimal monto, int? idFormaPago, bool hayFormasPago)
    {
        if (!string.Equals((concepto ?? string.Empty).Trim(), "Pago", StringComparison.OrdinalIgnoreCase))
            return No("Este concepto sólo mueve la cuenta del cliente, no el dinero de la caja.");
        if (monto <= 0m)
            return No("El pago no tiene importe.");
        if (hayFormasPago && idFormaPago is not > 0)
            return No("No se eligió con qué forma de pago entró el dinero: con la caja abierta, regístrelo a mano como incremento.");
        return new Plan(true, true, TipoIncremento, Math.Round(monto, 2, MidpointRounding.AwayFromZero),
            idFormaPago is > 0 ? idFormaPago : null, OrigenCobranza, string.Empty);
    }

    private static Plan No(string motivo) => new(false, false, string.Empty, 0m, null, string.Empty, motivo);
}
