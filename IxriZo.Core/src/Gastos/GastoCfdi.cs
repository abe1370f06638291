using System.Globalization;

namespace IxriZo.Core.Gastos;

/// <summary>De la factura (CFDI .xml) al gasto: los importes vienen de la factura y no se capturan. Esta clase los calcula del XML y
/// compara con ellos los importes que manda el cliente.</summary>
public static class GastoCfdi
{
    /// <summary>Calcula los importes de un gasto a partir de los datos de su CFDI.
    /// <para>
    /// El importe es el SubTotal menos el Descuento más los impuestos trasladados (IVA, IEPS y locales); el total, ese importe menos los retenidos
    /// (IVA, ISR y locales), y debe cuadrar con el <c>Total</c> del XML con tolerancia de un centavo.
    /// </para>
    /// <para>El IEPS trasladado queda dentro del importe del gasto: para quien no revende es costo, no impuesto acreditable. El IEPS retenido no se maneja.</para>
    /// <para>Se rechazan los comprobantes que no son de ingreso, los importes negativos, las facturas sin importe y las que retienen más de lo que pueden.</para>
    /// <para>La factura en moneda extranjera se lleva a pesos al tipo de cambio de su CFDI —<c>cfdi:Comprobante@TipoCambio</c>—. Si el XML no trae el
    /// tipo de cambio, se usa el del catálogo de tipos de cambio para la fecha de la factura, que el llamador pasa como <paramref name="tipoCambioCatalogo"/>;
    /// sin lo uno ni lo otro el gasto se rechaza.</para></summary>
    public static ImportesGasto Calcular(ComprobanteGasto c, decimal? tipoCambioCatalogo = null)
    {
        if (c is null) throw new ArgumentNullException(nameof(c));

        // Every refusal carries zero amounts and no notice, so callers must check Procede before
        // using any amount.
        ImportesGasto No(string motivo) => new(false, motivo, 0, 0, 0, 0, "", false);

        // El gasto solo se hace de una factura (ingreso, «I»): una nota de crédito, un complemento de pago, una nómina o un traslado no son un gasto.
        var tipo = (c.TipoComprobante ?? "").Trim().ToUpperInvariant();
        // The type is trimmed and upper-cased first, so " i " is accepted and a null type is
        // refused with an empty type in the message.
        if (tipo != "I")
            return No(tipo switch
            {
                "E" => "El XML es una nota de crédito (egreso) del proveedor, no la factura de un gasto. Regístrela en «Notas de crédito del proveedor».",
                "P" => "El XML es un complemento de pago: ampara el pago de otra factura, no un gasto. Cargue el XML de la factura.",
                "N" => "El XML es un recibo de nómina, no la factura de un gasto.",
                "T" => "El XML es un comprobante de traslado (no ampara un cobro), no la factura de un gasto.",
                _ => $"El XML no es una factura de ingreso (tipo de comprobante «{tipo}»): no se puede registrar como gasto."
            });

        // En moneda extranjera se usa el tipo de cambio del XML y, si no lo trae, el del catálogo para la fecha de la factura.
        decimal? tipoCambio = null;
        string fuenteTipoCambio = "";
        var moneda = (c.Moneda ?? "").Trim().ToUpperInvariant();
        // An empty currency and "XXX" are treated like pesos, so no rate is needed and the amounts
        // stay as the XML gives them.
        if (moneda.Length > 0 && moneda != "MXN" && moneda != "XXX")
        {
            // Only a positive rate counts: a missing or zero TipoCambio falls through to the
            // catalog rate, and with neither the invoice is refused rather than priced at zero.
            if (c.TipoCambio is > 0m) { tipoCambio = c.TipoCambio.Value; fuenteTipoCambio = "el del XML"; }
            else if (tipoCambioCatalogo is > 0m) { tipoCambio = tipoCambioCatalogo.Value; fuenteTipoCambio = "el del catálogo de tipos de cambio"; }
            else return No($"La factura está en {moneda}, su XML no trae el tipo de cambio y el catálogo de tipos de cambio no tiene " +
                           $"uno de {moneda} para su fecha. Capture el tipo de cambio en Catálogos → Tipos de cambio y vuelva a cargar " +
                           "el XML, o registre el gasto en pesos a mano.");
        }

        // El IEPS retenido el gasto no lo maneja: no hay cuenta donde registrarlo.
        if (c.IepsRetenido > 0)
            return No("La factura trae IEPS retenido por " + c.IepsRetenido.ToString("C2", CultureInfo.GetCultureInfo("es-MX")) +
                      ", que el gasto no maneja. Registre este gasto con su contador.");

        // Un XML con importes en negativo no es la factura de un gasto.
        if (c.SubTotal < 0 || c.Descuento < 0 || c.IvaTrasladado < 0 || c.IepsTrasladado < 0 || c.IvaRetenido < 0 || c.IsrRetenido < 0 || c.LocalesTrasladados < 0 || c.LocalesRetenidos < 0)
            return No("La factura trae importes negativos: no es la factura de un gasto.");

        // El importe: subtotal menos descuento más los impuestos trasladados (federales y locales); el total, ese importe menos las retenciones.
        var importe = c.SubTotal - c.Descuento + c.IvaTrasladado + c.IepsTrasladado + c.LocalesTrasladados;
        // Worked example: subtotal 1000, discount 0, VAT 160, VAT withheld 106.67, ISR withheld
        // 100 gives importe 1160 and total 953.33, which must match the XML Total.
        var total = importe - c.IvaRetenido - c.IsrRetenido - c.LocalesRetenidos;

        // Con el Total fuera de la regla el XML trae un impuesto que el gasto no maneja.
        // Con tolerancia de un centavo, para el redondeo.
        if (Math.Abs(total - c.Total) > 0.01m)
            return No($"El total de la factura ({c.Total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}) no cuadra con su subtotal, descuento e impuestos " +
                      $"({total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}): puede traer un impuesto que el gasto no maneja. Revise el XML o registre " +
                      "el gasto a mano.");

        // Un gasto sin costo no es gasto.
        if (importe <= 0)
            return No("La factura no tiene importe.");

        // Con más IVA retenido que trasladado el gasto no se puede representar.
        if (c.IvaRetenido > c.IvaTrasladado)
            return No("La factura retiene más IVA del que traslada: el gasto no lo puede representar. Registre este gasto con su contador.");

        // The right side is the importe without transferred taxes, that is subtotal minus
        // discount; withholdings above that base would leave a negative net cost.
        if (c.IsrRetenido + c.LocalesRetenidos > importe - c.IvaTrasladado - c.IepsTrasladado - c.LocalesTrasladados)
            return No("La factura retiene más ISR e impuestos locales que su importe sin impuestos: el gasto no lo puede representar. Registre este gasto con su contador.");

        // Notices are joined with single spaces through Unir, so their order here is the order
        // shown to the user.
        var avisos = c.IepsTrasladado > 0
            ? $"El IEPS de la factura ({c.IepsTrasladado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}) queda dentro del importe del gasto: para quien no lo revende es costo, no impuesto acreditable."
            : "";
        if (c.IsrRetenido > 0)
            avisos = Unir(avisos, "La factura retiene ISR por " + c.IsrRetenido.ToString("C2", CultureInfo.GetCultureInfo("es-MX")) +
                                  ": el gasto lo registra si se paga en el momento (no a crédito); la cuenta del ISR la decide el tipo de operación de la categoría (honorarios, renta u otros pagos).");
        // Los impuestos locales que la tesorería retiene no se le pagan al proveedor: el gasto los registra solo si se enteran en el momento.
        if (c.LocalesRetenidos > 0)
            avisos = Unir(avisos, "La factura retiene impuestos locales por " + c.LocalesRetenidos.ToString("C2", CultureInfo.GetCultureInfo("es-MX")) +
                                  ": no se le pagan al proveedor, se enteran a la tesorería local; el gasto los registra si se paga en el momento.");
        // Los impuestos locales trasladados quedan dentro del importe: no son IVA y no se acreditan.
        if (c.LocalesTrasladados > 0)
            avisos = Unir(avisos, "Los impuestos locales trasladados de la factura (" + c.LocalesTrasladados.ToString("N2", CultureInfo.GetCultureInfo("es-MX")) + ") quedan dentro del importe del gasto: no son IVA y no se acreditan, son costo.");
        else if (c.ImpuestosLocales && c.LocalesRetenidos == 0)
            avisos = Unir(avisos, "La factura trae el complemento de impuestos locales sin importes: el gasto se llenó sin ellos.");

        // Only PPD suggests credit; any other or missing method leaves SugiereCredito false, and
        // this is only a hint reported back.
        var credito = string.Equals((c.MetodoPago ?? "").Trim(), "PPD", StringComparison.OrdinalIgnoreCase);

        // En moneda extranjera todos los importes se llevan a pesos al tipo de cambio, redondeados al centavo.
        if (tipoCambio is not decimal tc)
            return new(true, "", importe, c.IvaTrasladado, c.IvaRetenido, c.Total, avisos, credito, c.IsrRetenido, "MXN", null, "", c.LocalesRetenidos);
        // Each amount is rounded separately, so Pagado is built from the rounded parts and can
        // differ by a cent from converting c.Total directly; the one-cent Tolerancia absorbs this
        // when amounts are compared.
        var totalMxn = R(importe * tc);
        var ivaMxn = R(c.IvaTrasladado * tc);
        var ivaRetMxn = R(c.IvaRetenido * tc);
        var isrRetMxn = R(c.IsrRetenido * tc);
        var localRetMxn = R(c.LocalesRetenidos * tc);
        // The currency notice is placed before the other notices, so it is always the first thing
        // read.
        avisos = Unir($"La factura está en {moneda}: se llevó a pesos al tipo de cambio de {tc.ToString("N4", CultureInfo.GetCultureInfo("es-MX"))} ({fuenteTipoCambio}). " +
                      $"Importe {importe.ToString("N2", CultureInfo.GetCultureInfo("es-MX"))} {moneda} = {totalMxn.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}.", avisos);
        // In foreign currency Pagado is recomputed from the peso amounts instead of using c.Total,
        // which is in the invoice currency.
        return new(true, "", totalMxn, ivaMxn, ivaRetMxn, totalMxn - ivaRetMxn - isrRetMxn - localRetMxn, avisos, credito, isrRetMxn, moneda, tc, fuenteTipoCambio, localRetMxn);
    }

