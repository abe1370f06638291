/*
 * Builds the print layout of a promissory note (pagaré) on a DevExpress report: the constructor
 * registers named report parameters with defaults, then creates bands and controls whose
 * expressions read those parameters when the report is printed. The layout is placed top to bottom
 * with a running vertical offset. When EsAngosto is true, blocks are stacked in one column;
 * otherwise paired fields and the two parties' blocks sit side by side at Col2. The final offset
 * becomes the detail band's height and is also passed to AjustarAlturaDeRollo.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Pagaré.
    /// </summary>
    public sealed class PagareReport : DocumentoEditableReport
    {
        /// <summary>
        /// Chains to the main constructor with a null format.
        /// </summary>
        public PagareReport()
            : this(null)
        {
        }

        /// <summary>
        /// Sets the display name, then registers the parameters before building the layout that
        /// refers to them by name.
        /// </summary>
        public PagareReport(FormatoImpresion formato)
            : base(formato)
        {
            DisplayName = "Pagare";
            CrearParametros();
            CrearMaqueta();
        }

        /// <summary>
        /// Registers each parameter with its type and default value; callers overwrite these before
        /// printing, so the defaults show only when a value is not supplied.
        /// </summary>
        private void CrearParametros()
        {
            Param("Folio", typeof(string), "");
            Param("Parcialidad", typeof(int), 1);
            Param("TotalParcialidades", typeof(int), 1);
            Param("ParcialidadTexto", typeof(string), "");
            Param("FechaSuscripcion", typeof(string), "");
            Param("LugarSuscripcion", typeof(string), "");
            Param("FechaVencimiento", typeof(string), "");
            Param("LugarPago", typeof(string), "");
            Param("Importe", typeof(decimal), 0m);
            Param("ImporteLetra", typeof(string), "");
            Param("Moneda", typeof(string), "MXN");
            Param("BeneficiarioNombre", typeof(string), "");
            Param("BeneficiarioRFC", typeof(string), "");
            Param("BeneficiarioDomicilio", typeof(string), "");
            Param("SuscriptorNombre", typeof(string), "");
            Param("SuscriptorRFC", typeof(string), "");
            Param("SuscriptorDomicilio", typeof(string), "");
            Param("SuscriptorTelefono", typeof(string), "");
            Param("InteresMoratorio", typeof(string), "");
            Param("NoNegociable", typeof(string), "");
            Param("ReferenciaVenta", typeof(string), "");
            Param("SaldoCliente", typeof(string), "");
        }

        private void CrearMaqueta()
        {
            // The starting height of 100 is only provisional; it is replaced by the final computed
            // offset at the end of this method.
            var detail = new DetailBand { HeightF = 100F };
            Bands.AddRange(new Band[] {
                new TopMarginBand { HeightF = Papel.EsTermico ? 8F : 40F },
                detail,
                new BottomMarginBand { HeightF = Papel.EsTermico ? 8F : 40F }
            });

            // Running vertical offset: each block is placed at y, and y then grows by the block's
            // height plus a gap.
            float y = 0F;
            detail.Controls.Add(Titulo("'PAGARÉ'", y, 0F));
            // The title row takes 24 on narrow paper and 30 on wide paper.
            y += EsAngosto ? 24F : 30F;

            // Parcialidad + folio
            detail.Controls.Add(Texto("[Parameters.ParcialidadTexto]", 0F, y, Util * 0.6F, 9F, false, false, false, 20F));
            // Shares the same row as the instalment text; only the width and the seventh argument
            // differ.
            detail.Controls.Add(Texto("'Folio: ' + [Parameters.Folio]", 0F, y, Util, 9F, false, true, false, 20F));
            y += 24F;

            // Cantidad en número
            float anchoCant = EsAngosto ? Util * 0.35F : 100F;
            // On narrow paper the label takes 35% of Util and the amount takes the rest, e.g. Util
            // 200 gives 70 and 130; on wide paper the label width is fixed at 100.
            detail.Controls.Add(Fijo("Importe:", 0F, y, anchoCant, 11F, true, false));
            detail.Controls.Add(Texto("FormatString('{0:N2}', [Parameters.Importe]) + ' ' + [Parameters.Moneda]",
                anchoCant, y, Util - anchoCant, EsAngosto ? 11F : 14F, true, EsAngosto, false, 20F));
            y += EsAngosto ? 26F : 32F;

            // The separator line is followed by a 12-unit gap.
            detail.Controls.Add(Linea(y));
            y += 12F;

            // Cuerpo jurídico — el texto de una parcialidad
            detail.Controls.Add(Texto(
                "'Por este PAGARÉ debo(emos) y pagaré(mos) incondicionalmente a la orden de ' + " +
                "[Parameters.BeneficiarioNombre] + ', en ' + [Parameters.LugarPago] + ', el día ' + " +
                "[Parameters.FechaVencimiento] + ', la cantidad de ' + [Parameters.ImporteLetra] + " +
                "' (' + FormatString('{0:N2}', [Parameters.Importe]) + ' ' + [Parameters.Moneda] + ')' + " +
                "', valor recibido a mi (nuestra) entera satisfacción.'", 0F, y, Util, 10F, false, false, true, EsAngosto ? 150F : 76F));
            // The advance is the text box height plus 8 (150 + 8 narrow, 76 + 8 wide), so the
            // legal text keeps its full box before the next block.
            y += EsAngosto ? 158F : 84F;

            var interes = Texto("[Parameters.InteresMoratorio]", 0F, y, Util, 9F, false, false, true, EsAngosto ? 70F : 34F);
            // Hides the late-interest text when the parameter is empty; y still advances below, so
            // the row's space stays blank either way.
            interes.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.InteresMoratorio] <> ''"));
            detail.Controls.Add(interes);
            y += EsAngosto ? 76F : 40F;

            var noNeg = Texto("[Parameters.NoNegociable]", 0F, y, Util, 9F, true, false, false, 20F);
            // Same empty-value rule as the interest row, applied to the non-negotiable notice.
            noNeg.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.NoNegociable] <> ''"));
            detail.Controls.Add(noNeg);
            y += 24F;

            detail.Controls.Add(Linea(y));
            y += 12F;

            // Lugar y fecha de suscripción
            detail.Controls.AddRange(Par("Lugar susc.:", "[Parameters.LugarSuscripcion]", 0F, y, 0F, false, false));
            // On narrow paper this drops to a new row; on wide paper y is unchanged, so the
            // signing date sits beside the place at Col2.
            y = SiguienteRenglon(y);
            detail.Controls.AddRange(Par("Fecha susc.:", "[Parameters.FechaSuscripcion]", Col2, y, 0F, false, false));
            y += 24F;

            detail.Controls.AddRange(Par("Lugar de pago:", "[Parameters.LugarPago]", 0F, y, 0F, false, false));
            y = SiguienteRenglon(y);
            // Same pairing as above: the due date goes beside the place of payment on wide paper
            // and below it on narrow paper.
            detail.Controls.AddRange(Par("Vencimiento:", "[Parameters.FechaVencimiento]", Col2, y, 0F, false, false));
            y += 30F;

            // Partes
            detail.Controls.Add(Fijo("BENEFICIARIO", 0F, y, AnchoColumna, 9F, true, false));
            y += 22F;
            detail.Controls.Add(Texto("[Parameters.BeneficiarioNombre]", 0F, y, AnchoColumna, 9F, true, false, true, 18F));
            y += 20F;
            detail.Controls.Add(Texto("'RFC: ' + [Parameters.BeneficiarioRFC]", 0F, y, AnchoColumna, 8.5F, false, false, false, 20F));
            y += 20F;
            detail.Controls.Add(Texto("[Parameters.BeneficiarioDomicilio]", 0F, y, AnchoColumna, 8.5F, false, false, true, EsAngosto ? 44F : 34F));
            y += EsAngosto ? 50F : 40F;

            // On wide paper the debtor heading sits in the right column beside the beneficiary
            // block, so it is moved back up by 102, the height the beneficiary block took (22 + 20
            // + 20 + 40 = 102); on narrow paper it simply follows below.
            detail.Controls.Add(Fijo("SUSCRIPTOR (deudor)", EsAngosto ? 0F : Col2, EsAngosto ? y : y - (EsAngosto ? 0F : 102F), AnchoColumna, 9F, true, false));
            // Only on narrow paper does the debtor block need to move below its own heading; on
            // wide paper the offset is derived from y instead.
            if (EsAngosto)
            {
                y += 22F;
            }
            // The debtor's name starts 80 above the current y on wide paper, 22 below its heading
            // (102 - 80), lining it up with the beneficiary name; on narrow paper it follows the
            // heading after the 22 added above.
            float yDer = EsAngosto ? y : y - 80F;
            float xDer = EsAngosto ? 0F : Col2;
            detail.Controls.Add(Texto("[Parameters.SuscriptorNombre]", xDer, yDer, AnchoColumna, 9F, true, false, true, 18F));
            yDer += 20F;
            detail.Controls.Add(Texto("'RFC: ' + [Parameters.SuscriptorRFC]", xDer, yDer, AnchoColumna, 8.5F, false, false, false, 20F));
            yDer += 20F;
            detail.Controls.Add(Texto("[Parameters.SuscriptorDomicilio]", xDer, yDer, AnchoColumna, 8.5F, false, false, true, EsAngosto ? 44F : 34F));
            yDer += EsAngosto ? 50F : 40F;
            detail.Controls.Add(Texto("'Tel.: ' + [Parameters.SuscriptorTelefono]", xDer, yDer, AnchoColumna, 8.5F, false, false, false, 20F));
            yDer += 24F;
            // On wide paper, with heading offset H, the left block ends at H + 102 and the right
            // one at H + 22 + 104 = H + 126, so Math.Max keeps the lower edge of the two columns.
            y = EsAngosto ? yDer : Math.Max(y, yDer);

            var refVenta = Texto("[Parameters.ReferenciaVenta]", 0F, y, Util, 8.5F, false, false, false, 20F);
            // Sale reference and customer balance rows hide when empty, but their heights are
            // still added to y.
            refVenta.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.ReferenciaVenta] <> ''"));
            detail.Controls.Add(refVenta);
            y += 22F;

            var saldo = Texto("[Parameters.SaldoCliente]", 0F, y, Util, 8.5F, false, false, false, 20F);
            saldo.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                "[Parameters.SaldoCliente] <> ''"));
            detail.Controls.Add(saldo);
            y += EsAngosto ? 40F : 50F;

            // Firma
            float anchoFirma = EsAngosto ? Util * 0.85F : 290F;
            // Centres the signature block: for example, Util 500 on wide paper gives (500 - 290) /
            // 2 = 105 on each side.
            float refFirma = (Util - anchoFirma) / 2F;
            detail.Controls.AddRange(Firma("Firma del suscriptor", refFirma, y, anchoFirma));
            y += 32F;
            // Prints the debtor's name under the signature line, using the signature's x and width
            // so the two stay aligned.
            detail.Controls.Add(Texto("[Parameters.SuscriptorNombre]", refFirma, y, anchoFirma, 8.5F, false, false, false, 20F));
             y += 24F;

            // Pie del sistema
            var pie = PieSistema(y);
            detail.Controls.Add(pie);
            // The footer's own height is read back so the band ends 8 below it.
            y += pie.HeightF + 8F;
            // The detail band is sized to exactly the laid-out content, and that same height is
            // handed to AjustarAlturaDeRollo.
            detail.HeightF = y;
            AjustarAlturaDeRollo(y);
        }

        /// <summary>
        /// Returns the y for the second item of a field pair: 22 lower on narrow paper, and the
        /// same row on wide paper, where the item is placed at Col2.
        /// </summary>
        private float SiguienteRenglon(float y) { return EsAngosto ? y + 22F : y; }
    }
}
