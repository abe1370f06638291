namespace IxriZo.Core.Ventas;

using System;

/// <summary>
/// El precio de una linea con el recargo PACTADO del cliente ya aplicado (o sin aplicar), y el motivo a la vista.
/// </summary>
public readonly record struct PrecioConRecargo(
    decimal PrecioUnitario,
    decimal Recargo,
    bool SeAplico,
    bool RecortadoPorMaximo,
    string Motivo);

/// <summary>
/// Recargo PACTADO por cliente: algunos clientes pagan por arriba del precio de lista. El recargo sube el precio y nunca lo lleva por encima
/// del precio maximo al publico.
/// </summary>
public static class RecargoCliente
{
    /// <summary>Decimales del recargo en dinero — misma escala que el precio de lista.</summary>
    public const int Decimales = 2;

    /// <summary>
    /// <paramref name="recargoPct"/> es el recargo PACTADO del cliente; se normaliza con <see cref="Normalizar"/> (sin valor o &lt;= 0 &rarr; sin
    /// recargo, mas de 100 &rarr; 100). Un precio tecleado para la venta o un descuento pactado no llevan recargo encima.
    /// </summary>
    public static PrecioConRecargo Aplicar(decimal precioLista, decimal? recargoPct,
        decimal? precioMaximo, bool precioNegociado = false, bool tieneDescuentoPactado = false)
    {
        // Normalizing first means null, zero and negative all exit here, and anything over 100 is
        // treated as 100.
        decimal pct = Normalizar(recargoPct);
        if (pct <= 0m)
            return new PrecioConRecargo(precioLista, 0m, false, false,
                "Este cliente no tiene recargo pactado.");

        // With no list price the percentage has nothing to apply to, so the price is returned
        // untouched.
        if (precioLista <= 0m)
            return new PrecioConRecargo(precioLista, 0m, false, false,
                "La línea no tiene precio de lista sobre el cual calcular el recargo.");

        // A typed price and an agreed discount both skip the surcharge, and the discount check is
        // only reached when the price was not typed.
        if (precioNegociado)
            return new PrecioConRecargo(precioLista, 0m, false, false,
                "El precio se tecleó para esta venta: ya es el acordado, así que no "
                + "se le suma encima el recargo del cliente.");

        if (tieneDescuentoPactado)
            return new PrecioConRecargo(precioLista, 0m, false, false,
                "Este cliente tiene descuento pactado Y recargo: manda el descuento. Deje uno "
                + "solo en su ficha — dos políticas que se contradicen no se pueden cobrar a la vez.");

        // Example: list 80.00 at 12.5 % gives 90.00; 99.99 at 10 % gives 109.989, rounded away
        // from zero to 109.99.
        decimal propuesto = Math.Round(precioLista * (1m + pct / 100m), Decimales, MidpointRounding.AwayFromZero);

        // A missing or non-positive maximum means no cap.
        decimal? tope = precioMaximo.HasValue && precioMaximo.Value > 0m ? precioMaximo : null;
        // When capped, the surcharge is maximum minus list, floored at 0. If the maximum is at or
        // below list, the price becomes the maximum with no surcharge and SeAplico is false, but
        // RecortadoPorMaximo is still true.
        if (tope.HasValue && propuesto > tope.Value)
        {
            decimal topado = Math.Round(tope.Value, Decimales, MidpointRounding.AwayFromZero);
            return new PrecioConRecargo(
                topado,
                Math.Max(0m, topado - precioLista),
                topado > precioLista,
                true,
                $"El recargo del {pct:0.##} % daría {propuesto:0.00}, por encima del precio máximo "
                + $"al público ({tope.Value:0.00}). Se cobra el máximo: venderlo por encima de lo "
                + "impreso en el empaque no está permitido.");
        }

        // The surcharge is computed from the rounded price, so price minus surcharge always equals
        // the list price exactly.
        return new PrecioConRecargo(propuesto, propuesto - precioLista, true, false,
            $"Recargo pactado con el cliente: {pct:0.##} %.");
    }

    /// <summary>
    /// El recargo tal como viene de la ficha, redondeado y topado. Topar a 100 evita un recargo absurdo si alguien captura <c>150</c> queriendo
    /// decir <c>1.5</c>; sin valor o &lt;= 0 &rarr; sin recargo (el default).
    /// </summary>
    public static decimal Normalizar(decimal? pct)
    {
        if (pct is null || pct.Value <= 0m)
            return 0m;

        // The cap comes before rounding, so 150 becomes 100.00 and 12.345 becomes 12.35.
        return Math.Round(pct.Value > 100m ? 100m : pct.Value, Decimales, MidpointRounding.AwayFromZero);
    }
}
