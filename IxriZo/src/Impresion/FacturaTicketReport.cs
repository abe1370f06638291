/*
 * Lays out a Mexican CFDI invoice as a single tall page for narrow ticket paper, using DevExpress
 * report controls. The constructor picks the paper format, works out how many characters fit per
 * line at three font sizes, creates the bands and then calls Pintar. Pintar places every label,
 * image and barcode into one report-header band at a running vertical offset, _y, and each helper
 * advances _y by the height it used. Once painting ends, the band height and page height are set
 * from _y so the page is exactly as tall as its content. Helpers that receive a requirement key
 * append it to a list exposed as RequisitosPintados, which records which fiscal sections were
 * actually printed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion
{
    public sealed class FacturaTicketReport : XtraReport
    {
        /// <summary>
        /// Consolas is fixed-width, so a line's width depends only on its character count, which is
        /// what the column counts assume.
        /// </summary>
        private const string Fuente = "Consolas";
        private const float PtNormal = 7f;
        private const float PtChico = 6f;
        private const float PtTitulo = 10f;
        /// <summary>
        /// Smallest size, used for the long seal and original-chain strings so they take fewer
        /// wrapped rows.
        /// </summary>
        private const float PtSello = 5f;

        /// <summary>
        /// Supplies paper kind, page width, side margins and Util, the printable width that every
        /// control spans.
        /// </summary>
        private readonly FormatoImpresion _papel;
        /// <summary>
        /// Characters per line at normal size; the separator uses it.
        /// </summary>
        private readonly int _cols;
        /// <summary>
        /// Characters per line at the small size; the product signature is sized with it.
        /// </summary>
        private readonly int _colsChico;
        private readonly int _colsSello;
        /// <summary>
        /// Keys are appended in painting order and duplicates are not removed.
        /// </summary>
        private readonly List<string> _pintados = new List<string>();

        /// <summary>
        /// Every control is added to this one band, positioned absolutely at _y.
        /// </summary>
        private readonly ReportHeaderBand _cuerpo;
        /// <summary>
        /// Running top offset for the next control; it only grows during painting.
        /// </summary>
        private float _y;

        /// <summary>
        /// Meaningful as soon as construction returns, because all painting happens inside the
        /// constructor.
        /// </summary>
        public IReadOnlyList<string> RequisitosPintados
        {
            get { return _pintados; }
        }

        public FacturaTicketReport(FacturaTicketDatos datos, FormatoImpresion papel = null)
        {
            if (datos == null) { throw new ArgumentNullException("datos"); }
            _papel = papel ?? FormatoImpresion.Para("FORMATO_IMPRESION_FACTURA");

            // For example, Serie "A" and Folio "123" give "Factura_A123".
            DisplayName = "Factura_" + datos.Serie + datos.Folio;
            RequestParameters = false;
            PaperKind = _papel.PaperKind;
            PageWidth = _papel.PageWidth;
            // The 8-unit top and bottom margins match the heights of the margin bands below.
            Margins = new Margins(_papel.MargenIzquierdo, _papel.MargenDerecho, 8, 8);

            _cols = TicketTexto.Columnas(_papel.Util, PtNormal);
            _colsChico = TicketTexto.Columnas(_papel.Util, PtChico);
            _colsSello = TicketTexto.Columnas(_papel.Util, PtSello);

            var top = new TopMarginBand { HeightF = 8 };
            // Starts tall so controls placed at any offset fit while painting; it is trimmed to _y
            // afterwards.
            _cuerpo = new ReportHeaderBand { HeightF = 4000 };
            var detail = new DetailBand { HeightF = 0 };
            var bottom = new BottomMarginBand { HeightF = 8 };
            Bands.AddRange(new Band[] { top, _cuerpo, detail, bottom });

            // Must run after the column counts are set, since separators and the signature depend
            // on them.
            Pintar(datos);

            _cuerpo.HeightF = _y;
            // Adds 16 for the two 8-unit margins, rounded up; for example, _y = 812.4 gives a page
            // height of 829.
            PageHeight = (int)Math.Ceiling(16 + _y);
        }

        private void Pintar(FacturaTicketDatos d)
        {
            _y = 0f;

            if (d.Logo != null)
            {
                PintarLogo(d.Logo);
            }

            // Falls back to "FACTURA" when no title is given.
            Centrado(string.IsNullOrWhiteSpace(d.Titulo) ? "FACTURA" : d.Titulo, PtTitulo, true);
            Centrado("CFDI 4.0", PtChico);

            if (!string.IsNullOrWhiteSpace(d.EstadoMarca))
            {
                Centrado("*** " + d.EstadoMarca + " ***", PtTitulo, true);
            }
            if (!string.IsNullOrWhiteSpace(d.EstadoLeyenda))
            {
                Centrado(d.EstadoLeyenda, PtChico);
            }

            Separador();

            // EMISOR
            Centrado(d.EmisorNombre, PtNormal, true, "EMISOR_NOMBRE");
            // Par always records its key, even when the value is null, because the caption keeps
            // the text non-blank.
            Par("RFC", d.EmisorRFC, "EMISOR_RFC");
            Envuelto("Régimen: " + d.EmisorRegimen, PtChico, "EMISOR_REGIMEN");
            Par("Lugar exp.", d.LugarExpedicion, "LUGAR_EXPEDICION");

            Separador();

            // COMPROBANTE
            Par("Serie-Folio", Juntar(d.Serie, d.Folio, "-"), "SERIE_FOLIO");
            Par("Fecha", d.Fecha, "FECHA_EMISION");
            Envuelto("Tipo: " + d.TipoComprobante, PtChico, "TIPO_COMPROBANTE");
            Envuelto("Método: " + d.MetodoPago, PtChico, "METODO_PAGO");
            Envuelto("Forma: " + d.FormaPago, PtChico, "FORMA_PAGO");
            Par("Moneda", d.Moneda, "MONEDA");
            // Optional lines are printed and recorded only when they have content; the next two
            // carry no key.
            if (!string.IsNullOrWhiteSpace(d.TipoCambio)) { Envuelto("Tipo de cambio: " + d.TipoCambio, PtChico, "TIPO_CAMBIO"); }
            if (!string.IsNullOrWhiteSpace(d.Exportacion)) { Envuelto("Exportación: " + d.Exportacion, PtChico, "EXPORTACION"); }
            if (!string.IsNullOrWhiteSpace(d.CondicionesPago)) { Envuelto("Condiciones de pago: " + d.CondicionesPago, PtChico); }
            if (!string.IsNullOrWhiteSpace(d.InformacionGlobal)) { Envuelto(d.InformacionGlobal, PtChico); }

            Separador();

            // RECEPTOR
            Etiqueta("RECEPTOR", PtChico, true);
            // A blank receiver name draws nothing and leaves RECEPTOR_NOMBRE unrecorded, unlike
            // the captioned lines around it.
            Envuelto(d.ReceptorNombre, PtNormal, "RECEPTOR_NOMBRE");
            Par("RFC", d.ReceptorRFC, "RECEPTOR_RFC");
            Envuelto("Régimen: " + d.ReceptorRegimen, PtChico, "RECEPTOR_REGIMEN");
            Par("CP", d.ReceptorDomicilio, "RECEPTOR_DOMICILIO");
            Envuelto("Uso CFDI: " + d.UsoCFDI, PtChico, "USO_CFDI");
            if (!string.IsNullOrWhiteSpace(d.ReceptorExtranjero)) { Envuelto(d.ReceptorExtranjero, PtChico); }
            if (!string.IsNullOrWhiteSpace(d.DomicilioFiscal)) { Envuelto("Domicilio: " + d.DomicilioFiscal, PtChico); }
            if (!string.IsNullOrWhiteSpace(d.DomicilioEntrega)) { Envuelto("Entrega: " + d.DomicilioEntrega, PtChico); }

            Separador();

            // RELACIONADOS
            if (!string.IsNullOrWhiteSpace(d.Relacionados))
            {
                Etiqueta("CFDI RELACIONADOS", PtChico, true);
                // Each line of the related-CFDI text is wrapped on its own; blank lines are
                // skipped by Envuelto.
                var partes = d.Relacionados.Split('\n');
                for (var i = 0; i < partes.Length; i++)
                {
                    Envuelto(partes[i], PtChico);
                }
                // Recorded once, however many related lines were printed.
                _pintados.Add("CFDI_RELACIONADOS");
                Separador();
            }

            // CONCEPTOS
            PintarConceptos(d.Conceptos);

            Separador();

            // TOTALES
            PintarTotales(d);

            Separador();

            // TIMBRE + SELLOS + QR
            if (!string.IsNullOrWhiteSpace(d.SelloCFDI))
            {
                // The whole stamp block, seals and QR depend only on SelloCFDI being non-blank;
                // the captioned lines inside it are recorded even if their values are empty.
                Etiqueta("TIMBRE FISCAL DIGITAL", PtChico, true);
                Envuelto("Folio fiscal (UUID):", PtChico);
                Envuelto(d.UUID, PtChico, "UUID");
                Envuelto("Fecha timbrado: " + d.FechaTimbrado, PtChico, "FECHA_TIMBRADO");
                Envuelto("RFC PAC: " + d.RfcPac, PtChico, "RFC_PAC");
                Envuelto("No. cert. emisor: " + d.NoCertificadoEmisor, PtChico, "NO_CERT_EMISOR");
                Envuelto("No. cert. SAT: " + d.NoCertificadoSat, PtChico, "NO_CERT_SAT");

                _y += 4f;
                Etiqueta("Sello digital del CFDI:", PtChico);
                // A blank seal value prints nothing and its key is not recorded.
                Sello(d.SelloCFDI, "SELLO_CFDI");
                Etiqueta("Sello del SAT:", PtChico);
                Sello(d.SelloSAT, "SELLO_SAT");
                Etiqueta("Cadena original del complemento:", PtChico);
                Sello(d.CadenaOriginal, "CADENA_ORIGINAL");

                _y += 6f;
                // The QR is drawn even if QrSat is null, with empty text.
                PintarQr(d.QrSat);
            }

            Separador();
            Centrado("Este documento es una representación", PtChico);
            Centrado("impresa de un CFDI", PtChico);
            // The legend key is recorded unconditionally.
            _pintados.Add("LEYENDA_REPRESENTACION");

            _y += 4f;
            // The signature lines are sized with the small-font column count so each fits one
            // centered row.
            var firma = IxriZo.Core.Impresion.FirmaProducto.Lineas(VersionImpresa.Actual, _colsChico);
            for (var i = 0; i < firma.Count; i++)
            {
                Centrado(firma[i], PtChico);
            }
            if (!string.IsNullOrWhiteSpace(d.Observaciones))
            {
                _y += 4f;
                Envuelto(d.Observaciones, PtChico);
            }

            // Trailing blank space at the foot of the ticket, counted in the page height.
            _y += 20f;
        }

        private void PintarConceptos(DataTable conceptos)
        {
            // The heading always prints; the CONCEPTOS key is recorded only when there is at least
            // one row.
            Etiqueta("CONCEPTOS", PtChico, true);
            if (conceptos == null || conceptos.Rows.Count == 0)
            {
                Envuelto("(sin conceptos)", PtChico);
                return;
            }
            _pintados.Add("CONCEPTOS");

            foreach (DataRow r in conceptos.Rows)
            {
                // Missing or null columns read as empty text or zero, so tables with fewer columns
                // still print.
                var descripcion = Texto(r, "Descripcion");
                var cantidad = Numero(r, "Cantidad");
                var valorUnitario = Numero(r, "ValorUnitario");
                var importe = Numero(r, "Importe");
                var descuento = Numero(r, "Descuento");

                Envuelto(descripcion, PtNormal);

                // For example, NoIdentificacion "A1", ClaveProdServ "" and ClaveUnidad "H87" give
                // "A1 · H87"; if all three are blank the line is skipped.
                var meta = Juntar(Texto(r, "NoIdentificacion"), Juntar(Texto(r, "ClaveProdServ"), Texto(r, "ClaveUnidad"), " · "), " · ");
                if (meta.Length > 0)
                {
                    Envuelto(meta, PtChico);
                }

                var cantidadStr = $"{cantidad:N2} x {valorUnitario:N2}";
                // The amount is right-aligned; for example, an importe of 1234.5 prints as
                // "1,234.50".
                MonoDosColumnas(cantidadStr, importe.ToString("N2", CultureInfo.InvariantCulture), PtNormal);
                // A discount line appears only for positive discounts and is shown negated.
                if (descuento > 0m)
                {
                    MonoDosColumnas("Descuento", "-" + descuento.ToString("N2", CultureInfo.InvariantCulture), PtChico);
                }

                var fiscal = Texto(r, "FiscalLinea");
                if (fiscal.Length > 0)
                {
                    Envuelto(fiscal, PtChico);
                }

                // Gap between consecutive concepts.
                _y += 3f;
            }
        }

        private void PintarTotales(FacturaTicketDatos d)
        {
            // TotalesFacturaImpresa decides which rows appear; a row marked Resta prints its
            // absolute value with a leading minus, so -16 or 16 both show as "-16.00".
            var renglones = TotalesFacturaImpresa.Renglones(d.Subtotal, d.Descuentos, d.IVA, d.IEPS, d.RetencionIVA, d.RetencionISR);
            for (var i = 0; i < renglones.Count; i++)
            {
                var r = renglones[i];
                MonoDosColumnas(r.Etiqueta, (r.Resta ? "-" : "") + Dinero(r.Resta ? Math.Abs(r.Importe) : r.Importe), PtNormal);
            }
            // These keys are added even if no rows were returned.
            _pintados.Add("SUBTOTAL");
            _pintados.Add("IMPUESTOS");

            _y += 2f;
            // The total uses the title size in bold after a small gap.
            MonoDosColumnas("TOTAL", Dinero(d.Total), PtTitulo, true);
            _pintados.Add("TOTAL");

            if (!string.IsNullOrWhiteSpace(d.TotalLetras))
            {
                _y += 2f;
                Envuelto(d.TotalLetras, PtChico);
            }
        }

        private void PintarQr(string qr)
        {
            // The side is 55% of Util, at least 79, and never more than Util: Util 200 gives 110,
            // Util 120 gives 79, Util 70 gives 70.
            var tam = Math.Max(79, (int)(_papel.Util * 0.55f));
            if (tam > _papel.Util) { tam = _papel.Util; }
            // Centered horizontally; AutoModule with a zero module scales the modules to the box,
            // using byte mode and error correction level Q.
            var qrCtrl = new XRBarCode
            {
                Name = "qrSat",
                BoundsF = new RectangleF((_papel.Util - tam) / 2f, _y, tam, tam),
                AutoModule = true,
                Module = 0f,
                ShowText = false,
                Text = qr ?? string.Empty,
                Symbology = new QRCodeGenerator
                {
                    CompactionMode = QRCodeCompactionMode.Byte,
                    ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.Q
                },
                Borders = DevExpress.XtraPrinting.BorderSide.None
            };
            _cuerpo.Controls.Add(qrCtrl);
            // Advances by the square's side plus a 4-unit gap.
            _y += tam + 4f;
            _pintados.Add("CODIGO_QR");
        }

        private void PintarLogo(Image logo)
        {
            // Width is at most 135 and centered; ZoomImage keeps the aspect ratio inside a
            // 45-unit-tall box, and _y advances 49 to leave a 4-unit gap.
            var w = Math.Min(_papel.Util, 135f);
            var x = (_papel.Util - w) / 2f;
            _cuerpo.Controls.Add(new XRPictureBox
            {
                Name = "logoFactura",
                Image = logo,
                BoundsF = new RectangleF(x, _y, w, 45f),
                Sizing = ImageSizeMode.ZoomImage,
                Borders = DevExpress.XtraPrinting.BorderSide.None
            });
            _y += 49f;
        }

        /// <summary>
        /// A row of _cols dashes at normal size, one row high.
        /// </summary>
        private void Separador()
        {
            _cuerpo.Controls.Add(new XRLabel
            {
                Text = new string('-', _cols),
                Font = new Font(Fuente, PtNormal),
                BoundsF = new RectangleF(0, _y, _papel.Util, TicketTexto.AltoRenglon(PtNormal)),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                Multiline = false,
                CanGrow = false
            });
            _y += TicketTexto.AltoRenglon(PtNormal);
        }

        /// <summary>
        /// Wraps to the column count for the given size and draws each piece as its own centered
        /// label; the key is recorded whenever given, without checking the text.
        /// </summary>
        private void Centrado(string texto, float pt, bool negrita = false, string requisito = null)
        {
            var cols = TicketTexto.Columnas(_papel.Util, pt);
            float alto = TicketTexto.AltoRenglon(pt);

            var partes = TicketTexto.Envolver(texto, cols);
            for (var i = 0; i < partes.Count; i++)
            {
                // With Multiline and CanGrow off, each label holds exactly one row, so _y stays in
                // step with what is drawn.
                _cuerpo.Controls.Add(new XRLabel
                {
                    Text = partes[i],
                    Font = new Font(Fuente, pt, negrita ? FontStyle.Bold : FontStyle.Regular),
                    BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    Multiline = false,
                    CanGrow = false
                });
                _y += alto;
            }

            if (requisito != null) { _pintados.Add(requisito); }
        }

        /// <summary>
        /// A left-aligned heading with no requirement key.
        /// </summary>
        private void Etiqueta(string texto, float pt, bool negrita = false)
        {
            Envuelto(texto, pt, null, negrita);
        }

        /// <summary>
        /// Blank text draws nothing, uses no height and records no key; otherwise it wraps like
        /// Centrado but left-aligned.
        /// </summary>
        private void Envuelto(string texto, float pt, string requisito = null, bool negrita = false)
        {
            if (string.IsNullOrWhiteSpace(texto)) { return; }

            var cols = TicketTexto.Columnas(_papel.Util, pt);
            float alto = TicketTexto.AltoRenglon(pt);

            var partes = TicketTexto.Envolver(texto, cols);
            for (var i = 0; i < partes.Count; i++)
            {
                _cuerpo.Controls.Add(new XRLabel
                {
                    Text = partes[i],
                    Font = new Font(Fuente, pt, negrita ? FontStyle.Bold : FontStyle.Regular),
                    BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                    Multiline = false,
                    CanGrow = false
                });
                _y += alto;
            }

            if (requisito != null) { _pintados.Add(requisito); }
        }

        /// <summary>
        /// Always uses the seal size and its precomputed column count, then adds a 3-unit gap
        /// below; the key is recorded only for non-blank text.
        /// </summary>
        private void Sello(string texto, string requisito)
        {
            if (string.IsNullOrWhiteSpace(texto)) { return; }

            var pt = PtSello;
            var cols = _colsSello;
            float alto = TicketTexto.AltoRenglon(pt);

            var partes = TicketTexto.Envolver(texto, cols);
            for (var i = 0; i < partes.Count; i++)
            {
                _cuerpo.Controls.Add(new XRLabel
                {
                    Text = partes[i],
                    Font = new Font(Fuente, pt, FontStyle.Regular),
                    BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                    Multiline = false,
                    CanGrow = false
                });
                _y += alto;
            }

            _y += 3f;
            _pintados.Add(requisito);
        }

        /// <summary>
        /// One row whose text TicketTexto.DosColumnas builds from the left and right parts for this
        /// size's column count; no key is recorded.
        /// </summary>
        private void MonoDosColumnas(string izquierda, string derecha, float pt, bool negrita = false)
        {
            var cols = TicketTexto.Columnas(_papel.Util, pt);
            float alto = TicketTexto.AltoRenglon(pt);
            _cuerpo.Controls.Add(new XRLabel
            {
                Text = TicketTexto.DosColumnas(izquierda, derecha, cols),
                Font = new Font(Fuente, pt, negrita ? FontStyle.Bold : FontStyle.Regular),
                BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                Multiline = false,
                CanGrow = false
            });
            _y += alto;
        }

        /// <summary>
        /// Printed at the small size as "caption: value", with a null value becoming empty.
        /// </summary>
        private void Par(string caption, string valor, string requisito = null)
        {
            Envuelto(caption + ": " + (valor ?? string.Empty), PtChico, requisito);
        }

        /// <summary>
        /// Invariant N2 uses a comma thousands separator and two decimals regardless of machine
        /// culture: 1234.5 becomes "1,234.50".
        /// </summary>
        private static string Dinero(decimal v)
        {
            return v.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims both parts and adds the separator only when both are non-empty: (" A ", "12")
        /// gives "A-12", and ("", "12") gives "12".
        /// </summary>
        private static string Juntar(string a, string b, string sep = "-")
        {
            a = (a ?? string.Empty).Trim();
            b = (b ?? string.Empty).Trim();
            if (a.Length == 0) { return b; }
            if (b.Length == 0) { return a; }
            return a + sep + b;
        }

        /// <summary>
        /// Returns trimmed text, or empty for a missing column or DBNull.
        /// </summary>
        private static string Texto(DataRow r, string columna)
        {
            if (!r.Table.Columns.Contains(columna)) { return string.Empty; }
            var v = r[columna];
            if (v == DBNull.Value) { return string.Empty; }
            return (v ?? string.Empty).ToString().Trim();
        }

        /// <summary>
        /// A missing column, DBNull or an unconvertible value gives 0; for example, the string
        /// "abc" throws inside Convert, and the catch returns 0.
        /// </summary>
        private static decimal Numero(DataRow r, string columna)
        {
            if (!r.Table.Columns.Contains(columna)) { return 0m; }
            var v = r[columna];
            if (v == DBNull.Value) { return 0m; }
            try
            {
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0m;
            }
        }
    }
}
