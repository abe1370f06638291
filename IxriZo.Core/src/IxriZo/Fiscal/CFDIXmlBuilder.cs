/*
 * Builds CFDI 4.0 XML strings of two kinds: a payment receipt of type P carrying the Pagos 2.0
 * complement, and a regular invoice whose type comes from the input and defaults to "I". The
 * invoice path does three things in order. It checks the payment method and form, runs the tax
 * engine once over every concept, and then serializes each concept's taxes through
 * ImpuestosConceptoXml and the receipt-level summary through ImpuestosComprobanteXml. The payment
 * path builds one pago20:Pago per payment in ConstruirNodoPago, which also fills dictionaries
 * shared with its caller. Every payment node must therefore be built before the Totales element is
 * written from those dictionaries. Both paths take the issuer from the EmisorCfdi given at
 * construction and return unindented XML that declares utf-8.
 */
namespace IxriZo.Fiscal;

using System.Globalization;
using System.Xml.Linq;
using IxriZo.Core.Fiscal;

/// <summary>
/// Holds no state beyond the issuer configuration, so one instance can build any number of
/// documents one after another.
/// </summary>
public sealed class CFDIXmlBuilder
{
    /// <summary>
    /// Issuer data written as cfdi:Emisor by both builders; it is not null-checked, so a null here
    /// only fails when a document is built.
    /// </summary>
    private readonly EmisorCfdi _config;

    public CFDIXmlBuilder(EmisorCfdi emisor)
    {
        _config = emisor;
    }

