namespace IxriZo.Core.Ventas;

// ============================================================================
//  Ofertas vigentes: el calculo del descuento que le toca a cada renglon.
//  Son reglas puras, sin base de datos.
// ============================================================================

/// <summary>Qué le toca a una línea dentro de la venta.</summary>
public sealed record OfertaAplicada(
    int IdOferta,
    string Nombre,
    TipoDescuentoOferta Tipo,
    decimal DescuentoPct,        // el % de descuento que la venta va a guardar
    bool Topado,                 // true si el beneficio se topó
    string Motivo,               // por qué ese beneficio
    int NivelDestino = 0,        // 0 salvo en ofertas de nivel
    decimal PrecioBaseFinal = 0m); // 0 salvo en ofertas de nivel: el precio del nivel de la oferta

/// <summary>
/// Las cuentas de las ofertas.
/// </summary>
public static class OfertaDescuento
{
    // ------------------------------------------------------------------ Monto

    /// <summary>
    /// Normaliza una tasa: "16" y "0.16" valen el mismo 16%.
    /// Cualquier cosa por encima de 1 se toma como porcentaje y se divide entre 100;
    /// una tasa negativa vale cero.
    /// </summary>
    private static decimal Norm(decimal t) => t > 1m ? t / 100m : (t < 0m ? 0m : t);

    /// <summary>
    /// Cuantos pesos netos debe perder el precio por cada peso que se descuenta del
    /// precio base. Depende de como el precio de la tienda trae sus impuestos.
    /// </summary>
    public static decimal FactorNetoPorBase(FiscalOferta f)
    {
        // Si el precio ya incluye impuestos, neto y base se mueven igual.
        if (f.PrecioIncluyeImpuesto) return 1m;

        // Norm only divides by 100 above 1, so a rate of exactly 1 counts as 100% and not as 1%.
        var iva = Norm(f.TasaIva);

        // Con IEPS de cuota, el descuento solo arrastra el IVA.
        if (f.IepsCuota > 0m) return 1m + iva;

        // Sin cuota, el total lleva el IEPS y luego el IVA encima.
        var ieps = Norm(f.IepsTasa);
        // Example: IEPS 8 and IVA 16 give 1.08 × 1.16 = 1.2528. So each base peso removed takes
        // 1.2528 net pesos off the price.
        return (1m + ieps) * (1m + iva);
    }

    /// <summary>
    /// Cuanto se le resta del precio base a la cosa por cada peso neto que el cliente se ahorra.
    /// </summary>
    public static decimal DescuentoBaseUnitario(decimal montoNetoUnitario, FiscalOferta f)
    {
        // A zero or negative amount gives no discount. It never turns into a surcharge.
        if (montoNetoUnitario <= 0m) return 0m;
        // If the price includes tax the factor is 1, and the net amount is used as is.
        var factor = FactorNetoPorBase(f);
        // Si el factor no diera positivo no se puede convertir nada sin dividir entre
        // cero: se aplica el monto al pie de la letra.
        return factor <= 0m ? montoNetoUnitario : montoNetoUnitario / factor;
    }

    /// <summary>
    /// Convierte un monto fijo de la oferta a porcentaje, respecto al precio base de la cosa.
    /// </summary>
    public static decimal PctDesdeMonto(decimal montoNetoUnitario, decimal precioBaseUnitario,
                                        FiscalOferta f,
                                        out bool topado, out string motivo)
    {
        topado = false;
        if (montoNetoUnitario <= 0m)
        {
            motivo = "La oferta no tiene monto de descuento capturado.";
            return 0m;
        }
        // Checked after the amount, so an offer with no amount reports that first even when the
        // price is also zero.
        if (precioBaseUnitario <= 0m)
        {
            // No se puede sacar el porcentaje: el precio base es cero.
            motivo = "El artículo no tiene precio, no se puede calcular el descuento por monto.";
            return 0m;
        }
        // The net amount is first turned into base pesos so the percentage applies to the base
        // price. Example: 58 net with IVA 16 and no IEPS gives 58 / 1.16 = 50 base. Against a base
        // price of 100 that is 50%.
        var baseReal = DescuentoBaseUnitario(montoNetoUnitario, f);
        var pct = baseReal / precioBaseUnitario * 100m;

        // Con el 100 o mas el descuento se topa al 100% para no dejar el renglon en negativo.
        if (pct >= 100m)
        {
            // Capping keeps the stored percent at 100 or less. The line still loses its whole base
            // price, and the motive records that it was capped.
            topado = true;
            motivo = $"El monto de la oferta ({montoNetoUnitario:N2}) alcanza o supera el precio del artículo: " +
                     "el descuento se topó al 100% para que el renglón no quede en negativo.";
            return 100m;
        }

        motivo = $"Oferta de {montoNetoUnitario:N2} por unidad.";
        return pct;
    }

