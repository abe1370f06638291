using IxriZo.Core.Ventas;

namespace IxriZo.Core.Compras;

/// <summary>
/// Descuento del proveedor aplicado a la compra.
///
/// El descuento se reparte sobre la base gravable (lo que pasa por VentaCalculo),
/// nunca sobre los impuestos: el descuento es una deducción del precio y arrastra
/// el IVA y el IEPS en proporción a él.
/// </summary>
public static class DescuentoProveedor
{
    public sealed record Reparto(
        IReadOnlyList<VentaCalculo.LineaInput> Lineas,
        IReadOnlyList<decimal> DescuentoPorLinea,
        decimal DescuentoBase,
        decimal TotalAntes,
        decimal TotalDespues,
        bool MontoRecortado);

    /// Costo unitario que pagó el proveedor, ya neto del descuento de la línea.
    public static decimal PrecioUnitarioDescontado(VentaCalculo.LineaInput linea)
    {
        // With no quantity there is nothing to divide by, so the captured price comes back
        // unchanged.
        if (linea.Cantidad <= 0m)
        {
            return linea.PrecioUnitario;
        }

        var bruto = linea.Cantidad * linea.PrecioUnitario;
        // The discount is capped at the gross amount so the net never goes below zero. Example: 2
        // × 50 with 30 off gives 35.
        var base_ = bruto - Math.Min(linea.DescuentoLinea, bruto);
        return Math.Max(0m, base_ / linea.Cantidad);
    }

    /// Factor con el que hay que regresar a inventario una partida devuelta.
    ///
    /// Cuando la suma de las partidas excede el total de la compra por más de un
    /// centavo, el factor es totalCompra/sumaPartidas; si no, es 1.
    public static decimal FactorDevolucion(decimal totalCompra, decimal sumaPartidas)
    {
        // One cent of tolerance avoids scaling for rounding noise. Example: total 100, sum 125
        // gives factor 0.8.
        if (totalCompra <= 0m || sumaPartidas <= totalCompra + 0.01m)
        {
            return 1m;
        }

        return totalCompra / sumaPartidas;
    }