    /// <summary>
    /// AwayFromZero rounds 12.345 to 12.35, where the default banker's rounding would give 12.34.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Los importes que el cliente mandó no son los de la factura: se rechazan y se le dice que con el XML los toma de ahí.</summary>
    public static bool ImportesCoinciden(decimal total, decimal retenciones, bool credito, ImportesGasto esperado, out string motivo)
    {
        var cultura = CultureInfo.GetCultureInfo("es-MX");
        motivo = "";
        // A null or refused expected result always fails the check, whatever amounts the client
        // sent.
        if (esperado is null || !esperado.Procede)
            motivo = "La factura no se puede usar para llenar el gasto" + (esperado is null ? "." : ": " + esperado.Motivo);
        else if (Math.Abs(total - esperado.Total) > Tolerancia)
            motivo = $"El importe del gasto ({total.ToString("C2", cultura)}) no es el de su factura ({esperado.Total.ToString("C2", cultura)}). " +
                     "Con el XML, el gasto lleva los importes de la factura: vuelva a cargar el XML o quítelo y capture a mano.";
        else if (Math.Abs(total - retenciones - esperado.Pagado) > Tolerancia)
            motivo = $"Con las retenciones capturadas se pagaría {(total - retenciones).ToString("C2", cultura)} y la factura dice {esperado.Pagado.ToString("C2", cultura)}: " +
                     "las retenciones no son las del XML. Vuelva a cargar el XML.";
        // An empty motivo means every check passed; the credito argument takes no part in either
        // comparison.
        return motivo.Length == 0;
    }

