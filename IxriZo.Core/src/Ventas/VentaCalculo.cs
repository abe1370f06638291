namespace IxriZo.Core.Ventas;

public static class VentaCalculo
{
    /// <summary>
    /// One sale line as captured. Prices and discounts are before tax unless PrecioIncluyeImpuesto
    /// is set.
    /// </summary>
    public sealed record LineaInput(
        decimal Cantidad,
        decimal PrecioUnitario,
        decimal DescuentoLinea,
        decimal TasaIva,
        string IepsTipoFactor,   // "Tasa" o "Cuota" (lo que hay en el catálogo)
        decimal IepsValor,
        bool PrecioIncluyeImpuesto,
        decimal? MaxDescuentoGeneralPct = null,
        // Importe final de la línea capturado con impuestos: el cálculo lo toma tal cual y
        // extrae la base y los impuestos hacia atrás.
        decimal? ImporteObjetivo = null,
        // Descuento que cabe por encima del tope del descuento general de la línea.
        decimal DescuentoExentoDelTope = 0m,
        // Regalo: la línea no causa IEPS.
        bool EsRegalo = false);

    /// <summary>
    /// Amounts as computed. Gross subtotal and discounts are before tax, and the total already
    /// includes the document discount.
    /// </summary>
    public sealed record Resultado(
        decimal SubtotalBruto,
        decimal DescuentoPartidas,
        decimal DescuentoGeneral,
        decimal Iva,
        decimal Ieps,
        decimal Total);

    public sealed record DesglosePresentacion(
        decimal Subtotal,
        decimal Descuento,
        decimal Iva,
        decimal Ieps,
        decimal Total);

