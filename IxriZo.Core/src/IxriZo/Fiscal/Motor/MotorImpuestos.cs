namespace IxriZo.Fiscal.Motor;

/// <summary>Lo que el CFDI sabe de un concepto para poder desglosarle impuestos.</summary>
/// <remarks>
/// Las tasas y cuotas vienen explícitas porque de ahí se saca el campo
/// <c>TasaOCuota</c>, no sólo el monto.
/// </remarks>
public sealed class ConceptoImpuestoInput
{
    public decimal Cantidad { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal Descuento { get; set; }

    public bool IvaAplica { get; set; } = true;
    public TipoFactor IvaTipoFactor { get; set; }
    public decimal IvaTasa { get; set; }

    public bool TieneIeps { get; set; }
    public TipoFactor IepsTipoFactor { get; set; }
    public decimal IepsTasaOCuota { get; set; }

    /// <summary>0 = el concepto no trae esa retención.</summary>
    public decimal RetIvaTasa { get; set; }
    public decimal RetIsrTasa { get; set; }

    /// <summary>Cómo se transmite el concepto: <c>01</c> no objeto, <c>02</c> sí objeto, <c>04</c> impuesto no trasladado.</summary>
    public string ObjetoImp { get; set; } = "02";
    public string Clave { get; set; } = string.Empty;
}

/// <summary>Opciones del cálculo de impuestos.</summary>
public sealed class ImpuestoConfig
{
    /// <summary>Cómo se redondean los importes de cada concepto.</summary>
    public EsquemaRedondeo Redondeo { get; set; }
    public string Moneda { get; set; } = "MXN";
    public int DecimalesMoneda { get; set; } = 2;
}

/// <summary>
/// Máquina de cálculo de impuestos de un documento.
/// </summary>
/// <remarks>
/// Total de traslados/retenciones y Total del CFDI se calculan por la suma ya redondeada de
/// los resúmenes, así cada nivel cuadra contra sus propios componentes.
/// </remarks>
public static class MotorImpuestos
{
    /// <summary>
    /// Desglosa los impuestos.
    /// </summary>
    /// <remarks>
    /// Los importes de cada concepto se redondean según <see cref="ImpuestoConfig.Redondeo"/>:
    /// con <see cref="EsquemaRedondeo.PorComprobante"/> a 6 decimales, y con cualquier otro
    /// esquema a los decimales de la moneda. Los resúmenes agrupan por impuesto, tipo de factor
    /// y tasa/cuota y redondean cada suma a los decimales de la moneda.
    /// </remarks>
    public static ResultadoImpuestos Calcular(IEnumerable<ConceptoImpuestoInput> conceptos, ImpuestoConfig? config = null)
    {
        ImpuestoConfig cfg = config ?? new ImpuestoConfig();
        ResultadoImpuestos r = new ResultadoImpuestos();
        // Subtotal and discount add up the raw line values and are rounded once at the end, not
        // line by line.
        decimal subtotalCrudo = 0m, descuentoCrudo = 0m;

        foreach (ConceptoImpuestoInput c in conceptos ?? Enumerable.Empty<ConceptoImpuestoInput>())
        {
            ConceptoResultado cr = new ConceptoResultado { Clave = c.Clave };
            // The IEPS quota multiplies by quantity, while a rate multiplies by the base after
            // discount.
            decimal bruto = c.Cantidad * c.ValorUnitario;
            decimal baseConcepto = bruto - c.Descuento;
            cr.ImporteBruto = bruto;
            cr.Descuento = c.Descuento;
            cr.BaseConcepto = baseConcepto;
            subtotalCrudo += bruto;
            descuentoCrudo += c.Descuento;

            bool causaImpuesto = CausaImpuesto(c.ObjetoImp);
            bool desglosa = Desglosa(c.ObjetoImp);

            // --- IEPS sobre la base del concepto (después del descuento) ---
            decimal importeIeps = 0m;
            if (causaImpuesto && c.TieneIeps && c.IepsTipoFactor != TipoFactor.Exento)
            {
                importeIeps = c.IepsTipoFactor == TipoFactor.Cuota
                    ? c.Cantidad * c.IepsTasaOCuota
                    : baseConcepto * c.IepsTasaOCuota;
                // With PorComprobante, line amounts keep 6 decimals and rounding to money happens
                // only in the summaries; other schemes round each line to currency decimals.
                importeIeps = RedConcepto(importeIeps, cfg);
            }
            cr.ImporteIeps = importeIeps;
            // Exempt IEPS still produces a transfer node without a rate or amount, but only when
            // the line itemizes taxes.
            if (causaImpuesto && c.TieneIeps && desglosa)
            {
                if (c.IepsTipoFactor == TipoFactor.Exento)
                {
                    cr.Traslados.Add(new ImpuestoDetalle
                    {
                        Impuesto = "003", TipoFactor = TipoFactor.Exento, Base = baseConcepto
                    });
                }
                else
                {
                    cr.Traslados.Add(new ImpuestoDetalle
                    {
                        Impuesto = "003", TipoFactor = c.IepsTipoFactor, Base = baseConcepto,
                        TasaOCuota = c.IepsTasaOCuota, Importe = importeIeps
                    });
                }
            }

            // --- IVA sobre base + IEPS del concepto ---
            decimal baseIva = baseConcepto + importeIeps;
            cr.BaseIva = baseIva;
            decimal importeIva = 0m;
            if (causaImpuesto && c.IvaAplica)
            {
                if (c.IvaTipoFactor == TipoFactor.Exento)
                {
                    if (desglosa)
                    {
                        cr.Traslados.Add(new ImpuestoDetalle
                        {
                            Impuesto = "002", TipoFactor = TipoFactor.Exento, Base = baseIva
                        });
                    }
                }
                else
                {
                    importeIva = RedConcepto(baseIva * c.IvaTasa, cfg);
                    if (desglosa)
                    {
                        cr.Traslados.Add(new ImpuestoDetalle
                        {
                            Impuesto = "002", TipoFactor = TipoFactor.Tasa, Base = baseIva,
                            TasaOCuota = c.IvaTasa, Importe = importeIva
                        });
                    }
                }
            }
            cr.ImporteIva = importeIva;

            // --- Retenciones sobre la base del concepto ---
            if (causaImpuesto && c.RetIvaTasa > 0m)
            {
                decimal retIva = RedConcepto(baseConcepto * c.RetIvaTasa, cfg);
                cr.RetIva = retIva;
                if (desglosa)
                {
                    cr.Retenciones.Add(new ImpuestoDetalle
                    {
                        EsRetencion = true, Impuesto = "002", TipoFactor = TipoFactor.Tasa,
                        Base = baseConcepto, TasaOCuota = c.RetIvaTasa, Importe = retIva
                    });
                }
            }
            if (causaImpuesto && c.RetIsrTasa > 0m)
            {
                decimal retIsr = RedConcepto(baseConcepto * c.RetIsrTasa, cfg);
                cr.RetIsr = retIsr;
                if (desglosa)
                {
                    cr.Retenciones.Add(new ImpuestoDetalle
                    {
                        EsRetencion = true, Impuesto = "001", TipoFactor = TipoFactor.Tasa,
                        Base = baseConcepto, TasaOCuota = c.RetIsrTasa, Importe = retIsr
                    });
                }
            }

            r.Conceptos.Add(cr);
        }

        // --- Resúmenes: base y total de línea del mismo impuesto y esquema suman en un solo nodo ---
        r.ResumenTraslados.AddRange(Agrupar(r.Conceptos.SelectMany(x => x.Traslados), cfg));
        r.ResumenRetenciones.AddRange(Agrupar(r.Conceptos.SelectMany(x => x.Retenciones), cfg));

        r.Subtotal = RedMoneda(subtotalCrudo, cfg);
        r.Descuento = RedMoneda(descuentoCrudo, cfg);
        // Totals add up the already rounded summary amounts, so each level matches its parts:
        // 0.005 + 0.005 on two lines with 6 decimals gives 0.01 in the summary.
        r.TotalTraslados = RedMoneda(r.ResumenTraslados.Sum(t => t.Importe), cfg);
        r.TotalRetenciones = RedMoneda(r.ResumenRetenciones.Sum(t => t.Importe), cfg);
        // Total is built from the rounded pieces rather than from raw sums, so it matches the
        // values shown.
        r.Total = RedMoneda(r.Subtotal - r.Descuento + r.TotalTraslados - r.TotalRetenciones, cfg);
        return r;
    }

