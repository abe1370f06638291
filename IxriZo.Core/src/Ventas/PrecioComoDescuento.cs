namespace IxriZo.Core.Ventas;

/// <summary>
/// El veredicto para UN renglón. <c>PrecioUnitario</c> es el precio de referencia cuando se presenta como descuento (o el precio
/// efectivo cuando no), <c>DescuentoVolumen</c> el ahorro total del renglón y <c>PctEquivalente</c> el % de descuento sin redondear.
/// </summary>
public readonly record struct LineaComoDescuento(
    decimal PrecioUnitario,
    decimal DescuentoVolumen,
    decimal PctEquivalente,
    bool Aplica,
    string Motivo);

/// <summary>
/// El caso comercial "cambio de precio declarado como descuento": un renglón que salió por debajo de su precio de referencia se
/// presenta como un renglón CON descuento (el precio de referencia menos el descuento por volumen), para que se vea de cuánto es el
/// ahorro.
///
/// <para>No cambia el precio ni el importe del renglón: solo calcula la presentación.</para>
///
/// <para>Solo se muestra cuando el precio efectivo queda por debajo de la referencia: si se cobra la lista llena, no hay descuento
/// que mostrar.</para>
/// </summary>
public static class PrecioComoDescuento
{
    /// <param name="habilitado">Si la caja muestra el cambio de precio como descuento. Desmarcada, el renglón se presenta con su
    /// precio normal.</param>
    public static LineaComoDescuento Presentar(
        decimal cantidad,
        decimal precioEfectivo,
        decimal precioReferencia,
        bool habilitado)
    {
        // The order of checks decides which reason is shown; every rejection keeps the actual
        // price and a zero discount, so the row total stays the same.
        if (!habilitado)
            return new LineaComoDescuento(precioEfectivo, 0m, 0m, false,
                "Esta caja no muestra el cambio de precio como descuento.");

        if (cantidad <= 0m)
            return new LineaComoDescuento(precioEfectivo, 0m, 0m, false, "El renglón no tiene cantidad.");

        if (precioEfectivo <= 0m)
            return new LineaComoDescuento(precioEfectivo, 0m, 0m, false, "El renglón no tiene precio.");

        if (precioReferencia <= 0m)
            return new LineaComoDescuento(precioEfectivo, 0m, 0m, false,
                "El artículo no tiene precio de lista (nivel 1) con el que comparar.");

        // Cobrado igual o por encima de la referencia no se muestra como descuento.
        if (precioReferencia <= precioEfectivo)
            return new LineaComoDescuento(precioEfectivo, 0m, 0m, false,
                "El renglón no sale por debajo del precio de lista: no hay ahorro que mostrar.");

        // Example: reference 100, actual 80, quantity 3 gives 20 per piece, 60 total saved and
        // 20%.
        var diferenciaUnitaria = precioReferencia - precioEfectivo;
        var descuento = cantidad * diferenciaUnitaria;
        // The percent is left unrounded; only the message formats it to two decimals.
        var pct = (diferenciaUnitaria / precioReferencia) * 100m;

        return new LineaComoDescuento(
            precioReferencia,
            descuento,
            pct,
            true,
            $"Precio de lista {precioReferencia:N2}, se cobra {precioEfectivo:N2}: {pct:N2}% de descuento.");
    }

    /// <summary>La base del renglón: cantidad × precio presentado menos el ahorro declarado.</summary>
    public static decimal BaseGravable(decimal cantidad, LineaComoDescuento linea)
        => cantidad * linea.PrecioUnitario - linea.DescuentoVolumen;
}