    public static Resultado Calcular(
        IEnumerable<LineaInput> lineas,
        decimal descuentoGeneralPct = 0,
        // Descuento extra a nivel documento ("$" a la venta), aplicado al total al final.
        decimal descuentoMontoDocumento = 0,
        // Redondeo al múltiplo ("de $5 en $5"), aplicado al precio unitario de cada línea.
        // Nulo = sin redondeo.
        RedondeoOpciones? redondeo = null)
    {
        // Rounding runs before everything else, because it rewrites price and discounts as
        // tax-included values.
        if (redondeo is not null && redondeo.Paso > 0)
        {
            var redondeadas = new List<LineaInput>();
            foreach (var ln in lineas) redondeadas.Add(RedondearLinea(ln, redondeo));
            lineas = redondeadas;
        }

        decimal bruto = 0, descPartidas = 0;
        decimal objetivoTotal = 0, objetivoIva = 0, objetivoIeps = 0;
        var lineasConBase = new List<(decimal baseLinea, decimal tasaIva, string iepsFactor, decimal iepsValor,
            decimal cantidad, decimal? maxDescuentoGeneralPct, bool precioIncluyeImpuesto,
            (decimal netoCapturado, decimal brutoLinea, decimal descuentoLinea, decimal descuentoExentoTope, bool esRegalo) detalle)>();
        foreach (var ln in lineas)
        {
            // A line with a captured final amount skips the line discount, the general discount
            // and the cap. Its base goes into the gross subtotal, its amount straight into the total,
            // and its taxes are taken out backwards.
            if (ln.ImporteObjetivo is { } objetivo && objetivo > 0)
            {
                // Importe final capturado con impuestos: se extraen los impuestos hacia atrás y el
                // importe se suma tal cual al total.
                var (baseObjetivo, ivaObjetivo, iepsObjetivo) = ExtraerDeBruto(objetivo, ln.Cantidad, ln.TasaIva, ln.IepsTipoFactor, ln.IepsValor);
                objetivoTotal += objetivo;
                objetivoIva += ivaObjetivo;
                objetivoIeps += iepsObjetivo;
                bruto += baseObjetivo;
                continue;
            }
            var precioUnit = ln.PrecioUnitario;
            var desc = ln.DescuentoLinea;
            var descuentoExentoTope = Math.Max(0, ln.DescuentoExentoDelTope);
            var netoCapturado = ln.Cantidad * ln.PrecioUnitario;
            // This is the captured amount with taxes, taken from the original price. It is used as
            // the line total when no general discount applies, so the customer pays what was
            // captured.
            netoCapturado = Math.Max(0, netoCapturado - Math.Min(ln.DescuentoLinea, netoCapturado));
            if (ln.PrecioIncluyeImpuesto && (ln.TasaIva > 0 || ln.IepsValor > 0))
            {
                precioUnit = ImpuestoIncluido.QuitarAlPrecio(ln.PrecioUnitario, ln.TasaIva, ln.IepsTipoFactor, ln.IepsValor);
                desc = ImpuestoIncluido.QuitarAlDescuento(ln.DescuentoLinea, ln.TasaIva, ln.IepsTipoFactor, ln.IepsValor);
                descuentoExentoTope = ImpuestoIncluido.QuitarAlDescuento(descuentoExentoTope, ln.TasaIva, ln.IepsTipoFactor, ln.IepsValor);
            }
            var brutoLn = ln.Cantidad * precioUnit;
            // The discount never exceeds the line's gross amount, so the net is never negative.
            var descEf = Math.Min(desc, brutoLn);
            var netoLn = Math.Max(0, brutoLn - descEf);
            bruto += brutoLn;
            descPartidas += descEf;
            lineasConBase.Add((netoLn, ln.TasaIva, ln.IepsTipoFactor, ln.IepsValor, ln.Cantidad, ln.MaxDescuentoGeneralPct, ln.PrecioIncluyeImpuesto,
                (netoCapturado, brutoLn, descEf, Math.Min(descuentoExentoTope, descEf), ln.EsRegalo)));
        }

        // A general percentage outside 0–100 is clamped.
        var pct = Math.Clamp(descuentoGeneralPct, 0m, 100m);
        decimal ivaAcum = 0, iepsAcum = 0, baseAcum = 0, descGeneral = 0;
        // Líneas con impuesto incluido: su total se conserva y se desglosa hacia atrás.
        decimal incluidoTotal = 0, incluidoIva = 0, incluidoIeps = 0;
        foreach (var (baseLinea, tasaIva, iepsFactor, iepsValor, cantidad, maxDescPct, precioIncluye, detalle) in lineasConBase)
        {
            // A per-line cap limits the general percentage. A negative cap counts as zero.
            var pctLinea = maxDescPct is not null ? Math.Min(pct, Math.Max(0, maxDescPct.Value)) : pct;
            var descLn = Math.Round(baseLinea * (pctLinea / 100m), 2);
            if (maxDescPct is not null)
            {
                // Tope por producto sobre el bruto de la línea, más el descuento exento que cabe por encima.
                var tope = Math.Min(detalle.brutoLinea,
                    detalle.descuentoExentoTope + Math.Round(detalle.brutoLinea * (Math.Clamp(maxDescPct.Value, 0m, 100m) / 100m), 2));
                // The line discount already uses part of the cap. If it exceeds the cap, no
                // general discount remains for this line.
                var cabe = tope - detalle.descuentoLinea;   // lo ya usado por el descuento de la línea
                if (cabe < 0) cabe = 0;
                if (descLn > cabe) descLn = cabe;
            }
            descGeneral += descLn;
            var baseL = Math.Max(0, baseLinea - descLn);
            // A gift line pays no IEPS. A quota is charged per unit on the quantity and does not
            // depend on the discounted base.
            var iepsL = iepsValor <= 0 || detalle.esRegalo ? 0
                : EsCuota(iepsFactor) ? Math.Round(cantidad * iepsValor, 6) : Math.Round(baseL * iepsValor, 6);
            if (precioIncluye && (tasaIva > 0 || iepsValor > 0))
            {
                // Sin descuento general se respeta el importe capturado; con él, se recalcula hacia adelante.
                var totalLn = pctLinea <= 0 ? detalle.netoCapturado
                    : EsCuota(iepsFactor) ? Math.Round((baseL + iepsL) * (1 + tasaIva), 2)
                    : Math.Round(baseL * (1 + iepsValor) * (1 + tasaIva), 2);
                // Base and IEPS are rounded and capped so their sum never exceeds totalLn, and IVA
                // takes the remainder. The three always add up to totalLn.
                var baseRedondeada = Math.Round(baseL, 2, MidpointRounding.AwayFromZero);
                if (baseRedondeada > totalLn) baseRedondeada = totalLn;
                var iepsLn = Math.Round(iepsL, 2, MidpointRounding.AwayFromZero);
                if (baseRedondeada + iepsLn > totalLn) iepsLn = totalLn - baseRedondeada;
                var ivaLn = totalLn - baseRedondeada - iepsLn;
                if (ivaLn < 0) ivaLn = 0;
                // Sin IVA, el residuo se queda en el IEPS.
                if (tasaIva <= 0) { iepsLn += ivaLn; ivaLn = 0; }
                incluidoTotal += totalLn;
                incluidoIeps += iepsLn;
                incluidoIva += ivaLn;
                continue;
            }
            baseAcum += baseL;
            iepsAcum += iepsL;
            ivaAcum += Math.Round((baseL + iepsL) * tasaIva, 6);
        }

        var ieps = Math.Round(iepsAcum, 2, MidpointRounding.AwayFromZero);
        var iva = Math.Round(ivaAcum, 2, MidpointRounding.AwayFromZero);
        // Only the forward-computed lines are rounded here. Tax-included and target lines are
        // added with the amounts already settled per line.
        var total = Math.Round(baseAcum + iva + ieps, 2, MidpointRounding.AwayFromZero) + incluidoTotal + objetivoTotal;
        var iepsTotal = ieps + incluidoIeps + objetivoIeps;
        var ivaTotal = iva + incluidoIva + objetivoIva;
        // The document discount lowers only the total. IVA and IEPS keep the amounts computed
        // before it, and the total never drops below zero.
        if (descuentoMontoDocumento > 0) total = Math.Round(Math.Max(0, total - descuentoMontoDocumento), 2, MidpointRounding.AwayFromZero);
        return new Resultado(bruto, descPartidas, descGeneral, ivaTotal, iepsTotal, total);
    }

