using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La póliza del anticipo de un cliente: al recibirlo (el recibo que se imprime) y al
/// devolverlo. El importe se asienta contra la cuenta de ANTICIPOS DE CLIENTES, que es un
/// PASIVO. La parte de IVA la da el documento (pedido u orden) que originó el anticipo.
/// </summary>
public static class PolizaAnticipoPlan {
    /// <summary>Concepto que lleva el asiento del anticipo al entrar.</summary>
    public const string ConceptoAnticipos = "Anticipos de clientes";
    /// <summary>Concepto del asiento que revierte al DEVOLVER un anticipo.</summary>
    public const string ConceptoDevolucion = "Devolución de anticipo de cliente";

    /// <summary>Folio del recibo de EFECTIVO: <c>ANT-{id}</c>.</summary>
    public static string FolioRecibo(int idMovimiento)
        => "ANT-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>Folio del recibo de la DEVOLUCIÓN: <c>DANT-{id}</c>.</summary>
    public static string FolioDevolucion(int idMovimiento)
        => "DANT-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Las tasas de IVA conocidas: 16 % y 8 %; la cero no calcula IVA. No se redondea aquí:
    /// lo que se compara es la tasa calculada del documento (IVA entre su base).
    /// </summary>
    private static readonly decimal[] TasasConocidas = { 0.16m, 0.08m };

    /// <summary>
    /// Two decimals with midpoints rounded away from zero, so 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// La parte de IVA que lleva el documento de un anticipo —el pedido o la orden—:
    /// <list type="number">
    /// <item><description>si el IVA es cero —documento exento o renta—, proporción y tasa
    /// cero, sin aviso;</description></item>
    /// <item><description>si la tasa calculada (IVA entre base) corresponde a una tasa
    /// conocida, se usa esa tasa;</description></item>
    /// <item><description>si no, y los artículos del documento traen una sola tasa, se usa
    /// ésa;</description></item>
    /// <item><description>si no traen tasa o mezclan varias, no se fabrica base ni IVA y se
    /// avisa que se capture la póliza a mano.</description></item>
    /// </list>
    /// Regresa la proporción (IVA entre total), la tasa y el aviso; CERO si no hay documento
    /// o si su total no sirve.
    /// </summary>
    public static (decimal Proporcion, decimal Tasa, string Aviso) ProporcionDelDocumento(DocumentoAnticipo? doc) {
        if (doc == null)
            return (0m, 0m,
                "No se encontró el documento del anticipo (el pedido o la orden): no se sabe qué parte es IVA.");
        // A zero or negative total cannot serve as a denominator for the proportion.
        if (doc.Total <= 0m)
            return (0m, 0m,
                "El documento del anticipo no tiene total: no se sabe qué parte es IVA.");
        // Sin IVA la tasa es CERO legítimo —anticipo de renta o un documento exento—. No es
        // error, y se reporta aparte del «no se sabe».
        if (doc.Iva <= 0m)
            return (0m, 0m, "");
        // This guard keeps the base (total minus VAT) positive, so the rate division below never
        // divides by zero or goes negative.
        if (doc.Iva >= doc.Total)
            return (0m, 0m,
                "El IVA del documento del anticipo no cabe en su total: revise el documento.");
        var p = doc.Iva / doc.Total;
        // Rate is VAT over the pre-tax base (total minus VAT). For example, total 116 and VAT 16
        // give 16 / 100 = 0.16, while the proportion on the line above is 16 / 116 ≈ 0.1379.
        var tasaCalculada = doc.Iva / (doc.Total - doc.Iva);

        // Primero la tasa calculada, si corresponde a una tasa conocida; si no, la única tasa
        // que traen los artículos del documento.
        foreach (var t in TasasConocidas)
            if (Math.Abs(tasaCalculada - t) <= 0.002m)
                return (p, t, "");
        // Zero and negative rates are dropped and duplicates collapsed, so items carrying 0 %
        // alongside a single positive rate still count as one rate.
        var catalogo = (doc.TasasIva ?? Array.Empty<decimal>()).Where(t => t > 0).Distinct().ToList();
        if (catalogo.Count == 1)
            return (p, catalogo[0], "");
        // Sin tasa en sus artículos, o con varias mezcladas: no se fabrica base ni IVA.
        return (0m, 0m, catalogo.Count == 0
            ? "El documento del anticipo lleva IVA pero ninguno de sus artículos tiene tasa: " +
              "no se sabe a qué tasa causarlo. Capture la póliza a mano."
            : "El documento del anticipo mezcla tasas de IVA (" + string.Join(" y ", catalogo.Select(
                  t => (t * 100m).ToString("0.##", CultureInfo.InvariantCulture) + " %")) + "): " +
              "no se sabe cuánto es de cada una. Capture la póliza a mano.");
    }

