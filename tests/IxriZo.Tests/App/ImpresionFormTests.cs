/*
 * Checks the text and report data each printed document produces before anything reaches a
 * printer: the paper-choice dialog, sale ticket lines, number normalisation, gift ticket,
 * promissory note, till transfer, quotation, template parameters, parking ticket, responsibility
 * letter and cheque. Most tests call static formatting methods directly and compare exact strings,
 * so changes in wording, spacing or number format break them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Bancos;
using IxriZo.Core.Estacionamiento;
using IxriZo.Impresion;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Impresión: el texto y la maqueta que arma cada documento antes de mandarlo al papel.</summary>
    public class ImpresionFormTests
    {
        // Job: POS-30 Choose printers per document, under Mono: la pregunta de papel e impresora se arma con un botón por papel
        [Fact]
        public void PreguntaDeImpresionOfreceCadaPapel()
        {
            using var frm = new FrmPreguntaImpresion();
            // Two papers are offered with Carta as the default; the resolver returns the same
            // unassigned printer for every paper.
            frm.Preparar("Factura", new[] { TipoFormatoImpresion.Carta, TipoFormatoImpresion.Termico80 }, TipoFormatoImpresion.Carta, TipoFormatoImpresion.Carta,
                _ => new IxriZo.Core.Impresion.ImpresoraResuelta("", 1, false, default, "", false, "Sin impresora asignada."));
            Ventanas.Mostrar(frm);
            // The dialog lays out one control per paper offered, so two papers give two entries.
            Assert.Equal(2, Ventanas.Campo<System.Windows.Forms.FlowLayoutPanel>(frm, "flpPapeles").Controls.Count);
        }

        // Job: POS-07 Charge the sale and print the ticket (TicketPrintService, TicketLineaFormato): renglones del ticket
        [Fact]
        public void RenglonesDelTicketDeVenta()
        {
            // The expected text implies the unit price (291 + 9) / 3 = 100 and the discount 9 /
            // 300 = 3%.
            Assert.Equal("3 kg x $100.00 - 3% = $291.00", TicketLineaFormato.Renglon(3m, 291m, 9m, "kg", 2));
            // A blank unit prints as "pza", and the amount uses thousands separators.
            Assert.Equal("2 pza = $1,050.00", TicketLineaFormato.RenglonSinPrecio(2m, 1050m, 0m, " ", 2));
            // Words are added while the line still fits 14 characters; continuation lines are
            // indented two spaces deeper than the original.
            Assert.Equal(new[] { "  Tarjeta de", "    credito", "    Banamex" },
                TicketPrintService.Partir("  Tarjeta de credito Banamex", s => s.Length <= 14));
            // Bare amounts get "$", negatives keep the minus ahead of it, an existing "$" is not
            // doubled, and lines are rejoined with CRLF.
            Assert.Equal("$10.00\r\n-$5.00\r\n$2.50", TicketPrintService.ConSigno("10.00\n-5.00\n$2.50"));
        }

        // Job: POS-07 Charge the sale and print the ticket (ReportDataSetFactory): el renglón con coma decimal no se infla
        [Fact]
        public void DetalleConComaDecimalSeLeeComoDecimal()
        {
            var detalle = new DataTable();
            detalle.Columns.Add("Cantidad", typeof(string));
            detalle.Columns.Add("Total", typeof(string));
            // Comma decimals: read as group separators, "1,5" would become 15.
            detalle.Rows.Add("1,5", "150,75");
            var cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
            // es-MX uses "." for decimals, so the comma can't be read correctly by relying on the
            // thread culture; the finally block restores the culture for later tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-MX");
            try { ReportDataSetFactory.NormalizarDetalleParaTicket(detalle); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = cultura; }

            // The values land as decimals in new det_-prefixed columns.
            Assert.Equal(1.5m, detalle.Rows[0]["det_cantidad"]);
            Assert.Equal(150.75m, detalle.Rows[0]["det_total"]);
        }

        // Job: POS-06 Ring up a sale, gifts (TicketRegalo): el ticket de regalo no lleva importes
        [Fact]
        public void TicketDeRegaloSinImportesConPlazoDeCambio()
        {
            var datos = new DatosTicketRegalo
            {
                Folio = "A-120", Fecha = new DateTime(2026, 12, 20), Tienda = "Sucursal Centro", VigenciaDias = 30,
                Lineas = new[] { new LineaRegalo(2m, 199.90m, " Playera azul "), new LineaRegalo(1m, 350m, "Taza") },
            };

            var r = TicketRegalo.Armar(datos);

            // Title, store, folio, date and a blank line come first, then one line per item.
            Assert.Equal("TICKET DE REGALO", r[0]);
            Assert.Equal(new[] { "Sucursal Centro", "Folio: A-120", "Fecha: 20/12/2026", "" }, r.Skip(1).Take(4));
            Assert.StartsWith("2", r[5]);
            // Each item line starts with the quantity and ends with the trimmed description after
            // two spaces.
            Assert.EndsWith("  Playera azul", r[5]);
            Assert.EndsWith("  Taza", r[6]);
            // 20 December plus 30 days of validity is 19 January 2027.
            Assert.Equal("Cambios hasta el 19/01/2027", r.Last());
            Assert.DoesNotContain(r, TicketRegalo.TraeImporte);
            // Without items no ticket is built at all.
            Assert.Empty(TicketRegalo.Armar(new DatosTicketRegalo { Folio = "A-121" }));
        }

        // Job: POS-07 Charge the sale on credit, promissory note (PagarePrintService): la promesa de pago del pagaré
        [Fact]
        public void PagareEscribeLaPromesaConImporteUnaSolaVez()
        {
            var d = new IxriZo.Core.Pagares.PagareDocumento
            {
                BeneficiarioNombre = "Abarrotes Lupita", Importe = 12500m, Moneda = " ",
                ImporteLetra = "DOCE MIL QUINIENTOS PESOS 00/100 M.N.",
                FechaVencimiento = new DateTime(2027, 2, 5), LugarPago = "Puebla, Puebla",
            };

            // A blank currency is printed as MXN.
            Assert.Equal("$12,500.00 MXN", PagarePrintService.CifraConMoneda(d));
            // The amount appears once, in figures with its currency, followed by the words in
            // parentheses and a Spanish long date.
            Assert.Equal("Debo(emos) y pagaré(mos) incondicionalmente por este PAGARÉ a la orden de Abarrotes Lupita, " +
                "la cantidad de $12,500.00 MXN (DOCE MIL QUINIENTOS PESOS 00/100 M.N.), el día 5 de febrero de 2027, pagadero en Puebla, Puebla.",
                PagarePrintService.TextoPromesa(d));
        }

        // Job: ADM-21 Monitor tills, cash movements (TraspasoCajaPrintService): la hoja del traspaso aceptado por otra persona
        [Fact]
        public void TraspasoEntreCajasAceptadoLlevaLaFirmaDeQuienRecibe()
        {
            var t = new IxriZo.Cajas.TraspasoCajaService.Traspaso(3, "T-10", "aceptado",
                1, "Caja 1", "Centro", "", 2, "Caja 2", "Centro", 1, "Efectivo", 1500m,
                null, null, "Ana", "Beto", new DateTime(2026, 3, 15, 10, 0, 0), new DateTime(2026, 3, 15, 10, 0, 0),
                new DateTime(2026, 3, 15, 10, 5, 0), "LOCAL", false, IdUsuarioEnvia: 4, IdUsuarioResuelve: 9);

            var reporte = TraspasoCajaPrintService.CrearReporte(t, FormatoImpresion.DeFabrica(TipoFormatoImpresion.Termico80), false);

            // First throws if the report lacks the named parameter, so a renamed parameter fails
            // here.
            string Param(string nombre) => reporte.Parameters.Cast<Parameter>().First(p => p.Name == nombre).Value?.ToString();
            Assert.Equal("ACEPTADO", Param("Estatus"));
            Assert.Equal("Aceptó:", Param("ResolvioEtiqueta"));
            Assert.Equal("$1,500.00", Param("MontoTexto"));
            Assert.Equal("Beto", Param("FirmaRecibe"));
            // With 2 the folio gets the "RECIBE" suffix; with 1 it stays bare.
            Assert.Equal("T-10 · RECIBE", TraspasoCajaPrintService.FolioDeBitacora(t, 2));
            Assert.Equal("T-10", TraspasoCajaPrintService.FolioDeBitacora(t, 1));
        }

        // Job: POS-08 Create and follow up quotations, printed proposal (CotizacionPrintService): el impuesto del pie por renglón
        [Fact]
        public void CotizacionRepartePorRenglonElImpuestoDelPie()
        {
            var detalle = new DataTable();
            detalle.Columns.Add("Total", typeof(decimal));
            detalle.Rows.Add(100m);
            detalle.Rows.Add(300m);

            // The footer tax of 64 is spread in proportion to each line: 64 × 100 / 400 = 16 and
            // 64 × 300 / 400 = 48.
            CotizacionPrintService.ImpuestosEnRenglones(detalle, 64m, "COT-1");

            Assert.Equal(new object[] { 16m, 48m }, detalle.Rows.Cast<DataRow>().Select(r => r["ImpuestosRenglon"]));
            Assert.Equal(new object[] { 116m, 348m }, detalle.Rows.Cast<DataRow>().Select(r => r["ImporteConImpuestos"]));
        }

        // Job: POS-30 Choose printers per document; edit ticket templates (PlantillaImpresionService): la plantilla guardada recibe lo que le falta de la maqueta
        [Fact]
        public void PlantillaGuardadaRecibeLosParametrosNuevosDeLaMaqueta()
        {
            var maqueta = new XtraReport();
            maqueta.Parameters.Add(new Parameter { Name = "Folio", Type = typeof(string), Value = "" });
            maqueta.Parameters.Add(new Parameter { Name = "Leyenda", Type = typeof(string), Value = "Gracias" });
            var plantilla = new XtraReport();
            plantilla.Parameters.Add(new Parameter { Name = "folio", Type = typeof(string), Value = "propio" });

            // Names match ignoring case, so "folio" already covers "Folio" and only "Leyenda" is
            // added.
            int agregados = PlantillaImpresionService.CompletarParametrosFaltantes(plantilla,
                PlantillaImpresionService.ParametrosDeLaMaqueta(maqueta));

            Assert.Equal(1, agregados);
            var ps = plantilla.Parameters.Cast<Parameter>().ToList();
            Assert.Equal(new[] { "folio", "Leyenda" }, ps.Select(p => p.Name));
            // The existing value is kept; the added one takes the layout's default, goes after the
            // existing ones and is hidden.
            Assert.Equal("propio", ps[0].Value);
            Assert.Equal("Gracias", ps[1].Value);
            Assert.False(ps[1].Visible);
        }

        // Job: EST-01 Register a vehicle entry, ticket (BoletoEstacionamientoPrintService): la tarifa impresa en el boleto
        [Fact]
        public void BoletoDescribeLaTarifa()
        {
            var tarifa = new TarifaEstacionamiento(
                new[] { new TramoTarifa(0, 60, 20m), new TramoTarifa(180, 15, 5m) },
                minutosMinimo: 30, topeDiario: 150m, importeBoletoExtraviado: 200m, toleranciaSalidaMinutos: 10);

            // Lines are normalised to LF before splitting, so either line ending gives the same
            // six lines.
            var lineas = BoletoEstacionamientoPrintService.DescribirTarifa(tarifa)
                .Replace("\r\n", "\n").Split('\n');

            // One line per setting: each segment, minimum charge, daily cap, lost ticket and exit
            // tolerance; a segment starting at 180 prints as "3:00 h".
            Assert.Equal(6, lineas.Length);
            Assert.StartsWith("Desde el ingreso: ", lineas[0]);
            Assert.EndsWith(" por hora", lineas[0]);
            Assert.StartsWith("Después de 3:00 h: ", lineas[1]);
            Assert.EndsWith(" por cada 15 min", lineas[1]);
            Assert.Equal("Cobro mínimo: 30 min", lineas[2]);
            Assert.StartsWith("Tarifa máxima por día: ", lineas[3]);
            Assert.StartsWith("Boleto extraviado: ", lineas[4]);
            Assert.Equal("Tiene 10 min para salir después de pagar.", lineas[5]);
            // Without a tariff nothing is described.
            Assert.Equal("", BoletoEstacionamientoPrintService.DescribirTarifa(null));
        }

        // Job: EST-02 Vehicle exit, responsibility letter (CartaResponsivaPrintService): sin texto guardado no se imprime
        [Fact]
        public void CartaResponsivaSinTextoNoSeImprime()
        {
            // Blank text counts as none, and the message names the letter's folio.
            var ex = Assert.Throws<InvalidOperationException>(() => CartaResponsivaPrintService.Imprimir("E-7", " ", false));
            Assert.Equal("La carta responsiva E-7 no tiene texto guardado: no hay qué imprimir.", ex.Message);
        }

        // Job: ADM-41 Bank accounts, cheques (ChequePrintService): lo que se imprime en el cheque
        [Fact]
        public void ChequeImprimeImporteConLetraYLeyenda()
        {
            var d = new ChequeService.DatosImpresion(7, 1502, "EMITIDO", new DateTime(2026, 3, 15), "Papelera del Sur",
                1234.5m, "usd", true, null, "Banorte 0123", null, null, null, "PAG-9", null, null, null, "F-1, F-2");

            var p = ChequePrintService.Parametros(d);

            Assert.Equal("1502", p["Numero"]);
            // The amount in figures has thousands separators but no currency sign; the currency is
            // upper-cased from "usd".
            Assert.Equal("1,234.50", p["ImporteTexto"]);
            Assert.Equal("USD", p["Moneda"]);
            Assert.Contains("USD", (string)p["ImporteLetra"]);
            Assert.Contains("50/100", (string)p["ImporteLetra"]);
            Assert.Equal("PARA ABONO EN CUENTA DEL BENEFICIARIO", p["Leyenda"]);
            Assert.Equal("Banorte 0123", p["Banco"]);
            // An absent concept prints as empty text rather than null.
            Assert.Equal("", p["Concepto"]);
            Assert.Equal("F-1, F-2", p["Facturas"]);
        }
    }
}
