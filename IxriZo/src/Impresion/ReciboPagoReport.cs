/*
 * Builds a payment receipt report. The constructor declares the named parameters that the caller
 * fills, then lays out the detail band from top to bottom using a running y offset. The blocks
 * are, in order: company header, counterparty, concept and amount, payment method, balances,
 * optional notes, signature and footer. EsAngosto switches the layout from a label and its value
 * side by side to each on its own full-width row. Every text is a report expression reading
 * [Parameters.X], so the names used in the layout must match the ones declared in CrearParametros.
 * The final y becomes the detail band height.
 */
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;
using System.Collections.Generic;

namespace IxriZo.Impresion
{
    /// <summary>
    /// RECIBO DE PAGO de cuenta por cobrar o por pagar.
    /// Saldo anterior − Este pago = Saldo actual.
    /// </summary>
    public sealed class ReciboPagoReport : DocumentoEditableReport
    {
        /// <summary>
        /// Passes a null format to the other constructor, so both constructors run the same
        /// parameter and layout setup.
        /// </summary>
        public ReciboPagoReport() : this(null)
        {
        }

        public ReciboPagoReport(FormatoImpresion formato) : base(formato)
        {
            DisplayName = "ReciboPago";
            // Parameters are declared before the layout is built, because the layout expressions
            // refer to them by name.
            CrearParametros();
            CrearMaqueta();
        }

        private void CrearParametros()
        {
            Param("TituloDocumento", typeof(string), "RECIBO DE PAGO");
            Param("Folio", typeof(string), "");
            Param("Fecha", typeof(string), "");
            // The counterparty label starts as "Cliente:" and can be changed by setting this
            // parameter, since the layout binds it through [Parameters.ContraparteEtiqueta].
            Param("ContraparteEtiqueta", typeof(string), "Cliente:");
            Param("ContraparteNombre", typeof(string), "");
            Param("ContraparteRFC", typeof(string), "");
            Param("ContraparteDomicilio", typeof(string), "");
            Param("Concepto", typeof(string), "");
            // Importe is read in two places: the amount line and the "Este pago" line of the
            // balance block.
            Param("Importe", typeof(decimal), 0m);
            Param("ImporteLetra", typeof(string), "");
            Param("Moneda", typeof(string), "MXN");
            Param("FormaPago", typeof(string), "");
            Param("Referencia", typeof(string), "");
            // Saldos como número.
            Param("SaldoAnterior", typeof(decimal), 0m);
            Param("SaldoNuevo", typeof(decimal), 0m);
            Param("DocumentosAplicados", typeof(string), "");
            Param("UuidRelacionado", typeof(string), "");
            Param("Observaciones", typeof(string), "");
            Param("SalvoBuenCobro", typeof(string), "");
            Param("RecibioNombre", typeof(string), "");
            // Etiqueta bajo la línea de firma ("Recibí" por omisión).
            Param("FirmaEtiqueta", typeof(string), "Recibí");
        }

