/*
 * Splits the tax stored on a sale line into its IVA and IEPS parts, works out the IEPS rate or
 * per-unit quota, and prorates returned units. Desglosar turns each Renglon into a Desglose.
 * AgruparPorTasa sums those breakdowns by factor and rounded rate, optionally with a unit list
 * matched to them by index. The regime helpers read a config value and give a note for the report,
 * and Explicar turns a Motivo into text. Every amount goes through Redondear.
 */
namespace IxriZo.Core.Fiscal;

public static class IepsReporte
{
    public const int DecimalesImporte = 2;
    public const int DecimalesTasa = 6;
    /// <summary>
    /// Grouping uses fewer places than DecimalesTasa, so rates that differ only by per-line
    /// rounding fall into the same group.
    /// </summary>
    public const int DecimalesTasaAgrupacion = 3;
    public const int DecimalesCuotaAgrupacion = 2;
    public const decimal ToleranciaTasa = 0.0005m;
    /// <summary>
    /// An IVA this close below zero is treated as rounding noise: it is set to zero without a
    /// Motivo.
    /// </summary>
    public const decimal ToleranciaImporte = 0.005m;

    public const string ClaveConfigRegimen = "IEPS_REGIMEN";

    public static Desglose Desglosar(Renglon r)
    {
        // Zero or negative IEPS returns SinIeps, with all of the transferred tax reported as IVA
        // and the base taken as total minus that tax.
        decimal ieps = Redondear(r.Ieps, DecimalesImporte);
        if (ieps <= 0m)
        {
            return new Desglose(
                Redondear(r.Total - r.Trasladado, DecimalesImporte),
                Redondear(r.Trasladado, DecimalesImporte),
                0m, 0m, r.FactorCatalogo, 0m, 0m, Motivo.SinIeps);
        }

        decimal trasladado = Redondear(r.Trasladado, DecimalesImporte);
        // IVA is whatever transferred tax remains after IEPS. For example, Trasladado 26.00 and
        // Ieps 10.00 give an IVA of 16.00.
        decimal iva = Redondear(trasladado - ieps, DecimalesImporte);
        Motivo motivo = Motivo.Ninguno;

        // A result of -0.003 is set to zero silently, while -0.50 is also set to zero but flagged
        // as TrasladadoIncoherente.
        if (iva < -ToleranciaImporte)
        {
            iva = 0m;
            motivo = Motivo.TrasladadoIncoherente;
        }
        else if (iva < 0m)
        {
            iva = 0m;
        }

        // The base is the total minus all transferred tax. For example, a total of 126.00 with
        // 26.00 transferred gives a base of 100.00, and a rate of 10/100 = 0.100000.
        decimal baseGravable = Redondear(r.Total - trasladado, DecimalesImporte);
        decimal tasa = 0m;
        var factor = r.FactorCatalogo;

        // For a quota, Tasa holds IEPS per unit. For example, 10.00 over 4 units gives 2.500000.
        if (factor == Factor.Cuota)
        {
            if (r.Cantidad > 0m)
                tasa = Redondear(ieps / r.Cantidad, DecimalesTasa);
            else if (motivo == Motivo.Ninguno)
                motivo = Motivo.CuotaSinUnidades;
        }
        else
        {
            if (baseGravable > 0m)
            {
                tasa = Redondear(ieps / baseGravable, DecimalesTasa);
                // Indeterminado becomes Tasa only when a rate could be derived. With no base it
                // stays Indeterminado.
                if (factor == Factor.Indeterminado)
                    factor = Factor.Tasa;
            }
            else if (motivo == Motivo.Ninguno)
            {
                // Each Motivo is set only while none is recorded, so the first problem found is
                // the one kept.
                motivo = Motivo.SinBaseParaTasa;
            }
        }

        // Negative returns count as zero. Returns are capped at the quantity sold only when that
        // quantity is positive.
        decimal devolucion = r.CantidadDevuelta;
        if (devolucion < 0m)
            devolucion = 0m;
        if (r.Cantidad > 0m && devolucion > r.Cantidad)
        {
            devolucion = r.Cantidad;
            if (motivo == Motivo.Ninguno)
                motivo = Motivo.DevolucionExcedeLoVendido;
        }

        decimal baseDevuelta = 0m;
        decimal iepsDevuelto = 0m;
        // Returns are prorated by quantity. With the numbers above, 1 unit returned out of 4 gives
        // a returned base of 25.00 and returned IEPS of 2.50. With no units sold, both stay zero.
        if (devolucion > 0m && r.Cantidad > 0m)
        {
            decimal proporcion = devolucion / r.Cantidad;
            baseDevuelta = Redondear(baseGravable * proporcion, DecimalesImporte);
            iepsDevuelto = Redondear(ieps * proporcion, DecimalesImporte);
        }

        return new Desglose(baseGravable, iva, ieps, tasa, factor, baseDevuelta, iepsDevuelto, motivo);
    }