    /// <summary>
    /// Genera el CFDI de Recepción de Pagos 4.0 (tipo P). El comprobante se emite en XXX con subtotal y
    /// total 0, y todo el dinero va en el complemento pago20. Soporta varios pagos (cada uno con sus
    /// propias facturas relacionadas) con sus traslados y retenciones por documento. El total de pagos
    /// se expresa en pesos usando el tipo de cambio de cada pago.
    /// </summary>
    public string GenerarXmlComplementoPago(
        ComplementoPagoFiscalData p,
        string noCert,
        string certB64)
    {
        // Postal code and tax regime for the receptor are resolved once, before any node is built,
        // and written unchanged into cfdi:Receptor.
        string cpReceptor = ReceptorComplementoPago.CodigoPostalParaXml(p.ReceptorRFC, p.ReceptorCP, p.LugarExpedicion);
        string regimenReceptor = ReceptorComplementoPago.RegimenParaXml(p.ReceptorRFC, p.ReceptorRegimen);

        const string cfdiNs = "http://www.sat.gob.mx/cfd/4";
        const string pagoNs = "http://www.sat.gob.mx/Pagos20";
        const string xsiNs = "http://www.w3.org/2001/XMLSchema-instance";
        // The pago20 prefix is declared on the root Comprobante, so every pago20 element nested
        // inside serializes with that prefix and no repeated namespace declarations.
        XNamespace cfdi = cfdiNs;
        XNamespace pago20 = pagoNs;
        XNamespace xsi = xsiNs;

        // Legacy single-document input: when the list is empty or null, one related document is
        // built from the flat fields of p. Only the fields listed here are copied, so anything
        // else on the document keeps its default.
        var docs = (p.DocumentosRelacionados == null || p.DocumentosRelacionados.Count == 0)
            ? new List<ComplementoPagoDocumentoRelacionado>
            {
                new ComplementoPagoDocumentoRelacionado
                {
                    IdFactura = p.IdFactura,
                    UuidFacturaRelacionada = p.UuidFacturaRelacionada,
                    MonedaDR = p.MonedaDR,
                    ImpSaldoAnt = p.ImpSaldoAnt,
                    ImpPagado = p.ImpPagado,
                    ImpSaldoInsoluto = p.ImpSaldoInsoluto,
                    NumParcialidad = p.NumParcialidad,
                }
            }
            : p.DocumentosRelacionados;

        // With no explicit payment list, one payment is built around the docs above. With a list,
        // null entries are dropped and the rest are sorted by Orden, then by FechaPago, which
        // fixes the order of pago20:Pago nodes in the output.
        var pagos = (p.Pagos == null || p.Pagos.Count == 0)
            ? new List<PagoComplementoPago>
            {
                new PagoComplementoPago
                {
                    Orden = 1,
                    FechaPago = p.FechaPago,
                    FormaPagoP = p.FormaPagoP,
                    MonedaP = p.MonedaP,
                    TipoCambioP = p.TipoCambioP,
                    Monto = p.Monto,
                    DocumentosRelacionados = docs,
                    NumOperacion = p.NumOperacion,
                    RfcEmisorCtaOrd = p.RfcEmisorCtaOrd,
                    NomBancoOrdExt = p.NomBancoOrdExt,
                    CtaOrdenante = p.CtaOrdenante,
                    RfcEmisorCtaBen = p.RfcEmisorCtaBen,
                    CtaBeneficiario = p.CtaBeneficiario,
                }
            }
            : p.Pagos.Where(x => x != null).OrderBy(x => x.Orden).ThenBy(x => x.FechaPago).ToList();

        // Receipt-wide accumulators in pesos, shared with ConstruirNodoPago through its
        // parameters. Transfers are keyed by tax, factor type and rate, while withholdings are
        // keyed by tax code only.
        var trasBaseTotal = new Dictionary<(string impuesto, string tipoFactor, decimal tasa), decimal>();
        var trasImpTotal = new Dictionary<(string impuesto, string tipoFactor, decimal tasa), decimal>();
        var retImpTotal = new Dictionary<string, decimal>();

        // Sum of all payment amounts converted to pesos, which becomes MontoTotalPagos.
        decimal totalGeneral = 0m;

        var xPagos = new List<XElement>();
        foreach (var pg in pagos)
        {
            // A null node means the payment had no related document with a UUID; it is skipped and
            // adds nothing to the totals.
            var xPago = ConstruirNodoPago(pago20, pg, trasBaseTotal, trasImpTotal, retImpTotal, out var montoDelPago);
            if (xPago == null)
                continue;
            xPagos.Add(xPago);
            // Same currency and rate rule as ConstruirNodoPago uses: MXN or blank gives 1,
            // otherwise TipoCambioP, or 1 if it is not positive. For a USD payment of 100 at 17.5,
            // 1750 is added to totalGeneral.
            var monedaEvaluada = string.IsNullOrWhiteSpace(pg.MonedaP) ? "MXN" : pg.MonedaP;
            var tcEvaluado = string.Equals(monedaEvaluada, "MXN", StringComparison.OrdinalIgnoreCase)
                ? 1m
                : pg.TipoCambioP > 0m ? pg.TipoCambioP : 1m;
            totalGeneral += montoDelPago * tcEvaluado;
        }
        // Throws only when every payment was skipped, so a receipt without a single payment node
        // is never produced.
        if (xPagos.Count == 0)
            throw new InvalidOperationException("El complemento de pago no tiene ninguna factura timbrada a la cual aplicarse.");

        var totales = new XElement(pago20 + "Totales");
        // Withholding totals are keyed by tax code; "002", "001" and "003" feed the IVA, ISR and
        // IEPS attributes respectively, and only positive sums are written.
        if (retImpTotal.TryGetValue("002", out var ivaRet) && ivaRet > 0)
            totales.Add(new XAttribute("TotalRetencionesIVA", ToSatDecimal(ivaRet, 2)));
        if (retImpTotal.TryGetValue("001", out var isrRet) && isrRet > 0)
            totales.Add(new XAttribute("TotalRetencionesISR", ToSatDecimal(isrRet, 2)));
        if (retImpTotal.TryGetValue("003", out var iepsRet) && iepsRet > 0)
            totales.Add(new XAttribute("TotalRetencionesIEPS", ToSatDecimal(iepsRet, 2)));

        // Only transfers of tax "002" reach the Totales attributes, and the other tax codes are
        // left out of them.
        foreach (var kv in trasBaseTotal.Where(k => k.Key.impuesto == "002"))
        {
            var key = kv.Key;
            var baseTotal = kv.Value;
            var impTotal = trasImpTotal.GetValueOrDefault(key);
            // Exempt entries are checked first, so their rate plays no part; only the base is
            // written.
            if (string.Equals(key.tipoFactor, "Exento", StringComparison.OrdinalIgnoreCase))
            {
                totales.Add(new XAttribute("TotalTrasladosBaseIVAExento", ToSatDecimal(baseTotal, 2)));
                continue;
            }
            // Keys were rounded to 6 decimals when stored, and decimal equality ignores scale, so
            // 0.160000 matches 0.16 here. IVA rates other than 0.16, 0.08 and 0 produce no Totales
            // attribute.
            if (key.tasa == 0.16m)
            {
                totales.Add(new XAttribute("TotalTrasladosBaseIVA16", ToSatDecimal(baseTotal, 2)));
                totales.Add(new XAttribute("TotalTrasladosImpuestoIVA16", ToSatDecimal(impTotal, 2)));
            }
            else if (key.tasa == 0.08m)
            {
                totales.Add(new XAttribute("TotalTrasladosBaseIVA8", ToSatDecimal(baseTotal, 2)));
                totales.Add(new XAttribute("TotalTrasladosImpuestoIVA8", ToSatDecimal(impTotal, 2)));
            }
            else if (key.tasa == 0m)
            {
                totales.Add(new XAttribute("TotalTrasladosBaseIVA0", ToSatDecimal(baseTotal, 2)));
                totales.Add(new XAttribute("TotalTrasladosImpuestoIVA0", ToSatDecimal(impTotal, 2)));
            }
        }
        // Always written, even when it is 0.00.
        totales.Add(new XAttribute("MontoTotalPagos", ToSatDecimal(totalGeneral, 2)));

        // Totales is added before the payment nodes, so it comes first inside pago20:Pagos.
        var xPagosComplemento = new XElement(pago20 + "Pagos",
            new XAttribute("Version", "2.0"),
            totales);
        foreach (var xPago in xPagos)
            xPagosComplemento.Add(xPago);

        // Receipt header: subtotal and total are fixed at 0 with currency XXX, and the money
        // appears only in the complement.
        var xComprobante = new XElement(cfdi + "Comprobante",
            new XAttribute(XNamespace.Xmlns + "cfdi", cfdi),
            new XAttribute(XNamespace.Xmlns + "pago20", pago20),
            new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XAttribute(xsi + "schemaLocation",
                "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd " +
                "http://www.sat.gob.mx/Pagos20 http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xsd"),
            new XAttribute("Version", "4.0"),
            new XAttribute("Serie", string.IsNullOrWhiteSpace(p.Serie) ? "P" : p.Serie),
            new XAttribute("Folio", p.Folio),
            new XAttribute("Fecha", p.FechaComprobante.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            new XAttribute("SubTotal", "0"),
            new XAttribute("Moneda", "XXX"),
            new XAttribute("Total", "0"),
            new XAttribute("TipoDeComprobante", "P"),
            new XAttribute("Exportacion", "01"),
            new XAttribute("LugarExpedicion", p.LugarExpedicion),
            new XAttribute("NoCertificado", noCert),
            new XAttribute("Certificado", certB64),
            new XElement(cfdi + "Emisor",
                new XAttribute("Rfc", _config.RFC),
                new XAttribute("Nombre", CfdiNombreFiscal.Sanear(_config.RazonSocial)),
                new XAttribute("RegimenFiscal", _config.RegimenFiscal)),
            new XElement(cfdi + "Receptor",
                new XAttribute("Rfc", p.ReceptorRFC),
                new XAttribute("Nombre", CfdiNombreFiscal.Sanear(p.ReceptorNombre)),
                new XAttribute("DomicilioFiscalReceptor", cpReceptor),
                new XAttribute("RegimenFiscalReceptor", regimenReceptor),
                new XAttribute("UsoCFDI", "CP01")),
            new XElement(cfdi + "Conceptos",
                new XElement(cfdi + "Concepto",
                new XAttribute("ClaveProdServ", "84111506"),
                new XAttribute("Cantidad", "1"),
                new XAttribute("ClaveUnidad", "ACT"),
                new XAttribute("Descripcion", "Pago"),
                new XAttribute("ValorUnitario", "0"),
                new XAttribute("Importe", "0"),
                new XAttribute("ObjetoImp", "01"))),
            new XElement(cfdi + "Complemento", xPagosComplemento));

        // XDocument.Save takes the declared encoding from the writer, which is why a
        // Utf8StringWriter is used rather than a plain StringWriter, whose Encoding reports
        // UTF-16.
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), xComprobante);
        using var sw = new Utf8StringWriter();
        // DisableFormatting keeps the output free of added indentation and line breaks.
        doc.Save(sw, SaveOptions.DisableFormatting);
        return sw.ToString();
    }

    /// <summary>
    /// Construye un nodo pago20:Pago con sus DoctoRelacionado e impuestos (traslados y retenciones).
    /// Devuelve null si el pago no contiene documentos relacionados con UUID
    /// (no hay nada que registrar). Actualiza los acumuladores de totales del complemento con los
    /// traslados y retenciones que aparecen en los documentos relacionados del pago.
    /// </summary>
    private static XElement? ConstruirNodoPago(
        XNamespace pago20,
        PagoComplementoPago pg,
        Dictionary<(string impuesto, string tipoFactor, decimal tasa), decimal> trasBaseTotal,
        Dictionary<(string impuesto, string tipoFactor, decimal tasa), decimal> trasImpTotal,
        Dictionary<string, decimal> retImpTotal,
        out decimal montoDelPago)
    {
        // Null entries and documents with a blank UUID are dropped here, so they produce no
        // DoctoRelacionado and add nothing to the payment amount.
        var docs = (pg.DocumentosRelacionados ?? new List<ComplementoPagoDocumentoRelacionado>())
            .Where(d => d != null && !string.IsNullOrWhiteSpace(d.UuidFacturaRelacionada))
            .ToList();

        // The payment amount is the sum of ImpPagado, each divided by its EquivalenciaDR when the
        // document is in another currency, e.g. 300 + 200 = 500. If that sum is zero or
        // negative, the payment's own Monto is used. It is set before the null return, so the out
        // value always holds a number.
        var monedaDelPago = string.IsNullOrWhiteSpace(pg.MonedaP) ? "MXN" : pg.MonedaP;
        // Operator precedence makes the test (same currency OR EquivalenciaDR <= 0); in either
        // case ImpPagado is taken as-is, otherwise it is divided. A 1750 MXN document inside a USD
        // payment with EquivalenciaDR 17.5 contributes 100.
        montoDelPago = docs.Sum(d => string.Equals(string.IsNullOrWhiteSpace(d.MonedaDR) ? "MXN" : d.MonedaDR, monedaDelPago, StringComparison.OrdinalIgnoreCase)
            || d.EquivalenciaDR <= 0m ? d.ImpPagado : d.ImpPagado / d.EquivalenciaDR);
        if (montoDelPago <= 0m)
            montoDelPago = pg.Monto;

        // Returning only after montoDelPago is set lets the caller read it even for a skipped
        // payment, though the caller ignores it then.
        if (docs.Count == 0)
            return null;

        var esMxn = string.Equals(monedaDelPago, "MXN", StringComparison.OrdinalIgnoreCase);
        // Same conversion rule as the caller: 1 for MXN, else TipoCambioP if positive, else 1. It
        // turns payment-currency sums into pesos for the receipt-wide dictionaries.
        var tc = esMxn ? 1m : (pg.TipoCambioP > 0m ? pg.TipoCambioP : 1m);
        var docsXml = new List<XElement>();
        // Per-payment accumulators in the payment currency; they become this payment's ImpuestosP,
        // while the dictionaries passed in keep receipt-wide sums in pesos.
        var trasBase = new Dictionary<(string impuesto, string tipoFactor, decimal tasa), decimal>();
        var trasImp = new Dictionary<(string impuesto, string tipoFactor, decimal tasa), decimal>();
        var retImp = new Dictionary<string, decimal>();

        foreach (var d in docs)
        {
            var monedaDR = string.IsNullOrWhiteSpace(d.MonedaDR) ? "MXN" : d.MonedaDR;
            var impuestosDR = d.Impuestos ?? new List<ImpuestoComplementoDR>();
            var tieneImpuestos = impuestosDR.Count > 0;

            var xDoc = new XElement(pago20 + "DoctoRelacionado",
                new XAttribute("IdDocumento", d.UuidFacturaRelacionada),
                new XAttribute("MonedaDR", monedaDR),
                new XAttribute("NumParcialidad", d.NumParcialidad <= 0 ? 1 : d.NumParcialidad),
                new XAttribute("ImpSaldoAnt", ToSatDecimal(d.ImpSaldoAnt, 2)),
                new XAttribute("ImpPagado", ToSatDecimal(d.ImpPagado, 2)),
                new XAttribute("ImpSaldoInsoluto", ToSatDecimal(d.ImpSaldoInsoluto, 2)),
                new XAttribute("ObjetoImpDR", tieneImpuestos ? "02" : "01"));

            // Same currency forces 1; otherwise the given EquivalenciaDR is used if positive, else
            // 1. A value like 1/17.5 is written with 10 decimals as 0.0571428571, while exactly 1
            // is written as "1".
            var equivDR = string.Equals(monedaDR, monedaDelPago, StringComparison.OrdinalIgnoreCase)
                ? 1m
                : (d.EquivalenciaDR > 0m ? d.EquivalenciaDR : 1m);
            xDoc.Add(new XAttribute("EquivalenciaDR", equivDR == 1m ? "1" : ToSatDecimal(equivDR, 10)));

            if (tieneImpuestos)
            {
                // Only a Tipo equal to "Retencion" (case-insensitive) counts as a withholding; any
                // other value, null included, is treated as a transfer.
                var retenciones = impuestosDR.Where(i => string.Equals(i.Tipo, "Retencion", StringComparison.OrdinalIgnoreCase)).ToList();
                var traslados = impuestosDR.Where(i => !string.Equals(i.Tipo, "Retencion", StringComparison.OrdinalIgnoreCase)).ToList();

                var xImpuestosDR = new XElement(pago20 + "ImpuestosDR");
                if (retenciones.Count > 0)
                {
                    var xRetencionesDR = new XElement(pago20 + "RetencionesDR");
                    foreach (var item in retenciones)
                    {
                        xRetencionesDR.Add(new XElement(pago20 + "RetencionDR",
                            new XAttribute("BaseDR", ToSatDecimal(item.Base, 2)),
                            new XAttribute("ImpuestoDR", item.Impuesto),
                            new XAttribute("TipoFactorDR", item.TipoFactor),
                            new XAttribute("TasaOCuotaDR", ToSatDecimal(item.TasaOCuota, 6)),
                            new XAttribute("ImporteDR", ToSatDecimal(item.Importe, 2))));
                        // Each withholding is added twice: to this payment's ImpuestosP and to the
                        // receipt-wide totals, converted to the payment currency and to pesos.
                        retImp[item.Impuesto] = retImp.GetValueOrDefault(item.Impuesto) + item.Importe / equivDR;
                        // Dividing by equivDR gives the payment currency and multiplying by tc
                        // gives pesos. A 16 MXN withholding in a USD payment with equivalence and
                        // rate both 17.5 adds about 0.914 here and 16 to the receipt total.
                        retImpTotal[item.Impuesto] = retImpTotal.GetValueOrDefault(item.Impuesto) + item.Importe / equivDR * tc;
                    }
                    xImpuestosDR.Add(xRetencionesDR);
                }

                if (traslados.Count > 0)
                {
                    var xTrasladosDR = new XElement(pago20 + "TrasladosDR");
                    foreach (var item in traslados)
                    {
                        // Exempt transfers omit TasaOCuotaDR and ImporteDR in the document node,
                        // but they are still accumulated below under their own key.
                        var exento = string.Equals(item.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase);
                        var xTrasladoDR = new XElement(pago20 + "TrasladoDR",
                            new XAttribute("BaseDR", ToSatDecimal(item.Base, 2)),
                            new XAttribute("ImpuestoDR", item.Impuesto),
                            new XAttribute("TipoFactorDR", item.TipoFactor));
                        if (!exento)
                        {
                            xTrasladoDR.Add(new XAttribute("TasaOCuotaDR", ToSatDecimal(item.TasaOCuota, 6)));
                            xTrasladoDR.Add(new XAttribute("ImporteDR", ToSatDecimal(item.Importe, 2)));
                        }
                        xTrasladosDR.Add(xTrasladoDR);

                        // Rounding the rate to 6 decimals makes near-equal rates share a key, so
                        // 0.1600004 and 0.16 accumulate together.
                        var key = (item.Impuesto, item.TipoFactor, Math.Round(item.TasaOCuota, 6));
                        // Like withholdings, each transfer feeds both the payment-level sums
                        // (payment currency) and the receipt-level sums (pesos).
                        trasBase[key] = trasBase.GetValueOrDefault(key) + item.Base / equivDR;
                        trasImp[key] = trasImp.GetValueOrDefault(key) + item.Importe / equivDR;
                        trasBaseTotal[key] = trasBaseTotal.GetValueOrDefault(key) + item.Base / equivDR * tc;
                        trasImpTotal[key] = trasImpTotal.GetValueOrDefault(key) + item.Importe / equivDR * tc;
                    }
                    xImpuestosDR.Add(xTrasladosDR);
                }

                xDoc.Add(xImpuestosDR);
            }

            docsXml.Add(xDoc);
        }

        var fechaPago = pg.FechaPago.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        // TipoCambioP is the literal "1" for MXN and otherwise tc with 6 decimals; Monto is the
        // amount computed at the top, with 2 decimals.
        var xPago = new XElement(pago20 + "Pago",
            new XAttribute("FechaPago", fechaPago),
            new XAttribute("FormaDePagoP", pg.FormaPagoP),
            new XAttribute("MonedaP", monedaDelPago),
            new XAttribute("TipoCambioP", esMxn ? "1" : ToSatDecimal(tc, 6)),
            new XAttribute("Monto", ToSatDecimal(montoDelPago, 2)));

        // Optional bank data: each attribute is written trimmed and only when non-blank.
        AgregarSiTiene(xPago, "NumOperacion", pg.NumOperacion);
        AgregarSiTiene(xPago, "RfcEmisorCtaOrd", pg.RfcEmisorCtaOrd);
        AgregarSiTiene(xPago, "NomBancoOrdExt", pg.NomBancoOrdExt);
        AgregarSiTiene(xPago, "CtaOrdenante", pg.CtaOrdenante);
        AgregarSiTiene(xPago, "RfcEmisorCtaBen", pg.RfcEmisorCtaBen);
        AgregarSiTiene(xPago, "CtaBeneficiario", pg.CtaBeneficiario);

        // Related documents are added after all attributes, in the filtered input order.
        foreach (var xDoc in docsXml) xPago.Add(xDoc);

        // Any transfer key counts, even one with a zero base; a withholding counts only if its sum
        // is positive.
        var hayTraslado = trasBase.Count > 0;
        var hayRetencion = retImp.Values.Any(v => v > 0m);
        if (hayTraslado || hayRetencion)
        {
            var xImpuestosP = new XElement(pago20 + "ImpuestosP");
            if (hayRetencion)
            {
                var xRetProp = new XElement(pago20 + "RetencionesP");
                // Withholdings are written in ascending tax-code order, and zero or negative sums
                // are left out.
                foreach (var kv in retImp.Where(k => k.Value > 0m).OrderBy(k => k.Key))
                {
                    xRetProp.Add(new XElement(pago20 + "RetencionP",
                        new XAttribute("ImpuestoP", kv.Key),
                        new XAttribute("ImporteP", ToSatDecimal(kv.Value, 2))));
                }
                xImpuestosP.Add(xRetProp);
            }
            if (hayTraslado)
            {
                var xTrasProp = new XElement(pago20 + "TrasladosP");
                // Transfers are written by rate from highest to lowest, for example 0.16, then
                // 0.08, then 0; exempt keys sort by whatever rate they were stored with.
                foreach (var kv in trasBase.OrderByDescending(k => k.Key.tasa))
                {
                    var key = kv.Key;
                    var exento = string.Equals(key.tipoFactor, "Exento", StringComparison.OrdinalIgnoreCase);
                    var xTrasladoP = new XElement(pago20 + "TrasladoP",
                        new XAttribute("BaseP", ToSatDecimal(kv.Value, 2)),
                        new XAttribute("ImpuestoP", key.impuesto),
                        new XAttribute("TipoFactorP", key.tipoFactor));
                    if (!exento)
                    {
                        xTrasladoP.Add(new XAttribute("TasaOCuotaP", ToSatDecimal(key.tasa, 6)));
                        xTrasladoP.Add(new XAttribute("ImporteP", ToSatDecimal(trasImp.GetValueOrDefault(key), 2)));
                    }
                    xTrasProp.Add(xTrasladoP);
                }
                xImpuestosP.Add(xTrasProp);
            }
            xPago.Add(xImpuestosP);
        }

        return xPago;
    }

    /// <summary>
    /// Builds a regular CFDI 4.0 invoice from the given data and certificate values, throwing
    /// before any XML is built when the payment method and form cannot be stamped.
    /// </summary>
    public string ConstruirXmlConXDocument(
        FacturaFiscalData d,
        string noCert,
        string certB64)
    {
        // Moneda y cuántos decimales admite (el SAT no acepta más decimales de los que la moneda define).
        string moneda = string.IsNullOrWhiteSpace(d.Moneda) ? "MXN" : d.Moneda.Trim().ToUpperInvariant();
        // The decimal count from ObtenerDecimalesMoneda is used for the header amounts and the
        // receipt-level tax summary. Per-concept amounts always use 6 decimals.
        int dm = ObtenerDecimalesMoneda(moneda);

        string metodo, forma;
        {
            var par = IxriZo.Core.Fiscal.MetodoPagoTicket.ParaTimbrar(
                          d.TipoDeComprobante, d.MetodoPago, d.FormaPago);

            // Si el método y la forma de pago no permiten timbrar, se devuelve el motivo y NO se manda
            // al PAC: el comprobante queda pendiente con su folio reservado.
            if (!par.Timbrable)
            {
                throw new InvalidOperationException(par.Motivo +
                    "\n\nNo se mandó al PAC: el comprobante queda pendiente con su folio. Corrija el método " +
                    "o la forma de pago —al volver a facturar el ticket, o con «Re-timbrar» en la factura— " +
                    "y vuelva a timbrarlo.");
            }

            // Values after ParaTimbrar are the ones written, not the raw MetodoPago and FormaPago
            // of the input.
            metodo = par.Metodo;
            forma = par.Forma;
        }

        // A blank UsoCFDI becomes "S01"; anything else is trimmed and upper-cased.
        string usoCFDI = string.IsNullOrWhiteSpace(d.UsoCFDI) ? "S01" : d.UsoCFDI.Trim().ToUpperInvariant();

        // CP y régimen fiscal del receptor, tomados del cliente. En la factura global el CP es el del
        // lugar de expedición y el régimen es 616.
        string cpReceptor = d.EsFacturaGlobal
            ? d.LugarExpedicion
            : IxriZo.Core.Fiscal.ReceptorFactura.CodigoPostalParaXml(d.ReceptorRFC, d.ReceptorCP, d.LugarExpedicion);
        string regimenReceptor = d.EsFacturaGlobal
            ? "616"
            : IxriZo.Core.Fiscal.ReceptorFactura.RegimenParaXml(d.ReceptorRFC, d.ReceptorRegimen);
        string nombreReceptor = CfdiNombreFiscal.Sanear(d.ReceptorNombre);

        // A global invoice overrides the name, regime, use and postal code computed above,
        // whatever the input held.
        if (d.EsFacturaGlobal)
        {
            nombreReceptor = "PUBLICO EN GENERAL";
            regimenReceptor = "616";
            usoCFDI = "S01";
            cpReceptor = d.LugarExpedicion;
        }

        // Esquema de impuestos del comprobante; si no viene, se usa uno vacío.
        CfdiImpuestosConfig impuestosCfg = d.EsquemaImpuestos ?? new CfdiImpuestosConfig();

        const string cfdiNs = "http://www.sat.gob.mx/cfd/4";
        const string xsiNs = "http://www.w3.org/2001/XMLSchema-instance";
        XNamespace cfdi = cfdiNs;
        XNamespace xsi = xsiNs;

        // Un solo cálculo de impuestos para todo el comprobante; el XML solo serializa sus resultados.
        var res = IxriZo.Fiscal.Motor.MotorImpuestos.Calcular(
            d.Conceptos.Select(x => CfdiMotorMapper.ToInput(x, impuestosCfg)).ToList(),
            CfdiMotorMapper.Config(dm));

        // --- Conceptos con sus impuestos, en el mismo orden en que se calcularon ---
        var xConceptos = new XElement(cfdi + "Conceptos");
        // Concepts and engine results are paired by index, so Calcular must return one result per
        // concept in input order; a shorter result list would throw here.
        for (int i = 0; i < d.Conceptos.Count; i++)
        {
            var c = d.Conceptos[i];
            // Importe base no negativo, solo para decidir el ObjetoImp.
            decimal importeBase = decimal.Round(Math.Max(0m, c.Importe), 6, MidpointRounding.AwayFromZero);
            // Si el concepto no trae ObjetoImp se calcula por sí solo: 02 si lleva impuesto,
            // 01 si no.
            string objImp = !string.IsNullOrWhiteSpace(c.ObjetoImp)
                ? c.ObjetoImp.Trim()
                : (importeBase > 0m && impuestosCfg.TieneAlgunaContribucion ? "02" : "01");

            // Cantidad, ValorUnitario and Importe are written as absolute values, so a negative
            // line shows as positive. Blank product key, unit and description get fixed defaults.
            var xConcepto = new XElement(cfdi + "Concepto",
                new XAttribute("ClaveProdServ", string.IsNullOrWhiteSpace(c.ClaveProdServ) ? "01010101" : c.ClaveProdServ),
                new XAttribute("Cantidad", ToSatDecimal(Math.Abs(c.Cantidad), 6)),
                new XAttribute("ClaveUnidad", string.IsNullOrWhiteSpace(c.ClaveUnidad) ? "H87" : c.ClaveUnidad),
                new XAttribute("Descripcion", string.IsNullOrWhiteSpace(c.Descripcion) ? "Concepto" : c.Descripcion),
                new XAttribute("ValorUnitario", ToSatDecimal(Math.Abs(c.ValorUnitario), 6)),
                new XAttribute("Importe", ToSatDecimal(Math.Abs(c.Importe), 6)),
                new XAttribute("ObjetoImp", objImp));

            // NoIdentificacion and Descuento are optional: the first is written only when
            // non-blank, the second only when positive.
            if (!string.IsNullOrWhiteSpace(c.NoIdentificacion))
                xConcepto.SetAttributeValue("NoIdentificacion", c.NoIdentificacion.Trim());
            if (c.Descuento > 0m)
                xConcepto.SetAttributeValue("Descuento", ToSatDecimal(Math.Abs(c.Descuento), 6));

            // Taxes come only from the engine result for this index; the concept's own fields are
            // not used to compute them.
            var imp = ImpuestosConceptoXml(cfdi, res.Conceptos[i]);
            if (imp != null)
                xConcepto.Add(imp);

            xConceptos.Add(xConcepto);
        }

        // Subtotal and total come from the engine, not from summing the concept nodes built above.
        decimal subtotal = res.Subtotal;
        decimal total = res.Total;

        var xComprobante = new XElement(cfdi + "Comprobante",
            new XAttribute(XNamespace.Xmlns + "cfdi", cfdi),
            new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XAttribute(xsi + "schemaLocation",
                "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd"),
            new XAttribute("Version", "4.0"),
            new XAttribute("Serie", d.Serie),
            new XAttribute("Folio", d.Folio),
            new XAttribute("Fecha", d.Fecha.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            new XAttribute("SubTotal", ToSatDecimal(subtotal, dm)),
            new XAttribute("Total", ToSatDecimal(total, dm)),
            new XAttribute("MetodoPago", metodo),
            new XAttribute("FormaPago", forma),
            new XAttribute("LugarExpedicion", d.LugarExpedicion),
            new XAttribute("NoCertificado", noCert),
            new XAttribute("Certificado", certB64),
            new XAttribute("Moneda", moneda),
            new XAttribute("TipoDeComprobante", string.IsNullOrWhiteSpace(d.TipoDeComprobante) ? "I" : d.TipoDeComprobante),
            new XAttribute("Exportacion", "01"));

        // The header Descuento appears only when the engine reports a positive discount.
        if (res.Descuento > 0m)
            xComprobante.Add(new XAttribute("Descuento", ToSatDecimal(res.Descuento, dm)));
        // TipoCambio is written only for a non-MXN currency with a positive rate, with 6 decimals.
        if (d.TipoCambio > 0m && !string.Equals(moneda, "MXN", StringComparison.OrdinalIgnoreCase))
            xComprobante.Add(new XAttribute("TipoCambio", ToSatDecimal(d.TipoCambio, 6)));

        var xReceptor = new XElement(cfdi + "Receptor",
            new XAttribute("Rfc", d.ReceptorRFC),
            new XAttribute("Nombre", nombreReceptor),
            new XAttribute("DomicilioFiscalReceptor", cpReceptor),
            new XAttribute("RegimenFiscalReceptor", regimenReceptor),
            new XAttribute("UsoCFDI", usoCFDI));

        // Receptor extranjero: su residencia fiscal y su número de registro tributario van en el receptor.
        bool receptorExtranjero = string.Equals((d.ReceptorRFC ?? string.Empty).Trim(),
                                                  "XEXX010101000",
                                                  StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(d.ReceptorResidenciaFiscal);
        if (receptorExtranjero && !string.IsNullOrWhiteSpace(d.ReceptorResidenciaFiscal))
            xReceptor.Add(new XAttribute("ResidenciaFiscal", d.ReceptorResidenciaFiscal.Trim().ToUpperInvariant()));
        // NumRegIdTrib is written only for a foreign receptor, trimmed.
        if (receptorExtranjero && !string.IsNullOrWhiteSpace(d.ReceptorNumRegIdTrib))
            xReceptor.Add(new XAttribute("NumRegIdTrib", d.ReceptorNumRegIdTrib.Trim()));

        if (d.EsFacturaGlobal)
        {
            // Missing global data falls back to periodicity "01" and the month and year of Fecha.
            // A date in March gives Meses "03".
            string periodicidad = string.IsNullOrWhiteSpace(d.GlobalPeriodicidad) ? "01" : d.GlobalPeriodicidad.Trim();
            string meses = string.IsNullOrWhiteSpace(d.GlobalMeses) ? d.Fecha.ToString("MM") : d.GlobalMeses.Trim();
            string anio = string.IsNullOrWhiteSpace(d.GlobalAnio) ? d.Fecha.ToString("yyyy") : d.GlobalAnio.Trim();
            xComprobante.Add(new XElement(cfdi + "InformacionGlobal",
                new XAttribute("Periodicidad", periodicidad),
                new XAttribute("Meses", meses),
                new XAttribute("Año", anio)));
        }

        // Nota de crédito (Egreso): CFDIs relacionados — TipoRelacion 01 + UUIDs de la(s) factura(s) original(es).
        if (d.UuidsRelacionados != null && d.UuidsRelacionados.Count > 0)
        {
            string tipoRel = string.IsNullOrWhiteSpace(d.TipoRelacion) ? "01" : d.TipoRelacion.Trim();
            var xRel = new XElement(cfdi + "CfdiRelacionados",
                new XAttribute("TipoRelacion", tipoRel));
            foreach (var uuid in d.UuidsRelacionados)
            {
                if (string.IsNullOrWhiteSpace(uuid))
                    continue;
                xRel.Add(new XElement(cfdi + "CfdiRelacionado",
                    new XAttribute("UUID", uuid.Trim().ToUpperInvariant())));
            }
            if (xRel.HasElements)
                xComprobante.Add(xRel);
        }

        // Child elements appear in the order they are added: InformacionGlobal and
        // CfdiRelacionados, then Emisor and Receptor, then Conceptos and Impuestos.
        xComprobante.Add(
            new XElement(cfdi + "Emisor",
                new XAttribute("Rfc", _config.RFC),
                new XAttribute("Nombre", CfdiNombreFiscal.Sanear(_config.RazonSocial)),
                new XAttribute("RegimenFiscal", _config.RegimenFiscal)),
            xReceptor);

        xComprobante.Add(xConceptos);

        // Receipt-level Impuestos is omitted entirely when the engine produced nothing to
        // summarize.
        var xImpuestos = ImpuestosComprobanteXml(cfdi, res, dm);
        if (xImpuestos != null)
            xComprobante.Add(xImpuestos);

        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), xComprobante);
        using var sw = new Utf8StringWriter();
        doc.Save(sw, SaveOptions.DisableFormatting);
        return sw.ToString();
    }

    /// <summary>
    /// Always uses a dot and exactly the given number of decimals, for example
    /// ToSatDecimal(1234.5m, 2) gives "1234.50", whatever the current culture.
    /// </summary>
    private static string ToSatDecimal(decimal value, int decimals)
        => value.ToString("0." + new string('0', decimals), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty or whitespace values add nothing; other values are trimmed before being written.
    /// </summary>
    private static void AgregarSiTiene(XElement el, string atributo, string? valor)
    {
        if (!string.IsNullOrWhiteSpace(valor))
            el.Add(new XAttribute(atributo, valor.Trim()));
    }

    /// <summary>
    /// Expects an upper-case code, which is how the invoice path passes it. "JPY" gives 0, the
    /// listed six give 3, and any other code, such as "USD", gives 2.
    /// </summary>
    private static int ObtenerDecimalesMoneda(string moneda) => moneda switch
    {
        "JPY" => 0,
        "BHD" or "JOD" or "KWD" or "OMR" or "TND" or "LYD" => 3,
        _ => 2
    };

    // --- Impuestos en el XML: el motor (IxriZo.Fiscal.Motor) calcula los impuestos por concepto;
    // este código solo serializa sus resultados al nodo <cfdi:Impuestos> del CFDI 4.0,
    // ordenados por clave de impuesto. No recalcula ningún impuesto.

    /// <summary>Texto fijo para TipoFactor en el XML.</summary>
    private static string TipoFactorStr(IxriZo.Fiscal.Motor.TipoFactor tf) => tf switch
    {
        IxriZo.Fiscal.Motor.TipoFactor.Cuota => "Cuota",
        IxriZo.Fiscal.Motor.TipoFactor.Exento => "Exento",
        _ => "Tasa",
    };

    /// <summary>
    /// Nodo Traslado/Retencion de un concepto. Exento omite TasaOCuota e Importe; cualquier
    /// otro caso los serializa con 6 decimales.
    /// </summary>
    private static XElement NodoImpuesto(XNamespace cfdi, string nombre, IxriZo.Fiscal.Motor.ImpuestoDetalle d)
    {
        var el = new XElement(cfdi + nombre,
            new XAttribute("Base", ToSatDecimal(d.Base, 6)),
            new XAttribute("Impuesto", d.Impuesto),
            new XAttribute("TipoFactor", TipoFactorStr(d.TipoFactor)));
        // A null rate or amount from the engine is written as 0.000000 rather than omitted.
        if (d.TipoFactor != IxriZo.Fiscal.Motor.TipoFactor.Exento)
        {
            el.Add(new XAttribute("TasaOCuota", ToSatDecimal(d.TasaOCuota ?? 0m, 6)));
            el.Add(new XAttribute("Importe", ToSatDecimal(d.Importe ?? 0m, 6)));
        }
        return el;
    }

    /// <summary>
    /// Nodo Impuestos de un concepto. Devuelve null si el concepto no causa ningún impuesto.
    /// Los traslados y retenciones se serializan ordenados por clave de impuesto, de modo que
    /// el orden es siempre el mismo.
    /// </summary>
    private static XElement? ImpuestosConceptoXml(XNamespace cfdi, IxriZo.Fiscal.Motor.ConceptoResultado cr)
    {
        // Transfers are added before withholdings; each is sorted by tax code with ordinal
        // comparison, for example "002" before "003". The sort is stable, so equal codes keep the
        // engine's order.
        var concepto = new XElement(cfdi + "Impuestos");
        var traslados = new XElement(cfdi + "Traslados");
        foreach (var td in cr.Traslados.OrderBy(x => x.Impuesto, StringComparer.Ordinal))
            traslados.Add(NodoImpuesto(cfdi, "Traslado", td));

        var retenciones = new XElement(cfdi + "Retenciones");
        foreach (var rd in cr.Retenciones.OrderBy(x => x.Impuesto, StringComparer.Ordinal))
            retenciones.Add(NodoImpuesto(cfdi, "Retencion", rd));

        if (traslados.HasElements)
            concepto.Add(traslados);
        if (retenciones.HasElements)
            concepto.Add(retenciones);
        // Empty Traslados and Retenciones containers are never added, and a concept with neither
        // yields null, so no empty Impuestos node is written.
        return concepto.HasElements ? concepto : null;
    }

    /// <summary>
    /// Nodo Impuestos del comprobante. Totales y resúmenes vienen del motor; las retenciones se
    /// agrupan por impuesto y se redondean a la moneda. Devuelve null si no hay nada que serializar.
    /// </summary>
    private static XElement? ImpuestosComprobanteXml(XNamespace cfdi, IxriZo.Fiscal.Motor.ResultadoImpuestos res, int decimalesMoneda)
    {
        // The transferred total is taken from the engine as-is; nothing is re-summed here.
        var tot = res.TotalTraslados;

        // Traslados no exentos del resumen.
        var trasNoExentos = res.ResumenTraslados
            .Where(t => t.TipoFactor != IxriZo.Fiscal.Motor.TipoFactor.Exento)
            .ToList();

        // Retenciones agrupadas por impuesto; solo las que tienen importe.
        var grpRet = res.ResumenRetenciones
            .GroupBy(r => r.Impuesto)
            .Select(g => new { Impuesto = g.Key, Importe = Math.Round(g.Sum(x => x.Importe), decimalesMoneda, MidpointRounding.AwayFromZero) })
            .Where(g => g.Importe > 0m)
            .OrderBy(g => g.Impuesto, StringComparer.Ordinal)
            .ToList();

        var nodoImp = new XElement(cfdi + "Impuestos");
        if (tot > 0m || trasNoExentos.Count > 0)
            nodoImp.Add(new XAttribute("TotalImpuestosTrasladados", ToSatDecimal(tot, decimalesMoneda)));
        if (grpRet.Count > 0)
            nodoImp.Add(new XAttribute("TotalImpuestosRetenidos", ToSatDecimal(res.TotalRetenciones, decimalesMoneda)));

        if (grpRet.Count > 0)
        {
            var xRet = new XElement(cfdi + "Retenciones");
            foreach (var g in grpRet)
            {
                xRet.Add(new XElement(cfdi + "Retencion",
                    new XAttribute("Impuesto", g.Impuesto),
                    new XAttribute("Importe", ToSatDecimal(g.Importe, decimalesMoneda))));
            }
            nodoImp.Add(xRet);
        }

        // Summary transfers keep the order the engine returned; exempt rows carry only Base,
        // Impuesto and TipoFactor.
        if (res.ResumenTraslados.Count > 0)
        {
            var xTras = new XElement(cfdi + "Traslados");
            foreach (var r in res.ResumenTraslados)
            {
                var xTraslado = new XElement(cfdi + "Traslado",
                    new XAttribute("Base", ToSatDecimal(r.Base, decimalesMoneda)),
                    new XAttribute("Impuesto", r.Impuesto),
                    new XAttribute("TipoFactor", TipoFactorStr(r.TipoFactor)));
                if (r.TipoFactor != IxriZo.Fiscal.Motor.TipoFactor.Exento)
                {
                    xTraslado.Add(new XAttribute("TasaOCuota", ToSatDecimal(r.TasaOCuota ?? 0m, 6)));
                    xTraslado.Add(new XAttribute("Importe", ToSatDecimal(r.Importe, decimalesMoneda)));
                }
                xTras.Add(xTraslado);
            }
            nodoImp.Add(xTras);
        }

        // Returns null when neither a total attribute nor any child was added.
        return (nodoImp.HasAttributes || nodoImp.HasElements) ? nodoImp : null;
    }

    // Para que la declaración XML indique utf-8 al guardar en una cadena.
    private sealed class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// Only the reported encoding changes, which is what Save writes into the declaration. The
        /// returned value is still an ordinary .NET string, and turning it into UTF-8 bytes is up
        /// to the caller.
        /// </summary>
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    }
}
