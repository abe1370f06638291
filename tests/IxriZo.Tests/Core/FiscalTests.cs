/*
 * Tests the fiscal layer without a database. Fixed invoice data is turned into CFDI 4.0 XML, which
 * is parsed back with XDocument so the tests can check totals and tax nodes; other tests call the
 * tax engine, payroll totals, certificate validation, receiver checks, and the decision helpers
 * for stamping, cancellation, payment method, global discounts, IEPS, credit notes and payment
 * complements. The Factura fixture and the Xml helper feed the builder, prorating,
 * printed-representation and credit-note tests. Changing the fixture's amounts therefore changes
 * expected numbers across several tests. Apart from static readonly constants, each test builds
 * its own inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using IxriZo.Core.Fiscal;
using IxriZo.Fiscal;
using IxriZo.Fiscal.Motor;
using Xunit;

namespace IxriZo.Tests.Core;

/// <summary>
/// Every test is independent: inputs are rebuilt per test, and results are compared against
/// hand-computed figures written beside each assertion.
/// </summary>
public class FiscalTests
{
    /// <summary>
    /// Every element lookup on the builder's output must be qualified with this namespace. An
    /// unqualified Element("Impuestos") finds nothing and returns null, and the null-forgiving
    /// operators would then hide the cause until a NullReferenceException.
    /// </summary>
    private static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";

    // Certificado de prueba autofirmado (RSA 1024, OU=AAA010101AAA, número 30001000000400002434),
    // vigente del 01/01/2020 al 01/01/2021; su .key es PKCS#8 cifrado con la contraseña 12345678a.
    private const string CerPrueba =
        "MIIB5zCCAVCgAwIBAgIUMzAwMDEwMDAwMDA0MDAwMDI0MzQwDQYJKoZIhvcNAQELBQAwMDEXMBUGA1UEAwwORU1QUkVTQSBQUlVFQkExFTATBgNVBAsMDEFBQTAxMDEwMUFBQTAeFw0yMDAxMDEwMDAwMDBaFw0yMTAxMDEwMDAwMDBaMDAxFzAVBgNVBAMMDkVNUFJFU0EgUFJVRUJBMRUwEwYDVQQLDAxBQUEwMTAxMDFBQUEwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBALhzdB0n/sq6x59jBK3ZH29w8AaT1KIuz7wgU4QuR7kWViQoHF6n8FlCTsyooQrjZI2YObelhFQ40RIQDcNEQ/Aztxd5+J9+u06ugGHuh1pXqLrK4t9Y9cNNSw1Au6IGnYQATWtyUmHQ67GjgvARuyUiKKgzM+He7TRqeWPkXkI7AgMBAAEwDQYJKoZIhvcNAQELBQADgYEAIuNSK4o+sCe9j76n75FnOW0mZHh0DpCxtWbolfavj4LgCfnR41sD43pxRMU1VmePS4nY1h6yJ+7St4VMRk9b8oqbX8lFmc92Fj+M7lyIrRzRkC2w0a0kI8R5ZnmRwF2Ue8OWXiLSHw5euFcGTh7S2TzFiAagY2NumB2f4IsfSuI=";
    /// <summary>
    /// The Base64 certificate and key are decoded only inside the certificate tests. The raw bytes
    /// go to ValidacionCsd together with the matching password and the RFC printed in the
    /// certificate's OU.
    /// </summary>
    private const string KeyPrueba =
        "MIIC5TBfBgkqhkiG9w0BBQ0wUjAxBgkqhkiG9w0BBQwwJAQQ3BWbxIeUa8OdtNYYN+zyPgICCAAwDAYIKoZIhvcNAgkFADAdBglghkgBZQMEASoEEDa4965Bm+VKwB/wS5a6LfsEggKA2dA1kxEUCQ5J3QofEJwdSfEHjqeEkOJf655CpkkMFwiwU8X6DdGyvZaZxugXWZkMWrf9tRmdmxoUX3WeXh4YEJ71NC4eSTonbAAswjijv8VePYOBieTQAm+ylqpqYl2UugQFWz+43+td7XNEDitUMnCjruRYMEzeT9+/6/lwyAkmVuA/SG5JSKGlrqo6rApk779hW7GcQgxPgYeu9a0aYxTNyPcfmjEVV3IwWrU5V0AVgjShWUSHt/sH04aDnN1uQGYdHVyp4ZUtnmq8KdoTMhEUu7M4KME3gAKfMWfGW+QbdFgHL+NLNqUR6tk4kdMLJ3BtMaI6oqGcnYZzIfSb131gprYWmgeOQcGwD5X30qc8vmR7j+TfxmtNllVJ0/C7NgaEJEdzgtpERB6qzXB2DC3XyjDZXPsUdWaNcLtHVfbi8VAJuJh+b9z2R592yUDIWbZ5eFvHPAqiwWl7ZnxJAGSmFUYkOJEzYOG7vqEm1o3hsaZQxs46rwlByZ9ugyVtovj5YtyG3uSQI/6ZQ8+Wi++vFSKbx1sk6zF2Kqe0wfkRFxTgCpVMNPQfdvniukd84r5bAtJZJsvqAR6Ivah/NxbjGLNhbEk/ZmH46hSBb1bydImJjLAk/vgcPbNYrfqXDPPbCST20y0N5+zv7JIYJuctgJIBJpYe8DwpVcidqJ5481QNkwJTPo2sQuaGHyThRR4MjSlorUbyEVb1dAUkSHHIvIfDwZit640isPEv+6/qJIafI5MeSc5W9Bs8LOpHfRFp1vbRwNPO3jEDOshqWshc1joSX5gMCCGfI/RpKRQI2I/adVv0jqMExmX8j4KgWixPwkHIyO+i1M9syqHMXg==";

    // Factura de 2 conceptos: 2 x 50 con 10 de descuento al 16 %, y un servicio de 200 al 16 % con 10 % de ISR retenido.
    private static FacturaFiscalData Factura() => new()
    {
        Serie = "A", Folio = "10", Fecha = new DateTime(2024, 5, 10, 12, 0, 0), FormaPago = "01", MetodoPago = "PUE",
        UsoCFDI = "G03", LugarExpedicion = "64000", ReceptorRFC = "ABC010101AB1", ReceptorNombre = "CLIENTE",
        ReceptorCP = "06600", ReceptorRegimen = "601",
        Conceptos =
        {
            new ConceptoFiscalData { Cantidad = 2m, Descripcion = "Refresco", ValorUnitario = 50m, Importe = 100m, Descuento = 10m, TasaTrasladoIva = 0.16m, ObjetoImp = "02" },
            new ConceptoFiscalData { Cantidad = 1m, Descripcion = "Servicio", ValorUnitario = 200m, Importe = 200m, TasaTrasladoIva = 0.16m, TasaRetencionIsr = 0.10m, ObjetoImp = "02" },
        },
    };

    /// <summary>
    /// Builds the XML with a fixed issuer, the certificate number of the test certificate, and a
    /// short literal for the last argument. The tests read only amounts, receivers and tax nodes
    /// from the result, never a seal.
    /// </summary>
    private static string Xml(FacturaFiscalData d) =>
        new CFDIXmlBuilder(new EmisorCfdi("EMI010101AAA", "EMISOR", "601")).ConstruirXmlConXDocument(d, "30001000000400002434", "QUJD");

    /// <summary>
    /// Minimal concept at a flat IVA rate of 16 % by default, with no discount, IEPS or retentions.
    /// Callers change one property afterwards, such as ObjetoImp or the IVA factor type, to isolate
    /// a single rule.
    /// </summary>
    private static ConceptoImpuestoInput Concepto(decimal cantidad, decimal unitario, decimal tasaIva = 0.16m) =>
        new() { Cantidad = cantidad, ValorUnitario = unitario, IvaTipoFactor = TipoFactor.Tasa, IvaTasa = tasaIva };

    // Job #20: Build CFDI 4.0 XML (invoice, payment complement, transfer) from POS data
    [Fact]
    public void CFDIXmlBuilder_FacturaLlevaTotalesYNodosDeImpuestos()
    {
        // Parse throws on malformed output, so a builder that emits broken XML fails here, before
        // any assertion about totals runs.
        var comp = XDocument.Parse(Xml(Factura())).Root!;
        var imp = comp.Element(Cfdi + "Impuestos")!;

        Assert.Equal("300.00", (string)comp.Attribute("SubTotal")!);   // 100 + 200
        Assert.Equal("10.00", (string)comp.Attribute("Descuento")!);
        Assert.Equal("316.40", (string)comp.Attribute("Total")!);      // 300 - 10 + 46.40 - 20
        Assert.Equal("46.40", (string)imp.Attribute("TotalImpuestosTrasladados")!); // (90 + 200) * 0.16
        Assert.Equal("20.00", (string)imp.Attribute("TotalImpuestosRetenidos")!);   // 200 * 0.10
        // Both concepts use IVA at 0.16, so the document summary groups them into a single
        // Traslado whose Base is already net of the 10 discount.
        var traslado = imp.Element(Cfdi + "Traslados")!.Element(Cfdi + "Traslado")!;
        Assert.Equal("290.00", (string)traslado.Attribute("Base")!);
        // ISR is identified by code 001 in the retention node. Only the second concept retains, so
        // the retention summary comes from that concept alone.
        Assert.Equal("001", (string)imp.Element(Cfdi + "Retenciones")!.Element(Cfdi + "Retencion")!.Attribute("Impuesto")!);
        // Concept-level tax amounts are written with six decimals while document totals use two,
        // which is why this string is 14.400000 and not 14.40.
        Assert.Equal("14.400000", (string)comp.Descendants(Cfdi + "Concepto").First().Descendants(Cfdi + "Traslado").Single().Attribute("Importe")!); // 90 * 0.16
    }

    /// <summary>
    /// Two rules are checked on copies of the same fixture: PPD combined with a real payment form
    /// is refused, and a global invoice replaces the customer data with the general-public
    /// receiver.
    /// </summary>
    [Fact]
    public void CFDIXmlBuilder_PpdConFormaRealNoSeArmaYGlobalVaAPublicoEnGeneral()
    {
        var ppd = Factura();
        // The fixture keeps FormaPago "01", a real form, so switching only the method to PPD is
        // enough to make the builder throw instead of emitting XML.
        ppd.MetodoPago = "PPD";
        Assert.Throws<InvalidOperationException>(() => Xml(ppd));

        var global = Factura();
        // Only the global flag changes. The receiver's RFC, name, regime, use and postal code from
        // the fixture must all be overridden in the output.
        global.EsFacturaGlobal = true;
        var comp = XDocument.Parse(Xml(global)).Root!;
        var receptor = comp.Element(Cfdi + "Receptor")!;
        Assert.Equal("PUBLICO EN GENERAL", (string)receptor.Attribute("Nombre")!);
        Assert.Equal("616", (string)receptor.Attribute("RegimenFiscalReceptor")!);
        Assert.Equal("S01", (string)receptor.Attribute("UsoCFDI")!);
        Assert.Equal("64000", (string)receptor.Attribute("DomicilioFiscalReceptor")!); // el del lugar de expedición
        Assert.Equal("05", (string)comp.Element(Cfdi + "InformacionGlobal")!.Attribute("Meses")!); // mes de la fecha
    }

    /// <summary>
    /// A payment made in dollars against a peso invoice. The related document's EquivalenciaDR
    /// converts its peso amount into the payment's currency.
    /// </summary>
    [Fact]
    public void CFDIXmlBuilder_PagoEnDolaresDeFacturaEnPesosVaEnDolares()
    {
        // TipoCambioP and EquivalenciaDR are both 17.5, so 1750 pesos paid on the invoice becomes
        // a Monto of 100 dollars, and the totals node converts back to pesos.
        var pago = new ComplementoPagoFiscalData
        {
            Folio = "7", FechaComprobante = new DateTime(2024, 5, 10, 12, 0, 0), LugarExpedicion = "64000",
            ReceptorRFC = "ABC010101AB1", ReceptorNombre = "CLIENTE", ReceptorCP = "06600", ReceptorRegimen = "601",
            FechaPago = new DateTime(2024, 5, 10, 12, 0, 0), MonedaP = "USD", TipoCambioP = 17.5m,
            DocumentosRelacionados =
            {
                new ComplementoPagoDocumentoRelacionado
                {
                    UuidFacturaRelacionada = "6F1C2B3A-0000-4000-8000-000000000001", MonedaDR = "MXN",
                    ImpSaldoAnt = 1750m, ImpPagado = 1750m, NumParcialidad = 1, EquivalenciaDR = 17.5m,
                },
            },
        };

        // The same issuer as the invoice helper. GenerarXmlComplementoPago takes the same
        // certificate number and last argument as ConstruirXmlConXDocument.
        var xml = XDocument.Parse(new CFDIXmlBuilder(new EmisorCfdi("EMI010101AAA", "EMISOR", "601"))
            .GenerarXmlComplementoPago(pago, "30001000000400002434", "QUJD"));
        // Payment complement nodes use their own namespace, separate from the Cfdi one, so Pago
        // and Totales are not found under Cfdi.
        XNamespace pago20 = "http://www.sat.gob.mx/Pagos20";

        Assert.Equal("100.00", (string)xml.Descendants(pago20 + "Pago").Single().Attribute("Monto")!);              // 1750 / 17.5
        Assert.Equal("1750.00", (string)xml.Descendants(pago20 + "Totales").Single().Attribute("MontoTotalPagos")!); // 100 x 17.5
    }

    /// <summary>
    /// Mixes a dollar invoice and a peso invoice in one dollar payment, checking that each
    /// document's taxes are converted before they are added into TrasladoP.
    /// </summary>
    [Fact]
    public void CFDIXmlBuilder_PagoEnDolaresConvierteImpuestosPYTotales()
    {
        // Builds a fully paid related document carrying one IVA tax at 16 %, with the import
        // computed as base times 0.16. For example, base 50 gives 8 and base 1000 gives 160.
        ComplementoPagoDocumentoRelacionado Docto(string uuid, string moneda, decimal pagado, decimal equiv, decimal baseIva) => new()
        {
            UuidFacturaRelacionada = uuid, MonedaDR = moneda, ImpSaldoAnt = pagado, ImpPagado = pagado, NumParcialidad = 1, EquivalenciaDR = equiv,
            Impuestos = { new ImpuestoComplementoDR { TasaOCuota = 0.16m, Base = baseIva, Importe = baseIva * 0.16m } },
        };
        // The payment rate is 20. The dollar invoice has equivalence 1, so its amounts pass
        // unchanged; the peso invoice has equivalence 20, so its amounts are divided by 20.
        var pago = new ComplementoPagoFiscalData
        {
            Folio = "8", FechaComprobante = new DateTime(2024, 5, 10, 12, 0, 0), LugarExpedicion = "64000",
            ReceptorRFC = "ABC010101AB1", ReceptorNombre = "CLIENTE", ReceptorCP = "06600", ReceptorRegimen = "601",
            FechaPago = new DateTime(2024, 5, 10, 12, 0, 0), MonedaP = "USD", TipoCambioP = 20m,
            DocumentosRelacionados =
            {
                Docto("6F1C2B3A-0000-4000-8000-000000000002", "USD", 58m, 1m, 50m),     // factura en dólares
                Docto("6F1C2B3A-0000-4000-8000-000000000003", "MXN", 1160m, 20m, 1000m), // factura en pesos
            },
        };

        var xml = XDocument.Parse(new CFDIXmlBuilder(new EmisorCfdi("EMI010101AAA", "EMISOR", "601"))
            .GenerarXmlComplementoPago(pago, "30001000000400002434", "QUJD"));
        XNamespace pago20 = "http://www.sat.gob.mx/Pagos20";
        // Single() asserts that both documents, having the same 0.16 rate, were merged into one
        // TrasladoP instead of one per document.
        var trasladoP = xml.Descendants(pago20 + "TrasladoP").Single();
        // Totales carries the payment-level figures converted to pesos with TipoCambioP, unlike
        // TrasladoP, which stays in the payment currency.
        var totales = xml.Descendants(pago20 + "Totales").Single();

        Assert.Equal("100.00", (string)trasladoP.Attribute("BaseP")!);    // 50 + 1000 / 20, en dólares
        Assert.Equal("16.00", (string)trasladoP.Attribute("ImporteP")!);  // 8 + 160 / 20
        Assert.Equal("2000.00", (string)totales.Attribute("TotalTrasladosBaseIVA16")!);     // 100 x 20, en pesos
        Assert.Equal("320.00", (string)totales.Attribute("TotalTrasladosImpuestoIVA16")!);  // 16 x 20
    }

    // Job #21: CFDI tax engine (per-concept taxes and document totals)
    [Fact]
    public void MotorImpuestos_IvaIepsYRetencionesDelComprobante()
    {
        // Three concepts isolate three rules: a line discount, IEPS at 8 % that raises the IVA
        // base, and retentions of ISR and IVA at 10 % each.
        var conceptos = new[]
        {
            new ConceptoImpuestoInput { Cantidad = 2m, ValorUnitario = 50m, Descuento = 10m, IvaTasa = 0.16m },
            new ConceptoImpuestoInput { Cantidad = 1m, ValorUnitario = 100m, IvaTasa = 0.16m, TieneIeps = true, IepsTasaOCuota = 0.08m },
            new ConceptoImpuestoInput { Cantidad = 1m, ValorUnitario = 200m, IvaTasa = 0.16m, RetIsrTasa = 0.10m, RetIvaTasa = 0.10m },
        };

        // Called without a configuration, so the engine's default rounding scheme applies.
        var r = MotorImpuestos.Calcular(conceptos);

        Assert.Equal(17.28m, r.Conceptos[1].ImporteIva);   // (100 + 8 de IEPS) * 0.16
        // Summaries are keyed by tax code, 002 for IVA and 003 for IEPS. Single() also proves that
        // the three IVA concepts were grouped into one entry.
        var iva = r.ResumenTraslados.Single(t => t.Impuesto == "002");
        Assert.Equal(398m, iva.Base);                      // 90 + 108 + 200
        Assert.Equal(63.68m, iva.Importe);                 // 14.40 + 17.28 + 32.00
        Assert.Equal(8m, r.ResumenTraslados.Single(t => t.Impuesto == "003").Importe);
        Assert.Equal(71.68m, r.TotalTraslados);            // 63.68 + 8
        Assert.Equal(40m, r.TotalRetenciones);             // 20 ISR + 20 IVA
        Assert.Equal(421.68m, r.Total);                    // 400 - 10 + 71.68 - 40
    }

    /// <summary>
    /// Covers three concept shapes that must not produce an ordinary IVA amount on their own: not
    /// subject to tax, exempt, and IEPS as a fixed amount per unit.
    /// </summary>
    [Fact]
    public void MotorImpuestos_NoObjetoExentoYIepsPorCuota()
    {
        var noObjeto = Concepto(1m, 100m);
        // ObjetoImp "01" marks the concept as not subject to tax, so its 100 counts in the total
        // but it gets no tax nodes at all.
        noObjeto.ObjetoImp = "01";
        var exento = Concepto(1m, 50m);
        // Exempt IVA still yields a Traslado node, but its Importe stays null rather than zero.
        exento.IvaTipoFactor = TipoFactor.Exento;
        var cuota = Concepto(3m, 10m);
        cuota.TieneIeps = true;
        // With the Cuota factor, IepsTasaOCuota is an amount per unit: 3 pieces times 1.5 gives
        // 4.50, and IVA is then charged on 30 plus 4.50.
        cuota.IepsTipoFactor = TipoFactor.Cuota;
        cuota.IepsTasaOCuota = 1.5m;

        var r = MotorImpuestos.Calcular(new[] { noObjeto, exento, cuota });

        Assert.Empty(r.Conceptos[0].Traslados);                     // 01: sin nodos ni impuesto
        Assert.Null(r.Conceptos[1].Traslados.Single().Importe);      // exento: nodo sin importe
        Assert.Equal(4.50m, r.Conceptos[2].ImporteIeps);             // 3 piezas * 1.50
        Assert.Equal(5.52m, r.Conceptos[2].ImporteIva);              // (30 + 4.50) * 0.16
        Assert.Equal(190.02m, r.Total);                              // 100 + 50 + 30 + 4.50 + 5.52
    }

    [Fact]
    public void MotorImpuestos_DosDecimalesPorConceptoRedondeaCadaUno()
    {
        // Three identical concepts of 0.05 at 16 % give 0.008 of IVA each. This amount lands on a
        // rounding boundary, so the two schemes produce different totals.
        var conceptos = new[] { Concepto(1m, 0.05m), Concepto(1m, 0.05m), Concepto(1m, 0.05m) };

        // Two-decimal rounding per concept rounds each 0.008 up to 0.01 before adding.
        var dos = MotorImpuestos.Calcular(conceptos, new ImpuestoConfig { Redondeo = EsquemaRedondeo.DosDecimalesPorConcepto });
        // Six-decimal rounding keeps 0.008 per concept and rounds only the 0.024 sum.
        var seis = MotorImpuestos.Calcular(conceptos, new ImpuestoConfig { Redondeo = EsquemaRedondeo.SeisDecimalesPorConcepto });

        Assert.Equal(0.03m, dos.TotalTraslados);  // 0.008 -> 0.01 por concepto, * 3
        Assert.Equal(0.02m, seis.TotalTraslados); // 0.008 * 3 = 0.024 -> 0.02 al sumar
    }

    [Fact]
    public void CfdiImpuestosConfig_UnNoApagaElTrasladoDeIva()
    {
        // Only the first argument is set, to "NO", and the other seven are null, so the assertion
        // isolates how that single value affects the IVA transfer flag.
        var config = CfdiImpuestosConfig.Crear("NO", null, null, null, null, null, null, null);

        Assert.False(config.TrasladoIvaActivo); // sin el "NO" se queda en su valor por omisión, activo
    }

    [Fact]
    public void CfdiAgregacion_ProrrateaImpuestosDeLaFacturaAlPagoParcial()
    {
        // Se paga la mitad de 316.40: factor 0.5 sobre las bases de la factura.
        var imp = CfdiAgregacion.ProrratearImpuestosFactura(Xml(Factura()), 158.20m, 316.40m);

        var iva = imp.Single(i => i.Tipo == "Traslado" && i.Impuesto == "002");
        Assert.Equal(145m, iva.Base);     // 290 * 0.5
        Assert.Equal(23.20m, iva.Importe); // 145 * 0.16
        var isr = imp.Single(i => i.Tipo == "Retencion" && i.Impuesto == "001");
        Assert.Equal(10m, isr.Importe);   // 200 * 0.5 * 0.10
        // A paid amount of zero yields a factor of zero, and the result is an empty list rather
        // than entries with zero bases.
        Assert.Empty(CfdiAgregacion.ProrratearImpuestosFactura(Xml(Factura()), 0m, 316.40m));
    }

    // Job #22: Payroll CFDI (nómina 1.2) XML and stamping decisions
    [Fact]
    public void TotalesPercepcionesNomina_SueldosSeparacionYGravadoExento()
    {
        // Each tuple is a perception type, its taxed amount and its exempt amount. Type " 022 " is
        // written with spaces and still counts as separation pay, so the type is trimmed before it
        // is classified.
        var t = TotalesPercepcionesNomina.Calcular(new[] { ("001", 5000m, 0m), ("019", 300m, 300m), (" 022 ", 1000m, 2000m) });

        Assert.Equal(5600m, t.TotalSueldos);                  // 5000 + 300 + 300
        Assert.Equal(3000m, t.TotalSeparacionIndemnizacion);  // 1000 + 2000 (prima de antigüedad)
        Assert.Null(t.TotalJubilacionPensionRetiro);          // sin jubilación, sin atributo
        Assert.Equal(6300m, t.TotalGravado);                  // 5000 + 300 + 1000
        Assert.Equal(2300m, t.TotalExento);                   // 300 + 2000
        Assert.Equal(8600m, t.TotalPercepciones);
    }

    /// <summary>
    /// Separation perceptions need their extra data: without it (false) there is a reason not to
    /// stamp, and with it (true) the reason is null.
    /// </summary>
    [Fact]
    public void TotalesPercepcionesNomina_SeparacionSinSusDatosNoSeTimbra()
    {
        Assert.NotNull(TotalesPercepcionesNomina.MotivoNoTimbrable(new[] { "001", "022" }, false));
        Assert.Null(TotalesPercepcionesNomina.MotivoNoTimbrable(new[] { "001", "022" }, true));
        Assert.NotNull(TotalesPercepcionesNomina.MotivoNoTimbrable(new[] { "039" }, true)); // la jubilación no se cubre
    }

    [Fact]
    public void CFDINominaXmlBuilder_ConceptoLlevaElDescuentoDeLasDeducciones()
    {
        // One perception of 10000, all taxed, and an ISR deduction of 1500. Deductions should
        // appear as the discount of the receipt and of its single concept.
        var d = new NominaFiscalData
        {
            Serie = "N", Folio = "1", Fecha = new DateTime(2024, 5, 15, 12, 0, 0), LugarExpedicion = "64000",
            ReceptorRFC = "XAXX010101000", ReceptorNombre = "EMPLEADO", EmpleadoCurp = "XEXX010101HNEXXXA4",
            Percepciones = { new NominaPercepcionFiscalData { TipoPercepcion = "001", Clave = "001", Concepto = "Sueldo", ImporteGravado = 10000m } },
            Deducciones = { new NominaDeduccionFiscalData { TipoDeduccion = "002", Clave = "002", Concepto = "ISR", Importe = 1500m } },
        };

        var comp = XDocument.Parse(new CFDINominaXmlBuilder(new EmisorCfdi("EMI010101AAA", "EMISOR", "601"))
            .ConstruirXmlConXDocument(d, "30001000000400002434", "QUJD")).Root!;

        Assert.Equal("1500.00", (string)comp.Attribute("Descuento")!);
        Assert.Equal("1500.00", (string)comp.Element(Cfdi + "Conceptos")!.Element(Cfdi + "Concepto")!.Attribute("Descuento")!); // igual al del comprobante
    }

    // Job #23: CFDI XSD validation and printed representation
    [Fact]
    public void CfdiRepresentacionImpresa_LeeTotalesEImpuestosDelXml()
    {
        // Leer parses the builder's own output, so the figures it reads must match those the
        // builder wrote for the fixture.
        var c = CfdiRepresentacionImpresa.Leer(Xml(Factura()))!;

        Assert.Equal(300m, c.SubTotal);
        Assert.True(c.TieneDescuento);
        Assert.Equal(10m, c.Descuento);
        Assert.Equal(316.40m, c.Total);
        Assert.Equal(46.40m, c.IvaTrasladado);
        Assert.Equal(20m, c.IsrRetenido);
        Assert.Equal(2, c.Conceptos.Count);
        Assert.Equal("ABC010101AB1", c.Receptor.Rfc);
        // A string that is not well-formed XML makes Leer return null instead of throwing.
        Assert.Null(CfdiRepresentacionImpresa.Leer("<no es un cfdi"));
    }

    // Job #24: CSD / e.firma certificate check
    [Fact]
    public void ValidacionCsd_CertificadoVigenteConSuLlave()
    {
        // The arguments are certificate bytes, key bytes, password, the expected RFC, and a
        // reference date inside the certificate's validity window.
        var informe = ValidacionCsd.Validar(Convert.FromBase64String(CerPrueba), Convert.FromBase64String(KeyPrueba),
            "12345678a", "AAA010101AAA", new DateTime(2020, 6, 1));

        // Texto() is passed as the assertion message, so a failure prints the full report of
        // findings.
        Assert.True(informe.SePuedeTimbrar, informe.Texto());
        Assert.Equal("30001000000400002434", informe.NumeroCertificado);
        Assert.Equal("AAA010101AAA", informe.RfcDelCertificado);
        // Among the findings is the check that the private key matches the certificate's public
        // key.
        Assert.Contains(informe.Hallazgos, h => h.Que == "El .key corresponde al .cer");
    }

    [Fact]
    public void ValidacionCsd_VencidoPorVencerOtroRfcYContrasenaMala()
    {
        var cer = Convert.FromBase64String(CerPrueba);
        var key = Convert.FromBase64String(KeyPrueba);

        // Each call changes one input from the valid case: a date after expiry, a date close to
        // expiry, another RFC, or a wrong password.
        var vencido = ValidacionCsd.Validar(cer, key, "12345678a", "AAA010101AAA", new DateTime(2024, 6, 1));
        var porVencer = ValidacionCsd.Validar(cer, key, "12345678a", "AAA010101AAA", new DateTime(2020, 12, 1)); // 31 días
        var otroRfc = ValidacionCsd.Validar(cer, key, "12345678a", "BBB010101BBB", new DateTime(2020, 6, 1));
        var malaClave = ValidacionCsd.Validar(cer, key, "otra", "AAA010101AAA", new DateTime(2020, 6, 1));

        Assert.False(vencido.SePuedeTimbrar);
        Assert.Contains(vencido.Hallazgos, h => h.Nivel == NivelCsd.Error && h.Que.Contains("VENCIDO"));
        // A certificate that is close to expiry raises only the overall level to a warning, and
        // stamping stays allowed.
        Assert.Equal(NivelCsd.Advertencia, porVencer.Nivel);
        Assert.True(porVencer.SePuedeTimbrar);
        Assert.Contains(otroRfc.Hallazgos, h => h.Nivel == NivelCsd.Error && h.Que.Contains("OTRO RFC"));
        Assert.Contains(malaClave.Hallazgos, h => h.Nivel == NivelCsd.Error && h.Que.Contains("contraseña"));
    }

    // Job #25: Invoice receiver (customer fiscal data) review and PAC error diagnosis
    [Fact]
    public void ReceptorFactura_RevisaDatosDelCliente()
    {
        // The RFC is given in lowercase with dashes and passes after normalization. The name, the
        // four-digit postal code and the incomplete email each produce a finding.
        var h = ReceptorFactura.Revisar(new ReceptorFactura.Datos("Acme  Comercial S.A. de C.V.", "abc-010101-ab1", "6400",
            "601 - General de Ley", "G03 - Gastos en general", "x@y", "64000"));

        // El RFC se normaliza a ABC010101AB1 y pasa; el régimen de capital y el correo solo avisan.
        Assert.Equal("Nombre,CodigoPostal,Correo", string.Join(",", h.Select(x => x.Campo)));
        Assert.Equal(ReceptorFactura.Campo.CodigoPostal, h.Single(x => x.Bloquea).Campo); // 4 dígitos
    }

    [Fact]
    public void ReceptorFactura_RfcGenericoExige616S01YCpDeExpedicion()
    {
        // The generic general-public RFC requires regime 616, use S01 and the expedition postal
        // code. Passing 601, G03 and another postal code produces three blocking findings.
        var h = ReceptorFactura.Revisar(new ReceptorFactura.Datos("PUBLICO EN GENERAL", "XAXX010101000", "06600", "601", "G03", "", "64000"));

        Assert.Equal(3, h.Count(x => x.Bloquea)); // régimen, uso y código postal
        // For the generic RFC, the postal code written to the XML is the expedition one. For a
        // named RFC, an invalid four-digit postal code throws instead of being replaced.
        Assert.Equal("64000", ReceptorFactura.CodigoPostalParaXml("XAXX010101000", "06600", "64000"));
        Assert.Throws<InvalidOperationException>(() => ReceptorFactura.CodigoPostalParaXml("ABC010101AB1", "6400", "64000"));
    }

    // Job #26: PAC outcomes: ambiguous stamping, one live invoice per ticket, cancellation confirmation
    [Fact]
    public void TimbradoUnicoTicket_OtraFacturaVivaImpideTimbrar()
    {
        // Only one sibling is both stamped and not cancelled. The cancelled one and the one marked
        // EsEgreso must be ignored when searching for a clash.
        var hermanas = new[]
        {
            new TimbradoUnicoTicket.Hermana(3, "A-3", "U3", Cancelada: true, Timbrada: true, false, false, false),
            new TimbradoUnicoTicket.Hermana(5, "A-5", "U5", false, Timbrada: true, false, false, false),
            new TimbradoUnicoTicket.Hermana(4, "NC-4", "U4", false, true, false, false, EsEgreso: true),
        };

        // The two leading flags are false, so the decision rests only on the sibling invoices.
        var v = TimbradoUnicoTicket.Decidir(false, false, hermanas);

        Assert.False(v.Procede);
        Assert.Equal(5, v.Choca!.IdFactura); // la cancelada y la nota de crédito no cuentan
    }

    /// <summary>
    /// Across five SAT outcomes, only a confirmed cancellation releases the ticket. A rejected
    /// request still counts as not yet registered when the recent flag is set.
    /// </summary>
    [Theory]
    [InlineData(EstadoCfdiSat.Cancelado, "", false, ConfirmacionCancelacionCfdi.Desenlace.Firme)]
    [InlineData(EstadoCfdiSat.Vigente, "En proceso", false, ConfirmacionCancelacionCfdi.Desenlace.EsperandoAlReceptor)]
    [InlineData(EstadoCfdiSat.Vigente, "Solicitud rechazada", false, ConfirmacionCancelacionCfdi.Desenlace.Rechazada)]
    [InlineData(EstadoCfdiSat.Vigente, "Solicitud rechazada", true, ConfirmacionCancelacionCfdi.Desenlace.SinRegistrarAun)]
    [InlineData(EstadoCfdiSat.NoEncontrado, "", false, ConfirmacionCancelacionCfdi.Desenlace.NoEncontrado)]
    public void ConfirmacionCancelacionCfdi_SoloLaCanceladaLiberaElTicket(EstadoCfdiSat estado, string estatus, bool recien,
        ConfirmacionCancelacionCfdi.Desenlace esperado)
    {
        // The request dates are the same on every row, so the outcome varies only with the SAT
        // status, the status text and the recent flag.
        var d = ConfirmacionCancelacionCfdi.Decidir(true, estado, estatus, recien, new DateTime(2024, 5, 1), new DateTime(2024, 5, 2));

        Assert.Equal(esperado, d);
        // Libera must be true for Firme and false for each of the other four outcomes.
        Assert.Equal(esperado == ConfirmacionCancelacionCfdi.Desenlace.Firme, ConfirmacionCancelacionCfdi.Libera(d));
    }

    [Fact]
    public void CancelacionPac_RespuestaJsonConSuccessFalsoNoCancela()
    {
        // PACService es interna (los InternalsVisibleTo de IxriZo no se generan): se llega por su tipo.
        var validar = typeof(PerfilFiscalService).Assembly.GetType("IxriZo.Fiscal.PACService")!
            .GetMethod("ValidarRespuestaCancelacionRest", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

        // MethodInfo.Invoke wraps any exception the method throws in a TargetInvocationException,
        // so the PAC message is read from InnerException.
        var ex = Assert.Throws<System.Reflection.TargetInvocationException>(() =>
            validar.Invoke(null, new object[] { "{\"success\": false, \"message\": \"UUID no encontrado\"}", "U1" }));

        Assert.Equal("PAC cancelación rechazada: UUID no encontrado", ex.InnerException!.Message);
    }

    // Job #27: Decide whether/how a sale ticket is invoiced (and its receivable plan)
    [Fact]
    public void MetodoPagoTicket_TicketLiquidadoVaEnPueConLaFormaDeMayorMonto()
    {
        // Each Cobro is a payment form and an amount, with an optional flag for customer credit.
        // Forms "4" and "04" are added together, so the form is padded to two digits before
        // grouping.
        var cobros = new[]
        {
            new MetodoPagoTicket.Cobro("1", 60m), new MetodoPagoTicket.Cobro("4", 40m), new MetodoPagoTicket.Cobro("04", 30m),
            new MetodoPagoTicket.Cobro("99", 500m), new MetodoPagoTicket.Cobro("3", 200m, esCreditoClientes: true),
        };

        // A pending balance of zero means the ticket is settled, which leads to PUE with the form
        // that collected the most.
        var d = MetodoPagoTicket.Decidir(0m, cobros);

        Assert.True(d.EsPue);
        Assert.Equal("04", d.FormaSat); // tarjeta 40 + 30 = 70 > efectivo 60; la 99 y el crédito no cuentan
    }

    [Fact]
    public void MetodoPagoTicket_SaldoPendienteVaEnPpdYPueNoAdmite99()
    {
        // Even one cent of pending balance switches the method to PPD, whose form becomes 99.
        var conSaldo = MetodoPagoTicket.Decidir(0.01m, new[] { new MetodoPagoTicket.Cobro("01", 100m) });
        // The only collection is on customer credit, which is not counted, so the fallback form
        // "99" is offered. PUE refuses it, which leaves the form empty.
        var soloCredito = MetodoPagoTicket.Decidir(0m, new[] { new MetodoPagoTicket.Cobro("03", 100m, true) }, "99");

        Assert.Equal(("PPD", "99", false), (conSaldo.Metodo, conSaldo.FormaSat, conSaldo.Liquidado));
        Assert.Equal("", soloCredito.FormaSat); // la 99 por omisión no se admite en PUE
        Assert.False(MetodoPagoTicket.ParaTimbrar("E", "PPD", "01").Timbrable); // egreso solo en PUE
    }

    // Job #28: Global / consolidated invoice (factura global)
    [Fact]
    public void DescuentoFacturaConsolidada_RepartePorImporteYRecalculaIva()
    {
        // Both rows are taxed at exactly 16 %: 48 on 300 and 16 on 100. This is the condition the
        // planner checks before recalculating IVA on the discounted amounts.
        var renglones = new[]
        {
            new DescuentoFacturaConsolidada.RenglonLote(0, 300m, 0m, 48m, 0.16m),
            new DescuentoFacturaConsolidada.RenglonLote(1, 100m, 0m, 16m, 0.16m),
        };

        // A discount of 40 is spread in proportion to each row's amount, and IVA is recalculated
        // on what remains.
        var p = DescuentoFacturaConsolidada.Planear(renglones, 40m);

        Assert.True(p.SePuede);
        Assert.Equal(new[] { 30m, 10m }, p.Renglones.Select(r => r.DescuentoNuevo)); // 40 * 300/400, 40 * 100/400
        Assert.Equal(360m, p.BaseFinal);      // 270 + 90
        Assert.Equal(57.60m, p.ImpuestoFinal); // 43.20 + 14.40
    }

    [Fact]
    public void DescuentoFacturaConsolidada_ResiduoAlMayorTopeEIepsPorCuota()
    {
        var iguales = Enumerable.Range(0, 3).Select(i => new DescuentoFacturaConsolidada.RenglonLote(i, 100m, 0m, 16m, 0.16m)).ToList();
        // A tax of 5 on 100 does not match the declared 0.16 rate, so the planner cannot re-derive
        // IVA and refuses the plan.
        var conCuota = new[] { new DescuentoFacturaConsolidada.RenglonLote(0, 100m, 0m, 5m, 0.16m) };

        var p = DescuentoFacturaConsolidada.Planear(iguales, 10m);

        Assert.Equal(new[] { 3.34m, 3.33m, 3.33m }, p.Renglones.Select(r => r.DescuentoNuevo)); // 3.33 * 3 = 9.99, el centavo al primero
        Assert.False(DescuentoFacturaConsolidada.Planear(iguales, 300.01m).SePuede); // más que lo facturado
        Assert.False(DescuentoFacturaConsolidada.Planear(conCuota, 10m).SePuede);    // 5 no es 16 % de 100
    }

    // Job #29: Per-line fiscal data: SAT unit key, tax scheme, IEPS breakdown and IEPS report
    [Fact]
    public void IepsReporte_DesglosaIepsIvaYDevolucion()
    {
        // 2 piezas: base 100, IEPS 8 % = 8, IVA 16 % de 108 = 17.28; total 125.28. Se devuelve una.
        var d = IepsReporte.Desglosar(new IepsReporte.Renglon(2m, 125.28m, 25.28m, 8m, 1m));

        Assert.Equal(100m, d.BaseGravable); // 125.28 - 25.28
        Assert.Equal(17.28m, d.Iva);        // 25.28 - 8
        Assert.Equal(0.08m, d.Tasa);        // 8 / 100
        Assert.Equal(50m, d.BaseNeta);      // 100 - 100 * 1/2
        Assert.Equal(4m, d.IepsNeto);       // 8 - 8 * 1/2
    }

    [Fact]
    public void IepsReporte_TrasladadoIncoherenteYDevolucionExcesiva()
    {
        // The transferred tax of 5 is less than the IEPS of 8 on this line, which cannot happen
        // when IVA is added on top. The line is flagged, and the IVA it would imply is floored at
        // zero.
        var incoherente = IepsReporte.Desglosar(new IepsReporte.Renglon(1m, 108m, 5m, 8m));
        // Three units are returned out of two sold, so the return is capped at the quantity sold
        // and the net IEPS drops to zero.
        var excesiva = IepsReporte.Desglosar(new IepsReporte.Renglon(2m, 125.28m, 25.28m, 8m, 3m));

        Assert.Equal(IepsReporte.Motivo.TrasladadoIncoherente, incoherente.Motivo);
        Assert.Equal(0m, incoherente.Iva);           // 5 - 8 < 0: no hay IVA negativo
        Assert.Equal(IepsReporte.Motivo.DevolucionExcedeLoVendido, excesiva.Motivo);
        Assert.Equal(0m, excesiva.IepsNeto);         // la devolución se topa en lo vendido
    }

    // Job #30: Credit notes (CFDI egreso): amount, cap, series
    [Fact]
    public void NotaCreditoImporte_DesglosaConLaTasaDeLaFacturaOrigen()
    {
        // Removing the service concept leaves a single concept at 16 %, so the origin invoice has
        // one IVA rate for the credit note to reuse.
        var origen = Factura();
        origen.Conceptos.RemoveAt(1);
        var lectura = NotaCreditoImporte.LeerDelOrigen(Xml(origen));

        // The true argument says the amount already includes IVA, so 116 splits into 100 plus 16
        // at the rate read from the origin invoice.
        var conIva = NotaCreditoImporte.Desglosar(116m, true, lectura);
        var redondeo = NotaCreditoImporte.Desglosar(100m, true, lectura);

        Assert.True(lectura.Puede);
        Assert.Equal(0.16m, lectura.TasaIva);
        Assert.Equal(new NotaCreditoImporte.Desglose(100m, 16m, 116m), conIva);
        Assert.Equal(new NotaCreditoImporte.Desglose(86.21m, 13.79m, 100m), redondeo); // 100 / 1.16 = 86.206 -> 86.21
    }

    [Fact]
    public void NotaCreditoTope_NoPasaDeLoQueQuedaPorAcreditar()
    {
        // The origin invoice totals 1160, of which 1000 is already credited, so 160 remains
        // available.
        var origen = new NotaCreditoTope.Origen("A-10", 1160m, false, true, false, 1000m);

        var excede = NotaCreditoTope.Decidir(origen, 200m);
        // 160.004 exceeds the 160 still available by less than half a cent, so it still proceeds.
        var cabe = NotaCreditoTope.Decidir(origen, 160.004m);

        Assert.False(excede.Procede);
        Assert.Equal(160m, excede.Disponible); // 1160 - 1000
        Assert.True(cabe.Procede);             // dentro de la tolerancia de medio centavo
        // The same origin marked as cancelled refuses even a small credit note of 10.
        Assert.False(NotaCreditoTope.Decidir(origen with { Cancelada = true }, 10m).Procede);
    }

    // Job #31: Payment complement (REP) eligibility and diagnosis
    [Fact]
    public void ComplementoSaldoCongelado_SaldoYParcialidadVigentesPasan()
    {
        // The row asks for installment 2 with a balance of 600. The state callback must agree with
        // both values for the check to return null.
        var renglones = new[] { new ComplementoSaldoCongelado.Renglon(7, "A-7", 2, 600m) };

        // Total 1000, pagado timbrado 400 -> saldo 600, y toca la parcialidad 1 + 1 = 2.
        Assert.Null(ComplementoSaldoCongelado.Revisar(renglones, _ => new ComplementoSaldoCongelado.EstadoFactura(1000m, 400m, 0m, 1)));
    }

    [Fact]
    public void ComplementoSaldoCongelado_NotaDeCreditoPosteriorBloquea()
    {
        var renglones = new[] { new ComplementoSaldoCongelado.Renglon(7, "A-7", 2, 600m) };

        // A later credit note of 100 lowers the real balance to 500, so the frozen balance of 600
        // no longer matches and a blocking reason is returned.
        var motivo = ComplementoSaldoCongelado.Revisar(renglones, _ => new ComplementoSaldoCongelado.EstadoFactura(1000m, 400m, 100m, 1));

        Assert.Contains("hoy le toca la parcialidad 2 con saldo $500.00", motivo); // 1000 - 400 - 100
    }
}