    /// <summary>
    /// Rounds every figure to cents and fixes the residue so the breakdown adds up to the total to
    /// the cent.
    /// </summary>
    public static DesglosePresentacion Desglose(Resultado r)
    {
        var subtotal = Math.Round(r.SubtotalBruto, 2, MidpointRounding.AwayFromZero);
        var descuento = Math.Round(r.DescuentoPartidas + r.DescuentoGeneral, 2, MidpointRounding.AwayFromZero);
        var iva = Math.Round(r.Iva, 2, MidpointRounding.AwayFromZero);
        var ieps = Math.Round(r.Ieps, 2, MidpointRounding.AwayFromZero);
        var total = Math.Round(r.Total, 2, MidpointRounding.AwayFromZero);
        var residuo = total - (subtotal - descuento + iva + ieps);
        if (residuo != 0)
        {
            // The rounding residue goes to IVA first, then IEPS, then the subtotal, so subtotal −
            // discount + IVA + IEPS equals the total exactly.
            if (iva != 0) iva += residuo;
            else if (ieps != 0) ieps += residuo;
            else subtotal += residuo;
        }
        return new DesglosePresentacion(subtotal, descuento, iva, ieps, total);
    }

    // --- Inclusión del impuesto: hacia atrás (al capturar) ---

    private static bool EsCuota(string? tipoFactor) =>
        string.Equals(tipoFactor, "Cuota", StringComparison.OrdinalIgnoreCase);

