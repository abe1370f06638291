using System;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Cálculo del descuento de una línea de venta combinando su descuento propio
/// (en dinero) con el porcentaje general de la venta.
/// <para>
/// El general se aplica sobre lo que queda del subtotal después del descuento
/// propio, y nunca deja que el descuento total del renglón pase del tope del
/// artículo (salvo la parte del propio exenta del tope) ni del subtotal. Un
/// artículo marcado sin descuento no recibe el general.
/// </para>
/// </summary>
public static class DescuentoLinea
{
    /// <summary>
    /// Porcentaje general que le corresponde a una línea: 0 cuando el artículo no
    /// admite descuento o no hay general; si no, el general acotado a 100 % y sin
    /// pasar del tope propio del artículo.
    /// </summary>
    public static decimal TasaGeneralLinea(decimal pctGeneral, decimal? maxPctArticulo, bool articuloSinDescuento)
    {
        if (articuloSinDescuento || pctGeneral <= 0m) return 0m;
        decimal pct = pctGeneral > 100m ? 100m : pctGeneral;
        if (maxPctArticulo is null) return pct;
        // A negative article cap counts as 0, so the article receives no general discount at all.
        return Math.Min(pct, Math.Max(0m, maxPctArticulo.Value));
    }

    /// <summary>
    /// Descuento máximo en dinero que admite el renglón según el tope del artículo,
    /// más la parte del descuento propio exenta del tope; null cuando el artículo no
    /// tiene tope. Nunca pasa del subtotal.
    /// </summary>
    public static decimal? TechoRenglon(decimal subtotal, decimal? maxPctArticulo, decimal propioExentoDelTope = 0m)
    {
        if (maxPctArticulo is null) return null;
        if (subtotal < 0m) subtotal = 0m;
        decimal pct = Math.Clamp(maxPctArticulo.Value, 0m, 100m);
        // The exempt portion is capped at the subtotal before the percentage cap is added. For
        // example, subtotal 200, cap 10 % and exempt 30 give 30 + 20.00 = 50.
        decimal techo = Math.Clamp(propioExentoDelTope, 0m, subtotal)
            + Math.Round(subtotal * (pct / 100m), 2);
        // The exempt portion plus the percentage can exceed the subtotal, so the total is trimmed
        // back to it.
        return techo > subtotal ? subtotal : techo;
    }

    /// <summary>
    /// Recorta un descuento en dinero al subtotal y al tope del artículo. Un descuento
    /// exento del tope solo se recorta al subtotal; un artículo sin descuento queda en 0.
    /// </summary>
    public static decimal RecortarAlTope(decimal subtotal, decimal descuento, decimal? maxPctArticulo,
        bool articuloSinDescuento = false, bool exentoDelTope = false)
    {
        if (subtotal < 0m) subtotal = 0m;
        if (descuento <= 0m) return 0m;
        // Trimming to the subtotal happens before the exemption check, so even an exempt discount
        // never exceeds the subtotal.
        if (descuento > subtotal) descuento = subtotal;
        if (exentoDelTope) return descuento;
        // This check comes after the exemption check, so an exempt discount survives even on an
        // article marked as having no discount.
        if (articuloSinDescuento) return 0m;
        // The exempt portion is not passed here, so the cap is the percentage of the article
        // alone.
        decimal? techo = TechoRenglon(subtotal, maxPctArticulo);
        return techo is { } t && descuento > t ? t : descuento;
    }

    /// <summary>
    /// Descuento total de una línea: el propio más el general aplicado sobre lo que
    /// queda del subtotal, con el general recortado para no pasar del techo del
    /// renglón. Los % vienen en su forma visible (20,00 = 20 %).
    /// </summary>
    public static decimal Fundir(decimal subtotal, decimal propio, decimal pctGeneral,
        decimal? maxPctArticulo = null, bool articuloSinDescuento = false, decimal propioExentoDelTope = 0m)
    {
        if (subtotal < 0) subtotal = 0;
        if (propio < 0) propio = 0;
        if (propio > subtotal) propio = subtotal;
        decimal tasa = TasaGeneralLinea(pctGeneral, maxPctArticulo, articuloSinDescuento);
        // The general rate applies only to what remains after the line's own discount. For
        // example, subtotal 100, own discount 10 and 20 % give (100-10)*0.20 = 18.00.
        decimal descuentoGeneral = tasa > 0m && subtotal > propio
            ? Math.Round((subtotal - propio) * (tasa / 100m), 2)
            : 0m;
        decimal? techo = TechoRenglon(subtotal, maxPctArticulo, propioExentoDelTope);
        if (techo is { } t)
        {
            // Only the general discount is trimmed to the cap; the line's own discount stays whole
            // even if it alone exceeds the cap, and then the margin is 0.
            decimal margen = t - propio;
            if (margen < 0m) margen = 0m;
            if (descuentoGeneral > margen) descuentoGeneral = margen;
        }
        decimal fusionado = propio + descuentoGeneral;
        return fusionado > subtotal ? subtotal : fusionado;
    }