    public static IReadOnlyList<GrupoTasa> AgruparPorTasa(
        IEnumerable<Desglose> desgloses,
        IEnumerable<decimal>? unidadesPorRenglon = null)
    {
        // A null input gives an empty list rather than an exception.
        if (desgloses == null)
            return Array.Empty<GrupoTasa>();

        var lista = desgloses.ToList();
        var unidades = unidadesPorRenglon != null ? unidadesPorRenglon.ToList() : null;
        var acumulado = new List<(Factor Factor, decimal Tasa, decimal Unidades, decimal Base, decimal Ieps, int Renglones)>();

        for (int i = 0; i < lista.Count; i++)
        {
            var d = lista[i];
            // Lines without IEPS are skipped, but i still advances, so unidadesPorRenglon stays
            // aligned with desgloses by position.
            if (d.Ieps <= 0m)
                continue;

            decimal unidadesNetas = 0m;
            if (unidades != null && i < unidades.Count)
            {
                // Net units shrink by the share of IEPS not returned. For example, 10.00 of IEPS
                // with 2.50 returned gives 0.75 × 4 = 3 units. A line with no matching entry adds
                // 0 units.
                var fraccion = d.Ieps > 0m ? (d.Ieps - d.IepsDevuelto) / d.Ieps : 1m;
                unidadesNetas = unidades[i] * fraccion;
            }

            // Quotas group at 2 places and rates at 3. For example, a rate of 0.2649 groups as
            // 0.265.
            int decimalesGrupo = d.TipoFactor == Factor.Cuota ? DecimalesCuotaAgrupacion : DecimalesTasaAgrupacion;
            decimal tasaGrupo = Redondear(d.Tasa, decimalesGrupo);

            // Linear search for a group with the same factor and a rate within ToleranciaTasa. The
            // group keeps the rate of its first line.
            int idx = acumulado.FindIndex(g => g.Factor == d.TipoFactor && Math.Abs(g.Tasa - tasaGrupo) <= ToleranciaTasa);
            if (idx < 0)
            {
                acumulado.Add((d.TipoFactor, tasaGrupo, unidadesNetas, d.BaseNeta, d.IepsNeto, 1));
            }
            else
            {
                var actual = acumulado[idx];
                acumulado[idx] = (actual.Factor, actual.Tasa,
                    actual.Unidades + unidadesNetas, actual.Base + d.BaseNeta,
                    actual.Ieps + d.IepsNeto, actual.Renglones + 1);
            }
        }

        // Groups are ordered by factor enum value, then by highest rate first. Sums are rounded
        // only here, with units kept to 4 places.
        return acumulado
            .OrderBy(g => g.Factor)
            .ThenByDescending(g => g.Tasa)
            .Select(g => new GrupoTasa(g.Factor, g.Tasa, Redondear(g.Unidades, 4), Redondear(g.Base, DecimalesImporte), Redondear(g.Ieps, DecimalesImporte), g.Renglones))
            .ToList();
    }

    public enum Regimen
    {
        Revendedor = 0,
        Contribuyente = 1,
    }

