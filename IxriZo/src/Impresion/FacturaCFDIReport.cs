using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Drawing;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Impreso de la factura CFDI, borrador o timbrada. Formato de México: tiene que llevar los
    /// datos fiscales, el complemento de timbrado y el QR.
    /// </summary>
    public sealed class FacturaCFDIReport : XtraReport
    {
        public const string TituloDocumentoNombre = "lblTituloDocumento";
        public const string TituloDocumentoDefault = "FACTURA CFDI 4.0";
        internal const string NombreBloqueTimbre = "subTimbreFiscal";
        // Totales de la franja derecha: una columna de etiquetas y otra de importes.
        internal const string NombreTotEtiquetas = "lblTotEtiquetas";
        internal const string NombreTotImportes = "lblTotImportes";
        // La etiqueta y el importe del TOTAL, grandes y marcados.
        internal const string NombreTotalEtiqueta = "lblTotalEtiqueta";
        internal const string NombreTotalImporte = "lblTotalImporte";
        internal const string NombreNoCertEmisor = "valNoCertEmisor";
        // La leyenda de cancelado o de borrador: se encoge cuando no hay nada que mostrar.
        internal const string NombreEstado = "lblEstadoDocumento";
        // El domicilio de entrega del receptor. Se apaga cuando la venta no lo tiene.
        internal const string NombreEntrega = "lblReceptorEntrega";

        /// <summary>
        /// Letter paper is 850 wide in report units. Minus 40 on each side that leaves 770, and
        /// every full-width control and the column widths depend on this value.
        /// </summary>
        private const float W = 770f;                 // ancho útil (letter menos márgenes 40 c/u)
        private const string Familia = "Segoe UI";

        // El color de marca se lee una vez y de ahí va a todos los títulos, la línea de
        // cierre y la caja del documento, para no mezclar azules en la misma hoja.
        private readonly Color _marca;
        private readonly Color _marcaTexto;

        public FacturaCFDIReport()
        {
            DisplayName = "FacturaCFDI";
            RequestParameters = false;
            PaperKind = DXPaperKind.Letter;            // carta
            // The top margin of 30 and bottom margin of 74 must match the heights of the margin
            // bands created in CrearDisenoBase.
            Margins = new DXMargins(40, 40, 30, 74);
            Font = Fuente(8);
            Version = "25.2";

            ReporteConfig cfg = new ReporteConfig();
            _marca = cfg.ColorCabeceraFondo;
            _marcaTexto = cfg.ColorCabeceraTexto;

            // Estilo del renglón alterno; la banda de detalle lo usa como EvenStyleName.
            StyleSheet.Add(new XRControlStyle
            {
                Name = "alterno",
                BackColor = EstiloImpreso.FondoSuave
            });

            CrearParametros();
            CrearDisenoBase();
        }

        private void CrearParametros()
        {
            // Encabezado
            AddParam("TituloDocumento", typeof(string), TituloDocumentoDefault); // borrador/timbrada

            // Emisor
            AddParam("EmisorRFC", typeof(string), null);
            AddParam("EmisorNombre", typeof(string), null);
            AddParam("EmisorRegimen", typeof(string), null);
            AddParam("EmisorDomicilio", typeof(string), null);
            AddParam("EmisorContacto", typeof(string), null);

            // Receptor
            AddParam("ReceptorRFC", typeof(string), null);
            AddParam("ReceptorNombre", typeof(string), null);
            AddParam("ReceptorRegimen", typeof(string), null);
            AddParam("UsoCFDI", typeof(string), null);
            AddParam("ReceptorDomicilio", typeof(string), null); // DomicilioFiscalReceptor
            AddParam("ReceptorCP", typeof(string), null);
            AddParam("ReceptorExtranjero", typeof(string), null); // NumRegIdTrib/ResidenciaFiscal (extranjero)
            // La dirección del cliente. Se prefiere a ReceptorDomicilio cuando viene.
            AddParam("ClienteDireccion", typeof(string), null);
            // Dónde se entregó. Si viene vacío el renglón no se imprime.
            AddParam("ClienteEntregaDireccion", typeof(string), null);

            // Datos del comprobante
            AddParam("Serie", typeof(string), null);
            AddParam("Folio", typeof(string), null);
            AddParam("FolioCompleto", typeof(string), null);
            AddParam("Fecha", typeof(string), null);
            AddParam("UUID", typeof(string), null);
            AddParam("LugarExpedicion", typeof(string), null); // CP de expedición
            AddParam("TipoComprobante", typeof(string), null);
            AddParam("MetodoPago", typeof(string), null);
            AddParam("FormaPago", typeof(string), null);
            AddParam("Moneda", typeof(string), null);
            AddParam("TipoCambio", typeof(string), null);
            AddParam("Exportacion", typeof(string), null);
            AddParam("CondicionesPago", typeof(string), null);
            AddParam("CfdiRelacionados", typeof(string), null);

            // Estado del documento: leyenda de cancelado o de borrador. Va sobre el membrete,
            // así que nadie la confunde con una factura vigente.
            AddParam("EstadoLeyenda", typeof(string), null);

            // Totales
            AddParam("Subtotal", typeof(decimal), 0m);
            AddParam("ImpuestosTrasladados", typeof(decimal), 0m);
            AddParam("IVA", typeof(decimal), 0m);
            AddParam("IEPS", typeof(decimal), 0m);
            AddParam("RetencionIVA", typeof(decimal), 0m);
            AddParam("RetencionISR", typeof(decimal), 0m);
            AddParam("Descuentos", typeof(decimal), 0m);
            AddParam("Total", typeof(decimal), 0m);
            AddParam("TotalLetras", typeof(string), "");
            // Los dos lados de la franja derecha de totales: etiquetas e importes.
            AddParam("TotalesEtiquetas", typeof(string), "");
            AddParam("TotalesImportes", typeof(string), "");

            // Timbre
            AddParam("FechaTimbrado", typeof(string), null);
            AddParam("RfcPac", typeof(string), null);
            AddParam("SelloSAT", typeof(string), null);
            AddParam("SelloCFDI", typeof(string), null);
            AddParam("CadenaOriginal", typeof(string), null);
            AddParam("QrSat", typeof(string), null);
            AddParam("NoCertificadoEmisor", typeof(string), null);
            AddParam("NoCertificadoSat", typeof(string), null);

            // Cierre
            AddParam("Observaciones", typeof(string), null);
            AddParam("InformacionGlobal", typeof(string), null);
        }

        private void CrearDisenoBase()
        {
            // These heights repeat the top and bottom margins set in the constructor.
            TopMarginBand top = new TopMarginBand { HeightF = 30 };
            BottomMarginBand bottom = new BottomMarginBand { HeightF = 74 };

            ReportHeaderBand header = new ReportHeaderBand { Name = "rhFactura", HeightF = 10 };

            // Títulos de la tabla de conceptos, repetidos en cada página.
            GroupHeaderBand conceptosHeader = new GroupHeaderBand { Name = "ghConceptos", RepeatEveryPage = true, HeightF = 20 };

            DetailBand detail = new DetailBand { Name = "dbConceptos", HeightF = 30, EvenStyleName = "alterno" };

            ReportFooterBand footer = new ReportFooterBand { Name = "rfTotales", HeightF = 10, CanGrow = true };

            PageFooterBand pageFooter = new PageFooterBand { Name = "pfFactura", HeightF = 20 };

            // The order here is the order the bands are added, from top margin to bottom margin.
            Bands.AddRange(new Band[] { top, header, conceptosHeader, detail, footer, pageFooter, bottom });

            ArmarEncabezado(header);
            ArmarTitulos(conceptosHeader);
            ArmarDetalle(detail);
            ArmarPie(footer);
            // The stamp block is a sub-band of the totals footer. It therefore prints right after
            // the totals, once, at the end of the document.
            ArmarTimbre(footer);
            ArmarPiePagina(pageFooter);
        }

        // Datos del emisor al centro y el documento a la derecha.
        private void ArmarEncabezado(Band band)
        {
            // Cabecera reservada para la leyenda de cancelado o de borrador. Lleva su propio
            // fondo, así que no depende del color de marca.
            // Si no hay leyenda se encoge y el documento queda como venía.
            ValueTuple<Color, Color> aviso = ColorSemantico.Suave(ColorSemantico.Malo);

            // Starts 16 tall at the very top of the band. AcomodarEstado grows it for long text
            // and pushes down everything below it; with an empty legend it can shrink away.
            XRLabel estado = Crece(Campo(NombreEstado, "?EstadoLeyenda", 0, 0, W, 16,
                8.5f, true, TextAlignment.MiddleCenter));
            estado.CanShrink = true;
            estado.BackColor = aviso.Item1;
            estado.ForeColor = aviso.Item2;
            band.Controls.Add(estado);

            band.Controls.Add(new XRPictureBox
            {
                Name = "picLogoFactura",
                BoundsF = new RectangleF(0, 20, 150, 62),
                Sizing = ImageSizeMode.ZoomImage,
                Borders = BorderSide.None
            });

            // El cursor arranca debajo de la leyenda de arriba, así que el emisor no se
            // encima sobre ella.
            float y = 20;
            band.Controls.Add(Crece(Campo("lblEmisorNombre", "?EmisorNombre", 160, y, 330, 20, 12f, true, TextAlignment.MiddleLeft)));
            y += 21;
            band.Controls.Add(Campo("lblEmisorRfc", "'RFC: ' + ?EmisorRFC", 160, y, 330, 14, 8.5f, true, TextAlignment.MiddleLeft));
            y += 14;
            band.Controls.Add(Crece(Campo("lblEmisorRegimen", "Iif(?EmisorRegimen <> '', 'Régimen fiscal: ' + ?EmisorRegimen, '')",
                160, y, 330, 13, 7.5f, false, TextAlignment.MiddleLeft)));
            y += 13;
            band.Controls.Add(Campo("lblEmisorExpedicion", "Iif(?LugarExpedicion <> '', 'Lugar de expedición (C.P.): ' + ?LugarExpedicion, '')",
                160, y, 330, 13, 7.5f, false, TextAlignment.MiddleLeft));
            y += 13;
            XRLabel contacto = Crece(Campo("lblEmisorContacto", "?EmisorContacto", 160, y, 330, 12,
                7f, false, TextAlignment.MiddleLeft));
            contacto.ForeColor = EstiloImpreso.Tenue;
            band.Controls.Add(contacto);

            // Panel del documento arriba a la derecha.
            XRPanel doc = new XRPanel
            {
                Name = "pnlDocumento",
                BoundsF = new RectangleF(500, 20, 270, 100),
                Borders = BorderSide.All,
                BorderColor = _marca,
                BorderWidth = 1,
                CanGrow = true
            };

            XRLabel tipo = Campo(TituloDocumentoNombre, "?TituloDocumento", 6, 4, 258, 18, 11f, true, TextAlignment.MiddleLeft);
            tipo.ForeColor = _marca;
            // Fixed text so the title is visible when no data is bound. The binding to
            // TituloDocumento replaces it when printing.
            tipo.Text = TituloDocumentoDefault;
            doc.Controls.Add(tipo);

            doc.Controls.Add(Rotulo("Serie y folio", 6, 26, 90f, 16f));
            XRLabel serieFolio = Campo("lblSerieFolio", "?FolioCompleto", 96, 22, 168, 22, 14f, true, TextAlignment.MiddleRight);
            doc.Controls.Add(serieFolio);

            doc.Controls.Add(Rotulo("Folio fiscal (UUID)", 6, 46, 258, 11));
            // Without a UUID the panel says it is unstamped instead of leaving a blank.
            doc.Controls.Add(Campo("lblUuid", "Iif(?UUID <> '', ?UUID, 'Sin timbrar')", 6, 57, 258, 13,
                8f, true, TextAlignment.MiddleLeft));

            doc.Controls.Add(Campo("lblFechaEmision", "'Emisión: ' + ?Fecha", 6, 72, 258, 12,
                7.5f, false, TextAlignment.MiddleLeft));
            // The certification date is shown only when there is a seal, the same condition as the
            // stamp block. An unstamped document with a leftover date shows nothing.
            doc.Controls.Add(Campo("lblFechaCertificacion", "Iif(Len(Trim(?SelloCFDI)) > 0 And ?FechaTimbrado <> '', 'Certificación: ' + ?FechaTimbrado, '')",
                6, 84, 258, 12, 7.5f, false, TextAlignment.MiddleLeft));

            band.Controls.Add(doc);

            // Línea de cierre del membrete, debajo del panel del documento.
            float yBajo = 126;
            band.Controls.Add(new XRLine
            {
                Name = "linEncabezado",
                BoundsF = new RectangleF(0, yBajo, W, 4),
                LineWidth = 2,
                ForeColor = _marca
            });

            // Receptor y comprobante van uno al lado del otro en dos cajas.
            yBajo += 8;
            XRPanel rec = Caja("pnlReceptor", "titReceptor", "RECEPTOR", 0, yBajo, 400);
            // Rows start at 18, just below the 15-high colored title of the box.
            float yr = 18;
            yr = Par(rec, "Nombre", "?ReceptorNombre", yr, 400, 92, negrita: true);
            yr = Par(rec, "RFC", "?ReceptorRFC", yr, 400, 92);
            yr = Par(rec, "Régimen fiscal", "?ReceptorRegimen", yr, 400, 92);
            yr = Par(rec, "Uso del CFDI", "?UsoCFDI", yr, 400, 92);
            yr = Par(rec, "Domicilio fiscal", "Iif(?ReceptorCP <> '', 'C.P. ' + ?ReceptorCP, '')", yr, 400, 92);
            // The customer address is preferred over the fiscal address. If both are empty the row
            // shrinks.
            yr = Opcional(rec, "lblReceptorDomicilio", "Iif(?ClienteDireccion <> '', 'Domicilio: ' + ?ClienteDireccion, Iif(?ReceptorDomicilio <> '', 'Domicilio: ' + ?ReceptorDomicilio, ''))", yr, 400);
            // El domicilio donde se entregó. Si el parámetro viene vacío el renglón se
            // queda sin imprimirse.
            yr = Opcional(rec, NombreEntrega, "Iif(?ClienteEntregaDireccion <> '', 'Entrega: ' + ?ClienteEntregaDireccion, '')", yr, 400);
            yr = Opcional(rec, "lblReceptorExtranjero", "?ReceptorExtranjero", yr, 400);
            // 2 is added below the last row so it does not touch the bottom border.
            rec.HeightF = yr + 2;
            band.Controls.Add(rec);

            XRPanel com = Caja("pnlComprobante", "titComprobante", "COMPROBANTE", 410, yBajo, 360);
            float yc = 18;
            yc = Par(com, "Tipo", "?TipoComprobante", yc, 360, 92);
            yc = Par(com, "Método de pago", "?MetodoPago", yc, 360, 92);
            yc = Par(com, "Forma de pago", "?FormaPago", yc, 360, 92);
            yc = Par(com, "Moneda", "?Moneda", yc, 360, 92);
            yc = Opcional(com, "lblTipoCambio", "Iif(?TipoCambio <> '', 'Tipo de cambio: ' + ?TipoCambio, '')", yc, 360);
            yc = Opcional(com, "lblExportacion", "Iif(?Exportacion <> '', 'Exportación: ' + ?Exportacion, '')", yc, 360);
            yc = Opcional(com, "lblCondicionesPago", "Iif(?CondicionesPago <> '', 'Condiciones de pago: ' + ?CondicionesPago, '')", yc, 360);
            yc = Opcional(com, "lblInformacionGlobal", "?InformacionGlobal", yc, 360);
            com.HeightF = yc + 2;
            band.Controls.Add(com);

            // De aquí para abajo, según cuánto midieron las cajas.
            yBajo += Math.Max(rec.HeightF, com.HeightF) + 6;
            // CFDI relacionados: título y lista, que se encogen cuando no hay.
            XRLabel relTitulo = Crece(Campo("lblRelacionadosTitulo", "Iif(?CfdiRelacionados <> '', 'CFDI RELACIONADOS', '')",
                0, yBajo, W, 13f, 7.5f, true, TextAlignment.MiddleLeft));
            relTitulo.CanShrink = true;
            relTitulo.ForeColor = _marca;
            band.Controls.Add(relTitulo);
            yBajo += 13;
            XRLabel rel = Crece(Campo("lblRelacionados", "?CfdiRelacionados", 0, yBajo, W, 12, 7.5f, false, TextAlignment.MiddleLeft));
            rel.CanShrink = true;
            rel.Multiline = true;
            band.Controls.Add(rel);
            yBajo += 14;

            // The band height is whatever the cursor reached, so nothing added after this point
            // fits without adjusting it.
            band.HeightF = yBajo;
        }

        // Caja con borde y un título del color de marca; crece con los renglones que se le agregan.
        private XRPanel Caja(string nombre, string nombreTitulo, string titulo, float x, float y, float w)
        {
            XRPanel caja = new XRPanel
            {
                Name = nombre,
                BoundsF = new RectangleF(x, y, w, 30),
                Borders = BorderSide.All,
                BorderColor = EstiloImpreso.Raya,
                CanGrow = true
            };
            XRLabel cabeza = new XRLabel
            {
                Name = nombreTitulo,
                Text = titulo,
                BoundsF = new RectangleF(0, 0, w, 15),
                Font = Fuente(7.5f, true),
                BackColor = _marca,
                ForeColor = _marcaTexto,
                Padding = new PaddingInfo(5, 5, 0, 0, 96),
                TextAlignment = TextAlignment.MiddleLeft,
                Borders = BorderSide.None
            };
            caja.Controls.Add(cabeza);
            return caja;
        }

        // Etiqueta a la izquierda y valor a la derecha, dentro de un renglón propio
        // para que no se empalme contra el renglón de abajo.
        // Devuelve la Y del siguiente renglón.
        private float Par(XRControl caja, string rotulo, string expresion, float y, float w, float wRotulo,
            bool negrita = false)
        {
            XRPanel renglon = new XRPanel { BoundsF = new RectangleF(0, y, w, 14), CanGrow = true, Borders = BorderSide.None };
            XRLabel r = Rotulo(rotulo, 4, 0, wRotulo, 14);
            r.TextAlignment = TextAlignment.TopLeft;
            r.Padding = new PaddingInfo(2, 2, 2, 0, 96);
            renglon.Controls.Add(r);

            // The value starts 4 past the label width and leaves 4 on the right edge, so for a 400
            // box with a 92 label it is 300 wide.
            XRLabel v = Crece(Campo("", expresion, wRotulo + 4, 0, w - wRotulo - 8, 14, 8f, negrita, TextAlignment.TopLeft));
            v.Padding = new PaddingInfo(2, 2, 1, 0, 96);
            renglon.Controls.Add(v);
            caja.Controls.Add(renglon);
            // The row advances by a fixed 14. Growth of a long value relies on the row panel's
            // CanGrow, not on this return.
            return y + 14;
        }

        // Renglón a todo lo ancho que se encoge cuando su expresión queda vacía.
        private float Opcional(XRControl caja, string nombre, string expresion, float y, float w)
        {
            XRLabel l = Crece(Campo(nombre, expresion, 4, y, w - 8, 14, 7.5f, false, TextAlignment.MiddleLeft));
            l.CanShrink = true;
            caja.Controls.Add(l);
            // It always advances 14 even when the row is empty. The space is recovered only
            // through CanShrink when printing.
            return y + 14;
        }

        // Cabecera de la tabla de conceptos, del mismo color de marca que todo el documento.
        private void ArmarTitulos(Band band)
        {
            XRTable tabla = new XRTable { Name = "tblTitulos", BoundsF = new RectangleF(0, 2, W, 17) };
            XRTableRow fila = new XRTableRow { HeightF = 17 };

            foreach (Columna col in Columnas)
            {
                fila.Cells.Add(new XRTableCell
                {
                    Name = col.Nombre,
                    Text = col.Titulo,
                    WidthF = col.W,
                    Font = Fuente(7.5f, true),
                    BackColor = _marca,
                    ForeColor = _marcaTexto,
                    TextAlignment = col.Al == TextAlignment.TopLeft ? TextAlignment.MiddleLeft : col.Al,
                    Padding = new PaddingInfo(3, 3, 0, 0, 96)
                });
            }

            tabla.Rows.Add(fila);
            band.Controls.Add(tabla);
            band.HeightF = 20;
        }

        // Renglón de concepto: las columnas suman los 770 útiles.
        private void ArmarDetalle(Band band)
        {
            XRTable tabla = new XRTable
            {
                Name = "tblConcepto",
                BoundsF = new RectangleF(0, 0, W, 15),
                Borders = BorderSide.None
            };

            XRTableRow fila = new XRTableRow { HeightF = 15 };

            foreach (Columna col in Columnas)
            {
                XRTableCell celda = new XRTableCell
                {
                    WidthF = col.W,
                    Font = Fuente(8f),
                    TextAlignment = col.Al,
                    Padding = new PaddingInfo(3, 3, 1, 1, 96),
                    WordWrap = col.Ajusta,
                    CanGrow = col.Ajusta
                };
                celda.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", col.Expr));
                fila.Cells.Add(celda);
            }

            tabla.Rows.Add(fila);
            band.Controls.Add(tabla);

            // Los datos fiscales del concepto debajo del renglón, a partir de la segunda columna.
            // Si el concepto no los trae, el renglón se encoge.
            XRLabel fiscal = new XRLabel
            {
                Name = "lblFiscalConcepto",
                BoundsF = new RectangleF(Columnas[0].W, 15, W - Columnas[0].W, 13),
                Font = Fuente(6.5f),
                ForeColor = EstiloImpreso.Tenue,
                TextAlignment = TextAlignment.TopLeft,
                Padding = new PaddingInfo(3, 3, 0, 1, 96),
                WordWrap = true,
                CanGrow = true,
                CanShrink = true
            };
            fiscal.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[FiscalLinea]"));
            band.Controls.Add(fiscal);

            band.Controls.Add(new XRLine
            {
                Name = "linConcepto",
                BoundsF = new RectangleF(0, 28, W, 2),
                ForeColor = EstiloImpreso.Raya,
                LineWidth = 1
            });

            band.HeightF = 30;
        }

        // Lado izquierdo: importe con letra y observaciones.
        // Lado derecho: cuadro de totales.
        private void ArmarPie(Band band)
        {
            float y = 8;
            band.Controls.Add(Rotulo("Importe con letra", 0, y, 440, 12));
            y += 12;
            XRLabel letra = Crece(Campo("lblTotalLetras", "?TotalLetras", 0, y, 440, 14,
                8f, false, TextAlignment.MiddleLeft));
            letra.Font = Fuente(8f, italica: true);
            band.Controls.Add(letra);

            y += 18;
            XRLabel titObs = Crece(Campo("lblObservacionesTitulo", "Iif(?Observaciones <> '', 'Observaciones', '')",
                0, y, 440, 12, 7f, true, TextAlignment.MiddleLeft));
            titObs.CanShrink = true;
            titObs.ForeColor = EstiloImpreso.Tenue;
            band.Controls.Add(titObs);
            y += 12;
            XRLabel obs = Crece(Campo("lblObservaciones", "?Observaciones", 0, y, 440, 14, 7.5f, false, TextAlignment.MiddleLeft));
            obs.CanShrink = true;
            band.Controls.Add(obs);

            // Cuadro de totales en dos columnas: etiquetas e importes, un renglón por línea.
            XRLabel etiq = Campo(NombreTotEtiquetas, "?TotalesEtiquetas",
                480, 8, 170, 15, 8f, false, TextAlignment.TopRight);
            // Labels and amounts come as parallel multi-line texts, one row per line.
            // AcomodarTotales sizes both from the number of rows.
            etiq.Multiline = true;
            band.Controls.Add(etiq);

            XRLabel imps = Campo(NombreTotImportes, "?TotalesImportes",
                650, 8, 120, 15, 8f, false, TextAlignment.TopRight);
            imps.Multiline = true;
            band.Controls.Add(imps);

            // El TOTAL con etiqueta y marcado, con una raya arriba del color de marca.
            XRLabel tot = Campo(NombreTotalEtiqueta, "", 480, 26, 170, 20, 11f, true,
                TextAlignment.MiddleRight);
            tot.Text = "TOTAL";
            tot.ForeColor = _marca;
            tot.Borders = BorderSide.Top;
            tot.BorderColor = _marca;
            band.Controls.Add(tot);

            // The total always carries "$" and two decimals, whatever the Moneda parameter says.
            XRLabel imp = Campo(NombreTotalImporte, "'$' + FormatString('{0:N2}', ?Total)",
                650, 26, 120, 20, 11f, true, TextAlignment.MiddleRight);
            imp.ForeColor = _marca;
            imp.Borders = BorderSide.Top;
            imp.BorderColor = _marca;
            band.Controls.Add(imp);

            // The cursor ends at 50 here, so the band starts at 66. The minimum of 50 keeps room
            // for the totals and the TOTAL whatever the left column measures.
            band.HeightF = Math.Max(y + 16, 50);
        }

        // Ajusta la franja de totales a los renglones que trae y baja el TOTAL debajo de ella.
        // La banda se estira solo lo que hace falta, nunca se encoge.
        internal static void AcomodarTotales(XtraReport report, int renglones)
        {
            XRControl? etiquetas = Buscar(report, NombreTotEtiquetas);
            XRControl? importes = Buscar(report, NombreTotImportes);

            // The row height is derived from the label's own font, with 8 if it is missing. At 8
            // pt, ceil(8 * 1.75) = 14.
            float pt = etiquetas?.Font?.Size ?? 8;
            float linea = (float)Math.Ceiling(pt * 1.75f);
            // At least one row is always reserved, so zero or negative counts still leave room.
            // For example, 3 rows give 3 * 14 + 2 = 44.
            float h = Math.Max(1, renglones) * linea + 2;

            XRControl? total = Buscar(report, NombreTotalEtiqueta);
            XRControl? totalImp = Buscar(report, NombreTotalImporte);
            // If any of the four labels is not found, nothing is changed. The sizes computed above
            // are then simply discarded.
            if (etiquetas == null || importes == null || total == null || totalImp == null)
            {
                return;
            }

            etiquetas.HeightF = h;
            importes.HeightF = h;

            // The TOTAL sits 2 below the resized strip. With the strip at 8 and h = 44 it lands at
            // 54. The amount is aligned to the same top.
            total.TopF = etiquetas.TopF + h + 2;
            totalImp.TopF = total.TopF;

            // The band only ever grows here. It must end 6 below the TOTAL so the top rule and the
            // text are not clipped; for example 54 + 20 + 6 = 80.
            if (etiquetas.Band != null &&
                etiquetas.Band.HeightF < total.TopF + total.HeightF + 6)
            {
                etiquetas.Band.HeightF = total.TopF + total.HeightF + 6;
            }
        }

        // Cuando la venta no tiene domicilio de entrega, el renglón se vacía y se encoge.
        internal static void ApagarEntrega(XtraReport report)
        {
            if (!(Buscar(report, NombreEntrega) is XRLabel entrega))
            {
                return;
            }
            // Bindings are cleared first. Otherwise the expression would refill the text at
            // BeforePrint and the empty text set next would be overwritten.
            entrega.ExpressionBindings.Clear();
            entrega.Text = string.Empty;
            entrega.CanShrink = true;
        }

        // La leyenda de cancelado o de borrador puede ocupar varias líneas: se estima cuántas
        // y lo que está debajo de ella baja lo que creció.
        internal static void AcomodarEstado(XtraReport report, string? leyenda)
        {
            if (!(Buscar(report, NombreEstado) is XRLabel estado))
            {
                return;
            }

            // A null legend is treated as empty. Trimming means a whitespace-only legend counts as
            // no legend.
            string texto = (leyenda ?? string.Empty).Trim();
            // An empty or blank legend may shrink. A real one is kept at full height even if its
            // binding later yields little text.
            estado.CanShrink = texto.Length == 0;
            if (texto.Length == 0)
            {
                return;
            }

            float pt = estado.Font?.Size ?? 8.5f;
            // Rough count of characters per line, assuming each glyph is about 0.95 of the point
            // size wide. With 770 wide at 8.5 pt that gives 770 / 8.075 = 95 characters. It never
            // drops below 20, so a narrow label cannot produce an absurd line count.
            int porLinea = Math.Max(20, (int)(estado.WidthF / (pt * 0.95f)));
            // Ceiling division. For example, 200 characters at 95 per line gives 3 lines.
            int lineas = (texto.Length + porLinea - 1) / porLinea;
            // The old bottom edge must be read before the height changes. It decides which
            // siblings sit below the legend and have to move.
            float abajoAntes = estado.BottomF;
            // Each line gets ceil(pt * 1.75) plus 4 of padding. At 8.5 pt that is 15 per line, so
            // 3 lines give 49. An extra of 49 - 16 = 33 is what every lower control moves down.
            float alto = lineas * (float)Math.Ceiling(pt * 1.75f) + 4;
            float extra = alto - estado.HeightF;
            estado.HeightF = alto;

            if (extra > 0.5f)
            {
                XRControl? padre = estado.Parent;
                if (padre != null)
                {
                    foreach (XRControl hijo in padre.Controls)
                    {
                        // The 0.5 tolerance catches controls placed exactly at the old bottom
                        // despite float rounding. Controls beside or above the legend stay where
                        // they are.
                        if (hijo != estado && hijo.TopF >= abajoAntes - 0.5f)
                        {
                            hijo.TopF += extra;
                        }
                    }
                    if (padre is Band banda)
                    {
                        // The band grows by the same amount. Otherwise the shifted controls would
                        // reach past its bottom edge.
                        banda.HeightF += extra;
                    }
                }
            }
        }

        // Sin logo, los datos del emisor se corren al margen izquierdo y toman el ancho
        // que dejaba el logo.
        internal static void AjustarMembreteSinLogo(XtraReport report)
        {
            if (!(Buscar(report, "picLogoFactura") is XRPictureBox logo))
            {
                return;
            }
            // A logo given either as an image or as a URL keeps the layout unchanged.
            if (logo.ImageSource != null || !string.IsNullOrEmpty(logo.ImageUrl))
            {
                return;
            }

            // The search starts from the logo's parent, so only its siblings are adjusted. That
            // parent is the header band.
            XRControl franja = logo.Parent;
            if (franja == null)
            {
                return;
            }

            foreach (XRControl hijo in franja.Controls)
            {
                // Only the issuer lines that still sit at x = 160 are moved, so calling this twice
                // does nothing the second time. All five lblEmisor labels start at 160 with width
                // 330. Moving them to 0 with width 490 keeps them ending at 490, short of the
                // document panel at 500.
                if (hijo.Name.StartsWith("lblEmisor", StringComparison.Ordinal) &&
                    !(Math.Abs(hijo.LeftF - 160) > 0.5f))
                {
                    hijo.WidthF += hijo.LeftF;
                    hijo.LeftF = 0;
                }
            }
        }

        private void ArmarTimbre(Band footer)
        {
            // KeepTogether keeps the QR, the seals and the original string on one page instead of
            // splitting them.
            SubBand timbre = new SubBand
            {
                Name = NombreBloqueTimbre,
                HeightF = 250,
                CanGrow = true,
                KeepTogether = true
            };
            // The whole block, QR included, prints only when the CFDI seal is non-blank. A draft
            // therefore shows no stamp data at all.
            timbre.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", "Len(Trim(?SelloCFDI)) > 0"));
            footer.SubBands.Add(timbre);

            XRLabel titulo = new XRLabel
            {
                Name = "titTimbre",
                Text = "TIMBRE FISCAL DIGITAL",
                BoundsF = new RectangleF(0, 6, W, 15),
                Font = Fuente(7.5f, true),
                BackColor = _marca,
                ForeColor = _marcaTexto,
                Padding = new PaddingInfo(5, 5, 0, 0, 96)
            };
            timbre.Controls.Add(titulo);

            // El QR se enciende solo si el CFDI trae timbre (Visible de la subbanda), así que un
            // documento sin timbrar no lo imprime.
            XRBarCode qr = new XRBarCode
            {
                Name = "qrSat",
                BoundsF = new RectangleF(0, 26, 128, 128),
                AutoModule = true,
                ShowText = false,
                Symbology = new QRCodeGenerator
                {
                    CompactionMode = QRCodeCompactionMode.Byte,
                    ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.H
                }
            };
            qr.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?QrSat"));
            timbre.Controls.Add(qr);

            float y = 26;
            // The data column starts at x = 140, just right of the 128-wide QR.
            y = Dato(timbre, "Folio fiscal (UUID)", "valUuid", "?UUID", 140, y, 630, 175, negrita: true);
            y = Dato(timbre, "No. de certificado del emisor", NombreNoCertEmisor, "?NoCertificadoEmisor", 140, y, 630, 175);
            y = Dato(timbre, "No. de certificado del SAT", "valNoCertSat", "?NoCertificadoSat", 140, y, 630, 175);
            y = Dato(timbre, "Fecha y hora de certificación", "valFechaTimbrado", "?FechaTimbrado", 140, y, 630, 175);
            y = Dato(timbre, "RFC del proveedor de certificación", "valRfcPac", "?RfcPac", 140, y, 630, 175);

            // Los sellos van a la derecha del QR.
            y += 4;
            y = Largo(timbre, "Sello digital del CFDI", "valSelloCfdi", "?SelloCFDI", 140, y, 630);
            y = Largo(timbre, "Sello digital del SAT", "valSelloSat", "?SelloSAT", 140, y, 630);
            // La cadena original va a todo lo ancho, debajo del QR.
            y = Math.Max(y, 160);
            y = Largo(timbre, "Cadena original del complemento de certificación digital del SAT",
                "valCadenaOriginal", "?CadenaOriginal", 0, y, W);

            // Leaves 4 below the last block.
            timbre.HeightF = y + 4;
        }

        // Una línea de dato: rótulo a la izquierda y valor. Devuelve la Y siguiente.
        private float Dato(Band band, string rotulo, string nombre, string expr,
            float x, float y, float w, float wr, bool negrita = false)
        {
            band.Controls.Add(Rotulo(rotulo, x, y, wr, 13));
            XRLabel valor = Campo(nombre, expr, x + wr, y, w - wr, 13, 7.5f, negrita, TextAlignment.MiddleLeft);
            band.Controls.Add(valor);
            return y + 13;
        }

        // Sello o cadena original: el rótulo arriba y el texto debajo, que envuelve y crece.
        // Devuelve la Y siguiente.
        private float Largo(Band band, string rotulo, string nombre, string expr,
            float x, float y, float w)
        {
            band.Controls.Add(Rotulo(rotulo, x, y, w, 12));
            XRLabel b = Crece(Campo(nombre, expr, x, y + 12, w, 22, 6.5f, false,
                TextAlignment.MiddleLeft));
            b.TextAlignment = TextAlignment.TopLeft;
            band.Controls.Add(b);
            // Each block takes 36: the 12-high label, the 22-high text, and 2 of gap. The text can
            // grow taller, so the fixed step relies on CanGrow pushing later controls down.
            return y + 36;
        }

        private void ArmarPiePagina(Band band)
        {
            XRLabel izq = Campo("lblPieFolio",
                "'Serie y folio ' + ?FolioCompleto + Iif(?UUID <> '', '   ·   UUID ' + ?UUID, '')",
                0, 3, 650, 13, 6.5f, false, TextAlignment.MiddleLeft);
            izq.ForeColor = EstiloImpreso.Tenue;
            izq.Borders = BorderSide.Top;
            izq.BorderColor = EstiloImpreso.Raya;
            band.Controls.Add(izq);

            band.Controls.Add(new XRPageInfo
            {
                Name = "pgiPagina",
                PageInfo = PageInfo.NumberOfTotal,
                TextFormatString = "Página {0} de {1}",
                BoundsF = new RectangleF(650, 3, 120, 13),
                Font = Fuente(6.5f, true),
                ForeColor = EstiloImpreso.Tenue,
                TextAlignment = TextAlignment.MiddleRight,
                Borders = BorderSide.Top,
                BorderColor = EstiloImpreso.Raya
            });

            band.HeightF = 18;
        }

        private static DXFont Fuente(float pt, bool negrita = false, bool italica = false)
        {
            // Regular is the empty style, so OR-ing it adds nothing. Bold and italic can still be
            // combined.
            return new DXFont(Familia, pt, (negrita ? DXFontStyle.Bold : DXFontStyle.Regular) |
                (italica ? DXFontStyle.Italic : DXFontStyle.Regular));
        }

        // Renglón de dato. Con expresion va enlazado a un parámetro; sin ella es texto fijo
        // (los rótulos y los títulos).
        private static XRLabel Campo(string nombre, string expresion, float x, float y, float w, float h,
            float pt, bool negrita = false, TextAlignment al = TextAlignment.MiddleLeft)
        {
            XRLabel l = new XRLabel
            {
                Name = nombre,
                BoundsF = new RectangleF(x, y, w, h),
                Font = Fuente(pt, negrita),
                TextAlignment = al,
                Padding = new PaddingInfo(2, 2, 0, 0, 96),
                Borders = BorderSide.None,
                CanGrow = false,
                WordWrap = false,
                Multiline = true
            };
            // With an empty expression there is no binding, so the caller's Text is kept.
            if (!string.IsNullOrEmpty(expresion))
            {
                l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expresion));
            }
            return l;
        }

        private static XRLabel Rotulo(string texto, float x, float y, float w, float h)
        {
            return new XRLabel
            {
                Text = texto,
                BoundsF = new RectangleF(x, y, w, h),
                Font = Fuente(7, true),
                ForeColor = EstiloImpreso.Tenue,
                TextAlignment = TextAlignment.MiddleLeft,
                Padding = new PaddingInfo(2, 2, 0, 0, 96),
                Borders = BorderSide.None,
                CanGrow = false,
                WordWrap = false
            };
        }

        private static XRLabel Crece(XRLabel l)
        {
            l.WordWrap = true;
            l.CanGrow = true;
            return l;
        }

        /// <summary>
        /// Depth-first search over bands, their sub-bands and all nested controls; the first match
        /// wins. The repositioning helpers rely on the names they look up being unique across the
        /// whole report.
        /// </summary>
        private static XRControl? Buscar(XtraReport report, string nombre)
        {
            foreach (Band band in report.Bands)
            {
                XRControl? control = Buscar(band, nombre);
                if (control != null)
                {
                    return control;
                }
                foreach (object sub in band.SubBands)
                {
                    // Sub-bands are searched too. This is how controls inside the stamp block,
                    // such as valNoCertEmisor, can be reached.
                    control = Buscar((Band)sub, nombre);
                    if (control != null)
                    {
                        return control;
                    }
                }
            }
            return null;
        }

        private static XRControl? Buscar(XRControl padre, string nombre)
        {
            foreach (XRControl control in padre.Controls)
            {
                // The comparison is ordinal and case-sensitive, so names must match the constants
                // exactly.
                if (string.Equals(control.Name, nombre, StringComparison.Ordinal))
                {
                    return control;
                }
                XRControl? encontrado = Buscar(control, nombre);
                if (encontrado != null)
                {
                    return encontrado;
                }
            }
            return null;
        }

        private Parameter AddParam(string name, Type type, object? defaultValue = null)
        {
            // Parameters are hidden and RequestParameters is off, so values can only come from
            // code and are never prompted for.
            Parameter p = new Parameter { Name = name, Type = type, Visible = false };
            if (defaultValue != null)
            {
                p.Value = defaultValue;
            }
            else if (type == typeof(string))
            {
                p.Value = string.Empty;
            }
            Parameters.Add(p);
            return p;
        }

        // Columnas de la tabla de conceptos; la descripción es la única que envuelve.
        private static readonly Columna[] Columnas =
        {
            new Columna("colCantidad",        "Cantidad",       62, TextAlignment.MiddleRight,  "FormatString('{0:#,##0.######}', [Cantidad])", false),
            new Columna("colUnidad",          "Unidad",         50, TextAlignment.MiddleCenter, "[ClaveUnidad]", false),
            new Columna("colClaveSat",        "Clave SAT",      64, TextAlignment.MiddleCenter, "[ClaveProdServ]", false),
            new Columna("colNoIdentificacion", "No. ident.",    78, TextAlignment.MiddleLeft,   "[NoIdentificacion]", false),
            new Columna("colDescripcion",     "Descripción",   296, TextAlignment.TopLeft,      "[Descripcion]", true),
            new Columna("colValorUnitario",   "Valor unitario", 80, TextAlignment.MiddleRight,  "FormatString('{0:#,##0.00####}', [ValorUnitario])", false),
            new Columna("colDescuento",       "Descuento",      60, TextAlignment.MiddleRight,  "Iif([Descuento] > 0, FormatString('{0:N2}', [Descuento]), '')", false),
            new Columna("colImporte",         "Importe",        80, TextAlignment.MiddleRight,  "FormatString('{0:N2}', [Importe])", false)
        };

        private readonly record struct Columna(string Nombre, string Titulo, float W,
            TextAlignment Al, string Expr, bool Ajusta);
    }
}
