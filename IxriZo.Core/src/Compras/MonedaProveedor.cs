using System.Globalization;

namespace IxriZo.Core.Compras;

/// <summary>La moneda de las compras a proveedor y el tipo de cambio
/// con el que se reciben.</summary>
/// <remarks>Del tipo de cambio depende el costo del producto en pesos y
/// su utilidad; un error ahí se vuelve pérdida del negocio.
/// <para>Las aplicaciones de anticipos y notas de crédito a un
/// comprobante van por <see cref="Aplicar"/>: la fluctuación entre la
/// compra y la aplicación es de la operación y debe verse.</para></remarks>
public static class MonedaProveedor
{
    /// <summary>La clave de la moneda nacional.</summary>
    public const string Pesos = "MXN";

    /// <summary>De dónde salió el tipo de cambio de la compra.</summary>
    public enum FuenteTipoCambio
    {
        /// <summary>Pesos: tipo de cambio 1.</summary>
        Pesos,
        /// <summary>El del XML del proveedor.</summary>
        Xml,
        /// <summary>El del catálogo Tipos de cambio (el del día).</summary>
        Catalogo,
        /// <summary>El capturado en la compra.</summary>
        Capturado
    }

    /// <summary>El valor de la fuente para guardarlo (XML, CATALOGO,
    /// CAPTURADO, PESOS).</summary>
    public static string Texto(FuenteTipoCambio f) => f switch
    {
        FuenteTipoCambio.Xml => "XML",
        FuenteTipoCambio.Catalogo => "CATALOGO",
        FuenteTipoCambio.Capturado => "CAPTURADO",
        _ => "PESOS"
    };

    /// <summary>La fuente en palabras para mostrarla.</summary>
    public static string FuenteLegible(FuenteTipoCambio f) => f switch
    {
        FuenteTipoCambio.Xml => "el del XML del proveedor",
        FuenteTipoCambio.Catalogo => "el del catálogo de Tipos de cambio",
        FuenteTipoCambio.Capturado => "el capturado en la compra",
        _ => "pesos"
    };

    /// <summary>La moneda mayúscula, o MXN si vacía.</summary>
    public static string Normalizar(string? moneda)
        => string.IsNullOrWhiteSpace(moneda) ? Pesos : moneda.Trim().ToUpperInvariant();

    /// <summary>True si la moneda es pesos.</summary>
    public static bool EsPesos(string? moneda) => Normalizar(moneda) == Pesos;

    /// <summary>Importe de la moneda a pesos (n×TC a centavos).</summary>
    public static decimal APesos(decimal importe, decimal tipoCambio)
        => Math.Round(importe * tipoCambio, 2, MidpointRounding.AwayFromZero);

