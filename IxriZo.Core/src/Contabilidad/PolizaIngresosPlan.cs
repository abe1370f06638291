using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>La póliza mensual de ingresos: un renglón por cuenta, no un asiento por ticket.</summary>
///
/// <remarks>
/// <para>
/// El asiento instantáneo registra cada venta contra sus propios cobros, lo que paga el IVA de lo
/// cobrado en el acto. La póliza mensual transaccional no: registra el <b>movimiento real del dinero</b>
/// — lo cobrado en caja, en bancos o con la terminal, los anticipos de clientes que se aplican y el
/// crédito que se concede — y deja el IVA trasladado de la venta a pagar <b>una sola vez</b>.
/// </para>
/// <para>
/// Al periodo cerrado eso sale por la regla de IVA sobre lo cobrado: lo ya cobrado paga en el acto y
/// lo que queda por cobrar espera al cobro. Esta clase no aplica esa regla, sino que reduce los
/// tickets a un balance diario y los cobros y anticipos del periodo a un plan contable cuadrado. Lo
/// que el movimiento de dinero dice por sí solo se registra siempre, cerrado o no: lo causado y no
/// cobrado simplemente queda acreditado y el deudor por cobrar, hasta que un periodo posterior lo
/// convierta en caja, bancos o terminal.
/// </para>
/// <para>
/// El saldo de una recarga o un pago de servicio no es venta: el dinero se le debe al proveedor.
/// Si ese dinero entrara a este asiento revolvería las ventas, el IVA y el efectivo sin que nada
/// descubra el error, pues el monedero y las recargas no generan CFDI. La recarga debe cobrarla la plataforma
/// aparte; lo que aparece aquí a pesar de eso —un artículo mal marcado, por ejemplo— se <b>obliga a
/// irse por su cuenta</b>, a <c>Saldo de recargas · proveedor</c>. Y una venta que tambien trae una
/// recarga se cobra completa a caja pero solo su parte es venta: la recarga se resta y la venta es
/// el residuo.
/// </para>
/// </remarks>
public static class PolizaIngresosPlan
{
    public const string ConceptoIvaNoCobrado = "IVA trasladado no cobrado";

    public const string ConceptoSaldoRecargas = "Recargas y pagos de servicio entregados (saldo del proveedor)";
    public const string ConceptoVentasTasa0 = "Ventas a tasa 0% del periodo";
    public const string ConceptoVentasExentas = "Ventas exentas del periodo";

    public const string ConceptoPropinas = "Propinas cobradas, por pagar al personal";

    // Orden fijo: Caja, Bancos, luego los deudores — libro diario y acumuladores salen reproducibles.
    private static readonly DestinoCobro[] OrdenDestinos = { DestinoCobro.Caja, DestinoCobro.Bancos, DestinoCobro.TpvPorCobrar,
        DestinoCobro.PlataformaExterna, DestinoCobro.Clientes, DestinoCobro.AnticiposClientes,
        DestinoCobro.MonederoClientes, DestinoCobro.PuntosDescuento, DestinoCobro.PuntosPorRedimir };

    public static string ConceptoNoCobrado(decimal tasa) => $"{ConceptoIvaNoCobrado} {Pct(tasa)}";

    public static string ConceptoTrasladado(decimal tasa) => $"IVA trasladado {Pct(tasa)}";

    /// <summary>La tasa del IVA causado a pagar según la línea del plan; null si no es una línea de causado.</summary>
    public static decimal? TasaDeConceptoTrasladado(string? concepto)
    {
        const string prefijo = "IVA trasladado ";
        var c = (concepto ?? "").Trim();
        // The uncollected-VAT concept also starts with "IVA trasladado ", so it is excluded here.
        // The advance-payment concept ends in "anticipo", not "%", so it also returns null. Only a
        // plain per-rate payable line parses.
        if (!c.StartsWith(prefijo, StringComparison.Ordinal)
            || c.StartsWith(ConceptoIvaNoCobrado, StringComparison.Ordinal)
            || !c.EndsWith("%", StringComparison.Ordinal))
            return null;
        // Slicing drops the prefix and the trailing "%". For example, "IVA trasladado 16%" leaves
        // "16", which becomes 0.16. Four decimals keep a rate like 8.5% as 0.085.
        var numero = c[prefijo.Length..^1].Trim();
        return decimal.TryParse(numero, NumberStyles.Number, CultureInfo.InvariantCulture, out var pct)
            ? decimal.Round(pct / 100m, 4)
            : null;
    }