    /// <summary>
    /// Reparte el descuento y, si es por monto, lo ajusta al peso de cada línea.
    ///
    /// origen trae ya el descuento manual del renglón; el reparto suma encima, no
    /// lo sustituye.
    /// </summary>
    /// <param name="lineas">Líneas sin el descuento del proveedor (sólo el manual).</param>
    /// <param name="montoIncluyeImpuesto">
    /// Cómo se captura el monto: sobre la base o sobre el total con impuestos.
    /// </param>
    public static Reparto Repartir(
        IReadOnlyList<VentaCalculo.LineaInput> lineas,
        decimal porcentaje,
        decimal monto,
        bool montoIncluyeImpuesto)
    {
        // La captura no da por sentado ningún máximo de descuento, en ninguna
        // forma de capturarlo. Se neutraliza el tope antes de medir nada.
        var origen = (lineas ?? Array.Empty<VentaCalculo.LineaInput>())
            .Select(l => l with { MaxDescuentoGeneralPct = null })
            .ToList();

        // The total before the discount is taken after removing the cap, so TotalAntes and
        // TotalDespues are measured alike.
        var antes = Total(origen);
        var pct = Math.Clamp(porcentaje, 0m, 100m);
        var monto0 = Math.Max(0m, monto);

        var agregado = new decimal[origen.Count];

        // Sin líneas o sin descuento se regresa el documento tal cual.
        if (origen.Count == 0 || (pct <= 0m && monto0 <= 0m))
        {
            return new Reparto(
                origen,
                agregado,
                DescuentoBase: 0m,
                TotalAntes: antes,
                TotalDespues: antes,
                MontoRecortado: false);
        }

        // Porcentaje: se aplica sobre la base de cada línea que participa.
        for (int i = 0; i < origen.Count; i++)
        {
            if (!Participa(origen[i]) || pct <= 0m)
            {
                continue;
            }

            // Example: base 200 at 10% gives 20.00, then turned into the unit the line's price is
            // captured in.
            var descuentoLinea = Math.Round(Base(origen[i]) * pct / 100m, 2, MidpointRounding.AwayFromZero);
            agregado[i] = EnUnidadesDeCaptura(origen[i], descuentoLinea);
        }

        // Weights for the amount are measured after the percentage, so the amount applies to what
        // is left.
        var conPorcentaje = Aplicar(origen, agregado);

        // Monto absoluto: se reparte a prorrata del peso de cada línea (total con
        // impuestos o base, según la captura) y, si se captura con impuestos, se
        // ajusta la línea mayor hasta que el total llegue al objetivo.
        var montoRecortado = false;
        if (monto0 > 0m)
        {
            var pesos = new decimal[origen.Count];
            for (int i = 0; i < origen.Count; i++)
            {
                pesos[i] = Participa(origen[i])
                    ? (montoIncluyeImpuesto ? Total(new[] { conPorcentaje[i] }) : Base(conPorcentaje[i]))
                    : 0m;
            }
            var totalPesos = pesos.Sum();

            // Sólo se absorbe hasta el peso total de las líneas; lo que exceda se
            // recorta y se informa.
            var absorbible = Math.Min(monto0, totalPesos);
            // Half a cent of slack keeps a rounding difference from being reported as trimmed.
            montoRecortado = monto0 > totalPesos + 0.005m;

            if (absorbible > 0m && totalPesos > 0m)
            {
                var asignado = new decimal[origen.Count];
                for (int i = 0; i < origen.Count; i++)
                {
                    asignado[i] = Math.Round(absorbible * pesos[i] / totalPesos, 2, MidpointRounding.AwayFromZero);
                }

                var mayorLinea = IndiceMayor(pesos);
                decimal TotalCon(decimal extra)
                {
                    var a = (decimal[])agregado.Clone();
                    a[mayorLinea] += extra;
                    return Total(Aplicar(origen, a));
                }

                // Puts the cent rounding residual on the heaviest line so the shares add up to
                // exactly the absorbable amount.
                asignado[mayorLinea] += absorbible - asignado.Sum();

                // El residual del redondeo queda en la línea mayor.
                for (int i = 0; i < origen.Count; i++)
                {
                    if (asignado[i] != 0m)
                    {
                        agregado[i] += montoIncluyeImpuesto
                            ? DeTotalACaptura(origen[i], asignado[i])
                            : EnUnidadesDeCaptura(origen[i], asignado[i]);
                    }
                }

                if (montoIncluyeImpuesto)
                {
                    // Target total: the total after the percentage minus the amount. The tax
                    // conversion can miss it by cents, which the search below corrects.
                    var objetivo = Math.Round(Total(conPorcentaje) - absorbible, 2, MidpointRounding.AwayFromZero);
                    if (Math.Abs(TotalCon(0m) - objetivo) >= 0.005m)
                    {
                        // Bisection over an extra discount between -1 and 1 on the heaviest line
                        // only; larger corrections are out of reach. A higher extra lowers the
                        // total, so going over the target moves the low end up.
                        var bajo = -1m; var alto = 1m;
                        while (alto - bajo > 0.000001m)
                        {
                            var medio = Math.Round((bajo + alto) / 2m, 6, MidpointRounding.AwayFromZero);
                            // Stops when the midpoint, rounded to six decimals, no longer moves.
                            if (medio == bajo || medio == alto) break;
                            if (TotalCon(medio) > objetivo) bajo = medio; else alto = medio;
                        }

                        // Se toma el extremo alto si ya cuadra con el objetivo; si no, el bajo.
                        agregado[mayorLinea] += Math.Abs(TotalCon(alto) - objetivo) < 0.005m ? alto : bajo;
                    }
                }
            }
        }

        for (int i = 0; i < agregado.Length; i++)
        {
            // Six decimals matches the precision of the unit cost.
            agregado[i] = Math.Round(agregado[i], 6, MidpointRounding.AwayFromZero);
        }

        var final = Aplicar(origen, agregado);
        var descuentoBase = 0m;
        for (int i = 0; i < origen.Count; i++)
        {
            // The reported discount is measured from the resulting bases, not from the added
            // amounts, so it reflects the rounding that VentaCalculo does.
            descuentoBase += Base(origen[i]) - Base(final[i]);
        }

        return new Reparto(
            final,
            agregado,
            Math.Round(descuentoBase, 2, MidpointRounding.AwayFromZero),
            antes,
            Total(final),
            montoRecortado);
    }