    /// <summary>Importe en pesos a la moneda.</summary>
    public static decimal AMoneda(decimal pesos, decimal tipoCambio)
        => tipoCambio > 0 ? Math.Round(pesos / tipoCambio, 2, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>El tipo de cambio de una compra.</summary>
    /// <param name="moneda">La moneda del comprobante.</param>
    /// <param name="delXml">El del XML.</param>
    /// <param name="delCatalogo">El del día en el catálogo.</param>
    /// <param name="capturado">El de la pantalla.</param>
    public static TipoCambioCompra ResolverCompra(string? moneda, decimal? delXml, decimal? delCatalogo, decimal? capturado)
    {
        string m = Normalizar(moneda);
        // Pesos always resolve with a rate of 1, whatever rates were passed in.
        if (m == Pesos)
            return new TipoCambioCompra(Pesos, 1m, FuenteTipoCambio.Pesos, null);
        // A code that is not three letters gets a rate of 0 and a message, so it never resolves.
        if (m.Length != 3)
            return new TipoCambioCompra(m, 0, FuenteTipoCambio.Capturado,
                $"La moneda «{m}» no es una clave de tres letras.");
        // XXX passes the length check, so it has to be rejected on its own.
        if (m == "XXX")
            return new TipoCambioCompra(m, 0, FuenteTipoCambio.Capturado,
                "La moneda «XXX» (sin moneda) no admite una compra.");
        // The order is fixed: the XML rate first, then the catalog, then the captured one. A
        // non-positive value at any step moves on to the next.
        if (delXml is { } x && x > 0)
            return new TipoCambioCompra(m, x, FuenteTipoCambio.Xml, null);
        if (delCatalogo is { } c && c > 0)
            return new TipoCambioCompra(m, c, FuenteTipoCambio.Catalogo, null);
        if (capturado is { } cp && cp > 0)
            return new TipoCambioCompra(m, cp, FuenteTipoCambio.Capturado, null);
        return new TipoCambioCompra(m, 0, FuenteTipoCambio.Capturado,
            $"La compra es en {m} y no hay tipo de cambio: el XML no lo trae y el catálogo de "
            + "Tipos de cambio no tiene uno a esa fecha. Capture el tipo de cambio de la factura "
            + "(o registre el FIX en Cobranza → Tipos de cambio).");
    }

    /// <summary>El tipo de cambio que va en la pantalla y ahí mismo se
    /// guarda (con el que se calculan los precios a pesos y por el que
    /// lo que se guarda luego se lee igual).</summary>
    /// <param name="moneda">La moneda del comprobante.</param>
    /// <param name="enPantalla">El que está en «Tipo de cambio».</param>
    /// <param name="delCatalogo">El del día en el catálogo.</param>
    /// <remarks>En CAPTURADO solo si difiere del del catálogo: recibir
    /// un CFDI en dólares a un tipo de cambio distinto al del día no
    /// tiene por qué ser un error.</remarks>
    public static TipoCambioCompra ResolverPantalla(
        string? moneda, decimal? enPantalla, decimal? delCatalogo)
    {
        string m = Normalizar(moneda);
        // A zero or negative rate on screen counts as no rate at all.
        decimal? capturado = enPantalla is > 0 ? enPantalla : null;
        // A screen rate equal to the catalog's is recorded with the catalog as its source. Any
        // other positive value is recorded as captured, so an invoice at a rate different from the
        // day's is not treated as an error.
        TipoCambioCompra r = delCatalogo is { } c && capturado is { } cp && c == cp
            ? ResolverCompra(m, null, c, null)
            : ResolverCompra(m, null, null, capturado);
        // The invalid-code, XXX and peso results keep the messages from ResolverCompra. Only a
        // missing rate gets the screen's message.
        if (r.Resuelto || m == Pesos || m.Length != 3 || m == "XXX")
            return r;
        return r with
        {
            Falta = $"La compra es en {m} y falta su tipo de cambio: capture en «Tipo de cambio» el "
                + $"de la factura del proveedor (pesos por 1 {m})"
                + (delCatalogo is > 0 ? "." : ", o registre el FIX del día en Cobranza → Tipos de cambio.")
        };
    }

    /// <summary>El precio de un concepto a pesos (seis decimales, lo que
    /// queda guardado en MOVDET).</summary>
    public static decimal PrecioAPesos(decimal precio, decimal tipoCambio)
        => Math.Round(precio * tipoCambio, 6, MidpointRounding.AwayFromZero);

    /// <summary>El precio en pesos a la moneda.</summary>
    public static decimal PrecioAMoneda(decimal pesos, decimal tipoCambio)
        => tipoCambio > 0 ? Math.Round(pesos / tipoCambio, 6, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>La leyenda para la pantalla y el PDF: «1,000.00 USD a 17.4321 = $17,432.10».</summary>
    public static string Leyenda(string moneda, decimal importeMoneda, decimal tipoCambio, decimal pesos)
        => $"{importeMoneda.ToString("N2", CultureInfo.CurrentCulture)} {Normalizar(moneda)} a "
            + $"{tipoCambio.ToString("N4", CultureInfo.CurrentCulture)} = "
            + $"${pesos.ToString("N2", CultureInfo.CurrentCulture)}";

    /// <summary>Un comprobante convertido a pesos, con las partidas
    /// cuadradas para su inventario y su gasto.</summary>
    /// <param name="Conceptos">Los conceptos convertidos.</param>
    /// <param name="Encabezado">Los totales convertidos.</param>
    /// <param name="TotalMoneda">El total en la moneda (para saber 1:1).</param>
    /// <remarks>Convertir partida por partida redondeando al centavo
    /// puede dejar uno o dos centavos de diferencia con la conversión del
    /// total: por eso el total conserva la diferencia que el XML trae en
    /// la moneda, sin tocar lo que cada línea lleva de IVA.</remarks>
    public sealed record ComprobanteEnPesos(
        IReadOnlyList<ConceptoImportes> Conceptos,
        ComprobanteImportes Encabezado,
        decimal TotalMoneda);

    /// <summary>Un importe en una moneda distinta de pesos, con su tipo
    /// de cambio.</summary>
    /// <param name="Moneda">La moneda.</param>
    /// <param name="TipoCambio">Pesos por una unidad.</param>
    /// <param name="Importe">El importe en la moneda.</param>
    public sealed record EnMoneda(string Moneda, decimal TipoCambio, decimal Importe)
    {
        /// <summary>El importe en su moneda; null si es en pesos o no hay importe.</summary>
        public static EnMoneda? De(string? moneda, decimal tipoCambio, decimal? importe)
            => !EsPesos(moneda) && importe is { } i ? new EnMoneda(Normalizar(moneda), tipoCambio, i) : null;
    }

    /// <summary>El tipo de cambio de una compra: la moneda del comprobante,
    /// su tipo de cambio y de dónde salió.</summary>
    /// <param name="Moneda">MXN o la moneda del comprobante.</param>
    /// <param name="TipoCambio">Pesos por una unidad; 1 en pesos.</param>
    /// <param name="Fuente">El origen del tipo de cambio.</param>
    /// <param name="Falta">El mensaje si la compra no puede guardarse
    /// sin un tipo de cambio; null si ya quedó listo.</param>
    public sealed record TipoCambioCompra(
        string Moneda, decimal TipoCambio, FuenteTipoCambio Fuente, string? Falta)
    {
        /// <summary>True si ya se sabe con qué tipo de cambio guardar.</summary>
        public bool Resuelto => Falta == null;
    }

    /// <summary>Los importes en moneda de un concepto del XML, antes de
    /// pasarlo a pesos. Los de pesos no llevan estos campos.</summary>
    /// <param name="ValorUnitario">El precio como viene en el XML.</param>
    /// <param name="Importe">El importe del concepto.</param>
    /// <param name="Descuento">El descuento del concepto.</param>
    /// <param name="Iva">Lo que el concepto traslada de IVA (la suma de su TraslIVA).</param>
    /// <param name="Ieps">Lo que el concepto traslada de IEPS (la suma de su TraslIEPS).</param>
    /// <param name="Retencion">Lo que el concepto retiene de IVA e ISR (la suma de sus RetencionesCFDI).</param>
    /// <param name="IepsCuota">La cuota del IEPS por unidad como viene en
    /// el XML. Solo las trae un concepto con TasaOCuota;
    /// 0 donde el impuesto no lleva cuota (que es donde es por valor).</param>
    public sealed record ConceptoImportes(
        decimal ValorUnitario, decimal Importe, decimal Descuento,
        decimal Iva, decimal Ieps, decimal Retencion, decimal IepsCuota = 0m);


    /// <summary>El encabezado de un comprobante en moneda, como viene en el XML.</summary>
    /// <param name="SubTotal">Subtotal en la moneda.</param>
    /// <param name="Trasladados">Traslados del comprobante en la moneda.</param>
    /// <param name="Retenidos">Retenciones del comprobante en la moneda.</param>
    /// <param name="Total">Total en la moneda.</param>
    public sealed record ComprobanteImportes(
        decimal SubTotal, decimal Trasladados, decimal Retenidos, decimal Total);

    /// <summary>Convierte el comprobante y sus conceptos a pesos.</summary>
    /// <remarks>Cada concepto: importe y descuento a pesos; IVA, IEPS y
    /// retención por separado, que es lo que va en sus renglones de
    /// MOVDET (IMPTO1..4) y GASTODET (TASAIVA/TASAIEPS/TASARET y los
    /// importes _I). Los totales del encabezado se rearman desde las
    /// partidas para que el inventario cierre.</remarks>
    public static ComprobanteEnPesos ConvertirComprobante(
        ComprobanteImportes encabezado, IReadOnlyList<ConceptoImportes> conceptos,
        decimal tipoCambio)
    {
        // el precio unitario y la cuota del IEPS con seis decimales, como los precios
        decimal V6(decimal v) => Math.Round(v * tipoCambio, 6, MidpointRounding.AwayFromZero);
        List<ConceptoImportes> a = new(conceptos.Count);
        decimal subTotal = 0, descuento = 0, impuesto = 0, retencion = 0, es = 0, er = 0;
        foreach (ConceptoImportes c in conceptos)
        {
            // Prices and the IEPS quota keep six decimals, like the stored prices. The amounts and
            // taxes are rounded to cents each.
            ConceptoImportes p = new(V6(c.ValorUnitario), APesos(c.Importe, tipoCambio), APesos(c.Descuento, tipoCambio),
                APesos(c.Iva, tipoCambio), APesos(c.Ieps, tipoCambio), APesos(c.Retencion, tipoCambio), V6(c.IepsCuota));
            a.Add(p);
            subTotal += p.Importe;
            descuento += p.Descuento;
            impuesto += p.Iva + p.Ieps;
            retencion += p.Retencion;
            // These sums stay in the currency so they can be checked against the header, which is
            // also in the currency. Comparing in pesos would mix rounding from each line.
            es += c.Iva + c.Ieps;   // las suyas en la moneda, para compararlas con el encabezado
            er += c.Retencion;
        }

        // An empty list of concepts leaves every sum at zero. The totals then fall back to the
        // header converted to pesos, plus the difference term.
        decimal dm = 0;
        foreach (ConceptoImportes c in conceptos)
            dm += c.Descuento;
        // Si la suma de las partidas en la moneda cuadra con el encabezado
        // (±0.005), se toma la suma por partida en pesos; si no, el del
        // encabezado convertido a pesos.
        decimal trasladados = Math.Abs(es - encabezado.Trasladados) <= 0.005m ? impuesto : APesos(encabezado.Trasladados, tipoCambio);
        decimal retenidos = Math.Abs(er - encabezado.Retenidos) <= 0.005m ? retencion : APesos(encabezado.Retenidos, tipoCambio);
        // La diferencia en la moneda entre el total del XML y el que dan su
        // subtotal, descuentos e impuestos se conserva y pasa a pesos, para
        // que el total siga siendo el que lleva el XML.
        decimal dt = encabezado.Total - (encabezado.SubTotal - dm + encabezado.Trasladados - encabezado.Retenidos);
        // The total is rebuilt from the peso lines plus the XML's own unexplained difference
        // converted to pesos. For example, an XML total of 1,160.01 against 1,000 + 160 − 0 leaves
        // 0.01; at a rate of 17 that adds 0.17 pesos.
        decimal total = subTotal - descuento + trasladados - retenidos + APesos(dt, tipoCambio);
        // The currency total is kept so the caller can compare it with the peso total.
        return new ComprobanteEnPesos(a, new ComprobanteImportes(subTotal, trasladados, retenidos, total), encabezado.Total);
    }

    /// <summary>Un comprobante en su moneda: lo que se guarda de él.</summary>
    /// <param name="Moneda">Su moneda.</param>
    /// <param name="TipoCambio">El del paso del comprobante a pesos.</param>
    /// <param name="SaldoMoneda">El saldo en la moneda.</param>
    /// <param name="SaldoPesos">El saldo en pesos a sus importes históricos.</param>
    public sealed record Documento(
        string Moneda, decimal TipoCambio, decimal SaldoMoneda, decimal SaldoPesos);

    /// <summary>Qué se aplica de un pago a un comprobante en otra
    /// moneda y qué fluctuó entre su compra y la aplicación.</summary>
    public sealed record Aplicacion(
        decimal ImporteMoneda,
        decimal PesosHistoricos,
        decimal PesosPagados,
        decimal Fluctuacion,
        string? Motivo)
    {
        /// <summary>True si cabe aplicarla al comprobante.</summary>
        public bool Procede => Motivo == null;

        /// <summary>Una aplicación que no procede.</summary>
        public static Aplicacion Rechazo(string motivo) => new(0, 0, 0, 0, motivo);
    }

    /// <summary>El importe de un pago en la moneda de la factura: el que
    /// se sabe, o sus pesos al tipo de cambio histórico.</summary>
    public static decimal ImporteEnMoneda(decimal montoPesos, decimal? importeMoneda, decimal tipoCambioHistorico)
        => importeMoneda ?? AMoneda(montoPesos, tipoCambioHistorico <= 0 ? 1m : tipoCambioHistorico);

    /// <summary>La revaluación de un comprobante al tipo de cambio de una
    /// fecha de corte: su saldo en la moneda traído al tipo de cambio del
    /// corte menos sus pesos a sus importes históricos.</summary>
    public static decimal Revaluacion(decimal saldoMoneda, decimal saldoPesos, decimal tipoCambioCierre)
        => saldoMoneda == 0 || tipoCambioCierre <= 0 ? 0 : APesos(saldoMoneda, tipoCambioCierre) - saldoPesos;

    /// <summary>El IVA histórico llevado al tipo de cambio del pago; el
    /// mismo si falta alguno de los tipos de cambio o son iguales.</summary>
    public static decimal IvaAlTipoCambioDelPago(decimal ivaHistorico, decimal tipoCambioHistorico, decimal tipoCambioPago)
        => tipoCambioHistorico <= 0 || tipoCambioPago <= 0 || tipoCambioHistorico == tipoCambioPago
            ? ivaHistorico
            : Math.Round(ivaHistorico * tipoCambioPago / tipoCambioHistorico, 2, MidpointRounding.AwayFromZero);

    /// <summary>Qué se aplica de un pago a un comprobante. En pesos
    /// compara contra los pesos del saldo (cabe si cabe el mismo monto);
    /// en la moneda del comprobante contra su saldo en esa moneda. Lo
    /// aplicado se trae al tipo de cambio de la compra y la diferencia,
    /// en pesos, es la fluctuación.</summary>
    /// <param name="doc">El comprobante, con su saldo en la moneda y en
    /// pesos a sus importes históricos.</param>
    /// <param name="monedaPago">La moneda del pago: MXN o la del comprobante.</param>
    /// <param name="tipoCambioPago">El tipo de cambio con el que se paga.</param>
    /// <param name="importePago">El importe a aplicar en esa moneda.</param>
    public static Aplicacion Aplicar(Documento doc, string monedaPago, decimal tipoCambioPago, decimal importePago)
    {
        // Zero or negative amounts are rejected before anything else, so nothing below ever sees
        // them.
        if (importePago <= 0)
            return Aplicacion.Rechazo("El importe aplicado debe ser mayor a cero.");
        string m = Normalizar(doc.Moneda), p = Normalizar(monedaPago);
        // An invoice in pesos never has a fluctuation: all three peso figures are the same
        // captured amount.
        if (m == Pesos)
        {
            // factura en pesos: se paga en pesos o en su moneda convertida
            decimal tcP = p == Pesos ? 1m : tipoCambioPago;
            if (tcP <= 0)
                return Aplicacion.Rechazo($"Falta el tipo de cambio del pago en {p}.");
            decimal pesosCap = p == Pesos ? Math.Round(importePago, 2) : APesos(importePago, tcP);
            // The half-cent margin lets a payment equal to the balance pass despite rounding.
            if (pesosCap > doc.SaldoPesos + 0.005m)
                return Aplicacion.Rechazo($"Se aplicarían {pesosCap:N2} pesos y la factura debe {doc.SaldoPesos:N2}.");
            return new Aplicacion(pesosCap, pesosCap, pesosCap, 0m, null);
        }
        // This check comes before the currency check, so a foreign invoice without a rate is
        // rejected whatever the payment is in.
        if (doc.TipoCambio <= 0)
            return Aplicacion.Rechazo($"La factura en {m} no tiene tipo de cambio.");
        // Only pesos or the invoice's own currency are accepted as the payment currency.
        if (p != Pesos && p != m)
            return Aplicacion.Rechazo($"La factura es en {m} y el pago en {p}: se paga en {m} o en pesos.");
        // The payment rate is needed in both cases: to value a payment in the currency, or to
        // convert a peso payment to it.
        if (tipoCambioPago <= 0)
            return Aplicacion.Rechazo($"Falta el tipo de cambio de {m} del día del pago.");
        // When the payment is in the invoice's currency, its amount is taken as is. When it is in
        // pesos, it is divided by the payment rate to find how much of the currency it covers.
        decimal moneda = p == m ? Math.Round(importePago, 2) : AMoneda(importePago, tipoCambioPago);
        // The peso value of the payment at the payment rate. When the payment is already in pesos,
        // this is just the amount rounded to cents.
        decimal historico = p == m ? APesos(importePago, tipoCambioPago) : Math.Round(importePago, 2);
        // The half-cent tolerance absorbs rounding from converting a peso payment to the currency,
        // so that paying exactly the balance is not rejected.
        if (moneda > doc.SaldoMoneda + 0.005m)
            return Aplicacion.Rechazo($"Se aplicarían {moneda:N2} {m} y la factura debe {doc.SaldoMoneda:N2} {m}.");
        // Si el pago salda el comprobante, se toman sus pesos históricos
        // completos y su saldo en la moneda queda en cero; si no, lo aplicado
        // al tipo de cambio de la compra, sin pasar del saldo en pesos.
        bool cierre = moneda >= doc.SaldoMoneda - 0.005m;
        // On a partial payment, the amount at the purchase rate is capped at the peso balance, so
        // the pesos applied never exceed what is owed.
        decimal pagadoPesos = cierre ? doc.SaldoPesos : Math.Min(doc.SaldoPesos, APesos(moneda, doc.TipoCambio));
        if (cierre)
            moneda = doc.SaldoMoneda;   // si no, el centavo del redondeo quedaría de saldo
        // The fluctuation is the payment's pesos at the payment rate minus the same amount at the
        // purchase rate. For example, with a balance of 100 USD bought at 17.00 (1,700.00 pesos)
        // and 40 USD paid at 18.00, the code gives moneda 40.00, historico 720.00, pagadoPesos
        // 680.00 and a fluctuation of 40.00. A positive value means the payment cost more pesos
        // than the purchase recorded.
        return new Aplicacion(moneda, pagadoPesos, historico, historico - pagadoPesos, null);
    }
}