    public static string ConceptoIvaDelAnticipo(decimal tasa) => $"IVA trasladado {Pct(tasa)} causado en el anticipo";

    /// <summary>La tasa del IVA no cobrado según la línea del plan; null si no es una línea de esos renglones.</summary>
    public static decimal? TasaDeConceptoNoCobrado(string? concepto)
    {
        var c = (concepto ?? "").Trim();
        if (!c.StartsWith(ConceptoIvaNoCobrado, StringComparison.Ordinal)
            || !c.EndsWith("%", StringComparison.Ordinal))
            return null;
        // Same slicing as the payable parser, after the longer uncollected prefix. A text without
        // a parsable number returns null rather than a zero rate.
        var numero = c[ConceptoIvaNoCobrado.Length..^1].Trim();
        return decimal.TryParse(numero, NumberStyles.Number, CultureInfo.InvariantCulture, out var pct)
            ? decimal.Round(pct / 100m, 4)
            : null;
    }

    /// <summary>
    /// Lo máximo que el redondeo por partida puede mover el asiento en todo el periodo: un peso, o
    /// 5 centavos por documento si eso es más. Es un razonamiento de techo, no una calibración: cada
    /// cobro y cada impuesto redondean a 2 decimales por su cuenta, así que la suma difiere de
    /// redondear una sola vez, pero ninguna de esas diferencias pasa de medio centavo. Un error de
    /// programa es bastante mayor y este tope lo deja ver.
    /// </summary>
    public static decimal TopeAjuste(int documentos)
        => Math.Max(1.00m, 0.05m * Math.Max(0, documentos));