    /// <summary>Extrae de un importe con impuestos la base, el IVA y el IEPS de una línea.
    /// La base y el IEPS se redondean a centavos; el IVA es lo que resta.</summary>
    public static (decimal baseLinea, decimal iva, decimal ieps) ExtraerDeBruto(decimal bruto, decimal cantidad,
        decimal tasaIva, string? iepsTipoFactor, decimal iepsValor)
    {
        const decimal Uno = 1m;
        var tieneIeps = iepsValor > 0;
        var cuota = EsCuota(iepsTipoFactor);

        // (precioBase + iepsCuota)(1+iva) = bruto  →  precioBase = bruto/(1+iva) − qty*iepsCuota
        //  (precioBase + iepsValor_pct*precioBase) * (1+iva) = bruto  →  precioBase = bruto/((1+iepsValor_pct)(1+iva))
        var baseLinea = cuota
            ? bruto / (Uno + tasaIva) - cantidad * iepsValor
            : bruto / ((Uno + iepsValor) * (Uno + tasaIva));
        // For example, 116.00 with IVA 0.16 and no IEPS gives a base of 100.00 and 16.00 in taxes.
        // With a quota, a negative result is clamped to 0.
        baseLinea = Math.Round(Math.Max(0, baseLinea), 2);

        // El resto del bruto es el impuesto de la línea (IVA + IEPS juntos).
        var impuestos = Math.Round(bruto - baseLinea, 2);

        // Con cuota el IEPS es cantidad * valor; con tasa, el valor sobre la base.
        var ieps = !tieneIeps ? 0m
            : cuota ? Math.Round(cantidad * iepsValor, 2)
            : Math.Round(baseLinea * iepsValor, 2);

        // IEPS can never take more than the total tax, so IVA never goes negative.
        if (ieps > impuestos) ieps = impuestos;
        var iva = impuestos - ieps;

        return (baseLinea, iva, ieps);
    }

    // --- Redondeo al múltiplo ("de $5 en $5") ---

    private static LineaInput RedondearLinea(LineaInput ln, RedondeoOpciones r)
    {
        // El precio se lleva a su valor con impuestos y se redondea ahí; el descuento se lleva al mismo
        // valor y la línea queda con impuesto incluido.
        var cuota = EsCuota(ln.IepsTipoFactor);
        var tasa = ln.TasaIva;
        var ieps = ln.IepsValor;
        decimal precioF, dF, dTopeF;
        // A quota is a fixed amount, so only IVA scales the discount. With a rate, both factors
        // apply.
        if (ln.PrecioIncluyeImpuesto) { precioF = ln.PrecioUnitario; dF = ln.DescuentoLinea; dTopeF = ln.DescuentoExentoDelTope; }
        else if (cuota) { precioF = (ln.PrecioUnitario + ieps) * (1 + tasa); dF = ln.DescuentoLinea * (1 + tasa); dTopeF = ln.DescuentoExentoDelTope * (1 + tasa); }
        else { var factor = (1 + ieps) * (1 + tasa); precioF = ln.PrecioUnitario * factor; dF = ln.DescuentoLinea * factor; dTopeF = ln.DescuentoExentoDelTope * factor; }

        var nuevo = RedondearAMultiplo(precioF, r.Paso, r.Modo);
        // After this the line always has PrecioIncluyeImpuesto set, so Calcular takes the
        // tax-included path for it whenever it carries IVA or IEPS.
        return ln with { PrecioUnitario = nuevo, DescuentoLinea = dF, DescuentoExentoDelTope = dTopeF, PrecioIncluyeImpuesto = true };
    }

    public static decimal RedondearAMultiplo(decimal valor, decimal paso, ModoRedondeo modo)
    {
        if (paso <= 0) return valor;
        decimal m;
        switch (modo)
        {
            case ModoRedondeo.Abajo:
                // Siempre hacia abajo.
                m = Math.Floor(valor / paso);
                break;
            case ModoRedondeo.Arriba:
                // Siempre hacia arriba.
                m = Math.Ceiling(valor / paso);
                break;
            default:
                // Al múltiplo más cercano; el punto medio exacto se aleja del cero.
                m = Math.Round(valor / paso, 0, MidpointRounding.AwayFromZero);
                break;
        }
        // For example, 123.40 in steps of 5 to the nearest gives 24.68 → 25 → 125.00. A step of
        // zero or less returns the value unchanged.
        return Math.Round(m * paso, 2, MidpointRounding.AwayFromZero);
    }
}