    /// <summary>
    /// La PROPORCIÓN de IVA de un conjunto de recibos de anticipo: el IVA de los recibos entre
    /// lo aplicado de ellos, ponderada por el IMPORTE aplicado y no por el número de recibos.
    /// Los recibos sin aplicado no cuentan. La tasa de origen es la del primer recibo que lleva
    /// IVA, o cero si ninguno lo lleva.
    /// Regresa (PROPORCIÓN, TasaOrigen), o NULO cuando no hay con qué medirla.
    /// </summary>
    public static (decimal Proporcion, decimal TasaOrigen)? ProporcionIva(
        IEnumerable<(decimal Aplicado, decimal TasaOrigen, decimal Iva)> recibos) {
        // A null sequence counts as empty, and receipts with nothing applied are discarded before
        // summing, so they add neither weight nor VAT.
        var xs = (recibos ?? Enumerable.Empty<(decimal, decimal, decimal)>()).Where(x => x.Aplicado > 0m).ToList();
        var total = xs.Sum(x => x.Aplicado);
        // An empty list, or one with only non-positive applied amounts, yields null rather than a
        // zero proportion, keeping "cannot measure" apart from "exempt".
        if (total <= 0m) return null;
        // VAT is summed over the kept receipts only. For example, applied 100 and 50 with VAT 16
        // and 0 give 16 / 150 ≈ 0.1067.
        var iva = xs.Sum(x => x.Iva);
        // La proporción puede ser CERO LEGÍTIMO: los recibos exentos —anticipo de renta,
        // un pedido exento— no llevan IVA. Ninguno con IVA → proporción y tasa cero.
        return (iva / total, xs.Where(x => x.Iva > 0m).Select(x => x.TasaOrigen).DefaultIfEmpty(0m).First());
    }

    /// <summary>
    /// El IVA que el pipeline de ventas YA descontó proporcionalmente del aplicado de un
    /// recibo, usando la PROPORCIÓN total de los recibos de la venta: este asiento
    /// descuenta su propia fracción.
    /// </summary>
    public static decimal IvaYaCausado(decimal aplicado, (decimal Proporcion, decimal TasaOrigen)? proporcion)
        => proporcion is { } p && aplicado > 0m ? R(aplicado * p.Proporcion) : 0m;

