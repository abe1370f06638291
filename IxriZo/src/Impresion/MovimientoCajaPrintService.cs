/*
 * Builds and prints cash-drawer receipts of two kinds: a cash movement (withdrawal or increase)
 * and a cash opening with its initial float. Each public entry point first resolves the output
 * format and printer choice and stops if none is resolved. It then builds either a thermal ticket
 * at the format's usable width or a letter-style page scaled from a 770-unit design grid,
 * publishes the company data, and sends the report to preview or to the printer. The movement
 * receipt can also come from a stored template, and it publishes named document parameters and
 * footer notices on top of the layout. All layout helpers share one convention: each takes the
 * current vertical position y, adds labels to the single report-header band, and returns the y
 * where the next row starts.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Holds no state; every report is rebuilt from the arguments on each call, so one instance can
    /// be reused or a new one created per print.
    /// </summary>
    public sealed class MovimientoCajaPrintService
    {
        /// <summary>
        /// The saldo and total arguments are printed as given and never recomputed here.
        /// saldoAnterior and saldoFinal default to 0, so callers that leave them out must pass
        /// saldosDisponibles = false, or the balance block prints $0.00.
        /// </summary>
        public void Imprimir(int idMovimiento, string tipoMovimiento, decimal monto, string motivo, decimal totalRetirosDia, decimal totalIncrementosDia, decimal saldoEsperado, string usuario, string tienda, string caja, DateTime fecha, decimal saldoAnterior = 0, decimal saldoFinal = 0, string solicita = "", string autoriza = "", bool esReimpresion = false, bool saldosDisponibles = true, string avisoPie = "")
        {
            // Resolver receives the document key "MOV_CAJA", the format configured under
            // FORMATO_IMPRESION_MOV_CAJA and the cash-drawer preview setting. When it yields null,
            // the method returns before any report is built, so nothing is printed or logged as
            // printed.
            var resuelta = SalidaImpresionUi.Resolver(null, "MOV_CAJA", FormatoImpresion.Para("FORMATO_IMPRESION_MOV_CAJA"), null, SalidaImpresionUi.PreviaDeCaja("MOV_CAJA")); if (resuelta == null) return;
            // The null check just above guarantees resuelta is set here; the chosen format drives
            // paper, margins, usable width and whether the thermal or the letter layout is used.
            var formato = resuelta!.Formato;

            // May be null if the company identity could not be read. Every layout then skips its
            // company header instead of failing.
            var empresa = ObtenerEmpresa();
            // The template service gets a factory for a MovimientoCajaReport with this format. A
            // null result means no custom template applies, and the built-in layouts below are
            // used instead.
            var repPlantilla = new PlantillaImpresionService().CrearReportePersonalizado(
                "MOVIMIENTO_CAJA",
                () => new MovimientoCajaReport(formato));
            // Choice order: a stored template wins, otherwise formato.EsTermico picks the narrow
            // ticket built at formato.Util, and any other format gets the scaled letter page.
            var report = repPlantilla ?? (formato.EsTermico
                ? CrearTicket(formato, empresa, idMovimiento, tipoMovimiento, monto, motivo, totalRetirosDia, totalIncrementosDia, saldoEsperado, usuario, tienda, caja, fecha, saldoAnterior, saldoFinal, solicita, autoriza, saldosDisponibles)
                : CrearCarta(formato, empresa, idMovimiento, tipoMovimiento, monto, motivo, totalRetirosDia, totalIncrementosDia, saldoEsperado, usuario, tienda, caja, fecha, saldoAnterior, saldoFinal, solicita, autoriza, saldosDisponibles));
            // Only the template report needs the page format applied here. CrearTicket and
            // CrearCarta already set paper kind, width and margins when they create the report.
            if (repPlantilla != null) TicketVenta.AplicarFormatoPagina(report, formato);

            // The match is case-insensitive and ignores surrounding spaces, so " retiro " gives
            // "RETIRO DE CAJA", while null or any other text gives "MOVIMIENTO DE CAJA".
            // CrearTicket's own heading switch compares exactly against "Retiro" and "Incremento".
            string tituloDoc; switch ((tipoMovimiento ?? "").Trim().ToUpperInvariant())
            {
                case "RETIRO": tituloDoc = "RETIRO DE CAJA"; break;
                case "INCREMENTO": tituloDoc = "INCREMENTO DE CAJA"; break;
                default: tituloDoc = "MOVIMIENTO DE CAJA"; break;
            }
            // Publishes the values under fixed names for the report's parameters. Text values are
            // null-coalesced to "", the amounts stay decimals, and MontoLetra is the amount
            // written out in words with the unit "pesos". Renaming a key here breaks any template
            // band bound to that name.
            ParametrosDocumento.Publicar(report, new Dictionary<string, object>
            {
                ["TituloDocumento"] = tituloDoc,
                ["IdMovimiento"] = idMovimiento.ToString(),
                ["TipoMovimiento"] = tipoMovimiento ?? "",
                ["Fecha"] = FormatoFechaDocumento.FechaHora(fecha),
                ["Tienda"] = tienda ?? "",
                ["Caja"] = caja ?? "",
                ["Usuario"] = usuario ?? "",
                ["Monto"] = monto,
                ["MontoLetra"] = NumerosALetras.Convertir(monto, "pesos"),
                ["Motivo"] = motivo ?? "",
                ["SaldoAnterior"] = saldoAnterior,
                ["SaldoFinal"] = saldoFinal,
                ["TotalRetirosDia"] = totalRetirosDia,
                ["TotalIncrementosDia"] = totalIncrementosDia,
                ["SaldoEsperado"] = saldoEsperado,
                ["Solicita"] = solicita ?? "",
                ["Autoriza"] = autoriza ?? ""
            });

            // CLAVE: publica la empresa actual en el parámetro oficial Empresa.
            // Las bandas de las plantillas guardadas en BD siguen mostrando
            // "[Empresa.RazonSocial]"; sin esto salían literales en el PDF.
            ParametrosEmpresa.Aplicar(report, empresa);

            // Print options are applied only for a reprint or a non-blank footer notice. With
            // neither, the report keeps its layout untouched. When applied, the footer notice is
            // always on and the mandatory cash-movement notice is forced, with the amount passed
            // as Importe.
            if (esReimpresion || !string.IsNullOrWhiteSpace(avisoPie))
                OpcionesDocumento.Aplicar(report, "MOV_CAJA", new ContextoImpresion
                {
                    EsReimpresion = esReimpresion,
                    AvisoAlPie = true,
                    // SIEMPRE leyenda anti-fraude de movimiento de caja
                    AvisoObligatorio = true,
                    AvisoExtra = avisoPie,
                    Importe = monto
                });

            // Ajusta la altura al texto real: el aviso anti-fraude largo NO se
            // desborda.
            if (report is DocumentoEditableReport docEd) docEd.AjustarAltoAlTextoReal();

            // The print tool wraps the finished report, so all parameters and options must be set
            // before this point.
            var printTool = new ReportPrintTool(report);
            // The print record is keyed by document type and movement id, and it goes with both
            // the preview and the direct print path.
            var registro = new RegistroImpresion("MOV_CAJA", idMovimiento.ToString());
            // The preview decision comes from the ticket-sale setting and is shared across
            // documents. Direct printing also receives the resolved output, which carries the
            // chosen printer and format.
            if (TicketVenta.DebeMostrarVistaPrevia())
                PrintCopiesHelper.Previa(printTool, "MOV_CAJA", registro);
            else
                PrintCopiesHelper.Imprimir(printTool, resuelta, "MOV_CAJA", registro);
        }

        /// <summary>
        /// Opening receipt: unlike Imprimir, there is no template lookup, no document parameters or
        /// footer options, and the folio string is used both in the report name and as the
        /// print-record key.
        /// </summary>
        public void ImprimirAperturaCaja(string folio, decimal fondoInicial, string usuario, string tienda, string caja, DateTime fecha)
        {
            // Same resolution step as movements but under the APERTURA_CAJA key and its own
            // configured format. A null result ends the call without printing.
            var resuelta = SalidaImpresionUi.Resolver(null, "APERTURA_CAJA", FormatoImpresion.Para("FORMATO_IMPRESION_APERTURA_CAJA"), null, SalidaImpresionUi.PreviaDeCaja("APERTURA_CAJA")); if (resuelta == null) return;
            var formato = resuelta!.Formato;

            var empresa = ObtenerEmpresa();
            // The layout is chosen only by formato.EsTermico; there is no template override for
            // the opening receipt.
            var report = formato.EsTermico
                ? CrearTicketApertura(formato, empresa, folio, fondoInicial, usuario, tienda, caja, fecha)
                : CrearCartaApertura(formato, empresa, folio, fondoInicial, usuario, tienda, caja, fecha);

            // CLAVE: publica la empresa actual en el parámetro oficial Empresa.
            // Sin esto las plantillas de sistema (cuyas bandas leen "[Empresa.RazonSocial]")
            // mostraban "Empresa.RazonSocial" literalmente en el PDF impreso.
            ParametrosEmpresa.Aplicar(report, empresa);

            // Preview or direct print follows the same shared setting as Imprimir, with the record
            // keyed by the folio.
            var printTool = new ReportPrintTool(report);
            var registro = new RegistroImpresion("APERTURA_CAJA", folio);
            if (TicketVenta.DebeMostrarVistaPrevia())
                PrintCopiesHelper.Previa(printTool, "APERTURA_CAJA", registro);
            else
                PrintCopiesHelper.Imprimir(printTool, resuelta, "APERTURA_CAJA", registro);
        }

        // =========================
        // IDENTIDAD DE EMPRESA
        // =========================

        private static EmpresaIdentidad? ObtenerEmpresa()
        {
            try
            {
                // The constructor is where the company data is read, so any exception it throws is
                // caught just below.
                return new EmpresaIdentidad();
            }
            catch (Exception ex)
            {
                // A failure is logged and not rethrown, so a cash receipt still prints, only
                // without its company header.
                AppLogger.Error("[MovimientoCajaPrintService] No se pudo leer la identidad de la empresa; el comprobante de caja sale sin esos datos.", ex);
                return null;
            }
        }

        /// <summary>
        /// Escribe el encabezado de empresa (razón social / RFC / dirección / tel.)
        /// en la banda de carta, centrado. Regresa la Y donde continúa el detalle.
        /// </summary>
        private static float EncabezadoEmpresaCarta(Band band, FormatoImpresion formato, EmpresaIdentidad? empresa, float y)
        {
            // With no company data, nothing is drawn and y comes back unchanged, so the title
            // starts at the top of the band.
            if (empresa == null) return y;
            var inicio = y;
            // Header lines span the scaled 730-unit design width; for a format with Util 385 that
            // is round(730 × 385 / 770) = 365.
            var w = Ancho(formato, 730f);
            float Linea(string? texto, float yy, bool negrita, float tam)
            {
                // Blank lines take no space, which is why the RFC and phone prefixes are added
                // only when those values exist.
                if (string.IsNullOrWhiteSpace(texto)) return yy;
                // Row height depends on the font size: 20 design units from 10 pt up (only the 11
                // pt company name here), 16 below, each passed through Alto to grow on narrower
                // paper.
                var h = Alto(formato, tam >= 10f ? 20f : 16f);
                band.Controls.Add(MakeLabel(texto.Trim(), 0, yy, w, h, negrita, tam, TextAlignment.MiddleCenter));
                return yy + h;
            }

            y = Linea(empresa.RazonSocial, y, true, 11f);
            y = Linea(string.IsNullOrWhiteSpace(empresa.RFC) ? string.Empty : "RFC: " + empresa.RFC, y, false, 9f);
            y = Linea(empresa.Direccion, y, false, 9f);
            y = Linea(string.IsNullOrWhiteSpace(empresa.Telefono) ? string.Empty : "Tel: " + empresa.Telefono, y, false, 9f);

            // The 10-unit gap is added only if at least one line was written. On Carta, with all
            // four lines present, y goes 0 → 20 → 36 → 52 → 68 and returns 78.
            return y > inicio ? y + 10f : y;
        }

        // =========================
        // COMPROBANTE DE CARTA
        // =========================

        private static XtraReport CrearCarta(
            FormatoImpresion formato,
            EmpresaIdentidad? empresa,
            int idMovimiento,
            string tipoMovimiento,
            decimal monto,
            string motivo,
            decimal totalRetirosDia,
            decimal totalIncrementosDia,
            decimal saldoEsperado,
            string usuario,
            string tienda,
            string caja,
            DateTime fecha,
            decimal saldoAnterior = 0,
            decimal saldoFinal = 0,
            string solicita = "",
            string autoriza = "",
            bool saldosDisponibles = true)
        {
            // Las medidas de este diseño están editadas para Carta/Landscape
            // (770 de ancho útil). H()/V() escalan a cualquier otro papel.
            float H(float v) => Ancho(formato, v);
            // Vertical sizes are not scaled proportionally; V adds fixed 16-unit steps for
            // narrower sheets, and H shrinks widths by Util / 770.
            float V(float v) => Alto(formato, v);

            // The D7 pattern zero-pads the id, so movement 42 is named MovimientoCaja_MC-0000042
            // and shows folio MC-0000042. Top and bottom margins are fixed at 30, and side margins
            // come from the format.
            var report = new XtraReport
            {
                DisplayName = $"MovimientoCaja_MC-{idMovimiento:0000000}",
                PaperKind = formato.PaperKind,
                Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 30, 30)
            };

            // 380 is only a starting height; it is replaced at the end by the measured y plus
            // V(30).
            var band = new ReportHeaderBand
            {
                HeightF = V(380f)
            };

            // All content sits in the report header so it prints once. The zero-height detail band
            // keeps the report valid without adding rows.
            report.Bands.AddRange(new Band[]
            {
                new TopMarginBand(),
                band,
                new DetailBand(){HeightF=0},
                new BottomMarginBand()
            });

            // y is the running top edge in report units, advanced by each row's scaled height.
            float y = 0;

            // The company block comes first and returns the y at which the title starts, or 0 if
            // there is no company data.
            y = EncabezadoEmpresaCarta(band, formato, empresa, y);

            // The letter heading is always "MOVIMIENTO DE CAJA"; the withdrawal or increase
            // wording appears only in the published TituloDocumento parameter and on the ticket.
            band.Controls.Add(MakeLabel("MOVIMIENTO DE CAJA", 0, y, H(730f), V(26f), true, 13, TextAlignment.MiddleCenter));
            y += V(30f);

            // Two-column rows use a left cell at x 0 and a right cell at H(370), each H(360) wide,
            // leaving a 10-unit gutter on the design grid.
            band.Controls.Add(MakeLabel($"Folio: MC-{idMovimiento:0000000}", 0, y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            band.Controls.Add(MakeLabel("Fecha: " + FormatoFechaDocumento.FechaHora(fecha), H(370f), y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            y += V(22f);

            band.Controls.Add(MakeLabel("Tipo de movimiento: " + tipoMovimiento, 0, y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            // N2 formats with two decimals and group separators of the current culture, so 1234.5
            // prints as $1,234.50 under a comma-grouping culture.
            band.Controls.Add(MakeLabel($"Monto: ${monto:N2}", H(370f), y, H(360f), V(18f), true, 9, TextAlignment.MiddleLeft));
            y += V(22f);

            band.Controls.Add(MakeLabel("Tienda: " + tienda, 0, y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            band.Controls.Add(MakeLabel("Caja: " + caja, H(370f), y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            y += V(22f);

            band.Controls.Add(MakeLabel("Usuario: " + usuario, 0, y, H(730f), V(18f), false, 9, TextAlignment.MiddleLeft));
            y += V(24f);

            band.Controls.Add(MakeLabel("Motivo:", 0, y, H(730f), V(18f), true, 9, TextAlignment.MiddleLeft));
            y += V(18f);

            // Motivo gets a fixed V(45) box, roughly two or three 9 pt lines on Carta, and the
            // next row starts V(55) lower, leaving a 10-unit gap.
            band.Controls.Add(MakeLabel(motivo, 0, y, H(730f), V(45f), false, 9, TextAlignment.MiddleLeft));
            y += V(55f);

            // With balances available, the letter prints the previous balance, the movement value,
            // the final balance and the day's totals. Otherwise only the movement value is shown,
            // in a full-width row.
            if (saldosDisponibles)
            {
                band.Controls.Add(MakeLabel("Saldo de caja", 0, y, H(730f), V(20f), true, 9, TextAlignment.MiddleLeft));
                y += V(22f);

                band.Controls.Add(MakeLabel($"Saldo anterior al movimiento: ${saldoAnterior:N2}", 0, y, H(460f), V(18f), false, 9, TextAlignment.MiddleLeft));
                band.Controls.Add(MakeLabel($"Valor del movimiento: ${monto:N2}", H(470f), y, H(260f), V(18f), true, 9, TextAlignment.MiddleLeft));
                y += V(22f);

                band.Controls.Add(MakeLabel($"Saldo final en caja: ${saldoFinal:N2}", 0, y, H(460f), V(18f), true, 9, TextAlignment.MiddleLeft));
                y += V(22f);

                band.Controls.Add(MakeLabel("Acumulados del día", 0, y, H(730f), V(20f), true, 9, TextAlignment.MiddleLeft));
                y += V(22f);

                band.Controls.Add(MakeLabel($"Retiros del día: ${totalRetirosDia:N2}", 0, y, H(240f), V(18f), false, 9, TextAlignment.MiddleLeft));
                band.Controls.Add(MakeLabel($"Incrementos del día: ${totalIncrementosDia:N2}", H(250f), y, H(240f), V(18f), false, 9, TextAlignment.MiddleLeft));
                // The day's block is laid out in three cells starting at 0, H(250) and H(500),
                // with widths 240, 240 and 230 on the design grid.
                band.Controls.Add(MakeLabel($"Saldo esperado: ${saldoEsperado:N2}", H(500f), y, H(230f), V(18f), true, 9, TextAlignment.MiddleLeft));
                y += V(28f);
            }
            else
            {
                band.Controls.Add(MakeLabel($"Valor del movimiento: ${monto:N2}", 0, y, H(730f), V(20f), true, 9, TextAlignment.MiddleLeft));
                y += V(28f);
            }

            // Firmas
            string solVal = string.IsNullOrWhiteSpace(solicita) ? usuario : solicita;
            // The number of dots scales with width: 60 on a 770-unit sheet, and round(60 × 385 /
            // 770) = 30 for Util 385.
            string firmaLinea = new string('.', Puntos(formato, 60));
            // The V(50) gap leaves room for a handwritten signature above the dotted lines.
            y += V(50f);
            band.Controls.Add(MakeLabel(firmaLinea, 0, y, H(340f), V(16f), false, 9, TextAlignment.MiddleCenter));
            band.Controls.Add(MakeLabel(firmaLinea, H(390f), y, H(340f), V(16f), false, 9, TextAlignment.MiddleCenter));
            y += V(18f);
            band.Controls.Add(MakeLabel("Solicita", 0, y, H(340f), V(16f), true, 9, TextAlignment.MiddleCenter));
            band.Controls.Add(MakeLabel("Autoriza", H(390f), y, H(340f), V(16f), true, 9, TextAlignment.MiddleCenter));
            y += V(16f);
            // If no requester name was passed or it is blank, the user who printed the receipt is
            // shown under "Solicita". The authorizer is printed as given, even when empty.
            band.Controls.Add(MakeLabel(solVal, 0, y, H(340f), V(16f), false, 9, TextAlignment.MiddleCenter));
            band.Controls.Add(MakeLabel(autoriza, H(390f), y, H(340f), V(16f), false, 9, TextAlignment.MiddleCenter));
            y += V(18f);

            // The band's final height is the last y plus V(30) bottom padding, so the page is not
            // padded out to the 380 starting height.
            band.HeightF = y + V(30f);

            return report;
        }

        /// <summary>
        /// Letter-size opening receipt with the same company header, two-column rows and scaling
        /// helpers as CrearCarta, but without balances or signatures.
        /// </summary>
        private static XtraReport CrearCartaApertura(
            FormatoImpresion formato,
            EmpresaIdentidad? empresa,
            string folio,
            decimal fondoInicial,
            string usuario,
            string tienda,
            string caja,
            DateTime fecha)
        {
            float H(float v) => Ancho(formato, v);
            float V(float v) => Alto(formato, v);

            // The folio is used verbatim in the name, unlike the zero-padded MC- prefix of
            // movements.
            var report = new XtraReport
            {
                DisplayName = "AperturaCaja_" + folio,
                PaperKind = formato.PaperKind,
                Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 30, 30)
            };

            // 200 is a starting height; it is replaced once the content is laid out.
            var band = new ReportHeaderBand { HeightF = V(200f) };

            report.Bands.AddRange(new Band[]
            {
                new TopMarginBand(),
                band,
                new DetailBand { HeightF = 0 },
                new BottomMarginBand()
            });

            float y = 0;

            y = EncabezadoEmpresaCarta(band, formato, empresa, y);

            band.Controls.Add(MakeLabel("APERTURA / DOTACIÓN INICIAL DE CAJA", 0, y, H(730f), V(26f), true, 13, TextAlignment.MiddleCenter));
            y += V(30f);

            band.Controls.Add(MakeLabel("Folio: " + folio, 0, y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            band.Controls.Add(MakeLabel("Fecha: " + FormatoFechaDocumento.FechaHora(fecha), H(370f), y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            y += V(22f);

            band.Controls.Add(MakeLabel("Tienda: " + tienda, 0, y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            band.Controls.Add(MakeLabel("Caja: " + caja, H(370f), y, H(360f), V(18f), false, 9, TextAlignment.MiddleLeft));
            y += V(22f);

            band.Controls.Add(MakeLabel("Usuario: " + usuario, 0, y, H(730f), V(18f), false, 9, TextAlignment.MiddleLeft));
            y += V(24f);

            // The amount row is the last one and does not advance y, so the V(36) added below
            // covers its V(22) height plus padding.
            band.Controls.Add(MakeLabel($"Dotación / Fondo inicial: ${fondoInicial:N2}", 0, y, H(730f), V(22f), true, 11, TextAlignment.MiddleLeft));

            band.HeightF = y + V(36f);

            return report;
        }

        // =========================
        // TICKET: los comprobantes de movimiento de caja se imprimen al
        // ancho útil del formato configurado, como el ticket de venta.
        // =========================

        /// <summary>Escala una medida del diseño (base Carta/Landscape, rejilla
        /// de 770 útiles) al ancho de la hoja configurada.</summary>
        private static float Ancho(FormatoImpresion formato, float medidaEnCarta)
        {
            // Scales a design width in proportion to the usable width: 360 on a 385-unit sheet
            // becomes round(360 × 385 / 770) = 180. Any width equal to Util keeps the value
            // unchanged.
            return (float)Math.Round(medidaEnCarta * formato.Util / 770.0);
        }

        /// <summary>
        /// Alto de un renglón en hojas MENORES que Carta.
        /// Compensa que el texto se parte en más líneas al estrecharse la hoja,
        /// sumando una línea tipográfica por cada línea extra.
        /// En Carta (LineasPorRenglon = 1) devuelve el alto de diseño intacto.
        /// </summary>
        private static float Alto(FormatoImpresion formato, float medidaEnCarta)
        {
            // Adds BandaTipografica (16) for each extra line that text needs when the sheet is
            // narrower than 770. With Util 385 a V(18) row becomes 34, and with Util 300 it
            // becomes 18 + 16 × 2 = 50.
            return medidaEnCarta + BandaTipografica * (LineasPorRenglon(formato) - 1);
        }

        // Ancho útil del diseño base (Carta horizontal).
        private const double AnchoDisenoBase = 770d;

        // Altura que se suma por cada línea extra de texto.
        private const float BandaTipografica = 16f;

        private static int LineasPorRenglon(FormatoImpresion formato)
        {
            // Returns how many times the sheet width fits into the 770 design width, rounded up:
            // 770 → 1, 385 → 2, 300 → 3. Widths above 770 also give 1, so Alto never shrinks a
            // row.
            return (int)Math.Ceiling(AnchoDisenoBase / formato.Util);
        }

        /// <summary>Puntos (medida en Carta) que entran en el ancho útil
        /// actual, para las líneas de firma.</summary>
        private static int Puntos(FormatoImpresion formato, int puntosEnCarta)
        {
            // Same proportion as Ancho but for a character count, rounded to the nearest whole
            // dot.
            return (int)Math.Round(puntosEnCarta * formato.Util / 770.0);
        }

        private static XtraReport CrearTicket(
            FormatoImpresion formato,
            EmpresaIdentidad? empresa,
            int idMovimiento,
            string tipoMovimiento,
            decimal monto,
            string motivo,
            decimal totalRetirosDia,
            decimal totalIncrementosDia,
            decimal saldoEsperado,
            string usuario,
            string tienda,
            string caja,
            DateTime fecha,
            decimal saldoAnterior = 0,
            decimal saldoFinal = 0,
            string solicita = "",
            string autoriza = "",
            bool saldosDisponibles = true)
        {
            // The ticket is laid out directly in report units at the format's usable width,
            // without the 770 grid used by the letter layout.
            float w = formato.Util; // todo el diseño se recalcula con el ancho útil configurado

            // Unlike the letter layout, the page width is set explicitly from the format, and
            // margins are a fixed 8 units top and bottom.
            var report = new XtraReport
            {
                DisplayName = $"MovimientoCaja_MC-{idMovimiento:0000000}",
                PaperKind = formato.PaperKind,
                PageWidth = formato.PageWidth,
                Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 8, 8)
            };

            // 420 is a placeholder height; the final height is set from y after FijarRenglones
            // runs.
            var band = new ReportHeaderBand
            {
                HeightF = 420f
            };

            report.Bands.AddRange(new Band[]
            {
                new TopMarginBand { HeightF = 8 },
                band,
                new DetailBand { HeightF = 0 },
                new BottomMarginBand { HeightF = 8 }
            });

            float y = 0;

            y = AddEmpresa(band, w, formato.Guiones, empresa, y);

            string tipoDoc;
            // The comparison is exact and case-sensitive: only "Retiro" and "Incremento" get their
            // specific headings, and any other spelling prints "MOVIMIENTO DE CAJA".
            switch (tipoMovimiento)
            {
                case "Retiro":
                    tipoDoc = "RETIRO DE CAJA";
                    break;
                case "Incremento":
                    tipoDoc = "INCREMENTO DE CAJA";
                    break;
                default:
                    tipoDoc = "MOVIMIENTO DE CAJA";
                    break;
            }

            y = AddCenter(band, w, tipoDoc, y, true, 10);

            // The folio uses the same MC-0000000 padding as the letter page and the report name,
            // so the printed folio matches the document name.
            y = AddText(band, w, $"Folio: MC-{idMovimiento:0000000}", y, bold: true);
            // The ticket splits date and time into two short rows to fit the narrow width, whereas
            // the letter uses one combined date-time value.
            y = AddText(band, w, "Fecha: " + FormatoFechaDocumento.SoloFecha(fecha), y);
            y = AddText(band, w, "Hora: " + FormatoFechaDocumento.SoloHora(fecha), y);

            // Store, register and user go through the wrapping helper, so long names add measured
            // lines instead of being clipped.
            y = AddTextWrap(band, w, "Tienda: " + tienda, y);
            y = AddTextWrap(band, w, "Caja: " + caja, y);
            y = AddTextWrap(band, w, "Usuario: " + usuario, y);

            y = AddSeparator(band, w, formato.Guiones, y);

            y = AddText(band, w, "Tipo: " + tipoMovimiento, y, bold: true);

            y = AddSeparator(band, w, formato.Guiones, y);

            y = AddText(band, w, "Motivo:", y, bold: true);
            // Motivo is free text; AddTextWrap measures it and reserves every line it needs, and
            // skips it entirely if blank.
            y = AddTextWrap(band, w, motivo, y);

            y = AddSeparator(band, w, formato.Guiones, y);

            if (saldosDisponibles)
            {
                y = AddPair(band, w, "Saldo anterior:", Money(saldoAnterior), y);
                // The sign is "-" only when the type is exactly "Retiro"; every other type,
                // including "RETIRO", is shown as "+".
                y = AddPair(band, w, "Movimiento:", (tipoMovimiento == "Retiro" ? "-" : "+") + Money(monto), y, bold: true);
                y = AddPair(band, w, "Saldo final:", Money(saldoFinal), y, bold: true);

                y = AddSeparator(band, w, formato.Guiones, y);

                y = AddPair(band, w, "Retiros día:", Money(totalRetirosDia), y);
                y = AddPair(band, w, "Incrementos día:", Money(totalIncrementosDia), y);
                y = AddPair(band, w, "Saldo esperado:", Money(saldoEsperado), y, bold: true);
            }
            else
            {
                y = AddPair(band, w, "Movimiento:", (tipoMovimiento == "Retiro" ? "-" : "+") + Money(monto), y, bold: true);
            }

            y = AddSeparator(band, w, formato.Guiones, y);

            // Firmas de responsabilidad
            string solVal = string.IsNullOrWhiteSpace(solicita) ? usuario : solicita;
            y = AddFirmaTicket(band, w, formato.Guiones, "Solicita", solVal, y);
            y = AddFirmaTicket(band, w, formato.Guiones, "Autoriza", autoriza, y);

            y = AddSeparator(
                band,
                w,
                formato.Guiones,
                y);

            y = AddCenter(
                band,
                w,
                "*** FIN ***",
                y,
                false,
                8.5f);

            // No crecer por el texto del Motivo largo.
            FijarRenglones(band);
            band.HeightF = y + 10f;

            return report;
        }

        /// <summary>
        /// Bloque de firma del comprobante: espacio arriba (para firmar
        /// a mano), línea de puntos, leyenda del rol y el nombre capturado.
        /// </summary>
        private static float AddFirmaTicket(Band band, float w, int guiones, string rol, string nombre, float y)
        {
            // Espacio en blanco ANTES de la firma para escribir a mano
            y += 24f;

            // Línea de puntos para firmar, con tantos caracteres como guiones
            // tiene configurado el formato.
            band.Controls.Add(MakeLabel(
                new string('.', guiones),
                0,
                y,
                w,
                14f,
                false,
                8f,
                TextAlignment.MiddleCenter));
            // Advances 13 while the dotted line is 14 high, so the legend starts one unit inside
            // it, the same overlap used by the other fixed ticket rows.
            y += 13f;

            // El rol (Solicita / Autoriza) y su nombre en UNA leyenda centrada.
            string leyenda = !string.IsNullOrWhiteSpace(nombre)
                ? rol + ": " + nombre
                : (rol ?? "");

            // The legend wraps if the name is long; its height comes from the measured line count
            // at 8 pt bold.
            return AddCenterWrap(band, w, guiones, leyenda, y, bold: true, fontSize: 8f);
        }

        private static XtraReport CrearTicketApertura(
            FormatoImpresion formato,
            EmpresaIdentidad? empresa,
            string folio,
            decimal fondoInicial,
            string usuario,
            string tienda,
            string caja,
            DateTime fecha)
        {
            // Same ticket basis as CrearTicket, with the usable width driving every row.
            float w = formato.Util; // todo el diseño se recalcula con el ancho útil configurado

            var report = new XtraReport
            {
                DisplayName = "AperturaCaja_" + folio,
                PaperKind = formato.PaperKind,
                PageWidth = formato.PageWidth,
                Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, 8, 8)
            };

            var band = new ReportHeaderBand
            {
                HeightF = 200f
            };

            report.Bands.AddRange(new Band[]
            {
                new TopMarginBand { HeightF = 8 },
                band,
                new DetailBand { HeightF = 0 },
                new BottomMarginBand { HeightF = 8 }
            });

            float y = 0;

            // The opening ticket reuses the movement ticket's company header, with the separator
            // added only if some company line was printed.
            y = AddEmpresa(band, w, formato.Guiones, empresa, y);

            y = AddCenter(band, w, "APERTURA DE CAJA", y, true, 10);
            y = AddCenter(band, w, "DOTACIÓN INICIAL", y, true, 8.5f);

            y = AddText(band, w, "Folio: " + folio, y, bold: true);
            y = AddText(band, w, "Fecha: " + FormatoFechaDocumento.SoloFecha(fecha), y);
            y = AddText(band, w, "Hora: " + FormatoFechaDocumento.SoloHora(fecha), y);
            // Unlike the movement ticket, store, register and user use the fixed-height AddText
            // row here, one 14-unit label each, without measuring for wrapping.
            y = AddText(band, w, "Tienda: " + tienda, y);
            y = AddText(band, w, "Caja: " + caja, y);
            y = AddText(band, w, "Usuario: " + usuario, y);

            y = AddSeparator(band, w, formato.Guiones, y);

            y = AddPair(band, w, "Fondo inicial:", Money(fondoInicial), y, bold: true);

            y = AddSeparator(band, w, formato.Guiones, y);

            y = AddCenter(
                band,
                w,
                "*** FIN ***",
                y,
                false,
                8.5f);

            // Locks control heights so that only the laid-out positions decide the size, then sets
            // the band 10 units past the last row.
            FijarRenglones(band);
            band.HeightF = y + 10f;

            return report;
        }

        private static float AddCenter(
            Band band,
            float w,
            string text,
            float y,
            bool bold = false,
            float fontSize = 8.5f)
        {
            // The label is 15 high but y advances only 14, so consecutive centered rows overlap by
            // one unit.
            band.Controls.Add(MakeLabel(text, 0, y, w, 15, bold, fontSize, TextAlignment.MiddleCenter));

            return y + 14f;
        }

        /// <summary>
        /// Encabezado comercial centrado en el comprobante (mismo criterio que
        /// el ticket de venta: razón social / RFC / dirección / teléfono).
        /// </summary>
        private static float AddEmpresa(Band band, float w, int guiones, EmpresaIdentidad? empresa, float y)
        {
            // Without company data, no header and no separator are drawn.
            if (empresa == null) return y;
            var inicio = y;
            y = AddCenterWrap(band, w, guiones, empresa.RazonSocial, y, bold: true, fontSize: 9f);
            y = AddCenterWrap(band, w, guiones,
                string.IsNullOrWhiteSpace(empresa.RFC) ? string.Empty : "RFC: " + empresa.RFC,
                y, fontSize: 8.5f);
            y = AddCenterWrap(band, w, guiones, empresa.Direccion, y, fontSize: 8.5f);
            y = AddCenterWrap(band, w, guiones,
                string.IsNullOrWhiteSpace(empresa.Telefono) ? string.Empty : "Tel: " + empresa.Telefono,
                y, fontSize: 8.5f);
            // The separator is added only if at least one company line was printed, so no stray
            // dashed line appears at the top when all fields are blank.
            return y > inicio ? AddSeparator(band, w, guiones, y) : y;
        }

        /// <summary>
        /// Texto centrado que puede partirse en varias líneas (el ticket imprime
        /// TODO el contenido; el renglón se estira según el texto medido).
        /// </summary>
        private static float AddCenterWrap(
            Band band,
            float w,
            int guiones,
            string texto,
            float y,
            bool bold = false,
            float fontSize = 8.5f)
        {
            // Blank text adds no control and takes no space.
            if (string.IsNullOrWhiteSpace(texto)) return y;
            var t = texto.Trim();
            var lineas = LineasMedidas(t, w, fontSize, bold);
            // Height is the line count times one Tahoma line at this size, with 14 as a floor. At
            // 9 pt one line is 9 × 1.21 × 100 / 72 + 1 ≈ 16.1 units, so three measured lines
            // reserve about 48.4.
            var alto = Math.Max(14f, AltoLineaTahoma(fontSize)) * lineas;
            band.Controls.Add(MakeLabel(t, 0, y, w, alto, bold, fontSize, TextAlignment.MiddleCenter));
            return y + alto;
        }

        /// <summary>Texto libre: ocupa las líneas que pida sin cortar
        /// el texto ni desbordar la hoja (Motivo es captura libre y puede ser largo).</summary>
        private static float AddTextWrap(Band band, float w, string text, float y, bool bold = false)
        {
            if (string.IsNullOrWhiteSpace(text)) return y;
            var t = text.Trim();
            // Always measures at 8 pt to match the 8 pt label created below; changing one size
            // without the other breaks the reserved height.
            var lineas = LineasMedidas(t, w, 8f, bold);
            band.Controls.Add(MakeLabel(
                t,
                0,
                y,
                w,
                Math.Max(14f, AltoLineaTahoma(8f)) * lineas,
                bold,
                8,
                TextAlignment.TopLeft));
            // Returns the same height it reserved for the label, so the next row starts right
            // under the last wrapped line.
            return y + Math.Max(14f, AltoLineaTahoma(8f)) * lineas;
        }

        // Los campos de captura ya se dimensionan con su texto medido y
        // empujan el cierre mediante la altura de la banda; por eso ningún
        // control de la banda crece por su cuenta.
        private static void FijarRenglones(Band band)
        {
            // CanGrow is turned off on every control in the band. Any resizing must therefore
            // already be reflected in the bounds set when each label was created.
            foreach (XRControl c in band.Controls) c.CanGrow = false;
        }

        /// <summary>
        /// Alto de UNA línea de Tahoma a los puntos dados, en unidades del
        /// reporte (centésimas de pulgada), con holgura de 21 %.
        /// </summary>
        private static float AltoLineaTahoma(float puntos)
        {
            // Converts points to report units (100 per inch, 72 points per inch) with a 21 %
            // line-spacing allowance plus one unit. At 8 pt: 8 × 1.21 × 100 / 72 + 1 ≈ 14.4.
            return puntos * 1.21f * 100f / 72f + 1f;
        }

        /// <summary>
        /// Líneas físicas en que partirá <paramref name="texto"/> dentro de un
        /// renglón de <paramref name="w"/> unidades, con Tahoma a
        /// <paramref name="puntos"/> pt.
        /// </summary>
        private static int LineasMedidas(string texto, float w, float puntos, bool bold)
        {
            try
            {
                // A 1×1 bitmap only supplies a Graphics object for measuring; nothing is drawn.
                using var bmp = new Bitmap(1, 1);
                using var g = Graphics.FromImage(bmp);
                g.PageUnit = GraphicsUnit.Point;
                using var font = new Font("Tahoma", puntos, bold ? FontStyle.Bold : FontStyle.Regular);
                // The measuring width is 90 % of w converted from hundredths of an inch to points,
                // so w = 280 gives 280 × 0.9 × 0.72 = 181.44 pt. This leaves slack for the label's
                // padding. The 0.1 floor keeps the width positive, and the linesFilled output is
                // the wrapped line count.
                g.MeasureString(
                    texto,
                    font,
                    new SizeF(Math.Max(0.1f, w * 0.90f * 72f / 100f), 1000f),
                    StringFormat.GenericDefault,
                    out int _,
                    out int lineas);
                // Any text measures as at least one line, so a row is never given zero height.
                return Math.Max(1, lineas);
            }
            catch
            {
                // If measuring fails, it assumes about 40 characters per line: a 90-character text
                // gives ceil(90 / 40) = 3 lines.
                return Math.Max(1, (int)Math.Ceiling(texto.Length / 40.0));
            }
        }

        private static float AddText(
            Band band,
            float w,
            string text,
            float y,
            bool bold = false)
        {
            // Blank text is skipped without advancing y, so optional rows leave no gap.
            if (string.IsNullOrWhiteSpace(text)) return y;

            band.Controls.Add(
                MakeLabel(
                    text,
                    0,
                    y,
                    w,
                    14,
                    bold,
                    8));

            // Fixed single-line row: a 14-high, 8 pt label with y advanced by 13, so text longer
            // than one line is not given extra height.
            return y + 13f;
        }

        private static float AddPair(
            Band band,
            float w,
            string caption,
            string value,
            float y,
            bool bold = false)
        {
            // The caption takes 170/284 of the width and the value gets the remainder: w = 280
            // gives round(167.6) = 168 for the caption and 112 for the right-aligned value.
            float half = (float)Math.Round(w * 170.0 / 284.0);

            band.Controls.Add(
                MakeLabel(
                    caption,
                    0,
                    y,
                    half,
                    14,
                    bold,
                    8));

            band.Controls.Add(
                MakeLabel(
                    value,
                    half,
                    y,
                    w - half,
                    14,
                    bold,
                    8,
                    TextAlignment.MiddleRight));

            // Pairs follow the same 14-high, 13-advance row rhythm as AddText, so mixed rows stay
            // evenly spaced.
            return y + 13f;
        }

        private static float AddSeparator(
            Band band,
            float w,
            int guiones,
            float y)
        {
            // The dash count comes from measuring the actual width, not from the format's Guiones
            // setting, so the line fills the ticket at any usable width.
            band.Controls.Add(
                MakeLabel(
                    new string('-', GuionesQueCaben(w)),
                    0,
                    y,
                    w,
                    14,
                    false,
                    8));

            return y + 13f;
        }

        /// <summary>
        /// Guiones (fuente proporcional Tahoma 8) que llenan el ancho útil
        /// configurado, calculados por medición real del glifo.
        /// </summary>
        private static int GuionesQueCaben(float w)
        {
            try
            {
                using var bmp = new Bitmap(1, 1);
                using var g = Graphics.FromImage(bmp);

                // Measuring in points lets the dash width be compared directly with the usable
                // width converted to points below.
                g.PageUnit = GraphicsUnit.Point;

                using var font = new Font("Tahoma", 8f);

                const int n = 100;

                // Measuring 100 dashes with typographic format and dividing by 100 averages out
                // rounding and avoids the extra padding of the default string format.
                var pt = g.MeasureString(
                    new string('-', n),
                    font,
                    Int32.MaxValue,
                    StringFormat.GenericTypographic);

                float charPt = pt.Width / n;
                // Uses 95 % of the width in points: w = 280 gives 280 × 0.95 × 0.72 = 191.52 pt.
                // If a dash measured 3 pt, that would give floor(63.84) = 63 dashes.
                float utilPt = w * 0.95f * 72f / 100f;

                // The result is at least 10 dashes, even for very small widths.
                return Math.Max(10, (int)Math.Floor(utilPt / charPt));
            }
            catch
            {
                // If measuring fails, a fixed 40 dashes is used.
                return 40;
            }
        }

        private static XRLabel MakeLabel(
            string text,
            float x,
            float y,
            float w,
            float h,
            bool bold = false,
            float fontSize = 9,
            TextAlignment alignment = TextAlignment.MiddleLeft)
        {
            // Every label uses Tahoma, the same font the measuring helpers assume. Multiline lets
            // the heights reserved by the wrap helpers actually show more than one line.
            return new XRLabel
            {
                Text = text,
                BoundsF = new RectangleF(x, y, w, h),
                Font = new Font(
                    "Tahoma",
                    fontSize,
                    bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlignment = alignment,
                Multiline = true
            };
        }

        private static string Money(decimal value)
        {
            // Uses the current culture's N2 format with a fixed "$" prefix, so 1500 becomes
            // "$1,500.00" where commas group thousands.
            return "$" + value.ToString("N2");
        }
    }
}
