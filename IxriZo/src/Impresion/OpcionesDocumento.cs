using System;
using System.Drawing;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Correo;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Opciones de impresión de CADA documento (etiqueta, pedido, envío,
    /// traslado, corte de caja, ticket de venta).
    ///
    /// Hay UNA definición por documento —en <see cref="DocumentosImpresion"/>— y
    /// este helper solo resuelve el valor y lo aplica.
    ///
    /// CLAVES en la base de datos:
    ///   FORMATO_OPC_&lt;ID>_&lt;SUFIJO>     —ej. FORMATO_OPC_PEDIDO_LOGO—.
    /// Si no hay valor guardado, manda el de fábrica del documento.
    /// </summary>
    public static class OpcionesDocumento
    {
        public const string Prefijo = "FORMATO_OPC_";

        // Los sufijos. Son la mitad de la CLAVE en la base de datos; no se
        // cambian sin migrar.
        public const string SufLogo       = "LOGO";
        public const string SufCliente    = "CLIENTE";
        public const string SufEntrega    = "ENTREGA";
        public const string SufCompacto   = "COMPACTO";
        public const string SufReimpresion = "REIMPRESION";
        public const string SufReimpresionTxt = "REIMPRESION_TEXTO";
        public const string SufEstado     = "ESTADO";
        public const string SufLeyendaEnc = "LEYENDA_ENC";
        public const string SufLeyendaPie = "LEYENDA_PIE";
        public const string SufCopiasEtiquetas = "COPIAS_ETIQUETAS";
        public const string SufPrevia     = "PREVIA";
        /// <summary>Qué hace al imprimir, aparte de imprimir.</summary>
        public const string SufEnvio      = "ENVIO";

        /// <summary>
        /// Clave sin prefijo con la que el ticket pregunta si se envía por
        /// correo.
        /// </summary>
        public const string ClaveTicketPreguntarEmail = "POS_PREGUNTAR_ENVIO_EMAIL";
        public const string SufLineasFinales = "LINEAS_FINALES";
        /// <summary>Importe en letras en el pie del documento.</summary>
        public const string SufImporteLetra = "IMPORTE_LETRA";
        public const string SufQrTracker   = "QR_TRACKER";
        public const string SufQrAutofactura = "QR_AUTOFACTURA";

        /// <summary>Texto fijo del aviso de autofactura.</summary>
        public const string LeyendaAutofacturaDefault = "Factura este ticket escaneando el código";

        /// <summary>Texto del aviso de reimpresión si no se guardó otro.</summary>
        public const string TextoReimpresionDefault = "REIMPRESIÓN";
        public const string SufFolioBarras = "FOLIO_BARRAS";
        public const string SufInsumosPorProducto = "INSUMOS_POR_PT";

        /// <summary>Compatibilidad con claves fuera del patrón del prefijo
        /// (las de la herramienta de impresión del ticket, que son de la
        /// herramienta y no del documento).</summary>
        private const string TicketImprimirLogo    = "POS_TICKET_IMPRIMIR_LOGO";
        private const string TicketImprimirCliente = "POS_TICKET_IMPRIMIR_CLIENTE";
        private const string TicketImprimirEntrega = "POS_TICKET_IMPRIMIR_ENTREGA";
        private const string TicketCompacto        = "POS_TICKET_COMPACTO";
        private const string TicketFolioBarras     = "POS_TICKET_FOLIO_BARRAS";

        public static string Clave(string idDocumento, string sufijo)
        {
            // For example, the document PEDIDO with the suffix LOGO gives FORMATO_OPC_PEDIDO_LOGO.
            return Prefijo + idDocumento + "_" + sufijo;
        }

        /// <summary>
        /// El valor de la opción para un documento: lo que haya guardado, y si
        /// no, el de fábrica del documento.
        /// </summary>
        public static bool Bandera(string idDocumento, string sufijo, bool defecto = false)
        {
            string v = Leer(Clave(idDocumento, sufijo));
            // Any non-empty stored value wins, even when it is not a yes. Something like "no" or
            // "0" gives false and never falls back to the default.
            if (v != null) return EsSi(v);

            // El ticket de venta venía de una herramienta de impresión con
            // sus propias claves: si no hay valor nuevo, manda el que ya
            // existía, para no cambiar nada de lo que se imprimía.
            if (string.Equals(idDocumento, "TICKET_VENTA", StringComparison.OrdinalIgnoreCase))
            {
                string heredada = null;
                // The ifs run one after another, but each suffix constant is different, so at most
                // one of them assigns. Other suffixes keep null and fall through to the default.
                if (sufijo == SufLogo)       heredada = Leer(TicketImprimirLogo);
                if (sufijo == SufCliente)    heredada = Leer(TicketImprimirCliente);
                if (sufijo == SufEntrega)    heredada = Leer(TicketImprimirEntrega);
                if (sufijo == SufCompacto)   heredada = Leer(TicketCompacto);
                if (sufijo == SufFolioBarras) heredada = Leer(TicketFolioBarras);
                if (heredada != null) return EsSi(heredada);
            }

            return defecto;
        }

        /// <summary>Valor de fábrica de una opción, sin mirar la base de datos.</summary>
        public static bool DeFabrica(string idDocumento, string sufijo)
        {
            switch (sufijo)
            {
                case SufLogo:
                case SufCliente:
                case SufQrAutofactura:
                    return true;
                // The comparison ignores case, so "traspaso_caja" also gets the amount in words.
                case SufImporteLetra:
                    // Por omisión solo los traspasos llevan el monto en letras.
                    return string.Equals(idDocumento, "TRASPASO_CAJA",
                        StringComparison.OrdinalIgnoreCase);
                case SufInsumosPorProducto:
                    // Apagado por omisión.
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>Texto libre asociado a una opción (aviso adicional, leyenda).</summary>
        public static string Texto(string idDocumento, string sufijo)
        {
            return Leer(Clave(idDocumento, sufijo)) ?? string.Empty;
        }

        // ---------------- ENVÍO AUTOMÁTICO POR CORREO ----------------
        //
        // Hay UNA clave y UN valor de fábrica por documento;
        // IxriZo.Core.Correo.EnvioDocumento los define todos.

        /// <summary>
        /// Modo de envío de un documento ya impreso.
        /// </summary>
        public static ModoEnvioDocumento ModoEnvio(string idDocumento)
        {
            // A document that is not wired for sending is always Nunca, before any stored setting
            // is read.
            if (!EnvioDocumento.EstaCableado(idDocumento))
                return ModoEnvioDocumento.Imprimir;

            ModoEnvioDocumento modo = EnvioDocumento.ModoDeFabrica(idDocumento);

            // La cotización tiene su propia configuración, que se edita en la
            // pestaña Cotización y manda sobre el valor de fábrica.
            if (string.Equals(idDocumento, "COTIZACION", StringComparison.OrdinalIgnoreCase))
            {
                modo = CotizacionOpciones.PreguntaCorreo()
                    ? ModoEnvioDocumento.Preguntar
                    : ModoEnvioDocumento.Imprimir;
            }

            // Igual que la cotización: el ticket tiene su propia casilla
            // (PREGUNTAR_EMAIL).
            if (string.Equals(idDocumento, "TICKET_VENTA", StringComparison.OrdinalIgnoreCase))
            {
                // For the ticket, the stored key replaces the factory mode. When the key is
                // absent, the empty string is not a yes, so the mode is Nunca.
                modo = EsSi(Leer(ClaveTicketPreguntarEmail) ?? string.Empty)
                    ? ModoEnvioDocumento.Preguntar
                    : ModoEnvioDocumento.Imprimir;
            }

            // The stored ENVIO text is handed over together with the mode worked out above, which
            // serves as its fallback.
            return EnvioDocumento.Modo(Texto(idDocumento, SufEnvio), modo);
        }


        /// <summary>Entero asociado a una opción (líneas finales).</summary>
        public static int Numero(string idDocumento, string sufijo, int defecto = 0)
        {
            string v = Leer(Clave(idDocumento, sufijo));
            int n;
            // The value is trimmed before parsing, so " 3 " gives 3. Text that does not parse
            // gives the default instead of an error.
            return v != null && int.TryParse(v.Trim(), out n) ? n : defecto;
        }

        private static string Leer(string clave)
        {
            try
            {
                // An empty or whitespace-only stored value counts as absent. A failure reading the
                // configuration also gives null, so callers fall back to the default instead of
                // failing.
                string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                return v.Length > 0 ? v : null;
            }
            catch { return null; }
        }

        private static bool EsSi(string v)
        {
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                || v.Equals("si", StringComparison.OrdinalIgnoreCase)
                || v.Equals("sí", StringComparison.OrdinalIgnoreCase);
        }

        // ---------------- APLICACIÓN ----------------

        // Marcas para no aplicar dos veces el mismo reporte.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<XtraReport, object>
            _yaAplicado = new System.Runtime.CompilerServices.ConditionalWeakTable<XtraReport, object>();
        private static readonly object Marca = new object();

        /// <summary>
        /// Aplica al reporte las opciones del documento: si es de rollo, el
        /// logo, el cliente, la entrega, el aviso, las leyendas, el importe
        /// con letra y los códigos QR. Idempotente: llamarlo dos veces sobre
        /// el mismo reporte no duplica los controles.
        /// </summary>
        public static void Aplicar(XtraReport report, string idDocumento, ContextoImpresion ctx = null)
        {
            if (report == null) return;
            DocumentoImpreso doc = DocumentosImpresion.Buscar(idDocumento);
            // An unknown document leaves the report untouched and also does not mark it.
            if (doc == null) return;

            object vieja;
            // The report is marked before any option is applied, so a second call returns here
            // even if the first call failed halfway. The table holds the report weakly, so a
            // marked report can still be collected.
            if (_yaAplicado.TryGetValue(report, out vieja)) return;
            _yaAplicado.Add(report, Marca);

            if (ctx == null) ctx = new ContextoImpresion();

            // Los reportes con ancho de rollo se marcan como papel de rollo.
            if (EsRollo(report))
            {
                try { report.RollPaper = true; }
                catch (Exception erp) { AppLogger.Debug("[OpcionesDocumento] rollo: " + erp.Message); }
            }

            try
            {
                OpcionesTicket.Aplicar(
                    report,
                    // Lo que el documento no admite se deja como está.
                    (report is CotizacionPropuestaReport) || !Admite(doc, OpcionDocumento.Logo) || Bandera(doc.Id, SufLogo, true),
                    !Admite(doc, OpcionDocumento.Cliente) || Bandera(doc.Id, SufCliente, true),
                    Admite(doc, OpcionDocumento.Entrega)  ? Bandera(doc.Id, SufEntrega, false) : false,
                    false);

                AplicarAviso(report, doc, ctx);
                AplicarLeyendas(report, doc);
                AplicarImporteLetra(report, doc, ctx);
                AplicarQr(report, doc, ctx);
                AplicarQrAutofactura(report, doc, ctx);

                // El compacto recorre las bandas y las encoge: es de ticket.
                if (Admite(doc, OpcionDocumento.Compacto) && Bandera(doc.Id, SufCompacto, false))
                    OpcionesTicket.Compactar(report);
            }
            catch (Exception ex)
            {
                // An exception here skips every step after the one that failed. Because the report
                // is already marked, a later call will not retry.
                AppLogger.Debug("[OpcionesDocumento] " + idDocumento + ": " + ex.Message);
            }
        }

        private static bool Admite(DocumentoImpreso doc, OpcionDocumento opcion)
        {
            // Every bit of the option must be set in the document's supported options.
            return (doc.Soportadas & opcion) == opcion;
        }

        /// <summary>
        /// Si este documento, hoy, lleva el folio en el código BARRAS del pie.
        /// Lo consultan los reportes que NO usan el aplicador compartido
        /// porque escriben su propio pie.
        /// </summary>
        public static bool FolioEnBarras(string idDocumento)
        {
            DocumentoImpreso doc = DocumentosImpresion.Buscar(idDocumento);
            return doc != null
                && Admite(doc, OpcionDocumento.FolioBarras)
                && Bandera(doc.Id, SufFolioBarras, false);
        }

        /// <summary>
        /// Si este documento se imprime con el detalle de insumos por
        /// producto. Lo consultan los reportes que NO usan el aplicador
        /// compartido, igual que FolioEnBarras. Sin valor guardado cae al de
        /// fábrica (false).
        /// </summary>
        public static bool InsumosPorProducto(string idDocumento)
        {
            DocumentoImpreso doc = DocumentosImpresion.Buscar(idDocumento);
            // With no stored value, the flag takes the factory default, which is false for this
            // option.
            return doc != null && Admite(doc, OpcionDocumento.InsumosPorProducto)
                && Bandera(doc.Id, SufInsumosPorProducto, DeFabrica(doc.Id, SufInsumosPorProducto));
        }

        /// <summary>Aviso resuelto para un documento y contexto; null si no
        /// aplica.</summary>
        public static string TextoAviso(string idDocumento, ContextoImpresion ctx)
        {
            DocumentoImpreso doc = DocumentosImpresion.Buscar(idDocumento);
            return doc == null ? null : TextoAviso(doc, ctx ?? new ContextoImpresion());
        }

        private static string TextoAviso(DocumentoImpreso doc, ContextoImpresion ctx)
        {
            string reimpresion = null;
            if (ctx.EsReimpresion && Admite(doc, OpcionDocumento.Reimpresion)
                && (ctx.AvisoObligatorio || Bandera(doc.Id, SufReimpresion, false)))
            {
                string t = Texto(doc.Id, SufReimpresionTxt);
                // A custom reprint text that was saved empty falls back to the default text.
                reimpresion = t.Length > 0 ? t : TextoReimpresionDefault;
            }

            // The status is shown only when it has visible text, the document supports it and the
            // flag is on.
            string estado = !string.IsNullOrWhiteSpace(ctx.Estado)
                && Admite(doc, OpcionDocumento.Estado) && Bandera(doc.Id, SufEstado, false)
                ? ctx.Estado : null;

            // El armado lo comparte el ticket del motor y el aviso de marca
            // de agua del reporte, para que nunca salgan distintos.
            return PapelTexto.Aviso(reimpresion, estado, ctx.AvisoExtra);
        }

        /// <summary>
        /// Las mismas opciones, en la forma que entiende el motor del papel
        /// —la que arma la venta final cuando no pasa por el reporte. Incluye
        /// el aviso, que el reporte pone como marca de agua.
        /// </summary>
        public static OpcionesPapelTexto ParaTexto(string idDocumento, ContextoImpresion ctx = null)
        {
            try
            {
                DocumentoImpreso doc = DocumentosImpresion.Buscar(idDocumento);
                // An unknown document gets the empty option set rather than null.
                if (doc == null) return OpcionesPapelTexto.Ninguna;

                bool leyenda = Admite(doc, OpcionDocumento.Leyendas);
                return new OpcionesPapelTexto(
                    TextoAviso(doc, ctx ?? new ContextoImpresion()),
                    leyenda ? Texto(doc.Id, SufLeyendaEnc) : null,
                    leyenda ? Texto(doc.Id, SufLeyendaPie) : null,
                    Admite(doc, OpcionDocumento.Compacto) && Bandera(doc.Id, SufCompacto, false),
                    Admite(doc, OpcionDocumento.LineasFinales) ? Numero(doc.Id, SufLineasFinales, 0) : 0,
                    null);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OpcionesDocumento.ParaTexto] " + idDocumento + ": " + ex.Message);
                // Any failure while resolving gives the empty option set, so the plain-text print
                // goes on without options.
                return OpcionesPapelTexto.Ninguna;
            }
        }

        /// <summary>
        /// Si el reporte está dimensionado para PAPEL DE ROLLO. El ancho de la
        /// página se lee en pulgadas, cualquiera que sea la unidad con la que
        /// se definió el reporte. Hasta 3.35 in (~85 mm) es rollo.
        /// </summary>
        internal static bool EsRollo(XtraReport report)
        {
            float anchoPulg;
            switch (report.ReportUnit)
            {
                // Every unit not listed here, hundredths of an inch included, is divided by 100.
                case ReportUnit.TenthsOfAMillimeter: anchoPulg = report.PageWidth / 254f; break;
                case ReportUnit.Pixels:              anchoPulg = report.PageWidth / 96f; break;
                default:                             anchoPulg = report.PageWidth / 100f; break;
            }
            // The 0.5 in lower bound keeps a zero or unset width from counting as roll. For
            // example, 800 in tenths of a millimetre is 800 / 254 ≈ 3.15 in, which is roll; 850 in
            // hundredths of an inch is 8.5 in, which is not.
            return anchoPulg > 0.5f && anchoPulg <= 3.35f;
        }

        /// <summary>Aviso como etiqueta y, fuera de rollo, también como marca
        /// de agua del papel.</summary>
        private static void AplicarAviso(XtraReport report, DocumentoImpreso doc, ContextoImpresion ctx)
        {
            string aviso = TextoAviso(doc, ctx);
            if (aviso == null) return;

            const string nombre = "lblAvisoDocumento";
            // A label already on the report with this name, in any letter case, is left alone and
            // not duplicated.
            if (YaExiste(report, nombre)) return;

            var lbl = new XRLabel
            {
                Name = nombre,
                Text = aviso,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.Black,
                Borders = BorderSide.Top | BorderSide.Bottom,
                Multiline = true,
                CanGrow = true,
                TextAlignment = TextAlignment.MiddleCenter,
            };

            // Al pie si el contexto lo pide; si no, arriba del documento.
            if (ctx.AvisoAlPie)
            {
                InsertarAlFinal(report, lbl, AltoAviso);
            }
            else
            {
                OpcionesTicket.InsertarArriba(report, lbl, AltoAviso);
            }

            // Rollo: nada de marca de agua. Se queda la etiqueta.
            try
            {
                // This reads the RollPaper value set in Aplicar from EsRollo, so the aviso must be
                // applied after that step or a roll report would get a watermark.
                if (!report.RollPaper)
                {
                    report.Watermark.Text = aviso;
                    report.Watermark.TextTransparency = 200;
                    // Detrás del contenido: el aviso no debe tapar el folio.
                    report.Watermark.ShowBehind = true;
                }
            }
            catch (Exception erw) { AppLogger.Debug("[OpcionesDocumento] marca de agua: " + erw.Message); }
        }

        /// <summary>Leyendas opcionales: encabezado y pie (no aplican a etiquetas).</summary>
        private static void AplicarLeyendas(XtraReport report, DocumentoImpreso doc)
        {
            if (!Admite(doc, OpcionDocumento.Leyendas)) return;

            string enc = Texto(doc.Id, SufLeyendaEnc);
            if (enc.Length > 0 && !YaExiste(report, NombreEncPost))
                OpcionesTicket.InsertarArriba(report, CrearParrafo(NombreEncPost, enc), AltoParrafo(enc));

            string pie = Texto(doc.Id, SufLeyendaPie);
            if (pie.Length > 0 && !YaExiste(report, NombrePiePost))
                InsertarAlFinal(report, CrearParrafo(NombrePiePost, pie), AltoParrafo(pie));
        }

        private static XRLabel CrearParrafo(string nombre, string texto)
        {
            return new XRLabel
            {
                Name = nombre,
                Text = texto,
                Font = new Font("Segoe UI", 7f),
                ForeColor = System.Drawing.Color.Black,
                Borders = BorderSide.None,
                Multiline = true,
                CanGrow = true,
                CanShrink = true,
                TextAlignment = TextAlignment.TopLeft,
            };
        }

        private static float AltoParrafo(string texto)
        {
            // The height is 11 per line with a floor of 12. One line gives 12 and three lines give
            // 33. With "\r\n" endings the lines are still counted by '\n'.
            int lineas = texto.Split('\n').Length;
            return Math.Max(12f, lineas * 11f);
        }

        private const string NombreAviso  = "lblAvisoDocumento";
        private const string NombreEncPost = "lblLeyendaEncabezado";
        private const string NombrePiePost = "lblLeyendaPie";
        internal const string NombreImporteLetra = "lblImporteLetra";
        private const float AltoAviso = 26f;

        // ---------------- LEYENDA DEL IMPORTE EN LETRAS ----------------

        private const string NombreLetra = "lblImporteLetra";

        private const string NombreQr = "qrTrackerDocumento";
        private const string NombreQrAuto = "qrAutofacturaDocumento";

        /// <summary>
        /// Si este documento, hoy, lleva el importe con letra. Mirar
        /// <see cref="DeFabrica"/> donde está la decisión.
        /// </summary>
        public static bool ImporteConLetra(string idDocumento)
        {
            DocumentoImpreso doc = DocumentosImpresion.Buscar(idDocumento);
            // A stored value overrides the factory default, which turns the option on only for
            // TRASPASO_CAJA.
            return doc != null && Admite(doc, OpcionDocumento.ImporteLetra)
                && Bandera(doc.Id, SufImporteLetra, DeFabrica(doc.Id, SufImporteLetra));
        }

        /// <summary>El importe con letra va al final del documento.</summary>
        private static void AplicarImporteLetra(XtraReport report, DocumentoImpreso doc, ContextoImpresion ctx)
        {
            if (!ImporteConLetra(doc.Id)) return;
            // Without an amount, nothing is added, even when the option is on.
            if (!ctx.Importe.HasValue) return;
            if (YaExiste(report, NombreLetra)) return;

            string letra;
            try { letra = NumerosALetras.Convertir(ctx.Importe.Value, ctx.Moneda); }
            catch (Exception ex)
            {
                AppLogger.Debug("[OpcionesDocumento] importe con letra: " + ex.Message);
                return;
            }
            // A conversion that fails or returns blank text adds nothing and does not abort the
            // other steps.
            if (string.IsNullOrWhiteSpace(letra)) return;

            InsertarAlFinal(report, CrearParrafo(NombreLetra, letra), AltoParrafo(letra));
        }

        private static void AplicarQr(XtraReport report, DocumentoImpreso doc, ContextoImpresion ctx)
        {
            if (!Admite(doc, OpcionDocumento.QrTracker)) return;
            if (!Bandera(doc.Id, SufQrTracker, false)) return;
            InsertarQr(report, NombreQr, ctx.TextoQr, null);
        }

        private static void AplicarQrAutofactura(XtraReport report, DocumentoImpreso doc, ContextoImpresion ctx)
        {
            // El código para facturar escaneando el ticket, con su leyenda.
            if (!Admite(doc, OpcionDocumento.QrAutofactura)) return;
            // Unlike the tracker QR, the autofactura QR is on when nothing is stored.
            if (!Bandera(doc.Id, SufQrAutofactura, true)) return;
            InsertarQr(report, NombreQrAuto, ctx.TextoQrAutofactura, LeyendaAutofacturaDefault);
        }

        private static void InsertarQr(XtraReport report, string nombre, string texto, string leyenda)
        {
            // Without text, no code and no legend are inserted.
            if (string.IsNullOrWhiteSpace(texto)) return;
            if (YaExiste(report, nombre)) return;

            // La leyenda, si la hay, va antes del código.
            if (!string.IsNullOrWhiteSpace(leyenda))
            {
                // The legend is inserted first so that the code lands below it.
                InsertarAlFinal(report, CrearParrafo(nombre + "Leyenda", leyenda), AltoParrafo(leyenda));
            }

            var bc = new XRBarCode
            {
                Name = nombre,
                Text = texto,
                AutoModule = true,
                ShowText = false,
                Symbology = new DevExpress.XtraPrinting.BarCode.QRCodeGenerator
                {
                    CompactionMode = DevExpress.XtraPrinting.BarCode.QRCodeCompactionMode.Byte,
                    ErrorCorrectionLevel = DevExpress.XtraPrinting.BarCode.QRCodeErrorCorrectionLevel.H,
                },
            };

            // Cuadrado y centrado en el ancho imprimible.
            InsertarAlFinal(report, bc, 120f);
            // The width is set after InsertarAlFinal because that call stretches the control to
            // the band width; this makes the code square again at the inserted height of 120.
            bc.WidthF = bc.HeightF;
            // For example, a page width of 300 with margins of 10 and 10 and a 120-wide code gives
            // x = (300 − 20 − 120) / 2 = 80. On a page narrower than the code, x is clamped to 0.
            bc.LocationF = new PointF(Math.Max(0,
                (report.PageWidth - report.Margins.Left - report.Margins.Right - bc.WidthF) / 2f), bc.LocationF.Y);
        }

        private static bool YaExiste(XtraReport report, string nombre)
        {
            return OpcionesTicket.Buscar(report,
                c => string.Equals(c.Name, nombre, StringComparison.OrdinalIgnoreCase)).Count > 0;
        }

        /// <summary>
        /// Banda donde va lo que se añade al final del documento. Con
        /// subreportes de detalle es el pie del reporte (se crea si falta);
        /// si no, la última banda con controles fuera de los márgenes.
        /// </summary>
        internal static Band BandaDelFinal(XtraReport report)
        {
            if (report.Bands.OfType<DetailReportBand>().Any())
            {
                ReportFooterBand pie = report.Bands.OfType<ReportFooterBand>().FirstOrDefault();
                if (pie == null)
                {
                    // The footer is created with zero height. InsertarAlFinal grows it to the
                    // height of whatever it adds.
                    pie = new ReportFooterBand { HeightF = 0f };
                    report.Bands.Add(pie);
                }
                return pie;
            }

            // This can return null when no band has controls. In that case InsertarAlFinal
            // silently adds nothing.
            return report.Bands.Cast<Band>()
                .Where(b => !(b is TopMarginBand) && !(b is BottomMarginBand))
                .LastOrDefault(b => b.Controls.Count > 0);
        }

        /// <summary>
        /// Inserta un control NUEVO al final del documento, debajo del último
        /// control de <see cref="BandaDelFinal"/>, con el ancho de la banda.
        /// </summary>
        private static void InsertarAlFinal(XtraReport report, XRControl nuevo, float alto)
        {
            Band banda = BandaDelFinal(report);
            if (banda == null) return;

            // The last control is the one whose bottom edge is lowest, not the one added last.
            XRControl ultimo = banda.Controls.Cast<XRControl>()
                .Where(c => !(c is Band))
                .OrderByDescending(c => c.LocationF.Y + c.HeightF)
                .FirstOrDefault();

            if (ultimo == null)
            {
                banda.Controls.Add(nuevo);
                nuevo.HeightF = alto;
                nuevo.WidthF = OpcionesTicket.AnchoDeBanda(banda, report);
                nuevo.LocationF = new PointF(0, 0);
                // The band only grows; it never shrinks below its current height.
                banda.HeightF = Math.Max(banda.HeightF, alto);
            }
            else
            {
                OpcionesTicket.InsertarDebajo(ultimo, nuevo);
                nuevo.HeightF = alto;
                // El ancho y la posición vienen del ancho de la BANDA donde
                // quedó.
                nuevo.WidthF = OpcionesTicket.AnchoDeBanda(banda, report);
                // The control is moved to the left edge of the band, keeping the vertical position
                // that InsertarDebajo gave it.
                nuevo.LocationF = new PointF(0, nuevo.LocationF.Y);
            }
        }
    }
}
