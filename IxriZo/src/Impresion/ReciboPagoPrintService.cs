/*
 * Builds and prints a payment receipt for a client or a supplier. Imprimir validates the document
 * and resolves an output target. It then builds the report through CrearReporte and either opens a
 * preview or applies document options and prints copies. CrearReporte uses a custom template when
 * PlantillaImpresionService returns one; otherwise it lays out a letter page (CrearCarta) or a
 * thermal ticket (CrearTicket) by stacking labels at a running y position that AddFila and AddPar
 * return. The receipt values are also published as report parameters so templates can bind them,
 * and a thread-static flag set only during ticket layout switches the measuring helpers into roll
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Stateless apart from the thread-static measuring flag, so one instance can serve any number
    /// of receipts.
    /// </summary>
    public sealed class ReciboPagoPrintService
    {
        public const string LeyendaNoFiscal =
            "ESTE DOCUMENTO NO ES UN COMPROBANTE FISCAL (CFDI). Acredita únicamente que el pago fue " +
            "recibido. Cuando la operación lo requiere, el comprobante fiscal del pago es el COMPLEMENTO " +
            "DE PAGO (REP) del CFDI, que se emite por separado.";

        /// <summary>
        /// Printed by both layouts whenever LlevaSalvoBuenCobro is true, in bold, as its own block.
        /// </summary>
        public const string LeyendaSalvoBuenCobro =
            "SALVO BUEN COBRO: el pago no es definitivo hasta que la institución bancaria libere los " +
            "fondos. Si el documento o la transferencia se rechaza, el adeudo continúa vigente.";

        /// <summary>
        /// Configuration key whose value LeyendaDe passes to LeyendaReciboMovimiento.Resolver as
        /// the captured legend.
        /// </summary>
        public  const string ClaveLeyendaCapturada = "RECIBO_LEYENDA";

        /// <summary>
        /// True only while CrearTicket runs on this thread. It shrinks row gaps from 2 to 0.5 and
        /// line height from 1.95 to 1.75 times the font size. It also makes Lineas measure with
        /// GDI+, makes AddSeparador measure its dashes, and lets AddPar split a wrapping pair.
        /// ThreadStatic keeps a ticket built on one thread from changing letter layout on another.
        /// </summary>
        [ThreadStatic]
        private static bool _midiendoRollo;

        private const TextAlignment Izquierda = TextAlignment.TopLeft;
        private const TextAlignment Centro = TextAlignment.TopCenter;
        private const TextAlignment Derecha = TextAlignment.TopRight;

        /// <summary>
        /// Throws on a null or invalid document before any output dialog is shown, so nothing is
        /// resolved for a receipt that cannot print.
        /// </summary>
        public void Imprimir(ReciboPagoDocumento documento)
        {
            if (documento == null) throw new ArgumentNullException(nameof(documento));
            ExigirValido(documento);

            // The family string is reused as the output family, the print register key and the
            // spooler document name.
            string familia = documento.Parte == ParteRecibo.Proveedor ? "RECIBO_PROVEEDOR" : "RECIBO_CLIENTE";
            SalidaImpresion salida = SalidaImpresionUi.Resolver(null, familia, FormatoDelRecibo(documento.Parte), null,
                SalidaImpresionUi.PreviaDeCaja(familia));
            // A null output means no target was chosen; the call ends without printing or error.
            if (salida == null) return;

            // The layout follows the format carried by the resolved output, which decides between
            // ticket and letter in CrearReporte.
            FormatoImpresion formato = salida.Formato;
            var report = CrearReporte(documento, formato);
            var tool = new ReportPrintTool(report);
            var registro = new RegistroImpresion(familia, documento.Folio);

            // The preview path returns before OpcionesDocumento.Aplicar, so those document options
            // are applied only on direct printing.
            if (TicketVenta.DebeMostrarVistaPrevia())
            {
                PrintCopiesHelper.Previa(tool, familia, registro);
                return;
            }

            string documentoAlCola = familia;
            // The currency word passed here is always "pesos", whatever the document's Moneda
            // says.
            OpcionesDocumento.Aplicar(report, documentoAlCola,
                new ContextoImpresion { Importe = documento.Importe, Moneda = "pesos" });
            PrintCopiesHelper.Imprimir(tool, salida, documentoAlCola, registro);
        }

        /// <summary>
        /// Picks the configured format key by party; Imprimir passes it as the default to the
        /// output resolution.
        /// </summary>
        public static FormatoImpresion FormatoDelRecibo(ParteRecibo parte)
        {
            return FormatoImpresion.Para(parte == ParteRecibo.Proveedor
                ? "FORMATO_IMPRESION_RECIBO_PROVEEDOR" : "FORMATO_IMPRESION_RECIBO_CLIENTE");
        }

        /// <summary>
        /// Public entry that validates again, so callers that skip Imprimir still cannot build a
        /// report for an invalid document.
        /// </summary>
        public static XtraReport CrearReporte(ReciboPagoDocumento documento, FormatoImpresion formato)
        {
            if (documento == null) throw new ArgumentNullException(nameof(documento));
            if (formato == null) throw new ArgumentNullException(nameof(formato));
            ExigirValido(documento);

            XtraReport personalizado = new PlantillaImpresionService().CrearReportePersonalizado("RECIBO_PAGO",
                () => new ReciboPagoReport(formato));
            // A custom template wins; otherwise a thermal format gets the roll ticket and any
            // other format the letter page.
            XtraReport report = personalizado
                ?? (formato.EsTermico ? CrearTicket(formato, documento) : CrearCarta(formato, documento));
            // Only the custom template needs the page format applied here, because both built-in
            // layouts set paper kind and margins themselves.
            if (personalizado != null) TicketVenta.AplicarFormatoPagina(report, formato);

            // Turning off parameter requests keeps the preview from prompting for the values
            // published just after.
            report.RequestParameters = false;
            PublicarParametros(report, documento);
            return report;
        }

        /// <summary>
        /// Collects every problem from ReciboPagoCalculo.Validar and reports them all in one
        /// exception, joined with "; ".
        /// </summary>
        private static void ExigirValido(ReciboPagoDocumento documento)
        {
            IReadOnlyList<string> problemas = ReciboPagoCalculo.Validar(documento);
            if (problemas.Count > 0)
                throw new InvalidOperationException("No se puede imprimir el comprobante de pago: " + string.Join("; ", problemas));
        }

        /// <summary>
        /// Company parameters are applied first, then the three company fields are overwritten with
        /// the values stored on the document.
        /// </summary>
        private static void PublicarParametros(XtraReport report, ReciboPagoDocumento d)
        {
            ParametrosEmpresa.Aplicar(report);
            FijarParametro(report, "EmpresaRazonSocial", d.EmpresaNombre);
            FijarParametro(report, "EmpresaRFC", d.EmpresaRFC);
            FijarParametro(report, "EmpresaDireccion", d.EmpresaDomicilio);

            // The SalvoBuenCobro parameter reads only the document flag, while the built-in
            // layouts also add the legend when the payment form requires it. When SinSaldos is
            // set, both balances are published as null rather than zero. FirmaEtiqueta has three
            // cases: supplier, client balance refund, and any other client receipt.
            ParametrosDocumento.Publicar(report, new Dictionary<string, object>
            {
                ["TituloDocumento"] = Titulo(d),
                ["Folio"] = d.Folio,
                ["Fecha"] = FormatoFechaDocumento.FechaHora(d.Fecha),
                ["ContraparteEtiqueta"] = d.Parte == ParteRecibo.Proveedor ? "Proveedor:" : "Cliente:",
                ["ContraparteNombre"] = d.ContraparteNombre,
                ["ContraparteRFC"] = d.ContraparteRFC,
                ["ContraparteDomicilio"] = d.ContraparteDomicilio,
                ["Concepto"] = d.Concepto,
                ["Importe"] = d.Importe,
                ["ImporteLetra"] = d.ImporteLetra,
                ["Moneda"] = d.Moneda,
                ["FormaPago"] = d.FormaPago,
                ["Referencia"] = d.Referencia,
                ["SaldoAnterior"] = d.SinSaldos ? null : (object)d.SaldoAnterior,
                ["SaldoNuevo"] = d.SinSaldos ? null : (object)d.SaldoNuevo,
                ["DocumentosAplicados"] = d.DocumentosAplicados,
                ["UuidRelacionado"] = d.UuidRelacionado,
                ["Observaciones"] = d.Observaciones,
                ["SalvoBuenCobro"] = d.SalvoBuenCobro ? "SALVO BUEN COBRO" : "",
                ["RecibioNombre"] = d.RecibioNombre,
                ["FirmaEtiqueta"] = d.Parte == ParteRecibo.Proveedor
                    ? "Recibió el proveedor"
                    : (EsDevolucionSaldo(d) ? "Recibió el cliente" : "Recibí"),
            });
        }

        /// <summary>
        /// Looks the parameter up by name ignoring case and creates a hidden string parameter when
        /// none exists. Null becomes empty and the value is trimmed before ReportParamGuard adapts
        /// it to the parameter.
        /// </summary>
        private static void FijarParametro(XtraReport report, string nombre, string valor)
        {
            try
            {
                Parameter p = report.Parameters.Cast<Parameter>()
                                    .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
                if (p == null) { p = new Parameter { Name = nombre, Type = typeof(string) }; report.Parameters.Add(p); }
                p.Visible = false;
                p.Value = ReportParamGuard.ValorSeguro(p, (valor ?? string.Empty).Trim());
            }
            catch (Exception ex) { Helpers.AppLogger.Error($"[ReciboPagoPrintService] No se pudo fijar el parámetro '{nombre}'.", ex); }
        }

        /// <summary>
        /// A failure reading configuration is logged at debug level and leaves the captured legend
        /// empty; the resolver then chooses the final text from party, concept and reference.
        /// </summary>
        public static string LeyendaDe(ReciboPagoDocumento d)
        {
            string configurada = string.Empty;
            try { configurada = new ConfigService().Get(ClaveLeyendaCapturada) ?? string.Empty; }
            catch (Exception ex) { Helpers.AppLogger.Debug("[ReciboPago] leyenda: " + ex.Message); }

            return LeyendaReciboMovimiento.Resolver(d.Parte == ParteRecibo.Proveedor, d.Concepto,
                configurada, d.Referencia).LeyendaNoFiscal;
        }

        #region Carta

        /// <summary>
        /// Uses the same resolver as LeyendaDe but without the configured legend, and takes only
        /// its title.
        /// </summary>
        public static string Titulo(ReciboPagoDocumento d)
        {
            return LeyendaReciboMovimiento.Resolver(d.Parte == ParteRecibo.Proveedor, d.Concepto,
                referencia: d.Referencia).Titulo;
        }

        /// <summary>
        /// Only client receipts can be refunds; a supplier receipt is never treated as one,
        /// whatever its reference says.
        /// </summary>
        private static bool EsDevolucionSaldo(ReciboPagoDocumento d)
        {
            return d.Parte == ParteRecibo.Cliente && DevolucionSaldoFavorPlan.EsDevolucion(d.Referencia);
        }

        private static string RotuloContraparte(ReciboPagoDocumento d)
            => d.Parte == ParteRecibo.Proveedor ? "DATOS DEL PROVEEDOR" : "DATOS DEL CLIENTE";

        /// <summary>
        /// Refunds are checked first, so a client refund reads "Entregó la devolución" instead of
        /// "Recibió el pago".
        /// </summary>
        private static string RotuloRegistro(ReciboPagoDocumento d)
        {
            if (EsDevolucionSaldo(d)) return "Entregó la devolución";
            return d.Parte == ParteRecibo.Proveedor ? "Entregó el pago" : "Recibió el pago";
        }

        /// <summary>
        /// Whoever receives the money signs. That is the counterpart for supplier payments and
        /// client refunds; otherwise it is the named receiver, or the company name when that name
        /// is blank.
        /// </summary>
        private static string NombreQueFirma(ReciboPagoDocumento d)
        {
            if (d.Parte == ParteRecibo.Proveedor || EsDevolucionSaldo(d))
                return d.ContraparteNombre;
            return string.IsNullOrWhiteSpace(d.RecibioNombre) ? d.EmpresaNombre : d.RecibioNombre;
        }

        private static string RotuloFirma(ReciboPagoDocumento d)
        {
            if (EsDevolucionSaldo(d)) return "Firma del CLIENTE: recibí la devolución de mi saldo a favor";
            return d.Parte == ParteRecibo.Proveedor
                ? "Firma del PROVEEDOR: recibí el pago"
                : "Firma de quien RECIBIÓ el pago por la empresa";
        }

        /// <summary>
        /// The legend prints when the document flag is set or when the payment form alone requires
        /// it.
        /// </summary>
        private static bool LlevaSalvoBuenCobro(ReciboPagoDocumento d)
            => d.SalvoBuenCobro || ReciboPagoCalculo.RequiereSalvoBuenCobro(d.FormaPago);

        /// <summary>
        /// Prints the absolute value with invariant grouping, so -1234.5 becomes "$1,234.50"; the
        /// sign is conveyed by SaldoTexto instead.
        /// </summary>
        private static string Cifra(decimal v) => "$" + Math.Abs(v).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// A blank currency falls back to "MXN".
        /// </summary>
        private static string Moneda(ReciboPagoDocumento d)
            => string.IsNullOrWhiteSpace(d.Moneda) ? "MXN" : d.Moneda.Trim();

        private static string ImporteConMoneda(ReciboPagoDocumento d) => Cifra(d.Importe) + " " + Moneda(d);

        /// <summary>
        /// A negative balance is a credit in the counterpart's favour: -200 prints as "$200.00 a
        /// favor".
        /// </summary>
        private static string SaldoTexto(decimal v) => v < 0 ? Cifra(v) + " a favor" : Cifra(v);

        /// <summary>
        /// Positions are written for a 770-unit usable width and scaled to the format. The whole
        /// receipt sits in the report header, printed once, with a zero-height detail band.
        /// </summary>
        private static XtraReport CrearCarta(FormatoImpresion formato, ReciboPagoDocumento d)
        {
            var report = new XtraReport
            {
                DisplayName = "ReciboPago_" + d.Folio,
                PaperKind = formato.PaperKind,
                Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 30, 30)
            };

            // Font and spacing scale is clamped to 0.8–1: Util 616 gives 0.8, and Util 1000 still
            // gives 1. F scales widths without the clamp and rounds, so F(730) at Util 700 is 664.
            // FTexto rounds to a tenth, so 12 pt at scale 0.9 is 10.8.
            float escala = Math.Clamp(formato.Util / 770f, 0.8f, 1f);
            float F(float v) => Ancho(formato, v);
            float FTexto(float pt) => (float)Math.Round(pt * escala, 1);
            float S(float v) => v * escala;

            float w = F(730f);
            // The starting height is a placeholder; it is replaced by the measured bottom plus 30
            // once every row is placed.
            var header = new ReportHeaderBand { HeightF = 600 };
            report.Bands.AddRange(new Band[] { new TopMarginBand(), header, new DetailBand { HeightF = 0 }, new BottomMarginBand() });

            float y = 0f;

            y = AddFila(header, 0, y, w, d.EmpresaNombre, true, FTexto(12), Centro);
            y = AddFila(header, 0, y, w, Etiquetado("RFC: ", d.EmpresaRFC), false, FTexto(8.5f), Centro);
            y = AddFila(header, 0, y, w, d.EmpresaDomicilio, false, FTexto(8.5f), Centro);
            y += S(10);
            y = AddFila(header, 0, y, w, Titulo(d), true, FTexto(16), Centro);

            // Folio and date share one row in two half-width cells. Their return values are
            // ignored, and y advances by a single 10-pt line height plus spacing.
            float inicioFila = y;
            AddFila(header, 0, inicioFila, F(360f), "Folio: " + d.Folio, true, FTexto(10), Izquierda);
            AddFila(header, F(370f), inicioFila, F(360f), "Fecha: " + FechaHora(d.Fecha), false, FTexto(10), Derecha);
            y = inicioFila + AltoLinea(FTexto(10)) + S(12);

            y = AddFila(header, 0, y, w, RotuloContraparte(d), true, FTexto(9f), Izquierda);
            y = AddFila(header, 0, y, w, d.ContraparteNombre, false, FTexto(10), Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("RFC: ", d.ContraparteRFC), false, FTexto(9.5f), Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Domicilio: ", d.ContraparteDomicilio), false, FTexto(9.5f), Izquierda);
            y += S(10);

            y = AddFila(header, 0, y, w, Etiquetado("Concepto: ", d.Concepto), false, FTexto(9.5f), Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Forma de pago: ", d.FormaPago), false, FTexto(9.5f), Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Referencia: ", d.Referencia), false, FTexto(9.5f), Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Observaciones: ", d.Observaciones), false, FTexto(9f), Izquierda);
            y += S(12);

            // The amounts box splits into a caption column F(430) wide and a value column taking
            // the rest, both padded by the inset.
            float anchoCaja = F(430f);
            float anchoValor = w - anchoCaja;
            float inset = S(8);
            string cSaldoA = "Saldo anterior";
            string cImporte = d.Parte == ParteRecibo.Proveedor ? "Importe pagado" : "Importe del pago";
            string cSaldoN = "Saldo actual";
            float capturaAncho = anchoCaja - inset;
            float valorAncho = anchoValor - inset;

            bool llevaSaldos = !d.SinSaldos;
            // Row heights are measured before anything is placed, because the bordered panel needs
            // its final size up front.
            float altoSaldoAnterior = llevaSaldos ? AltoPar(cSaldoA, SaldoTexto(d.SaldoAnterior), capturaAncho, valorAncho, FTexto(11), true) : 0;
            float altoImporte = AltoPar(cImporte, ImporteConMoneda(d), capturaAncho, valorAncho, FTexto(12), true);
            float altoSaldoNuevo = llevaSaldos ? AltoPar(cSaldoN, SaldoTexto(d.SaldoNuevo), capturaAncho, valorAncho, FTexto(12), true) : 0;
            // The 6 or 2 matches AddPar's 2-unit gap after each of three rows, or after the single
            // amount row when balances are omitted.
            float altoCaja = altoSaldoAnterior + altoImporte + altoSaldoNuevo + (llevaSaldos ? 6 : 2) + inset * 2;

            // The panel only draws the border; the pairs are added on top of it at inset offsets
            // inside its area.
            header.Controls.Add(new XRPanel
            {
                LocationF = new PointF(0, y),
                SizeF = new SizeF(w, altoCaja),
                Borders = BorderSide.All,
                BorderWidth = 1f
            });

            float cajaY = y + inset;
            if (llevaSaldos) cajaY = AddPar(header, inset, cajaY, capturaAncho, valorAncho, cSaldoA, SaldoTexto(d.SaldoAnterior), false, FTexto(11));
            cajaY = AddPar(header, inset, cajaY, capturaAncho, valorAncho, cImporte, ImporteConMoneda(d), true, FTexto(12));
            // The last pair's return is not needed, because y next advances by the full box
            // height.
            if (llevaSaldos) AddPar(header, inset, cajaY, capturaAncho, valorAncho, cSaldoN, SaldoTexto(d.SaldoNuevo), true, FTexto(12));

            y += altoCaja + S(8);

            y = AddFila(header, 0, y, w, "Importe con letra: " + d.ImporteLetra, true, FTexto(9.5f), Izquierda);
            y += S(10);

            if (LlevaSalvoBuenCobro(d))
            {
                y = AddFila(header, 0, y, w, LeyendaSalvoBuenCobro, true, FTexto(9), Izquierda);
                y += S(8);
            }

            // The applied-documents block, heading included, appears only when there is text for
            // it.
            if (!string.IsNullOrWhiteSpace(d.DocumentosAplicados))
            {
                y = AddFila(header, 0, y, w, "Documentos aplicados:", true, FTexto(9), Izquierda);
                y = AddFila(header, 0, y, w, d.DocumentosAplicados, false, FTexto(9), Izquierda);
                y += S(6);
            }

            // When the UUID is blank, Etiquetado returns empty and AddFila skips the row, so no
            // gap is left.
            y = AddFila(header, 0, y, w, Etiquetado("CFDI relacionado (UUID): ", d.UuidRelacionado), false, FTexto(8.5f), Izquierda);
            y += S(8);

            y = AddFila(header, 0, y, w, LeyendaDe(d), true, FTexto(8.5f), Izquierda);
            y += S(10);

            y = AddFila(header, 0, y, w, Etiquetado(RotuloRegistro(d) + ": ", d.RecibioNombre), false, FTexto(9), Izquierda);

            // The signature block is centred by offset. S(46) of blank space is left for the
            // signature above a dotted line sized to the block width.
            float lineaAncho = F(380f);
            float lineaX = F(175f);
            y += S(46);
            y = AddFila(header, lineaX, y, lineaAncho, new string('.', PuntosQueCaben(lineaAncho, FTexto(9))), false, FTexto(9), Centro);
            y = AddFila(header, lineaX, y, lineaAncho, NombreQueFirma(d), true, FTexto(9), Centro);
            y = AddFila(header, lineaX, y, lineaAncho, RotuloFirma(d), false, FTexto(8), Centro);

            header.HeightF = y + 30;

            return report;
        }

        #endregion

        #region Ticket

        /// <summary>
        /// The finally resets the flag even when layout throws, so later letter layouts on this
        /// thread are never measured in roll mode.
        /// </summary>
        private static XtraReport CrearTicket(FormatoImpresion formato, ReciboPagoDocumento d)
        {
            _midiendoRollo = true;
            try { return CrearTicketMedido(formato, d); }
            finally { _midiendoRollo = false; }
        }

        /// <summary>
        /// Uses the usable width unscaled, with fixed point sizes and dashed separators between
        /// sections instead of the letter page's bordered box.
        /// </summary>
        private static XtraReport CrearTicketMedido(FormatoImpresion formato, ReciboPagoDocumento d)
        {
            float w = formato.Util;
            var report = new XtraReport
            {
                DisplayName = "ReciboPago_" + d.Folio,
                PaperKind = formato.PaperKind,
                PageWidth = formato.PageWidth,
                Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 8, 8)
            };

            var header = new ReportHeaderBand { HeightF = 600 };
            report.Bands.AddRange(new Band[]
            {
                new TopMarginBand { HeightF = 8 }, header, new DetailBand { HeightF = 0 }, new BottomMarginBand { HeightF = 8 }
            });

            float y = 0f;

            y = AddFila(header, 0, y, w, d.EmpresaNombre, true, 9, Centro);
            y = AddFila(header, 0, y, w, Etiquetado("RFC: ", d.EmpresaRFC), false, 7.5f, Centro);
            y = AddFila(header, 0, y, w, d.EmpresaDomicilio, false, 7.5f, Centro);
            y = AddSeparador(header, w, formato, y);
            y = AddFila(header, 0, y, w, Titulo(d), true, 10, Centro);
            y = AddFila(header, 0, y, w, "Folio: " + d.Folio, true, 8.5f, Centro);
            y = AddFila(header, 0, y, w, "Fecha: " + FechaHora(d.Fecha), false, 8, Centro);
            y = AddSeparador(header, w, formato, y);

            y = AddFila(header, 0, y, w, RotuloContraparte(d), true, 8, Izquierda);
            y = AddFila(header, 0, y, w, d.ContraparteNombre, false, 8, Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("RFC: ", d.ContraparteRFC), false, 8, Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Domicilio: ", d.ContraparteDomicilio), false, 8, Izquierda);
            y = AddSeparador(header, w, formato, y);

            y = AddFila(header, 0, y, w, Etiquetado("Concepto: ", d.Concepto), false, 8, Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Pago con: ", d.FormaPago), false, 8, Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Referencia: ", d.Referencia), false, 8, Izquierda);
            y = AddFila(header, 0, y, w, Etiquetado("Obs: ", d.Observaciones), false, 7.5f, Izquierda);
            y = AddSeparador(header, w, formato, y);

            // Amount rows give 55% of the width to the caption and 45% to the value.
            float capW = w * 0.55f, valW = w - capW;
            if (!d.SinSaldos) y = AddPar(header, 0, y, capW, valW, "Saldo anterior", SaldoTexto(d.SaldoAnterior), false, 8.5f);
            y = AddPar(header, 0, y, capW, valW, d.Parte == ParteRecibo.Proveedor ? "Importe pagado" : "Importe del pago",
                       ImporteConMoneda(d), true, 9);
            if (!d.SinSaldos) y = AddPar(header, 0, y, capW, valW, "Saldo actual", SaldoTexto(d.SaldoNuevo), true, 9);
            y = AddFila(header, 0, y, w, "Con letra: " + d.ImporteLetra, false, 7.5f, Izquierda);

            y = AddSeparador(header, w, formato, y);

            if (LlevaSalvoBuenCobro(d))
            {
                y = AddFila(header, 0, y, w, LeyendaSalvoBuenCobro, true, 7.5f, Izquierda);
                y = AddSeparador(header, w, formato, y);
            }

            if (!string.IsNullOrWhiteSpace(d.DocumentosAplicados))
            {
                y = AddFila(header, 0, y, w, "Documentos aplicados:", true, 7.5f, Izquierda);
                y = AddFila(header, 0, y, w, d.DocumentosAplicados, false, 7.5f, Izquierda);
            }

            y = AddFila(header, 0, y, w, Etiquetado("UUID: ", d.UuidRelacionado), false, 7f, Izquierda);

            y = AddSeparador(header, w, formato, y);
            y = AddFila(header, 0, y, w, LeyendaDe(d), true, 7.5f, Izquierda);
            y = AddSeparador(header, w, formato, y);

            y = AddFila(header, 0, y, w, Etiquetado(RotuloRegistro(d) + ": ", d.RecibioNombre), false, 8, Izquierda);

            // 30 units of blank space are left for the handwritten signature.
            y += 30f;
            y = AddFila(header, 0, y, w, new string('.', PuntosQueCaben(w, 8)), false, 8, Centro);
            y = AddFila(header, 0, y, w, NombreQueFirma(d), true, 8, Centro);
            y = AddFila(header, 0, y, w, RotuloFirma(d), false, 7.5f, Centro);
            y = AddSeparador(header, w, formato, y);
            y = AddFila(header, 0, y, w, "*** FIN ***", false, 8, Centro);

            header.HeightF = y + 10;
            // The page is as long as the content: 8-unit top margin, band, 8-unit bottom margin,
            // rounded up, plus 60. A band of 412.3 gives 429 + 60 = 489.
            report.PageHeight = (int)Math.Ceiling(8 + header.HeightF + 8) + 60;

            return report;
        }

        #endregion

        /// <summary>
        /// Blank text adds no label and returns y unchanged, so missing optional fields leave no
        /// gap. Height is the estimated line count times AltoLinea: two 8-pt roll lines give 28,
        /// and the next row starts at y + 28.5.
        /// </summary>
        private static float AddFila(Band band, float x, float y, float ancho, string texto, bool bold, float fontSize, TextAlignment alineacion)
        {
            if (string.IsNullOrWhiteSpace(texto)) return y;
            float h = Lineas(texto, ancho, fontSize, bold) * AltoLinea(fontSize);
            band.Controls.Add(MakeLabel(texto, x, y, ancho, h, bold, fontSize, alineacion));
            return y + h + (_midiendoRollo ? 0.5f : 2);
        }

        /// <summary>
        /// On a roll, a value that would wrap in its narrow column is placed instead as two
        /// full-width rows: caption left, then value right-aligned. Otherwise both labels share the
        /// taller of their two heights.
        /// </summary>
        private static float AddPar(Band band, float x, float y, float capW, float valW, string caption, string valor, bool bold, float fontSize)
        {
            if (_midiendoRollo && !string.IsNullOrWhiteSpace(valor) && Lineas(valor, valW, fontSize, bold) > 1)
            {
                y = AddFila(band, x, y, capW + valW, caption, bold, fontSize, Izquierda);
                return AddFila(band, x, y, capW + valW, valor, bold, fontSize, Derecha);
            }

            float h = AltoPar(caption, valor, capW, valW, fontSize, bold);
            band.Controls.Add(MakeLabel(caption, x, y, capW, h, bold, fontSize, Izquierda));
            band.Controls.Add(MakeLabel(valor, x + capW, y, valW, h, bold, fontSize, Derecha));
            return y + h + (_midiendoRollo ? 0.5f : 2);
        }

        /// <summary>
        /// Height of a caption/value pair: the larger line count of the two columns times one line
        /// height.
        /// </summary>
        private static float AltoPar(string caption, string valor, float capW, float valW, float fontSize, bool bold = true)
            => Math.Max(Lineas(caption, capW, fontSize, bold), Lineas(valor, valW, fontSize, bold)) * AltoLinea(fontSize);

        /// <summary>
        /// Separators are always 8-pt regular. The dash count is measured to fit on a roll and
        /// comes from the format's configured count otherwise.
        /// </summary>
        private static float AddSeparador(Band band, float w, FormatoImpresion formato, float y)
            => AddFila(band, 0, y, w, new string('-', _midiendoRollo ? GuionesQueCaben(w) : formato.Guiones), false, 8, Izquierda);

        /// <summary>
        /// Measures 100 Tahoma 8-pt dashes in inches and treats the layout width as hundredths of
        /// an inch with 10% held back. If 100 dashes measure 4.0 in, a width of 280 gives 2.52 /
        /// 0.04 = 63 dashes. The minimum is 10, and any failure returns 30.
        /// </summary>
        private static int GuionesQueCaben(float w)
        {
            try
            {
                using (var probe = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(probe))
                {
                    g.PageUnit = GraphicsUnit.Inch;
                    using (var f = new Font("Tahoma", 8f))
                    {
                        float anchoUno = g.MeasureString(new string('-', 100), f, int.MaxValue, StringFormat.GenericTypographic).Width;
                        return Math.Max(10, (int)Math.Floor(w * 0.9f / 100f / (anchoUno / 100f)));
                    }
                }
            }
            catch { return 30; }
        }

        /// <summary>
        /// Blank values produce an empty string rather than a bare label, which AddFila then skips.
        /// </summary>
        private static string Etiquetado(string prefijo, string valor)
            => string.IsNullOrWhiteSpace(valor) ? string.Empty : prefijo + valor.Trim();

        /// <summary>
        /// An 8-pt roll line is 14.0 units high; a 10-pt letter line is 19.5.
        /// </summary>
        private static float AltoLinea(float fontSize) => (float)Math.Round(fontSize * (_midiendoRollo ? 1.75f : 1.95f), 1);

        /// <summary>
        /// Callers multiply this count by AltoLinea, so every label's height and the next row's
        /// position depend on it.
        /// </summary>
        private static int Lineas(string texto, float ancho, float fontSize, bool bold = true)
        {
            // Only thermal rolls are measured with GDI+: the probe uses inch page units, and
            // the box is (ancho - 6) / 100, as if layout widths were hundredths of an inch. A
            // measured count under one becomes 1. Any failure falls through to the character
            // estimate below.
            if (_midiendoRollo)
            {
                try
                {
                    using (var probe = new Bitmap(1, 1))
                    using (var g = Graphics.FromImage(probe))
                    {
                        g.PageUnit = GraphicsUnit.Inch;
                        using (var f = new Font("Tahoma", fontSize, bold ? FontStyle.Bold : FontStyle.Regular))
                        {
                            g.MeasureString(texto ?? string.Empty, f,
                                new SizeF(Math.Max(0.1f, (ancho - 6) / 100f), 1000f),
                                StringFormat.GenericDefault, out _, out int lineas);
                            return Math.Max(1, lineas);
                        }
                    }
                }
                catch { }
            }

            // Average character width is taken as 0.78 of the point size, with a capacity of at
            // least 8 characters. One extra line is added past 85% of capacity: width 300 at 10 pt
            // holds 38, so 40 characters give 2 lines plus 1, that is 3.
            float aproxChar = fontSize * 0.78f;
            int capacidad = Math.Max(8, (int)(ancho / aproxChar));
            int n = (int)Math.Ceiling(texto.Length / (double)capacidad);
            if (texto.Length > capacidad * 0.85) n++;
            return Math.Max(1, n);
        }

        /// <summary>
        /// Scales a letter-page measure to the format's usable width and rounds it: 360 at Util 616
        /// gives 288.
        /// </summary>
        private static float Ancho(FormatoImpresion formato, float medidaEnCarta)
            => (float)Math.Round(medidaEnCarta * formato.Util / 770.0);

        /// <summary>
        /// A dot is taken as 0.63 of the point size wide, with at least 10 dots: width 380 at 9 pt
        /// gives 67.
        /// </summary>
        private static int PuntosQueCaben(float ancho, float fontSize) => Math.Max(10, (int)(ancho / (fontSize * 0.63f)));

        /// <summary>
        /// Multiline lets text that the row heights planned as wrapped actually wrap inside the
        /// computed bounds.
        /// </summary>
        private static XRLabel MakeLabel(string text, float x, float y, float w, float h, bool bold = false, float fontSize = 9f, TextAlignment alignment = TextAlignment.TopLeft)
            => new XRLabel
            {
                Text = text,
                BoundsF = new System.Drawing.RectangleF(x, y, w, h),
                Font = new Font("Tahoma", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlignment = alignment,
                Multiline = true
            };

        /// <summary>
        /// Same date formatting as the Fecha report parameter, so printed layouts and templates
        /// show the date alike.
        /// </summary>
        private static string FechaHora(DateTime f) => FormatoFechaDocumento.FechaHora(f);
    }
}