    // ------------------------------------------- Oferta de nivel (precio de temporada)

    /// <summary>
    /// Cuanto le tocaria a UNA unidad con una oferta de nivel pegada. Si no aplico, el
    /// precio se queda y la razon lo dice.
    /// </summary>
    /// <param name="precioBaseActual">El precio de esa cosa ahora.</param>
    /// <param name="precioNivelDestino">El precio del nivel de la oferta.</param>
    public static decimal PrecioConNivel(decimal precioBaseActual, decimal precioNivelDestino,
                                         bool respetaPrecioMejor,
                                         out bool aplica, out string motivo)
    {
        aplica = false;

        // CERO se trata como "no hay precio en ese nivel", no como un precio de cero pesos.
        if (precioNivelDestino <= 0m)
        {
            motivo = "El artículo no tiene precio capturado en el nivel de la oferta.";
            return precioBaseActual;
        }
        if (precioBaseActual <= 0m)
        {
            motivo = "El artículo no tiene precio con el que comparar.";
            return precioBaseActual;
        }

        // "Solo si mejora": si el precio que ya le tocaba es igual o mejor, ese es el que se cobra.
        if (respetaPrecioMejor && precioNivelDestino >= precioBaseActual)
        {
            motivo = $"El precio que ya le tocaba ({precioBaseActual:N2}) es igual o mejor que el " +
                     $"del nivel de la oferta ({precioNivelDestino:N2}): se respeta el suyo.";
            return precioBaseActual;
        }

        aplica = true;
        // Si el nivel de la oferta es MAS CARO que el que le toca, se cobra igual el de la
        // oferta: es un precio especial de temporada.
        motivo = precioNivelDestino > precioBaseActual
            ? $"Precio de temporada: se cobra el nivel de la oferta ({precioNivelDestino:N2}) aunque " +
              $"el que le tocaba era menor ({precioBaseActual:N2})."
            : $"Se cobra al precio del nivel de la oferta: {precioNivelDestino:N2}.";
        return precioNivelDestino;
    }

    /// <summary>Si una oferta de nivel FIJA el precio (no respeta el que el cliente ya cargaba).</summary>
    private static bool FijaPrecio(OfertaCandidata c) =>
        c.Tipo == TipoDescuentoOferta.Nivel && !c.RespetaPrecioMejor;

    // ------------------------------------------------------------- Elegir oferta

    /// <summary>
    /// El % de descuento que una oferta le da a una unidad, sea de porcentaje, monto o nivel.
    /// Devuelve cero si no aplica; el motivo dice por qué.
    /// </summary>
    public static decimal PctDeCandidata(OfertaCandidata oferta, decimal precioBaseUnitario,
                                         FiscalOferta f,
                                         out bool topado, out string motivo)
    {
        topado = false;
        if (oferta is null)
        {
            motivo = "Sin oferta.";
            return 0m;
        }

        // Level offers are judged per unit against the current base price. The tax setup is not
        // used for them.
        if (oferta.Tipo == TipoDescuentoOferta.Nivel)
        {
            var precio = PrecioConNivel(precioBaseUnitario, oferta.PrecioNivelBase, oferta.RespetaPrecioMejor,
                                        out var aplica, out motivo);
            if (!aplica) return 0m;
            // With a fixed price the level price can be higher than the base price, so this can
            // come out negative. Example: base 100, level 120 gives -20%. The check below turns
            // that into zero.
            var pctNivel = (precioBaseUnitario - precio) / precioBaseUnitario * 100m;
            if (pctNivel <= 0m)
            {
                motivo = "La oferta de nivel no rebaja el precio de este artículo.";
                return 0m;
            }
            return pctNivel;
        }

        if (oferta.Tipo == TipoDescuentoOferta.Monto)
            return PctDesdeMonto(oferta.MontoNetoUnitario, precioBaseUnitario, f, out topado, out motivo);

        if (oferta.Porcentaje <= 0m)
        {
            motivo = "La oferta no tiene porcentaje de descuento capturado.";
            return 0m;
        }
        // Percentage offers are never converted through tax factors. The captured percent applies
        // to the base price directly.
        if (oferta.Porcentaje >= 100m)
        {
            // Exactly 100 is not flagged as capped. Only values above 100 are flagged, and both
            // return 100.
            topado = oferta.Porcentaje > 100m;
            motivo = topado
                ? $"El porcentaje capturado ({oferta.Porcentaje:N2}%) pasa de 100: se topó al 100%."
                : "Oferta del 100%.";
            return 100m;
        }

        motivo = $"Oferta del {oferta.Porcentaje:N2}%.";
        return oferta.Porcentaje;
    }

