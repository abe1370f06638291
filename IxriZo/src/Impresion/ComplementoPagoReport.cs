/*
 * Builds a DevExpress report that prints a payment complement (CFDI) as one tall header band
 * filled with absolutely positioned labels, a QR barcode and an optional logo. The constructor
 * picks font sizes and margins depending on whether the paper is thermal. `Pintar` then walks the
 * data from top to bottom, and each drawing primitive places its controls at the running cursor
 * `_y` and advances it. On letter paper, `Reservar` pushes a block down to the next page boundary
 * when it would straddle one. On thermal paper, the page height is set afterwards to fit the
 * content. Required fields that get printed are recorded in `RequisitosPintados`, and
 * `ComplementoPagoFormato` supplies the paper format when none is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Layout happens entirely in the constructor, so the finished report is ready to print or
    /// export as soon as it is created.
    /// </summary>
    public sealed class ComplementoPagoReport : XtraReport
    {
        private const string Fuente = "Consolas";

        /// <summary>
        /// Fixed for the report's lifetime; its `Util` width is the width of every label and the
        /// basis for every column count.
        /// </summary>
        private readonly FormatoImpresion _papel;
        /// <summary>
        /// Sizes are fixed in the constructor: letter uses 8.5/7.5/13/6.5 points for normal, small,
        /// title and seal text, and thermal uses 7/6/10/5.
        /// </summary>
        private readonly float _ptNormal;
        private readonly float _ptChico;
        private readonly float _ptTitulo;
        private readonly float _ptSello;

        /// <summary>
        /// The single band that holds every control; its height is set to the final `_y` once
        /// painting ends.
        /// </summary>
        private readonly ReportHeaderBand _cuerpo;
        /// <summary>
        /// Running vertical position inside `_cuerpo`; each primitive reads it for its top edge and
        /// then adds its own height.
        /// </summary>
        private float _y;
        /// <summary>
        /// Printable height per page on letter paper, or zero on thermal, which turns the
        /// page-break logic in `Reservar` off.
        /// </summary>
        private readonly float _altoPagina;

        /// <summary>
        /// Requirement keys in the order they were printed; duplicates are expected, because the
        /// payment and document keys are added once per payment and once per document.
        /// </summary>
        private readonly List<string> _pintados = new List<string>();
        public IReadOnlyList<string> RequisitosPintados => _pintados;

        public ComplementoPagoReport(ComplementoPagoDatos datos, FormatoImpresion papel = null)
        {
            // The data is required; the paper format may be null and is then resolved from
            // configuration.
            if (datos == null) throw new ArgumentNullException(nameof(datos));

            _papel = papel ?? ComplementoPagoFormato.Resolver();
            DisplayName = "ComplementoPago_" + datos.Serie + datos.Folio;
            RequestParameters = false;

            // Any non-thermal format is treated as letter for font sizes, margins and paging.
            bool letra = !_papel.EsTermico;
            _ptNormal = letra ? 8.5f : 7.0f;
            _ptChico = letra ? 7.5f : 6.0f;
            _ptTitulo = letra ? 13f : 10f;
            _ptSello = letra ? 6.5f : 5.0f;

            PaperKind = _papel.PaperKind;
            PageWidth = _papel.PageWidth;
            // Top and bottom margins are 40 on letter and 8 on thermal; the left and right margins
            // come from the format.
            int margen = letra ? 40 : 8;
            Margins = new Margins(_papel.MargenIzquierdo, _papel.MargenDerecho, margen, margen);
            // This reads `PageHeight` after `PaperKind` has been set, and `Math.Max` keeps the
            // value at least 1 so the modulo in `Reservar` never divides by zero.
            _altoPagina = letra ? Math.Max(1f, PageHeight - margen * 2f) : 0f;

            var top = new TopMarginBand { HeightF = margen };
            _cuerpo = new ReportHeaderBand { HeightF = 4000f };
            // The detail band has zero height because there is no data source and every control
            // lives in the header band.
            var detalle = new DetailBand { HeightF = 0f };
            var bottom = new BottomMarginBand { HeightF = margen };
            Bands.AddRange(new Band[] { top, _cuerpo, detalle, bottom });

            // After this call `_y` holds the total content height, including the trailing padding.
            Pintar(datos);
            _cuerpo.HeightF = _y;

            // The thermal page height equals the content plus both margins: for example, `_y` 1200
            // with margin 8 gives 1216.
            if (_papel.EsTermico)
                PageHeight = (int)Math.Ceiling(margen * 2f + _y);
        }

        // ---------------------------------------------------------------
        //  Cuerpo
        // ---------------------------------------------------------------
        private void Pintar(ComplementoPagoDatos d)
        {
            // Resetting the cursor means every position is measured from the top of `_cuerpo`.
            _y = 0;

            if (d.Logo != null) PintarLogo(d.Logo);

            Centrado("COMPLEMENTO DE PAGO", _ptTitulo, negrita: true);
            Centrado("CFDI 4.0 · Complemento para recepción de pagos 2.0", _ptChico, negrita: false);
            Separador();

            Centrado(d.EmisorNombre, _ptNormal, negrita: true, requisito: "EMISOR_NOMBRE");
            Par("RFC", d.EmisorRFC, "EMISOR_RFC");
            Envuelto("Régimen: " + d.EmisorRegimen, _ptChico, "EMISOR_REGIMEN");
            Par("Lugar exp.", d.LugarExpedicion, "LUGAR_EXPEDICION");
            Separador();

            Par("Serie-Folio", Juntar(d.Serie, d.Folio, "-"), "SERIE_FOLIO");
            Par("Fecha emisión", d.Fecha, "FECHA_EMISION");
            Envuelto("Tipo: " + d.TipoComprobante, _ptChico, "TIPO_COMPROBANTE");
            Par("Moneda", d.Moneda, "MONEDA");
            // El comprobante siempre va en 0: el monto real está en el complemento.
            MonoDosColumnas("Subtotal", Dinero(0), _ptChico);
            MonoDosColumnas("Total", Dinero(0), _ptChico);
            Separador();

            // ---- Receptor
            Etiqueta("RECEPTOR", _ptChico, negrita: true);
            Envuelto(d.ReceptorNombre, _ptNormal, "RECEPTOR_NOMBRE");
            Par("RFC", d.ReceptorRFC, "RECEPTOR_RFC");
            Envuelto("Régimen: " + d.ReceptorRegimen, _ptChico, "RECEPTOR_REGIMEN");
            Par("CP", d.ReceptorDomicilio, "RECEPTOR_DOMICILIO");
            Envuelto("Uso CFDI: " + d.UsoCFDI, _ptChico, "USO_CFDI");
            Separador();

            // ---- Pagos: uno por pago, con forma, monto y documentos relacionados
            PintarPagos(d);
            Separador();

            // ---- Timbre fiscal digital
            Etiqueta("TIMBRE FISCAL DIGITAL", _ptChico, negrita: true);
            Envuelto("Folio fiscal (UUID):", _ptChico);
            Envuelto(d.UUID, _ptChico, "UUID");
            Envuelto("Fecha timbrado: " + d.FechaTimbrado, _ptChico, "FECHA_TIMBRADO");
            Envuelto("RFC PAC: " + d.RfcPac, _ptChico, "RFC_PAC");
            Envuelto("No. cert. emisor: " + d.NoCertificadoEmisor, _ptChico, "NO_CERT_EMISOR");
            Envuelto("No. cert. SAT: " + d.NoCertificadoSat, _ptChico, "NO_CERT_SAT");
            // Small vertical gaps like this one only separate blocks visually and are included in
            // the final height.
            _y += 4;

            Etiqueta("Sello digital del CFDI:", _ptChico);
            Sello(d.SelloCFDI, "SELLO_CFDI");
            Etiqueta("Sello del SAT:", _ptChico);
            Sello(d.SelloSAT, "SELLO_SAT");
            Etiqueta("Cadena original del complemento de certificación digital del SAT:", _ptChico);
            Sello(d.CadenaOriginal, "CADENA_ORIGINAL");

            _y += 6;
            PintarQr(d.QrSat);
            Separador();

            Centrado("Este documento es una representación", _ptChico);
            Centrado("impresa de un CFDI", _ptChico);
            // Recorded by hand because `Centrado` is called here without a requirement key.
            _pintados.Add("LEYENDA_REPRESENTACION");

            _y += 4;
            // The signature lines are built for the column count of the small font, and each line
            // is centered on its own.
            foreach (string l in IxriZo.Core.Impresion.FirmaProducto.Lineas(VersionImpresa.Actual, TicketTexto.Columnas(_papel.Util, _ptChico)))
                Centrado(l, _ptChico);

            // Observations are optional and are printed only when they contain non-whitespace
            // text.
            if (!string.IsNullOrWhiteSpace(d.Observaciones))
            {
                _y += 4;
                Envuelto(d.Observaciones, _ptChico);
            }
            // Bottom padding, which counts toward the band height and, on thermal paper, toward
            // the page height.
            _y += 20;
        }

        private void PintarPagos(ComplementoPagoDatos d)
        {
            // A null payment list is handled the same as an empty one: only a heading and a
            // placeholder are printed, with no total.
            var pagos = d.Pagos ?? Array.Empty<ComplementoPagoDatosPago>();
            if (pagos.Count == 0)
            {
                Etiqueta("PAGOS", _ptChico, negrita: true);
                Envuelto("(sin pagos)", _ptChico);
                return;
            }

            int numero = 0;
            foreach (var pago in pagos)
            {
                numero++;
                // A single payment gets a generic heading; with three payments the second reads
                // "PAGO 2 DE 3".
                Etiqueta(pagos.Count == 1 ? "DATOS DEL PAGO" : "PAGO " + numero + " DE " + pagos.Count,
                    _ptChico, negrita: true);
                Envuelto("Fecha del pago: " + pago.Fecha, _ptNormal, "PAGO_FECHA");
                Envuelto("Forma de pago: " + pago.FormaPago, _ptChico, "PAGO_FORMA_PAGO");
                string moneda = pago.Moneda;
                // The exchange rate is appended only when the currency is not MXN (compared
                // ignoring case) and the rate is positive, with up to six decimals in invariant
                // culture: for example USD and 17.5 give "USD  T.C. 17.5".
                if (!string.Equals(pago.Moneda, "MXN", StringComparison.OrdinalIgnoreCase) && pago.TipoCambio > 0)
                    moneda = moneda + "  T.C. " + pago.TipoCambio.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
                Envuelto("Moneda: " + moneda, _ptChico, "PAGO_MONEDA");
                MonoDosColumnas("Monto del pago", Dinero(pago.Monto), _ptNormal, negrita: true);
                // Recorded here because `MonoDosColumnas` does not record requirements.
                _pintados.Add("PAGO_MONTO");

                if (!string.IsNullOrWhiteSpace(pago.NumOperacion))
                    Envuelto("No. operación: " + pago.NumOperacion, _ptChico);
                if (!string.IsNullOrWhiteSpace(pago.CtaOrdenante))
                    Envuelto("Cta. ordenante: " + pago.CtaOrdenante, _ptChico);
                if (!string.IsNullOrWhiteSpace(pago.RfcEmisorCtaOrd))
                    Envuelto("Banco ordenante: " + Juntar(pago.RfcEmisorCtaOrd, pago.NomBancoOrdExt, " "), _ptChico);
                if (!string.IsNullOrWhiteSpace(pago.CtaBeneficiario))
                    Envuelto("Cta. beneficiaria: " + pago.CtaBeneficiario, _ptChico);
                if (!string.IsNullOrWhiteSpace(pago.RfcEmisorCtaBen))
                    Envuelto("Banco beneficiario: " + pago.RfcEmisorCtaBen, _ptChico);

                _y += 3;
                Etiqueta("Documentos relacionados:", _ptChico);
                PintarDocumentos(pago.Documentos);
                _y += 5;
            }

            _y += 2;
            // The grand total uses the title size and is printed once, after all the payments.
            MonoDosColumnas("TOTAL DE LOS PAGOS", Dinero(d.MontoTotalPagos), _ptTitulo, negrita: true);
            _pintados.Add("MONTO_TOTAL_PAGOS");
        }

        /// <summary>Una pareja UUID-factura por documento liquidado por el pago.</summary>
        private void PintarDocumentos(IReadOnlyList<ComplementoPagoDatosDocumento> documentos)
        {
            // A null or empty list prints a placeholder instead of leaving the section blank.
            if (documentos == null || documentos.Count == 0)
            {
                Envuelto("(sin documentos relacionados)", _ptChico);
                return;
            }

            foreach (var dr in documentos)
            {
                Envuelto("Factura " + dr.SerieFolio, _ptNormal, "DOCTO_SERIE_FOLIO");
                Envuelto("UUID: " + dr.Uuid, _ptChico, "DOCTO_UUID");
                // The header starts with the installment number and adds the document currency
                // only when one is given; `DOCTO_MONEDA` is recorded either way.
                string cabecera = "Parcialidad " + dr.NumParcialidad;
                if (!string.IsNullOrWhiteSpace(dr.MonedaDR)) cabecera = cabecera + "  ·  " + dr.MonedaDR;
                Envuelto(cabecera, _ptChico);
                _pintados.Add("DOCTO_PARCIALIDAD");
                _pintados.Add("DOCTO_MONEDA");

                MonoDosColumnas("Saldo anterior", Dinero(dr.ImpSaldoAnt), _ptChico);
                _pintados.Add("DOCTO_SALDO_ANTERIOR");
                MonoDosColumnas("Pagado", Dinero(dr.ImpPagado), _ptNormal);
                _pintados.Add("DOCTO_PAGADO");
                MonoDosColumnas("Saldo insoluto", Dinero(dr.ImpSaldoInsoluto), _ptChico);
                _pintados.Add("DOCTO_SALDO_INSOLUTO");

                if (!string.IsNullOrWhiteSpace(dr.ImpuestosLinea))
                    Envuelto(dr.ImpuestosLinea, _ptChico);
                _y += 3;
            }
        }

        // ---------------------------------------------------------------
        //  Primitivas
        // ---------------------------------------------------------------
        private void PintarQr(string qr)
        {
            // Lado mínimo de 79 puntos, sin pasar del ancho útil.
            int lado = Math.Max(79, (int)(_papel.Util * (_papel.EsTermico ? 0.55f : 0.22f)));
            if (lado > _papel.Util) lado = _papel.Util;
            // Page reservation happens before the bounds are built, so the barcode uses the `_y`
            // value after any page push.
            Reservar(lado);

            var codigo = new XRBarCode
            {
                Name = "qrSat",
                BoundsF = new RectangleF((_papel.Util - lado) / 2f, _y, lado, lado),
                AutoModule = true,
                Module = 0f,
                ShowText = false,
                Text = qr ?? string.Empty,
                Symbology = new DevExpress.XtraPrinting.BarCode.QRCodeGenerator
                {
                    CompactionMode = DevExpress.XtraPrinting.BarCode.QRCodeCompactionMode.Byte,
                    ErrorCorrectionLevel = DevExpress.XtraPrinting.BarCode.QRCodeErrorCorrectionLevel.Q,
                },
                Borders = DevExpress.XtraPrinting.BorderSide.None,
            };
            _cuerpo.Controls.Add(codigo);
            _y += lado + 4;
            _pintados.Add("CODIGO_QR");
        }

        private void PintarLogo(Image logo)
        {
            float alto = _papel.EsTermico ? 45f : 60f;
            // The logo box is at most three times as wide as it is tall and never wider than the
            // usable width; `ZoomImage` fits the image inside the box.
            float ancho = Math.Min(_papel.Util, alto * 3f);
            _cuerpo.Controls.Add(new XRPictureBox
            {
                Name = "logoComplemento",
                Image = logo,
                BoundsF = new RectangleF((_papel.Util - ancho) / 2f, _y, ancho, alto),
                Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
                Borders = DevExpress.XtraPrinting.BorderSide.None,
            });
            _y += alto + 4;
        }

        /// <summary>Empuja bajo la línea de página cuando el bloque no cabe.</summary>
        private void Reservar(float alto)
        {
            // Nothing moves when paging is off, or when the block is as tall as a page or taller,
            // because it could not fit on any page anyway.
            if (_altoPagina <= 0 || alto >= _altoPagina) return;
            // Example: with page height 1000, `_y` 2990 and a block height of 20, `enPagina` is
            // 990; since 990 + 20 > 1000, `_y` moves up by 10 to 3000, the start of the next page.
            float enPagina = _y % _altoPagina;
            if (enPagina + alto > _altoPagina) _y += _altoPagina - enPagina;
        }

        private void Separador()
        {
            // The dash count matches the columns available at the normal size, so the rule spans
            // the full width.
            int util = TicketTexto.Columnas(_papel.Util, _ptNormal);
            float alto = TicketTexto.AltoRenglon(_ptNormal);
            Reservar(alto);

            _cuerpo.Controls.Add(new XRLabel
            {
                Text = new string('-', util),
                Font = new Font(Fuente, _ptNormal),
                BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                Multiline = false,
                CanGrow = false,
            });
            _y += alto;
        }

        private void Centrado(string texto, float pt, bool negrita = false, string requisito = null)
        {
            int columnas = TicketTexto.Columnas(_papel.Util, pt);
            float alto = TicketTexto.AltoRenglon(pt);
            // One font is created per call and shared by all the wrapped lines.
            var fuente = new Font(Fuente, pt, negrita ? FontStyle.Bold : FontStyle.Regular);

            // Each wrapped line gets its own label and its own reservation, so long text can break
            // across pages between lines.
            foreach (string linea in TicketTexto.Envolver(texto, columnas))
            {
                Reservar(alto);
                _cuerpo.Controls.Add(new XRLabel
                {
                    Text = linea,
                    Font = fuente,
                    BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    Multiline = false,
                    CanGrow = false,
                });
                _y += alto;
            }
            // The key is recorded only for non-blank text, so a missing value does not count as
            // printed.
            if (requisito != null && !string.IsNullOrWhiteSpace(texto)) _pintados.Add(requisito);
        }

        private void Etiqueta(string texto, float pt, bool negrita = false)
        {
            Envuelto(texto, pt, negrita: negrita);
        }

        private void Envuelto(string texto, float pt, string requisito = null, bool negrita = false)
        {
            // Blank text prints nothing, uses no height and records no requirement.
            if (string.IsNullOrWhiteSpace(texto)) return;
            int columnas = TicketTexto.Columnas(_papel.Util, pt);
            float alto = TicketTexto.AltoRenglon(pt);
            var fuente = new Font(Fuente, pt, negrita ? FontStyle.Bold : FontStyle.Regular);

            foreach (string linea in TicketTexto.Envolver(texto, columnas))
            {
                Reservar(alto);
                _cuerpo.Controls.Add(new XRLabel
                {
                    Text = linea,
                    Font = fuente,
                    BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                    Multiline = false,
                    CanGrow = false,
                });
                _y += alto;
            }
            if (requisito != null) _pintados.Add(requisito);
        }

        private void Sello(string texto, string requisito)
        {
            // A blank seal is skipped entirely and its requirement key is not recorded.
            if (string.IsNullOrWhiteSpace(texto)) return;
            int columnas = TicketTexto.Columnas(_papel.Util, _ptSello);
            float alto = TicketTexto.AltoRenglon(_ptSello);
            var fuente = new Font(Fuente, _ptSello);

            foreach (string linea in TicketTexto.Envolver(texto, columnas))
            {
                Reservar(alto);
                _cuerpo.Controls.Add(new XRLabel
                {
                    Text = linea,
                    Font = fuente,
                    BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                    Multiline = false,
                    CanGrow = false,
                });
                _y += alto;
            }
            // The extra 3 points separate each seal from the label that follows it.
            _y += 3;
            _pintados.Add(requisito);
        }

        private void MonoDosColumnas(string izquierda, string derecha, float pt, bool negrita = false)
        {
            int columnas = TicketTexto.Columnas(_papel.Util, pt);
            float alto = TicketTexto.AltoRenglon(pt);

            // When the label, one space and the value do not fit on one line, the label is wrapped
            // onto lines of its own and the value goes on a separate line. For example, with 20
            // columns, "Monto del pago" (14) plus 1 plus "12,345.67" (9) is 24, which is more than
            // 20. The recursive calls always have one side empty, so they always take the
            // single-line path.
            if (!string.IsNullOrEmpty(izquierda) && !string.IsNullOrEmpty(derecha)
                && izquierda.Length + 1 + derecha.Length > columnas)
            {
                foreach (string linea in TicketTexto.Envolver(izquierda, columnas))
                    MonoDosColumnas(linea, string.Empty, pt, negrita);
                MonoDosColumnas(string.Empty, derecha ?? string.Empty, pt, negrita);
                return;
            }

            // Only the single-line path reaches this point, where `DosColumnas` composes the final
            // text for the column count.
            Reservar(alto);
            _cuerpo.Controls.Add(new XRLabel
            {
                Text = TicketTexto.DosColumnas(izquierda, derecha, columnas),
                Font = new Font(Fuente, pt, negrita ? FontStyle.Bold : FontStyle.Regular),
                BoundsF = new RectangleF(0, _y, _papel.Util, alto),
                TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                Multiline = false,
                CanGrow = false,
            });
            _y += alto;
        }

        private void Par(string caption, string valor, string requisito = null)
        {
            // The caption is never empty, so this always prints something and records the key even
            // when the value is null.
            Envuelto(caption + ": " + (valor ?? string.Empty), _ptChico, requisito);
        }

        /// <summary>
        /// Two decimals with invariant grouping: 1234.5 becomes "1,234.50" whatever the machine's
        /// culture.
        /// </summary>
        private static string Dinero(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Both parts are trimmed and the separator is used only when both are non-empty: ("A", "
        /// 12 ") gives "A-12", and ("", "12") gives "12".
        /// </summary>
        private static string Juntar(string a, string b, string sep = "-")
        {
            a = (a ?? string.Empty).Trim();
            b = (b ?? string.Empty).Trim();
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            return a + sep + b;
        }
    }

    /// <summary>Resuelve el formato de impresión del complemento de pago.</summary>
    public static class ComplementoPagoFormato
    {
        /// <summary>
        /// The format is read from the configuration key, and the letter format is used whenever
        /// that key is not configured.
        /// </summary>
        public static FormatoImpresion Resolver()
        {
            // Si la clave no está configurada, se usa el formato carta.
            var formato = FormatoImpresion.Para("FORMATO_IMPRESION_COMPLEMENTO_PAGO");
            return formato.Configurado
                ? formato
                : FormatoImpresion.De(TipoFormatoImpresion.Carta);
        }
    }
}