        private void CrearMaqueta()
        {
            // Vertical step between the three balance lines.
            const float renglon = 22f;
            var detail = new DevExpress.XtraReports.UI.DetailBand { HeightF = 100f };
            Bands.AddRange(new Band[]
            {
                new DevExpress.XtraReports.UI.TopMarginBand { HeightF = Papel.EsTermico ? 8 : 40 },
                detail,
                new DevExpress.XtraReports.UI.BottomMarginBand { HeightF = Papel.EsTermico ? 8 : 40 }
            });

            // Running vertical offset. Each block places its controls at y and then advances it by
            // the block's height, so moving a block means moving its y increments with it. On a
            // wide page the header runs 0, 22, 40, then 76 for the title, 110 for Folio and Fecha
            // on one row, and 138 for the rule.
            float y = 0;

            // PARTE 1 — Encabezado de empresa.
            detail.Controls.Add(Texto("[Parameters.EmpresaRazonSocial]", 0, y, Util, 11f, true, centrado: true, alto: 20));
            y += 22;
            detail.Controls.Add(Texto("'RFC: ' + [Parameters.EmpresaRFC]", 0, y, Util, 8.5f, alto: 20));
            y += 18;
            detail.Controls.Add(Texto("[Parameters.EmpresaDireccion]", 0, y, Util, 8.5f, centrado: true, alto: EsAngosto ? 44 : 30));
            y += EsAngosto ? 50 : 36;

            detail.Controls.Add(Titulo("[Parameters.TituloDocumento]", y));
            y += EsAngosto ? 28 : 34;
            detail.Controls.AddRange(Par("Folio:", "[Parameters.Folio]", 0, y, 0, false));
            // On narrow paper Fecha drops to its own row at x 0 instead of sitting at Col2 beside
            // Folio. The narrow header then runs 90 for the title, 118 for Folio, 140 for Fecha
            // and 168 for the rule.
            if (EsAngosto) { y += 22; }
            detail.Controls.AddRange(Par("Fecha:", "[Parameters.Fecha]", EsAngosto ? 0 : Col2, y, 0, false));
            y += 28;
            detail.Controls.Add(Linea(y));

            // PARTE 2 — Contraparte (etiqueta y datos).
            y += 12;
            // The label column is 35% of Util when narrow and 130 otherwise. Values take the
            // remaining width, Util - colIzq, or the full Util when narrow because they sit on the
            // next row.
            float colIzq = EsAngosto ? Util * 0.35f : 130;
            detail.Controls.Add(Texto("[Parameters.ContraparteEtiqueta]", 0, y, colIzq, 9f, negrita: true, alto: 20));
            if (EsAngosto) { y += 20; }
            detail.Controls.Add(Texto("[Parameters.ContraparteNombre]",
                EsAngosto ? 0 : colIzq, y, EsAngosto ? Util : Util - colIzq, 10f, negrita: true, centrado: true, alto: 20));
            y += 22;
            detail.Controls.Add(Texto("'RFC: ' + [Parameters.ContraparteRFC]",
                EsAngosto ? 0 : colIzq, y, EsAngosto ? Util : Util - colIzq, 8.5f, alto: 20));
            y += 20;
            detail.Controls.Add(Texto("[Parameters.ContraparteDomicilio]",
                EsAngosto ? 0 : colIzq, y, EsAngosto ? Util : Util - colIzq, 8.5f, centrado: true, alto: EsAngosto ? 44 : 30));
            y += EsAngosto ? 50 : 38;
            detail.Controls.Add(Linea(y));

            // PARTE 3 — Concepto e importe.
            y += 12;
            detail.Controls.Add(Fijo("Concepto:", 0, y, colIzq, 9f, negrita: true));
            if (EsAngosto) { y += 20; }
            detail.Controls.Add(Texto("[Parameters.Concepto]",
                EsAngosto ? 0 : colIzq, y, EsAngosto ? Util : Util - colIzq, 9f, centrado: true, alto: EsAngosto ? 46 : 34));
            y += EsAngosto ? 52 : 42;
            detail.Controls.Add(Fijo("Importe:", 0, y, colIzq, 12f, negrita: true));
            // Prints the amount with two decimals and group separators, followed by the currency
            // code. For example, 1234.5 with MXN gives "1,234.50 MXN" under a culture that groups
            // with commas. Multiline is enabled only in the wide layout.
            detail.Controls.Add(Texto("FormatString('{0:N2}', [Parameters.Importe]) + ' ' + [Parameters.Moneda]",
                colIzq, y, Util - colIzq, EsAngosto ? 12f : 16f, negrita: true, multilinea: !EsAngosto, alto: 20));
            y += EsAngosto ? 26 : 32;
            detail.Controls.Add(Texto("[Parameters.ImporteLetra]", 0, y, Util, 9f, centrado: true, alto: EsAngosto ? 46 : 34));
            y += EsAngosto ? 52 : 40;

            // PARTE 4 — Forma de pago y referencia.
            detail.Controls.AddRange(Par("Forma de pago:", "[Parameters.FormaPago]", 0, y, 0, false));
            if (EsAngosto) { y += 22; }
            detail.Controls.AddRange(Par("Referencia:", "[Parameters.Referencia]", EsAngosto ? 0 : Col2, y, 0, false));
            y += 28;
            detail.Controls.Add(Linea(y));

            // PARTE 5 — Saldos.
            y += 12;
            float wSaldo = EsAngosto ? Util : Util * 0.50f;
            detail.Controls.AddRange(Par("Saldo anterior:", "FormatString('{0:N2}', [Parameters.SaldoAnterior])", 0, y, wSaldo, false, true));
            y += renglon;
            // The format string puts a literal minus before the payment, so an Importe of 500
            // prints as -500.00. SaldoNuevo below is printed as supplied and is not computed from
            // the two values above it.
            detail.Controls.AddRange(Par("Este pago:", "FormatString('-{0:N2}', [Parameters.Importe])", 0, y, wSaldo, false, true));
            y += renglon;
            detail.Controls.AddRange(Par("Saldo actual:", "FormatString('{0:N2}', [Parameters.SaldoNuevo])", 0, y, wSaldo, negrita: true, derecha: true));
            y += 30;

            // PARTE 6 — Aplicación a documento(s).
            var xrLblAplicados = Texto("'Aplicado a: ' + [Parameters.DocumentosAplicados]", 0, y, Util, 8.5f, centrado: true, alto: EsAngosto ? 44 : 34);
            // This label is hidden at print time when DocumentosAplicados is empty. y still
            // advances after it, so its space stays reserved either way. The UUID, observations
            // and salvo buen cobro labels below work the same way.
            xrLblAplicados.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.DocumentosAplicados] <> ''"));
            detail.Controls.Add(xrLblAplicados);
            y += EsAngosto ? 50 : 38;

