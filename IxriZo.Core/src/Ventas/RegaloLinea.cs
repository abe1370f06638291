namespace IxriZo.Core.Ventas;

using System;
using System.Globalization;

/// <summary>
/// El plan de marcar o desmarcar una partida de venta como regalo: lo que cambia en su precio y por que.
/// </summary>
public readonly struct PlanRegalo
{
    /// <summary>El descuento que la partida llevara escrito. Al regalarla es precio x cantidad.</summary>
    public decimal Descuento { get; }

    /// <summary>Lo que el regalo le cuesta al negocio: el total que ya no se cobrara.</summary>
    public decimal ValorRegalado { get; }

    /// <summary>Si el cambio procede. Si no, se le muestra el motivo y nada cambia.</summary>
    public bool Aplicable { get; }

    /// <summary>Lo que se muestra en el renglon y en el letrero de la partida.</summary>
    public string Motivo { get; }

    /// <summary>
    /// Callers get plans only from Marcar and Desmarcar. In a default struct Motivo is null and
    /// Aplicable is false.
    /// </summary>
    internal PlanRegalo(decimal descuento, decimal valor, bool aplicable, string motivo)
    {
        Descuento = descuento;
        ValorRegalado = valor;
        Aplicable = aplicable;
        Motivo = motivo;
    }
}

/// <summary>
/// Regalar una partida completa de la venta en curso.
///
/// <para>Regalar no es un tipo de venta aparte: es uno mas de los descuentos de la
/// partida. El total se pone en cero poniendolo todo en el descuento, asi que el
/// valor regalado queda registrado junto al total original.</para>
/// </summary>
public static class RegaloLinea
{
    /// <summary>Decimales del descuento.</summary>
    public const int Decimales = 2;

    /// <summary>El plan de marcar una partida. <c>Descuento = precio &times; cantidad</c>: su total es cero.</summary>
    public static PlanRegalo Marcar(decimal precioUnitario, decimal cantidad)
    {
        // Price is checked before quantity, so a line with neither reports the missing price.
        if (precioUnitario <= 0m)
            // Sin precio el valor regalado se calcula en cero y el renglon quedaria
            // marcado como REGALO sin decir nada. El operador tiene que enterarse.
            return new PlanRegalo(0m, 0m, false,
                "Este artículo no tiene precio: no se puede saber cuánto se está "
                + "regalando. Capture el precio y vuelva a marcarlo.");

        if (cantidad <= 0m)
            return new PlanRegalo(0m, 0m, false,
                "La partida no tiene cantidad: no hay nada que regalar todavía.");

        // Discount and gifted value are the same rounded amount, so the line total is exactly
        // zero: 3 × 33.335 = 100.005, rounded to 100.01 for both.
        decimal valor = Redondear(precioUnitario * cantidad);
        return new PlanRegalo(valor, valor, true,
            "Se regala la partida completa: " + Dinero(valor) + " que el negocio deja de cobrar.");
    }

    /// <summary>El plan de quitarle el regalo a la partida, devolviendole lo que <paramref name="descuentoPrevio"/> traia antes de regalarse.</summary>
    public static PlanRegalo Desmarcar(decimal descuentoPrevio)
    {
        // A negative or zero previous discount is not restored; the line goes back to full price.
        decimal d = descuentoPrevio > 0m ? Redondear(descuentoPrevio) : 0m;
        // Removing the gift always succeeds and leaves a gifted value of zero.
        return new PlanRegalo(d, 0m, true,
            d > 0m
                ? "Se quita el regalo y vuelve su descuento de " + Dinero(d) + "."
                : "Se quita el regalo y la partida vuelve a cobrarse completa.");
    }

    /// <summary>El valor regalado de una linea, para el total del documento. Cero si no tiene precio o cantidad.</summary>
    public static decimal ValorDe(decimal precioUnitario, decimal cantidad)
        => precioUnitario <= 0m || cantidad <= 0m ? 0m : Redondear(precioUnitario * cantidad);

    private static decimal Redondear(decimal v) => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The amount shown depends on the current culture of the thread, so the symbol and separators
    /// in the message can change between machines.
    /// </summary>
    private static string Dinero(decimal v) => v.ToString("C2", CultureInfo.CurrentCulture);
}
