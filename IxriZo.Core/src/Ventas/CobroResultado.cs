using System.Collections.Generic;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Un pago tal como lo captura el cajero: la forma, el monto que entrega y, si aplica,
/// el porcentaje de descuento de esa fila.
/// </summary>
public readonly record struct CobroForma(int IdFormaPago, decimal Monto, decimal? DescuentoPct);

/// <summary>
/// Resultado de aplicar el descuento por forma de pago a un cobro: el porcentaje
/// que se aplicó y por qué (para mostrarlo en pantalla).
/// </summary>
public readonly struct DescuentoPorPago
{
    /// <summary>Porcentaje de descuento a aplicar; 0 cuando no aplica.</summary>
    public decimal Pct { get; }

    /// <summary>Texto para el cajero: por qué se le descontó; vacío cuando no aplica.</summary>
    public string Motivo { get; }

    internal DescuentoPorPago(decimal pct, string motivo)
    {
        Pct = pct;
        Motivo = motivo;
    }

    /// <summary>True cuando hay un descuento que aplicar.</summary>
    public bool Aplica => Pct > 0m;
}

/// <summary>
/// Descuento por la forma de pago de la venta, tomado del porcentaje capturado en
/// cada fila de pago.
/// <para>
/// Con varios pagos capturados el descuento total no es la suma: gana la forma más
/// barata. Varias formas no se combinan acumulando descuentos (se toma el menor de
/// ellos), y una forma sin descuento (porcentaje vacío o en 0) siempre vence a todas
/// las demás. Las filas sin monto no cuentan.
/// </para>
/// </summary>
public static class DescuentoFormaPago
{
    /// <summary>
    /// Devuelve el descuento a aplicar para el cobro completo, a partir de lo que
    /// el cajero capturó en las filas de pagos.
    /// </summary>
    public static DescuentoPorPago Calcular(IEnumerable<CobroForma>? cobros)
    {
        if (cobros is null) return new(0m, "");

        // Null means no row with an amount has been seen yet, which is different from a 0 %
        // minimum (a row without a discount).
        decimal? minimo = null;
        int aCobrar = 0;
        foreach (var c in cobros)
        {
            // Rows with zero or negative amounts are skipped entirely, so they can neither lower
            // the minimum nor count as a payment.
            if (c.Monto <= 0m) continue;
            aCobrar++;
            decimal raw = c.DescuentoPct ?? 0m;
            // Clamped to 0-100, the same rule as PctDeForma: null or negative counts as 0 and 150
            // counts as 100.
            decimal pct = raw <= 0m ? 0m : raw > 100m ? 100m : raw;
            if (minimo is null || pct < minimo) minimo = pct;
            // 0 is the lowest possible value, so no later row can change the result and the loop
            // can stop early.
            if (minimo == 0m) break; // el mínimo posible: la forma más barata,
                                     // nada la supera
        }

        // With no payment carrying an amount, no discount applies even if some rows captured a
        // percentage.
        if (aCobrar == 0) return new(0m, "");
        if (minimo is null or <= 0m) return new(0m, "");

        // The percentage uses invariant culture with up to two decimals, so 12.50 prints as "12.5
        // %".
        string etiqueta = "Descuento de " + Pct(minimo.Value) + " por la forma de pago.";
        return new(minimo.Value, etiqueta);
    }

    /// <summary>
    /// Porcentaje de descuento propio de una forma de pago, acotado a 0-100 %.
    /// </summary>
    /// <remarks>
    /// Sin porcentaje capturado (null) o con un valor no positivo devuelve 0.
    /// </remarks>
    public static decimal PctDeForma(decimal? descuentoPct)
    {
        if (descuentoPct is null or <= 0m) return 0m;
        return descuentoPct > 100m ? 100m : descuentoPct.Value;
    }

    private static string Pct(decimal v) => v.ToString("0.##",
        System.Globalization.CultureInfo.InvariantCulture) + " %";
}