            var xrLblUuid = Texto("'CFDI relacionado: ' + [Parameters.UuidRelacionado]", 0, y, Util, 8.5f, centrado: true, alto: EsAngosto ? 34 : 20);
            xrLblUuid.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.UuidRelacionado] <> ''"));
            detail.Controls.Add(xrLblUuid);
            y += EsAngosto ? 40 : 22;

            var xrLblObs = Texto("[Parameters.Observaciones]", 0, y, Util, 8.5f, centrado: true, alto: EsAngosto ? 44 : 30);
            xrLblObs.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.Observaciones] <> ''"));
            detail.Controls.Add(xrLblObs);
            y += EsAngosto ? 50 : 34;

            // PARTE 7 — Leyenda Salvo buen cobro.
            var xrLblSalvo = Texto("[Parameters.SalvoBuenCobro]", 0, y, Util, 9f, negrita: true, alto: 20);
            xrLblSalvo.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.SalvoBuenCobro] <> ''"));
            detail.Controls.Add(xrLblSalvo);
            y += EsAngosto ? 40 : 46;

            // PARTE 8 — Espacio para firma.
            float wFirma = EsAngosto ? Util * 0.85f : 290;
            // Centers the signature block horizontally. For example, in the wide layout with Util
            // 500 and wFirma 290, xFirma is (500 - 290) / 2 = 105.
            float xFirma = (Util - wFirma) / 2f;
            detail.Controls.AddRange(Firma("", xFirma, y, wFirma));
            y += 26;
            detail.Controls.Add(Texto("[Parameters.RecibioNombre]", xFirma, y, wFirma, 8.5f, alto: 20));
            y += 18;
            // Etiqueta bajo la línea de firma.
            detail.Controls.Add(Texto("[Parameters.FirmaEtiqueta]", xFirma, y, wFirma, 8f, alto: 20));
            y += 26;

            // PARTE 9 — Pie del sistema.
            var pie = PieSistema(y);
            detail.Controls.Add(pie);
            // The footer advances y by its own height plus an 8-unit gap.
            y += pie.HeightF + 8;

            // The detail band height is set to the final offset so it matches the stacked content.
            // AjustarAlturaDeRollo receives the same total.
            detail.HeightF = y;
            AjustarAlturaDeRollo(y);
        }
    }
}