    /// <summary>
    /// Desde el descuento total ya redondeado de la línea, recupera el descuento
    /// PROPIO que, fundido con el general, lo produce. Se busca a centavo alrededor
    /// del despeje y gana el candidato que reproduce mejor el total.
    /// <paramref name="topado"/> indica que el total no se puede reproducir porque el
    /// general por sí solo ya daba más descuento.
    /// </summary>
    public static decimal PropioDesdeTotal(decimal totalLinea, decimal subtotal, decimal pctGeneral, out bool topado,
        decimal? maxPctArticulo = null, bool articuloSinDescuento = false, decimal propioExentoDelTope = 0m)
    {
        topado = false;
        if (subtotal < 0) subtotal = 0;
        if (totalLinea < 0) totalLinea = 0;
        if (totalLinea > subtotal) totalLinea = subtotal;

        decimal tasa = TasaGeneralLinea(pctGeneral, maxPctArticulo, articuloSinDescuento);
        // Without a general rate, the total is entirely the line's own discount.
        if (tasa <= 0m) return totalLinea;

        decimal? techo = TechoRenglon(subtotal, maxPctArticulo, propioExentoDelTope);
        // A total above the cap cannot come from the blend, because Fundir never exceeds the cap,
        // so it is returned as the line's own discount.
        if (techo is { } t && totalLinea > t) return totalLinea;

        decimal k = tasa / 100m;
        if (k >= 1m)
        {
            // At 100 % the general discount already covers the whole subtotal, so any smaller
            // total cannot be reproduced.
            topado = totalLinea < subtotal;
            return 0m;
        }

        // Despeje: total = S - (S-P)*k  ⇒  P = (total - S*k) / (1 - k), redondeado a centavo.
        decimal piso = Math.Round((totalLinea - subtotal * k) / (1m - k), 2);
        // If the solved value comes out negative, the general discount alone gives as much as the
        // total or more. It is flagged as capped only if it exceeds the total by more than half a
        // cent.
        if (piso <= 0m)
        {
            topado = Fundir(subtotal, 0m, pctGeneral, maxPctArticulo, articuloSinDescuento, propioExentoDelTope)
                > totalLinea + 0.005m;
            return 0m;
        }
        if (piso > subtotal) piso = subtotal;

        decimal mejor = piso;
        decimal menorResiduo = Math.Abs(
            Fundir(subtotal, piso, pctGeneral, maxPctArticulo, articuloSinDescuento, propioExentoDelTope) - totalLinea);
        // Rounding to the cent in Fundir can leave the solved value a cent off. Checking the
        // neighbours ±0.01 fixes that, and the comparison is strict, so ties keep the solved
        // value.
        foreach (decimal paso in new[] { -0.01m, 0.01m })
        {
            // El candidato que reproduzca mejor el total manda; con el mismo residuo
            // se queda el despeje.
            decimal candidato = piso + paso;
            if (candidato < 0m || candidato > subtotal) continue;
            decimal residuo = Math.Abs(
                Fundir(subtotal, candidato, pctGeneral, maxPctArticulo, articuloSinDescuento, propioExentoDelTope) - totalLinea);
            if (residuo < menorResiduo)
            {
                mejor = candidato;
                menorResiduo = residuo;
            }
        }
        return mejor;
    }

    /// <summary>
    /// Igual que la sobrecarga con <c>topado</c>, sin informar si el total quedó topado.
    /// </summary>
    public static decimal PropioDesdeTotal(decimal totalLinea, decimal subtotal, decimal pctGeneral,
        decimal? maxPctArticulo = null, bool articuloSinDescuento = false, decimal propioExentoDelTope = 0m)
        => PropioDesdeTotal(totalLinea, subtotal, pctGeneral, out _, maxPctArticulo, articuloSinDescuento,
            propioExentoDelTope);
}