    /// <summary>Suma los detalles por impuesto + factor + tasa y redondea cada suma.</summary>
    private static IEnumerable<ResumenImpuesto> Agrupar(IEnumerable<ImpuestoDetalle> detalles, ImpuestoConfig cfg)
    {
        return detalles
            .GroupBy(d => new { d.Impuesto, d.TipoFactor, d.TasaOCuota })
            .Select(g => new ResumenImpuesto
            {
                Impuesto = g.Key.Impuesto,
                TipoFactor = g.Key.TipoFactor,
                TasaOCuota = g.Key.TasaOCuota,
                Base = RedMoneda(g.Sum(x => x.Base), cfg),
                Importe = RedMoneda(g.Sum(x => x.Importe ?? 0m), cfg)
            })
            .OrderBy(r => r.Impuesto).ThenBy(r => r.TipoFactor).ThenBy(r => r.TasaOCuota ?? -1m)
            .ToList();
    }

    /// <summary>¿El objeto de impuesto transmite impuestos en el CFDI? Sólo <c>01</c> y <c>04</c> no.</summary>
    private static bool CausaImpuesto(string? objetoImp)
    {
        string om = (objetoImp ?? "02").Trim();
        // A null or blank value counts as "02"; any code other than "01" or "04" causes tax, even
        // codes that are not "02" and do not itemize.
        return om != "01" && om != "04";
    }

    private static bool Desglosa(string? objetoImp) => (objetoImp ?? "02").Trim() == "02";

    private static decimal RedConcepto(decimal v, ImpuestoConfig cfg) =>
        cfg.Redondeo == EsquemaRedondeo.PorComprobante
            ? decimal.Round(v, 6, MidpointRounding.AwayFromZero)
            : decimal.Round(v, cfg.DecimalesMoneda, MidpointRounding.AwayFromZero);

    private static decimal RedMoneda(decimal v, ImpuestoConfig cfg) =>
        decimal.Round(v, cfg.DecimalesMoneda, MidpointRounding.AwayFromZero);
}