    /// <summary>Arma el asiento del periodo. <paramref name="cuentas"/> nulo da un plan vacío con su motivo.</summary>
    public static PlanPolizaIngresos Construir(
        IEnumerable<DocumentoIngreso> documentos, CuentasIngresos? cuentas,
        AlcanceIngresos alcance = AlcanceIngresos.TodoElPeriodo)
    {
        var descartes = new List<DescarteIngreso>();
        // A missing catalog is rejected before anything else, so no documents are discarded for
        // it.
        if (cuentas is null) return Vacio(descartes, "No se recibió el catálogo de cuentas.");

        // Null sequences and null documents are ignored rather than failing.
        var lista = (documentos ?? Enumerable.Empty<DocumentoIngreso>()).Where(d => d is not null).ToList();
        if (lista.Count == 0) return Vacio(descartes, "No hay documentos en el periodo.");

        // Lo que no entra en ningún balance se descarta antes que el resto y se nombra igual.
        var operados = new List<DocumentoIngreso>();
        foreach (var doc in lista)
        {
            if (doc.Cancelada)
            {
                descartes.Add(new DescarteIngreso(doc.IdDocumento, doc.Folio, "Cancelada: no forma parte del ingreso del periodo."));
                continue;
            }
            // Invoiced documents are only dropped in the non-invoiced scope. With the full period
            // they stay in.
            if (alcance == AlcanceIngresos.SoloNoFacturado && doc.Facturada)
            {
                descartes.Add(new DescarteIngreso(doc.IdDocumento, doc.Folio,
                    "Facturada: su CFDI lo contabiliza el contador desde el XML. Incluirla aquí registraría el ingreso dos veces."));
                continue;
            }
            operados.Add(doc);
        }
        // If every document was cancelled or invoiced, the plan is empty but still carries each
        // discard.
        if (operados.Count == 0) return Vacio(descartes, "Ningún documento del periodo entra al asiento.");

        // Sin la naturaleza de la forma de pago el asiento no cumple y no se adivina:
        // el cobro se iria a caja en vez de a bancos y la plataforma por cobrar quedaria en cero.
        var sinNaturaleza = operados.SelectMany(d => (d.Cobros ?? Array.Empty<Cobro>())
                .Concat(d.Propinas ?? Array.Empty<Cobro>())
                .Where(c => c.Destino == DestinoCobro.SinNaturaleza && c.Importe != 0)
                .Select(c => (d.Folio, c.FormaPago)))
            .Distinct().ToList();
        // Zero-amount collections without a nature are ignored. Pairs are de-duplicated so each
        // folio and payment form is named once.
        if (sinNaturaleza.Count > 0) return Vacio(descartes, NaturalezaFormaPago.MotivoSinNaturaleza(sinNaturaleza));

        // ----- Reducción a un balance diario (de documentos y de movimientos de dinero) -----
        var cobrosPorDestino = new Dictionary<(DestinoCobro Destino, string? Cuenta, string? Nombre), decimal>();
        // Sorted dictionaries emit the tax lines in ascending rate order.
        var ivaPorTasa = new SortedDictionary<decimal, decimal>();
        // El pendiente se arrastra por tasa: la causación usa una cuenta por tasa, así que las líneas no pueden mezclarse.
        var ivaNoCobradoPorTasa = new SortedDictionary<decimal, decimal>();
        var iepsPorTasa = new SortedDictionary<decimal, decimal>();
        var ivaYaCausadoPorTasa = new SortedDictionary<decimal, decimal>();
        decimal ivaDelCobroAnticipado = 0, baseGravable = 0, descuentos = 0,
            deTerceros = 0, propinasNetas = 0;
        foreach (var doc in operados)
        {
            baseGravable += doc.BaseGravable;
            descuentos += doc.Descuento;
            if (doc.DeTerceros > 0)
            {
                // Nunca más que la venta: si la rebasa, la recarga no se cobró en ese ticket y la póliza
                // no puede adivinar cuál fue el cobro del proveedor. Se detiene y nombra el ticket.
                if (doc.DeTerceros > doc.BaseGravable + 0.005m)
                {
                    return Vacio(descartes,
                        $"El ticket {doc.Folio} tiene ligadas recargas o pagos de servicio por {doc.DeTerceros.ToString("N2", CultureInfo.InvariantCulture)} " +
                        $"y su venta sin impuestos es de {doc.BaseGravable.ToString("N2", CultureInfo.InvariantCulture)}: " +
                        "la recarga no se cobró en ese ticket. Revise el reporte de recargas y capture la póliza a mano.");
                }
                deTerceros += doc.DeTerceros;
            }

            // La parte del documento que quedó a crédito del cliente.
            var cobradoTotal = (doc.Cobros ?? Array.Empty<Cobro>()).Sum(c => c.Importe);
            var cobradoVenta = (doc.Cobros ?? Array.Empty<Cobro>()).Where(c => c.Destino == DestinoCobro.Clientes).Sum(c => c.Importe);
            // This is the share of the document's collections that went to customer credit, capped
            // at 1. For example, if collections total 100 and 40 went to Clientes, the share is
            // 0.4. A 16.00 VAT then leaves 6.40 pending. If nothing was collected or nothing went
            // to credit, the share is 0 and all VAT is payable now.
            var porVenta = cobradoTotal > 0 && cobradoVenta > 0 ? Math.Min(1m, cobradoVenta / cobradoTotal) : 0m;
            foreach (var t in doc.Iva ?? Array.Empty<ImpuestoTrasladado>())
            {
                ivaPorTasa.TryGetValue(t.Tasa, out var v);
                ivaPorTasa[t.Tasa] = v + t.Importe;
                // Lo vendido a crédito deja su IVA pendiente de cobro, si su tasa tiene cuenta de no cobrado.
                if (porVenta <= 0 || t.Importe <= 0 ||
                    cuentas.IvaNoCobradoPorTasa is null
                    || !cuentas.IvaNoCobradoPorTasa.TryGetValue(t.Tasa, out var cuentaPendiente)
                    || string.IsNullOrWhiteSpace(cuentaPendiente))
                    continue;
                // The rounded share is capped at the tax itself, so pending VAT never exceeds the
                // VAT it came from.
                var aDejar = Math.Min(t.Importe, R(t.Importe * porVenta));
                ivaNoCobradoPorTasa.TryGetValue(t.Tasa, out var pend);
                ivaNoCobradoPorTasa[t.Tasa] = pend + aDejar;
            }
            foreach (var t in doc.Ieps ?? Array.Empty<ImpuestoTrasladado>())
            {
                iepsPorTasa.TryGetValue(t.Tasa, out var ieps);
                iepsPorTasa[t.Tasa] = ieps + t.Importe;
            }

            foreach (var c in doc.Cobros ?? Array.Empty<Cobro>())
            {
                var llave = LlaveDe(c);
                cobrosPorDestino.TryGetValue(llave, out var prev);
                cobrosPorDestino[llave] = prev + c.Importe;
            }

            // Una venta sin propinas no aporta una sola línea: cero y ausente son el mismo plan.
            foreach (var propina in doc.Propinas ?? Array.Empty<Cobro>())
            {
                // Compensa negativos igual que un cobro: la propina se le paga al personal.
                if (propina.Importe == 0m) continue;
                var llave = LlaveDe(propina);
                cobrosPorDestino.TryGetValue(llave, out var prev);
                cobrosPorDestino[llave] = prev + propina.Importe;
                // The net tip total decides both whether the tips account is required and which
                // side its line goes on.
                propinasNetas += propina.Importe;
            }

            // El devengo del crédito de cliente: el IVA que este documento había trasladado en los anticipos que liquida.
            var aplicados = (doc.Cobros ?? Array.Empty<Cobro>()).Where(c => c.Destino == DestinoCobro.AnticiposClientes)
                .Sum(c => c.Importe);
            var ivaCobrado = (doc.IvaYaCausado ?? Array.Empty<ImpuestoTrasladado>()).Where(t => t.Importe > 0)
                .Sum(t => t.Importe);
            if (aplicados > 0 && ivaCobrado > 0)
            {
                // The applied advance bounds how much already-accrued VAT is released. For
                // example, an advance of 50 applied against 80 of VAT gives a ratio of 0.625. When
                // the VAT fits inside the advance, all of it is released.
                var ratio = ivaCobrado > aplicados ? aplicados / ivaCobrado : 1m;
                foreach (var t in (doc.IvaYaCausado ?? Array.Empty<ImpuestoTrasladado>()).Where(t => t.Importe > 0))
                {
                    // Each rate is rounded on its own. The sum of the pieces can therefore differ
                    // by cents from the total, and the rounding adjustment absorbs that.
                    var pedazo = R(t.Importe * ratio);
                    ivaYaCausadoPorTasa.TryGetValue(t.Tasa, out var v);
                    ivaYaCausadoPorTasa[t.Tasa] = v + pedazo;
                    ivaDelCobroAnticipado += pedazo;
                }
            }
        }

        // El IVA ya causado en el anticipo se carga a su cuenta de IVA; el anticipo aplicado baja en lo mismo.
        if (ivaDelCobroAnticipado != 0)
        {
            // This is the same key LlaveDe builds for any non-bank destination. The subtraction
            // therefore nets the existing applied-advance row instead of adding a second one.
            var llave = (DestinoCobro.AnticiposClientes, (string?)null, (string?)null);
            cobrosPorDestino.TryGetValue(llave, out var v);
            cobrosPorDestino[llave] = v - ivaDelCobroAnticipado;
        }

        // ----- Cuentas que el asiento necesita -----
        foreach (var kv in cobrosPorDestino.Where(k => k.Value != 0))
        {
            // A bank row keyed by its own account uses that account. Every other row falls back to
            // the catalog account for its destination. Rows that net to zero need no account.
            if (string.IsNullOrWhiteSpace(kv.Key.Cuenta ?? CuentaDe(kv.Key.Destino, cuentas)))
                return Vacio(descartes, $"Falta la cuenta contable de {NombreDestino(kv.Key.Destino)}. Captúrela en el catálogo.");
        }
        if (string.IsNullOrWhiteSpace(cuentas.Ventas))
            return Vacio(descartes, "Falta la cuenta contable de Ventas. Captúrela en el catálogo.");
        if (propinasNetas != 0 && string.IsNullOrWhiteSpace(cuentas.PropinasPorPagar))
            return Vacio(descartes,
                "Falta la cuenta contable de PROPINAS POR PAGAR al personal (rol PROPINAS_POR_PAGAR). " +
                "La propina no es venta: se le debe al personal hasta repartirla. Captúrela en el catálogo.");
        if (deTerceros > 0 && string.IsNullOrWhiteSpace(cuentas.SaldoRecargas))
            return Vacio(descartes,
                "Falta la cuenta contable del SALDO DE RECARGAS con el proveedor (rol SALDO_RECARGAS). " +
                "Lo cobrado por una recarga o un pago de servicio no es venta: es dinero del proveedor. Captúrela en el catálogo.");
        foreach (var t in ivaPorTasa.Where(k => k.Value != 0).Concat(ivaYaCausadoPorTasa.Where(k => k.Value != 0)))
        {
            if (cuentas.IvaTrasladadoPorTasa is null
                || !cuentas.IvaTrasladadoPorTasa.TryGetValue(t.Key, out var cuentaIva)
                || string.IsNullOrWhiteSpace(cuentaIva))
                return Vacio(descartes,
                    $"Falta la cuenta de IVA trasladado al {Pct(t.Key)}. " +
                    "Cada tasa lleva su cuenta: acumularlas en una sola deja la declaración sin base por tasa.");
        }
        foreach (var t in iepsPorTasa.Where(k => k.Value != 0))
        {
            if (cuentas.IepsTrasladadoPorTasa is null
                || !cuentas.IepsTrasladadoPorTasa.TryGetValue(t.Key, out var cuentaIeps)
                || string.IsNullOrWhiteSpace(cuentaIeps))
                return Vacio(descartes, $"Falta la cuenta de IEPS trasladado al {Pct(t.Key)}.");
        }

        // Without a discount account, discounts are not split out and the sales stay net.
        bool conDescuentos = !string.IsNullOrWhiteSpace(cuentas.DescuentosSobreVentas) && descuentos != 0;
        var partidas = new List<PartidaIngreso>();
        // Bancos sale una línea por cuenta bancaria, después de la cuenta general.
        foreach (var destino in OrdenDestinos)
        {
            // Within a destination, the general row (no bank account) comes first, then bank
            // accounts in ordinal order. This keeps the journal reproducible between runs.
            var filas = cobrosPorDestino.Where(kv => kv.Key.Destino == destino && kv.Value != 0)
                .OrderBy(kv => kv.Key.Cuenta is not null ? 1 : 0).ThenBy(kv => kv.Key.Cuenta, StringComparer.Ordinal);
            foreach (var kv in filas)
            {
                string concepto = string.IsNullOrWhiteSpace(kv.Key.Nombre)
                    ? NombreDestino(destino) : $"{NombreDestino(destino)} · {kv.Key.Nombre!.Trim()}";
                partidas.Add(new PartidaIngreso(kv.Key.Cuenta ?? CuentaDe(destino, cuentas), concepto, R(kv.Value), 0));
            }
        }

        // El reparto de la venta por tipo de tasa: 0% y exenta con sus descuentos; lo demás es gravado.
        var repartoIva = ClasificacionIvaVenta.Repartir(operados,
            !string.IsNullOrWhiteSpace(cuentas.VentasTasa0), !string.IsNullOrWhiteSpace(cuentas.VentasExentas));
        decimal baseTasa0 = repartoIva.Item1, descuentoTasa0 = repartoIva.Item2,
            baseExentas = repartoIva.Item3, descuentoExentas = repartoIva.Item4;

        decimal partidaTasa0 = R(baseTasa0), partidaExentas = R(baseExentas);
        // Los descuentos de las ventas a tasa 0% y exentas quedan netos en su renglón; el resto va a su cuenta.
        decimal descuentosNoGravados = conDescuentos ? R(descuentoTasa0) + R(descuentoExentas) : 0m;
        decimal descuentosPartida = R(descuentos) - descuentosNoGravados;
        // When discounts have their own account, sales are recorded gross and the discount is
        // charged separately. Otherwise the net base is used. Third-party top-ups are removed
        // because that money belongs to the provider. The 0% and exempt portions are taken out
        // with their own discounts, because those go net into their own lines. For example, a
        // gross base of 1,000 with 100 in top-ups and 200 at 0% leaves 700 of taxed sales.
        decimal ventas = R((conDescuentos ? baseGravable + descuentos : baseGravable) - deTerceros)
            - partidaTasa0 - partidaExentas - descuentosNoGravados;

        // Los descuentos comerciales van a su cuenta propia.
        if (conDescuentos && descuentosPartida != 0)
            partidas.Add(new PartidaIngreso(cuentas.DescuentosSobreVentas!, "Descuentos sobre ventas", descuentosPartida, 0));

        if (ventas != 0) partidas.Add(new PartidaIngreso(cuentas.Ventas, "Ventas del periodo", 0, ventas));
        if (partidaTasa0 != 0)
            partidas.Add(new PartidaIngreso(cuentas.VentasTasa0, ConceptoVentasTasa0, 0, partidaTasa0));
        if (partidaExentas != 0)
            partidas.Add(new PartidaIngreso(cuentas.VentasExentas, ConceptoVentasExentas, 0, partidaExentas));
        if (deTerceros != 0)
            partidas.Add(new PartidaIngreso(cuentas.SaldoRecargas, ConceptoSaldoRecargas, 0, R(deTerceros)));
        // Una propina neta negativa sale a cargo.
        if (propinasNetas != 0)
            partidas.Add(propinasNetas > 0
                ? new PartidaIngreso(cuentas.PropinasPorPagar, ConceptoPropinas, 0, R(propinasNetas))
                : new PartidaIngreso(cuentas.PropinasPorPagar, ConceptoPropinas, R(-propinasNetas), 0));

        foreach (var t in ivaPorTasa)
            if (t.Value != 0)
            {
                // A rate with no pending account never gets an entry in the pending dictionary.
                // All of its VAT goes to the payable line.
                decimal noCobrado = ivaNoCobradoPorTasa.TryGetValue(t.Key, out var nc) ? R(nc) : 0m;
                // The payable line is the rounded total minus the rounded pending amount. Together
                // the two lines always add up to the rounded VAT for the rate.
                decimal aPagar = R(t.Value) - noCobrado;
                if (aPagar != 0)
                    partidas.Add(new PartidaIngreso(cuentas.IvaTrasladadoPorTasa[t.Key],
                        ConceptoTrasladado(t.Key), 0, aPagar));
                if (noCobrado != 0)
                    partidas.Add(new PartidaIngreso(cuentas.IvaNoCobradoPorTasa![t.Key],
                        ConceptoNoCobrado(t.Key), 0, noCobrado));
            }

        foreach (var t in ivaYaCausadoPorTasa)
            if (t.Value != 0)
                partidas.Add(new PartidaIngreso(cuentas.IvaTrasladadoPorTasa[t.Key],
                    ConceptoIvaDelAnticipo(t.Key), R(t.Value), 0));

        foreach (var t in iepsPorTasa)
            if (t.Value != 0)
                partidas.Add(new PartidaIngreso(cuentas.IepsTrasladadoPorTasa[t.Key],
                    $"IEPS trasladado {Pct(t.Key)}", 0, R(t.Value)));

        decimal cargoParcial = R(partidas.Sum(p => p.Cargo));
        decimal abonoParcial = R(partidas.Sum(p => p.Abono));
        // The difference is measured after every line is rounded. Per-line rounding is the only
        // expected source of a nonzero value.
        decimal diferencia = R(cargoParcial - abonoParcial);

        // Lo que el reparto por partida no puede explicar en este periodo. Es el caso sano —aritmética
        // decimal— y tiene una cuenta propia. Lo que rebasa el tope es otra cosa: un error del origen.
        // Entonces el asiento se descarta completo y se nombra, sin dejar parcial un asiento que no
        // correspondía.
        if (diferencia != 0)
        {
            decimal topeAjuste = TopeAjuste(operados.Count);
            // Past the cap the whole plan is discarded. No partial entry is returned.
            if (Math.Abs(diferencia) > topeAjuste)
                return Vacio(descartes,
                    $"El asiento no cuadra por {diferencia.ToString("N2", CultureInfo.InvariantCulture)}, " +
                    $"más de lo que el redondeo explica (tope {topeAjuste.ToString("N2", CultureInfo.InvariantCulture)}). " +
                    "Eso no es redondeo: revise los cobros y los impuestos del periodo antes de contabilizar.");
            // A difference within the cap still needs an account to land in. Without one the plan
            // is empty, because the entry would not balance.
            if (string.IsNullOrWhiteSpace(cuentas.AjustePorRedondeo))
                return Vacio(descartes,
                    $"Faltan {diferencia.ToString("N2", CultureInfo.InvariantCulture)} de redondeo y no hay cuenta de ajuste capturada. " +
                    "Captúrela en el catálogo: sin ella el asiento no cuadra.");
            // Positivo se abona (un centavo más en lo que se debe o en lo cobrado), negativo se carga.
            partidas.Add(diferencia > 0
                ? new PartidaIngreso(cuentas.AjustePorRedondeo, "Ajuste por redondeo", 0, R(diferencia))
                : new PartidaIngreso(cuentas.AjustePorRedondeo, "Ajuste por redondeo", R(-diferencia), 0));
            // Totals are recomputed so the returned charge and credit include the adjustment and
            // match each other.
            cargoParcial = R(partidas.Sum(p => p.Cargo));
            abonoParcial = R(partidas.Sum(p => p.Abono));
        }

        // An empty reason marks a built plan. Document ids are sorted so the same period always
        // lists them in the same order.
        return new PlanPolizaIngresos(partidas,
            cargoParcial, abonoParcial,
            operados.Select(d => d.IdDocumento).OrderBy(i => i).ToList(),
            descartes, "");
    }