    /// <summary>
    /// De las ofertas que agarro una cosa, se queda con UNA.
    ///
    /// <para><b>Ofertas de nivel que fijan el precio:</b> si alguna aplica, gana ella sobre
    /// cualquier otra oferta, sin comparar tamaños. Entre varias, gana la de menor idOferta.</para>
    ///
    /// <para><b>Las demas</b> (porcentaje, monto y nivel que respeta el precio mejor) se
    /// comparan SIEMPRE en %: gana el mayor. Un empate lo gana la de menor idOferta.</para>
    ///
    /// Cada oferta que no gana queda en <paramref name="descartadas"/> con su razón.
    /// </summary>
    public static OfertaAplicada? Elegir(IEnumerable<OfertaCandidata> candidatas,
                                         decimal precioBaseUnitario,
                                         FiscalOferta fiscal,
                                         out IReadOnlyList<string> descartadas)
    {
        var desechadas = new List<string>();
        // The out list is assigned before the null check, so callers always get a list, empty when
        // there are no candidates.
        descartadas = desechadas;

        if (candidatas is null) return null;

        // ---- 1) Ofertas de nivel que FIJAN el precio
        OfertaCandidata? mejorNivelFijo = null;
        string motivoNivelFijo = string.Empty;
        // Null entries are skipped here and in the later passes, so a null in the sequence never
        // counts as a discard.
        foreach (var c in candidatas.Where(c => c is not null && FijaPrecio(c)))
        {
            PrecioConNivel(precioBaseUnitario, c.PrecioNivelBase, respetaPrecioMejor: false,
                           out var aplica, out var mot);
            // Si no aplica, no se descarta en silencio: queda asentada la razón.
            if (!aplica)
            { desechadas.Add($"«{c!.Nombre}»: {mot}"); continue; }

            // Among fixed-price offers that apply, the lowest IdOferta wins. Their sizes are never
            // compared, so a later, deeper offer does not win.
            if (mejorNivelFijo is null || c.IdOferta < mejorNivelFijo.IdOferta)
            { mejorNivelFijo = c; motivoNivelFijo = mot; }
        }

        // Si hay una que si aplica, gana ella: una oferta de PRECIO manda sobre cualquier
        // porcentaje sin comparar tamaños.
        if (mejorNivelFijo is not null)
        {
            // Every non-fixed candidate is listed as displaced, even those that would have given
            // zero, because none of them was evaluated.
            foreach (var c in candidatas.Where(c => c is not null && c.IdOferta != mejorNivelFijo.IdOferta
                                                && !FijaPrecio(c)))
                desechadas.Add($"«{c!.Nombre}»: la desplazó un precio de temporada.");

            // Dividing by precioBaseUnitario is safe here because the winner only got this far
            // after PrecioConNivel said it applies, and that needs a base price above zero.
            var pctFijo = (precioBaseUnitario - mejorNivelFijo.PrecioNivelBase) / precioBaseUnitario * 100m;
            // A fixed-price level offer can charge more than the current price, which makes the
            // percentage negative. It is floored at 0 here, and PrecioBaseFinal still carries the
            // higher level price so the sale can charge it.
            pctFijo = pctFijo < 0m ? 0m : pctFijo;
            return new OfertaAplicada(mejorNivelFijo.IdOferta, mejorNivelFijo.Nombre, mejorNivelFijo.Tipo,
                                      pctFijo, false, motivoNivelFijo,
                                      mejorNivelFijo.NivelDestino,
                                      mejorNivelFijo.PrecioNivelBase);
        }

        // ---- 2) Porcentaje / monto / nivel que respeta el precio: el de mayor beneficio
        OfertaAplicada? mejor = null;

        // This pass only runs when no fixed-price offer applied.
        foreach (var c in candidatas.Where(c => c is not null))
        {
            // PctDeCandidata handles all three kinds, so percentage, amount and level offers are
            // compared on the same percent scale.
            var pct = PctDeCandidata(c!, precioBaseUnitario, fiscal, out var topado, out var motivo);
            // Anything that gives zero or less is recorded with its own reason and never becomes a
            // winner.
            if (pct <= 0m) { desechadas.Add($"«{c!.Nombre}»: {motivo}"); continue; }

            var opcion = new OfertaAplicada(
                c!.IdOferta, c.Nombre, c.Tipo, pct, topado, motivo,
                NivelDestino:    c.Tipo == TipoDescuentoOferta.Nivel ? c.NivelDestino     : 0,
                PrecioBaseFinal: c.Tipo == TipoDescuentoOferta.Nivel ? c.PrecioNivelBase  : 0m);

            // Un empate lo gana la de menor idOferta.
            if (mejor is null || opcion.DescuentoPct > mejor.DescuentoPct
                              || (opcion.DescuentoPct == mejor.DescuentoPct && c.IdOferta < mejor.IdOferta))
            {
                // When a new offer takes the lead, the old leader goes into the discards. This way
                // every loser is listed exactly once in this pass.
                if (mejor is not null)
                    desechadas.Add($"«{mejor.Nombre}»: la desplazó una oferta con mayor descuento.");
                mejor = opcion;
            }
            else
            {
                desechadas.Add($"«{c.Nombre}»: hay otra oferta con mayor descuento.");
            }
        }

        return mejor;
    }