    private static string Unir(string a, string b) => a.Length == 0 ? b : a + " " + b;

    /// <summary>Verifica los importes del cliente contra los del XML: el total del gasto debe ser el subtotal menos el descuento más los
    /// impuestos trasladados, y el total menos las retenciones, el Total del XML.</summary>
    public static bool ImportesCoinciden(decimal total, decimal retenciones, bool credito,
        decimal subTotalXml, decimal descuentoXml, decimal trasladadosXml, decimal totalXml, out string motivo)
    {
        var cultura = CultureInfo.GetCultureInfo("es-MX");

        // El total del gasto según el XML: su subtotal menos su descuento más los impuestos trasladados.
        var totalXmlCalc = subTotalXml - descuentoXml + trasladadosXml;

        motivo = "";
        // The total is checked before the withholdings, so when both are wrong only the total
        // mismatch is reported.
        if (Math.Abs(total - totalXmlCalc) > Tolerancia)
            motivo = $"El importe del gasto ({total.ToString("C2", cultura)}) no es el de su factura ({totalXmlCalc.ToString("C2", cultura)}). Con el " +
                     "XML, el gasto lleva los importes de la factura: vuelva a cargar el XML o quítelo y capture a mano.";
        else if (Math.Abs(total - retenciones - totalXml) > Tolerancia)
            motivo = $"Con las retenciones capturadas se pagaría {(total - retenciones).ToString("C2", cultura)} y la factura dice {totalXml.ToString("C2", cultura)}: " +
                     "las retenciones no son las del XML. Vuelva a cargar el XML.";
        return motivo.Length == 0;
    }

    /// <summary>
    /// One cent either way is accepted, matching the rounding tolerance applied to the XML Total in
    /// Calcular.
    /// </summary>
    public const decimal Tolerancia = 0.01m;
}