    /// <summary>
    /// Only bank collections with an account are split by account. Every other destination
    /// collapses into one row whatever its account text.
    /// </summary>
    private static (DestinoCobro Destino, string? Cuenta, string? Nombre) LlaveDe(Cobro c)
        => c.Destino != DestinoCobro.Bancos || string.IsNullOrWhiteSpace(c.CuentaBanco)
            ? (c.Destino, null, null)
            : (c.Destino, c.CuentaBanco!.Trim(), c.NombreCuentaBancaria);

    /// <summary>
    /// Every rejection returns no lines and zero totals, but keeps the discards collected so far so
    /// the caller can show them.
    /// </summary>
    private static PlanPolizaIngresos Vacio(List<DescarteIngreso> descartes, string motivo)
        => new(Array.Empty<PartidaIngreso>(), 0, 0, Array.Empty<int>(), descartes, motivo);

    /// <summary>
    /// Midpoint values round away from zero, so 0.125 becomes 0.13 and -0.125 becomes -0.13.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static string CuentaDe(DestinoCobro d, CuentasIngresos c) => d switch
    {
        DestinoCobro.Caja => c.Caja,
        DestinoCobro.Bancos => c.Bancos,
        DestinoCobro.TpvPorCobrar => c.TpvPorCobrar,
        DestinoCobro.Clientes => c.Clientes,
        DestinoCobro.PlataformaExterna => c.PlataformaExterna,
        DestinoCobro.AnticiposClientes => c.AnticiposClientes ?? "",
        DestinoCobro.MonederoClientes => c.MonederoClientes ?? "",
        DestinoCobro.PuntosDescuento => c.PuntosCanjeados ?? "",
        DestinoCobro.PuntosPorRedimir => c.PuntosPorRedimir ?? "",
        _ => ""
    };

