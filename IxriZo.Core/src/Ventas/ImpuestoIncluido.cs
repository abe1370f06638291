namespace IxriZo.Core.Ventas;

/// <summary>
/// Quita y vuelve a poner IVA e IEPS a precios, importes y descuentos capturados con impuesto.
/// </summary>
public static class ImpuestoIncluido
{
    /// <summary>
    /// Lines are stored with 2 decimals. Extraction keeps 6 so that a tax-included price survives
    /// the round trip before the final rounding.
    /// </summary>
    public const int DecimalesRenglon = 2;
    public const int DecimalesExtraccion = 6;

    /// <summary>
    /// Decide cuándo se aplica la extracción: no en compras, no con impuestos prendidos,
    /// solo si el precio incluye impuesto, hay alguna tasa y no se vende por importe.
    /// </summary>
    public static bool SeQuitan(
        bool esCompra,
        bool impuestosPrendidos,
        bool precioIncluyeImpuesto,
        decimal tasaIva,
        decimal iepsValor,
        bool ventaPorImporte = false)
    {
        // Purchases, prices that already exclude tax, and items sold by amount keep their captured
        // value, and so does an item with no VAT and no excise.
        if (esCompra || impuestosPrendidos || !precioIncluyeImpuesto)
            return false;
        if (tasaIva <= 0 && iepsValor <= 0)
            return false;
        return !ventaPorImporte;
    }

    /// <summary>
    /// Inverso de <see cref="PonerAlPrecio"/>: con IEPS por cuota se quita el IVA y luego la cuota.
    /// </summary>
    public static decimal QuitarAlPrecio(decimal precio, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
    {
        // With a per-unit quota, VAT is removed first and then the quota is subtracted, e.g. 116
        // at 16% VAT with quota 10 gives 100 - 10 = 90. With a rate, both factors are divided out
        // together.
        var valor = EsCuota(iepsTipoFactor)
            ? decimal.Round(precio / (1m + tasaIva) - iepsValor, DecimalesExtraccion)
            : decimal.Round(precio / ((1m + iepsValor) * (1m + tasaIva)), DecimalesExtraccion);
        // A quota larger than the net price would give a negative price, so the result is floored
        // at zero.
        return valor < 0 ? 0 : valor;
    }

    public static decimal QuitarAlImporte(decimal importe, decimal cantidad, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
    {
        // On an amount, the quota counts once per unit, and a negative quantity is treated as zero
        // so it never adds the quota back.
        var valor = EsCuota(iepsTipoFactor)
            ? decimal.Round(importe / (1m + tasaIva) - Math.Max(0, cantidad) * iepsValor, DecimalesExtraccion)
            : decimal.Round(importe / ((1m + iepsValor) * (1m + tasaIva)), DecimalesExtraccion);
        return valor < 0 ? 0 : valor;
    }

    /// <summary>
    /// El descuento también llega con impuesto. A un descuento con cuota solo se le quita el IVA.
    /// </summary>
    public static decimal QuitarAlDescuento(decimal descuento, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
    {
        // A discount lowers the taxable base but not the fixed quota per unit, so only VAT is
        // removed from it.
        var valor = EsCuota(iepsTipoFactor)
            ? decimal.Round(descuento / (1m + tasaIva), DecimalesExtraccion)
            : decimal.Round(descuento / ((1m + iepsValor) * (1m + tasaIva)), DecimalesExtraccion);
        return valor < 0 ? 0 : valor;
    }

    public static decimal PonerAlPrecio(decimal precioSinImpuestos, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
    {
        // This reverses the quota branch of QuitarAlPrecio: (90 + 10) * 1.16 = 116.
        return EsCuota(iepsTipoFactor)
            ? decimal.Round((precioSinImpuestos + iepsValor) * (1m + tasaIva), DecimalesExtraccion)
            : decimal.Round(precioSinImpuestos * (1m + iepsValor) * (1m + tasaIva), DecimalesExtraccion);
    }

    public static decimal PonerAlDescuento(decimal descuentoSinImpuestos, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
    {
        return EsCuota(iepsTipoFactor)
            ? decimal.Round(descuentoSinImpuestos * (1m + tasaIva), DecimalesExtraccion)
            : decimal.Round(descuentoSinImpuestos * (1m + iepsValor) * (1m + tasaIva), DecimalesExtraccion);
    }

    /// <summary>Redondea a 2 decimales antes de guardar; no se manda el precio crudo.</summary>
    public static decimal PrecioDelRenglon(decimal precioConImpuestos, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
        => decimal.Round(QuitarAlPrecio(precioConImpuestos, tasaIva, iepsTipoFactor, iepsValor), 2, MidpointRounding.AwayFromZero);

    public static decimal DescuentoDelRenglon(decimal descuentoConImpuestos, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
        => decimal.Round(QuitarAlDescuento(descuentoConImpuestos, tasaIva, iepsTipoFactor, iepsValor), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Renglón cuyo precio incluye impuesto pero que quedó guardado con impuesto cero y total positivo.
    /// </summary>
    public static bool RenglonGuardadoSinImpuestos(bool precioIncluyeImpuesto, decimal tasaIva, decimal iepsValor, decimal impuestoGuardado, decimal totalGuardado)
    {
        // An item with no rate at all can legitimately store zero tax, so only items whose price
        // includes some rate are flagged.
        if (!precioIncluyeImpuesto || (tasaIva <= 0 && iepsValor <= 0))
            return false;
        return impuestoGuardado == 0 && totalGuardado > 0;
    }

    /// <summary>Vuelve a poner el impuesto al precio integro y lo deja en lo que se guarda: 2 decimales.</summary>
    public static decimal PrecioDeListaGuardado(decimal precioSinImpuestos, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
        => decimal.Round(PonerAlPrecio(precioSinImpuestos, tasaIva, iepsTipoFactor, iepsValor), 2, MidpointRounding.AwayFromZero);

    public static decimal DescuentoDeListaGuardado(decimal descuentoSinImpuestos, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
        => decimal.Round(PonerAlDescuento(descuentoSinImpuestos, tasaIva, iepsTipoFactor, iepsValor), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Any factor type other than "Cuota", in any letter case, including null or "Tasa", is treated
    /// as a rate.
    /// </summary>
    private static bool EsCuota(string tipoFactor)
        => string.Equals(tipoFactor, "Cuota", StringComparison.OrdinalIgnoreCase);
}