    public static Regimen LeerRegimen(string? valorConfig)
    {
        // Only "CONTRIBUYENTE" and "TRUE" (ignoring case) or exactly "1" select Contribuyente.
        // Null, empty or any other value falls back to Revendedor.
        string v = (valorConfig ?? string.Empty).Trim();
        if (v.Equals("CONTRIBUYENTE", StringComparison.OrdinalIgnoreCase) ||
            v.Equals("1", StringComparison.Ordinal) ||
            v.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            return Regimen.Contribuyente;
        return Regimen.Revendedor;
    }

    public static string NotaRegimen(Regimen r)
    {
        if (r == Regimen.Contribuyente)
            return "Régimen: CONTRIBUYENTE del IEPS (produce, envasa o importa). Esta es la cifra " +
                   "del impuesto causado en el periodo, la que se traslada y se declara.";
        return "Régimen: REVENDEDOR. Este negocio no es contribuyente del IEPS en la enajenación " +
               "(art. 19-II LIEPS), así que esta cifra NO es un impuesto por declarar ni un saldo a " +
               "favor: es cuánto del precio de venta corresponde al IEPS que ya venía en el costo. " +
               "Sirve para costear y para fijar precios. Se cambia en Configuración → Sistema.";
    }

    /// <summary>
    /// Builds the SQL counterpart of TasaAgrupada, with the same positivity condition and the same
    /// number of places. ISNULL treats null columns as zero, so those rows yield NULL.
    /// </summary>
    public static string ExpresionTasaAgrupadaSql(string colIeps, string colBase)
    {
        return
            $"CASE WHEN ISNULL({colIeps},0) > 0 AND ISNULL({colBase},0) > 0 " +
            $"THEN ROUND(ISNULL({colIeps},0) / ISNULL({colBase},0), {DecimalesTasaAgrupacion}) " +
            "ELSE NULL END";
    }

    public static decimal? TasaAgrupada(decimal ieps, decimal baseGravable)
    {
        // Returns null when either value is zero or negative, so those rows get no grouped rate.
        if (ieps <= 0m || baseGravable <= 0m)
            return null;
        return Redondear(ieps / baseGravable, DecimalesTasaAgrupacion);
    }

    public static decimal Redondear(decimal valor, int decimales)
    {
        // AwayFromZero rounds 0.125 to 0.13, where the default banker's rounding would give 0.12.
        return Math.Round(valor, decimales, MidpointRounding.AwayFromZero);
    }

    public static string Explicar(Motivo m)
    {
        switch (m)
        {
            // Ninguno and any value not listed both give an empty string.
            case Motivo.Ninguno: return string.Empty;
            case Motivo.SinIeps: return "El artículo no causa IEPS.";
            case Motivo.TrasladadoIncoherente:
                return "El impuesto trasladado guardado es menor que el IEPS del renglón: el IVA se " +
                       "muestra en cero para no imprimir un negativo. Revisar la venta.";
            case Motivo.SinBaseParaTasa:
                return "El renglón causó IEPS sobre una base de cero (regalo o descuento total): el " +
                       "importe cuenta, pero no se le puede despejar la tasa.";
            case Motivo.CuotaSinUnidades:
                return "El IEPS es por cuota y el renglón no trae unidades: no se puede despejar la " +
                       "cuota por unidad.";
            case Motivo.DevolucionExcedeLoVendido:
                return "Se devolvieron más unidades de las que ampara el renglón: se acreditó solo " +
                       "hasta lo vendido.";
            default: return string.Empty;
        }
    }

    public enum Factor
    {
        Tasa = 0,
        Cuota = 1,
        Indeterminado = 2,
    }

    public enum Motivo
    {
        Ninguno = 0,
        SinIeps = 1,
        TrasladadoIncoherente = 2,
        SinBaseParaTasa = 3,
        CuotaSinUnidades = 4,
        DevolucionExcedeLoVendido = 5,
    }

    public readonly record struct Renglon(
        decimal Cantidad,
        decimal Total,
        decimal Trasladado,
        decimal Ieps,
        decimal CantidadDevuelta = 0m,
        Factor FactorCatalogo = Factor.Tasa);

    public readonly record struct Desglose(
        decimal BaseGravable,
        decimal Iva,
        decimal Ieps,
        decimal Tasa,
        Factor TipoFactor,
        decimal BaseDevuelta,
        decimal IepsDevuelto,
        Motivo Motivo)
    {
        /// <summary>
        /// Amounts that remain after returns. These are the values AgruparPorTasa adds up.
        /// </summary>
        public decimal BaseNeta => Redondear(BaseGravable - BaseDevuelta, DecimalesImporte);
        public decimal IepsNeto => Redondear(Ieps - IepsDevuelto, DecimalesImporte);
    }

    public readonly record struct GrupoTasa(
        Factor TipoFactor,
        decimal Tasa,
        decimal Unidades,
        decimal BaseGravable,
        decimal Ieps,
        int Renglones);
}