    /// <summary>Nombre de una cuenta de movimiento: el mismo que el renglón del asiento.</summary>
    public static string ConceptoDestino(DestinoCobro d) => NombreDestino(d);

    private static string NombreDestino(DestinoCobro d) => d switch
    {
        DestinoCobro.Caja => "Efectivo en caja",
        DestinoCobro.Bancos => "Bancos",
        DestinoCobro.TpvPorCobrar => "Deudores por terminal (TPV)",
        DestinoCobro.Clientes => "Clientes (venta a crédito)",
        DestinoCobro.PlataformaExterna => "Plataforma externa por cobrar",
        DestinoCobro.AnticiposClientes => "Anticipos de clientes aplicados",
        DestinoCobro.MonederoClientes => "Monedero y vales de clientes aplicados",
        DestinoCobro.PuntosDescuento => "Descuento por canje de puntos",
        DestinoCobro.PuntosPorRedimir => "Puntos de lealtad canjeados",
        _ => "Sin destino"
    };

    private static string Pct(decimal tasa)
    {
        decimal p = tasa * 100m;
        // A whole percentage prints without decimals and a fractional one keeps up to two. For
        // example, 0.16 gives "16%" and 0.085 gives "8.5%". The parsers read these same texts
        // back.
        return p == Math.Truncate(p)
            ? ((int)p).ToString(CultureInfo.InvariantCulture) + "%"
            : p.ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }
}