    // Renglones que absorben descuento: con cantidad y precio, sin importe
    // objetivo fijado y que no son regalo.
    static bool Participa(VentaCalculo.LineaInput l)
        => l.Cantidad > 0m && l.PrecioUnitario > 0m && (l.ImporteObjetivo ?? 0m) <= 0m && !l.EsRegalo;

    /// <summary>
    /// Overall discount and tax are passed as zero so that only line discounts act.
    /// </summary>
    static decimal Total(IEnumerable<VentaCalculo.LineaInput> lineas)
        => Math.Round(VentaCalculo.Calcular(lineas, 0m, 0m, null).Total, 2, MidpointRounding.AwayFromZero);

    // Base después del descuento en la línea.
    static decimal Base(VentaCalculo.LineaInput l)
    {
        var r = VentaCalculo.Calcular(new[] { l }, 0m, 0m, null);
        return r.SubtotalBruto - r.DescuentoPartidas - r.DescuentoGeneral;
    }

    // Línea cuyo precio capturado ya trae IVA o IEPS.
    static bool Inclusiva(VentaCalculo.LineaInput l)
        => l.PrecioIncluyeImpuesto && (l.TasaIva > 0m || l.IepsValor > 0m);

    static decimal EnUnidadesDeCaptura(VentaCalculo.LineaInput l, decimal descuentoBase)
    {
        if (!Inclusiva(l))
        {
            return descuentoBase;
        }

        // The sign is kept apart because the conversion receives only non-negative amounts, and
        // the bisection correction can be negative.
        return Math.Sign(descuentoBase) *
               ImpuestoIncluido.PonerAlDescuento(Math.Abs(descuentoBase), l.TasaIva, l.IepsTipoFactor, l.IepsValor);
    }

    // Lo que baja el total, llevado de vuelta al precio de la línea
    static decimal DeTotalACaptura(VentaCalculo.LineaInput l, decimal descuentoTotal)
    {
        // On a line priced before tax, a drop in the total has its tax removed to become a
        // discount on the base.
        if (!Inclusiva(l))
        {
            return Math.Sign(descuentoTotal) *
                   ImpuestoIncluido.QuitarAlDescuento(Math.Abs(descuentoTotal), l.TasaIva, l.IepsTipoFactor, l.IepsValor);
        }

        // Con el impuesto incluido en el precio, el descuento capturado baja el
        // total en lo mismo, así que no se toca
        return descuentoTotal;
    }

    static List<VentaCalculo.LineaInput> Aplicar(List<VentaCalculo.LineaInput> origen, decimal[] agregado)
    {
        var resultado = new List<VentaCalculo.LineaInput>(origen.Count);
        for (int i = 0; i < origen.Count; i++)
        {
            // Sólo se copia cuando hay algo que mover.
            resultado.Add(agregado[i] == 0m
                ? origen[i]
                : origen[i] with { DescuentoLinea = origen[i].DescuentoLinea + agregado[i] });
        }

        return resultado;
    }

    /// <summary>
    /// Ties keep the first index; an empty array would still give 0.
    /// </summary>
    static int IndiceMayor(decimal[] v)
    {
        var i = 0;
        for (int k = 1; k < v.Length; k++)
        {
            if (v[k] > v[i])
            {
                i = k;
            }
        }

        return i;
    }
}
