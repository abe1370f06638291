namespace IxriZo.Core.Fiscal;

/// <summary>La aritmética del saldo de una factura PPD para su complemento de pago.</summary>
public static class ComplementoPagoPlan
{
    /// <summary>A centavos, con los medios hacia arriba.</summary>
    public static decimal Redondear(decimal importe) => Math.Round(importe, 2, MidpointRounding.AwayFromZero);

    /// <summary>Lo que le falta por cobrar a la factura: el total menos lo pagado con complemento timbrado y las notas de crédito; nunca negativo.</summary>
    public static decimal SaldoVigente(decimal total, decimal pagado, decimal notasCredito)
        => Math.Max(0m, Redondear(total - pagado - notasCredito));
}