    /// <summary>Igual que <see cref="Elegir"/>, sin pedir la lista de descartadas.</summary>
    public static OfertaAplicada? Elegir(IEnumerable<OfertaCandidata> candidatas,
                                         decimal precioBaseUnitario, FiscalOferta fiscal)
        => Elegir(candidatas, precioBaseUnitario, fiscal, out _);

    // ------------------------------------------------- Validar que el monto se pueda

    /// <summary>
    /// Lo que no se puede descontar de la cosa: la cuota de IEPS mas el IVA que carga.
    /// Para precios con impuesto incluido o sin cuota el piso es 0.00.
    /// </summary>
    public static decimal PisoNoDescontable(FiscalOferta f)
        => f.PrecioIncluyeImpuesto || f.IepsCuota <= 0m
            ? 0m
            : f.IepsCuota * (1m + Norm(f.TasaIva));

    /// <summary>
    /// El monto maximo que se le puede descontar a un renglon: el precio neto menos el
    /// piso no descontable, nunca menos de cero.
    /// </summary>
    public static decimal MontoMaximoDescontable(decimal precioNetoUnitario, FiscalOferta f)
    {
        // Example: IEPS quota 3 with IVA 16 gives a floor of 3 × 1.16 = 3.48. For a net price of
        // 20 at most 16.52 can be discounted.
        var max = precioNetoUnitario - PisoNoDescontable(f);
        return max <= 0m ? 0m : max;
    }

    /// <summary>
    /// Verifica que un monto de oferta quede por debajo del tope descontable.
    /// Sin tope positivo no hay precio; igual al tope o por encima se reporta aparte.
    /// </summary>
    public static ValidacionMonto ValidarMonto(decimal montoNetoUnitario, decimal topeDescontable)
    {
        // A cap of zero or less means nothing can be discounted, and that is reported apart from
        // an amount that is too large.
        if (topeDescontable <= 0m)
            return ValidacionMonto.SinPrecio;

        if (montoNetoUnitario > topeDescontable) return ValidacionMonto.ExcedePrecio;
        // An amount equal to the cap is its own result, so callers can decide whether a line left
        // at only the floor is allowed.
        if (montoNetoUnitario == topeDescontable) return ValidacionMonto.IgualAlPrecio;
        return ValidacionMonto.Ok;
    }

    /// <summary>Forma directa, a partir del precio neto unitario y la configuracion fiscal.</summary>
    public static ValidacionMonto ValidarMonto(decimal montoNetoUnitario,
                                               decimal precioNetoUnitario, FiscalOferta f)
        => ValidarMonto(montoNetoUnitario, MontoMaximoDescontable(precioNetoUnitario, f));
}