    /// <summary>
    /// Arma la póliza del recibo o la devolución de un anticipo. La cuenta del dinero la
    /// decide la NATURALEZA del cobro — efectivo, tarjeta o transferencia —; otras formas de
    /// pago no se asientan. Si falta un dato o la parte de IVA no cabe en el importe, el plan
    /// queda VACÍO y avisa por qué.
    /// </summary>
    public static PlanPolizaIngresos Construir(MovimientoAnticipo m, (decimal Proporcion, decimal Tasa) iva, CuentasIngresos cuentas, string cuentaAnticipos) {
        // Declared as IReadOnlyList so the empty array fits the plan's partidas parameter.
        var vacio = Array.Empty<PartidaIngreso>() as IReadOnlyList<PartidaIngreso>;
        // Every rejection returns the same empty plan with zero totals; only the notice text
        // differs.
        PlanPolizaIngresos NoEmite(string av) => new(vacio, 0m, 0m, Array.Empty<int>(), Array.Empty<DescarteIngreso>(), av);

        // Null inputs and a blank advances account are refused before anything is built.
        if (m is null) return NoEmite("No se recibió el movimiento.");
        if (cuentas is null) return NoEmite("No se recibió el catálogo de cuentas.");
        if (string.IsNullOrWhiteSpace(cuentaAnticipos))
            return NoEmite("Falta la cuenta contable de ANTICIPOS DE CLIENTES (el pasivo con el cliente). Captúrela en el catálogo.");

        // The amount is rounded to cents before any check, so an input below half a cent becomes
        // zero and is rejected.
        var importe = R(m.Importe);
        if (importe <= 0m) return NoEmite("Importe en cero o negativo: no hay nada que asentar.");

        // The payment object is modified further down, where its amount is overwritten with the
        // rounded advance amount.
        var cobro = m.Cobro;
        if (cobro.Destino == DestinoCobro.SinNaturaleza)
            return NoEmite($"La forma de pago «{cobro.FormaPago}» no declara su naturaleza (efectivo, tarjeta, transferencia…). Márquela en Catálogos → Formas de pago.");
        if (cobro.Destino is not (DestinoCobro.Efectivo or DestinoCobro.Tarjeta or DestinoCobro.Transferencia))
            return NoEmite($"La forma de pago «{cobro.FormaPago}» no es dinero: un anticipo se recibe y se devuelve en efectivo, por transferencia o con tarjeta. Capture la póliza a mano.");

        var ivaAnticipo = R(iva.Proporcion);
        // The VAT share must be non-negative and strictly smaller than the amount, so the taxed
        // base below is always greater than zero.
        if (ivaAnticipo < 0m || ivaAnticipo >= importe) return NoEmite("La parte de IVA del anticipo no cabe en su importe.");
        var traslados = ivaAnticipo > 0m
            ? new[] { new ImpuestoTrasladado(iva.Tasa, ivaAnticipo) } as IReadOnlyList<ImpuestoTrasladado>
            : Array.Empty<ImpuestoTrasladado>();

        // El cobro entra por el importe completo del anticipo.
        cobro.Importe = importe;

        // With a single taxed base of amount minus VAT, plus the VAT transfer, the document totals
        // exactly the amount the payment brings in.
        var documento = new DocumentoIngreso(
            IdDocumento:      m.IdMovimiento,
            Folio:            "MOV-" + m.IdMovimiento.ToString(CultureInfo.InvariantCulture),
            Fecha:            m.Fecha,
                              false,
            Facturada:     false,
            BaseGravable:      importe - ivaAnticipo,
            Descuento:      0m,
            Iva:        traslados as IReadOnlyList<ImpuestoTrasladado> ?? Array.Empty<ImpuestoTrasladado>(),
                              Array.Empty<ImpuestoTrasladado>(),
            Cobros:           new[] { cobro } as IReadOnlyList<Cobro> ?? Array.Empty<Cobro>(),
            IdTienda:         m.IdTienda,
            IdCaja:           m.IdCaja,
            IvaYaCausado: null,
            DeTerceros:     0m,
            Propinas:   null,
            Clases:    null);

        // Las cuentas de venta APUNTAN a la de anticipos; la devolución invierte el debe y el haber.
        var plan = PolizaIngresosPlan.Construir(
            new[] { documento }, cuentas with { Ventas = cuentaAnticipos, IvaNoCobradoPorTasa = null, DescuentosSobreVentas = null },
            AlcanceIngresos.TodoElPeriodo);
        // If the general builder declines, its own plan and notice are passed back unchanged.
        if (!plan.Emite) return plan;

        // El abono a la cuenta de anticipos lleva el concepto del anticipo (o de su devolución),
        // para que no se lea como una venta.
        var concepto = m.Devolucion ? ConceptoDevolucion : ConceptoAnticipos;

        // Only credit lines on the advances account are relabelled; debits and other accounts keep
        // the concept the general builder gave them.
        var partidas = plan.Partidas.Select(x =>
            x.Cuenta == cuentaAnticipos && x.Abono != 0m ? new PartidaIngreso(x.Cuenta, concepto, x.Cargo, x.Abono) : x);
        // Reversal happens after relabelling, so a refund keeps the refund concept on what becomes
        // a debit to advances.
        if (m.Devolucion) partidas = ContabilizacionAutomatica.Invertir(partidas);
        // The list is materialised once so the totals and the returned lines come from the same
        // sequence.
        var ordenadas = partidas.ToList();

        return plan with {
            Partidas      = ordenadas,
            TotalCargos   = R(ordenadas.Sum(x => x.Cargo)),
            TotalAbonos   = R(ordenadas.Sum(x => x.Abono)),
        };
    }

    /// <summary>
    /// La parte de IVA que trae un asiento ya construido, leída de sus propias partidas: los
    /// abonos de IVA trasladado menos los cargos. La tasa es la de la primera partida de IVA.
    /// </summary>
    public static (decimal Tasa, decimal Iva) IvaDelAsiento(IEnumerable<PartidaIngreso> partidas) {
        // A rate of zero means none has been seen yet, so the first VAT line with a nonzero rate
        // fixes the returned rate.
        var iva = 0m; var tasa = 0m;
        foreach (var p in partidas ?? Enumerable.Empty<PartidaIngreso>()) {
            var t = PolizaIngresosPlan.TasaDeConceptoTrasladado(p.Concepto);
            // Lines whose concept does not parse as transferred VAT are skipped entirely.
            if (t is null) continue;   // solo las partidas de IVA trasladado
            // Net VAT is credits minus debits. In a reversed entry this comes out negative.
            iva += p.Abono - p.Cargo;  // los cargos de IVA restan
            if (tasa == 0m) tasa = t.Value;
        }
        // Only the net sum is rounded, not each line.
        return (tasa, R(iva));
    }
}
