/*
 * Prints, previews or exports a sales ticket by one of two routes: fixed-width text lines for
 * thermal printers driven without a Windows driver, or a DevExpress XtraReport for all other
 * cases. ImprimirNotaVenta resolves the paper format and the output, tries
 * TryImprimirNotaVentaTexto first, and falls back to ConstruirReporteNotaVenta when the text route
 * answers null. Both routes read the same configuration switches and query the sales database for
 * customer, payments, store, points, warehouse and discount data. Most lookups probe for optional
 * columns first, and on failure they log and return an empty value instead of throwing. The report
 * route fills parameters in an order that matters, because later steps read values that earlier
 * steps set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Impresion
{
    public sealed partial class TicketPrintService
    {
        /// <summary>
        /// Template factory used only on the report route, when the format is not a sheet layout;
        /// it is the only instance state, so one service object can build many tickets.
        /// </summary>
        private readonly PlantillaImpresionService _plantillaService = new PlantillaImpresionService();

        /// <summary>
        /// Configuration keys shared by both routes: the header legend goes into the issuer block,
        /// the footer into the closing lines, and the logo key holds a base64 image read only when
        /// logo printing is on.
        /// </summary>
        private const string KEY_TICKET_HEADER = "TICKET_HEADER";
        private const string KEY_TICKET_FOOTER = "TICKET_FOOTER";
        private const string KEY_TICKET_LOGO = "TICKET_LOGO";

        /// <summary>Formato de la fecha y hora del ticket: «dd/MM/yyyy hh:mm tt» (ej.: 31/08/2026 03:35 PM).</summary>
        public const string FormatoFechaTicket = "dd/MM/yyyy hh:mm tt";

        /// <summary>
        /// Returns true once the ticket has been printed or shown in preview. Returns false when no
        /// output could be resolved, when the text print is cancelled, or when a non-OPOS text
        /// print fails. The text route runs first, and the report is built only when that route
        /// returns null.
        /// </summary>
        public bool ImprimirNotaVenta(
            string folio,
            string fecha,
            string caja,
            string cajero,
            decimal subtotal,
            decimal descuento,
            decimal impuesto,
            decimal total,
            decimal pagado,
            decimal cambio,
            DataTable detalle,
            string formaPago = "",
            string observaciones = "",
            int idVenta = 0,
            string vendedor = "",
            decimal ieps = 0m,
            FormatoImpresion? formato = null,
            bool   esReimpresion = false,
            RegistroImpresion? registroBitacora = null,
            SalidaImpresion? salida = null)
        {
            // Formato por defecto del ticket de venta.
            FormatoImpresion defecto = FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA");
            FormatoImpresion fmt = formato ?? defecto;

            // Observations are replaced here by what ObservacionesDelTicket returns for this sale,
            // before either route runs, so the text ticket and the report print the same text.
            observaciones = Lavanderia.PapelLavanderiaService
                                       .ObservacionesDelTicket(observaciones, idVenta);

            // Sin salida resuelta por el llamador, se resuelve aquí.
            if (salida == null)
            {
                // Resolver gets both the default format and the caller's own, which may be null.
                // The last argument is true only when the chosen format is thermal and the printer
                // is an OPOS device.
                salida = SalidaImpresionUi.Resolver(null, "TICKET_VENTA", defecto, formato,
                    SalidaImpresionUi.PreviaDeCaja("TICKET_VENTA"),
                    fmt.EsTermico && SalidaImpresionUi.ImpresoraEsOpos());
            }
            // A null output means nothing was chosen. The method stops here without printing and
            // without creating a log record.
            if (salida == null) return false;
            fmt = salida.Formato;
            // A log record passed by the caller is used as is. Otherwise a new one is keyed by the
            // TICKET_VENTA document type and the folio, and both routes log through it.
            RegistroImpresion registro = registroBitacora ?? new RegistroImpresion("TICKET_VENTA", folio);

            // Camino de texto del ticket (impresora térmica sin driver).
            bool? saleTexto = TryImprimirNotaVentaTexto(folio, fecha, caja, cajero, subtotal,
                descuento, impuesto, total, pagado, cambio, detalle, formaPago, observaciones,
                vendedor, ieps, idVenta, fmt, salida, esReimpresion, registro);
            // Three-way result: a value is final for the caller, while null means the text route
            // did not apply or an OPOS print failed, so the ticket is rebuilt as a report.
            if (saleTexto.HasValue) return saleTexto.Value;

            // Sin camino de texto: el ticket sale vía reporte.
            XtraReport report = ConstruirReporteNotaVenta(
                folio, fecha, caja, cajero, subtotal, descuento, impuesto, total, pagado, cambio,
                detalle, formaPago, observaciones, idVenta, vendedor, ieps, fmt, esReimpresion);

            ReportPrintTool tool = new ReportPrintTool(report, false);
            // The preview check comes before printing. When it holds, the method returns true
            // whatever the user then does in the preview window, and the copy helper receives
            // false instead of the output.
            if (TicketVenta.DebeMostrarVistaPrevia())
            {
                PrintCopiesHelper.Previa(tool, "TICKET_VENTA", registro, false);
                return true;
            }

            // Printing goes to the resolved output; copies and logging through the record are
            // handled by PrintCopiesHelper.
            PrintCopiesHelper.Imprimir(
                tool, salida, "TICKET_VENTA", registro);
            return true;
        }

        /// <summary>
        /// Sheet layout applies only to a configured, non-thermal format. An unconfigured format
        /// uses the template report even when it is not thermal.
        /// </summary>
        private static bool UsaMaquetaHoja(FormatoImpresion formato) =>
            formato.Configurado && !formato.EsTermico;

        /// <summary>El QR de autofactura va salvo que la opción QR_AUTOFACTURA del documento esté apagada.</summary>
        private static bool QrAutofacturaEncendido() =>
            OpcionesDocumento.Bandera("TICKET_VENTA",
                                      "QR_AUTOFACTURA", true);

        /// <summary>
        /// Returns null when the format is not thermal or the printer mode is Windows, which sends
        /// the caller to the report route. Returns true when printed and logged, false when
        /// cancelled or failed, and null again when an OPOS device fails, so the report can retry.
        /// </summary>
        private bool? TryImprimirNotaVentaTexto(
            string folio,
            string fecha,
            string caja,
            string cajero,
            decimal subtotal,
            decimal descuento,
            decimal impuesto,
            decimal total,
            decimal pagado,
            decimal cambio,
            DataTable detalle,
            string formaPago,
            string observaciones,
            string vendedor,
            decimal ieps,
            int idVenta,
            FormatoImpresion formato,
            SalidaImpresion salida,
            bool esReimpresion,
            RegistroImpresion registro)
        {
            // Non-thermal formats never take the text route; null lets ImprimirNotaVenta continue
            // to the report.
            if (!formato.EsTermico) return null;

            // A fresh ConfigService is passed down so the line builder reads the header and footer
            // keys from it.
            var cfg = new ConfigService();
            // The printer comes from the resolved output when it names one, otherwise from the
            // roll-ticket printer of the document. CaminoTexto returns the mode, the copies for
            // file output and the OPOS summary used in the log.
            var (modo, copiasArchivo, opos) = SalidaGrafica.CaminoTexto(
                salida.Hay ? salida.Impresora : ImpresoraPorDocumento.DelTicketEnRollo());
            // A Windows-driver printer gets the graphic report instead of text lines.
            if (modo == ModoImpresora.Windows) return null;

            // Both are declared outside the try so that the success path and the catch each assign
            // them before the switch reads them.
            string mensaje, opposResumen;
            ResultadoTexto resultado;
            try
            {
                // Lines are built at the column count of the resolved format, so wrapping and
                // centring match the physical roll.
                List<string> lineas = ConstruirLineasTicketTexto(folio, fecha, caja, cajero,
                    subtotal, descuento, impuesto, total, pagado, cambio, detalle, formaPago,
                    observaciones, vendedor, ieps, cfg, formato.Columnas, idVenta);
                // La reimpresión lleva su encabezado y la leyenda correspondiente.
                ContextoImpresion ctx = new ContextoImpresion
                {
                    EsReimpresion = esReimpresion,
                    Estado        = EstadoDeLaVenta(idVenta)
                };
                // Paper options depend on the context: a reprint adds its own heading and legend,
                // and a cancelled sale carries the state text from EstadoDeLaVenta.
                var papel   = OpcionesDocumento.ParaTexto(
                                  "TICKET_VENTA", ctx);
                // The QR text is only looked up when the QR_AUTOFACTURA flag is on; a null URL
                // suppresses both the QR and the URL lines.
                string urlQr = QrAutofacturaEncendido()
                    ? IxriZo.Fiscal.AutofacturaService.UrlParaTicket(idVenta, folio) : null;
                // The URL lines are built only when a URL exists, chopped to the paper width by
                // LineasAutofacturaTexto.
                List<string> lineasQr = urlQr == null ? null
                    : LineasAutofacturaTexto(urlQr, formato.Columnas);
                string folioEnBarras = null;
                // Planear decides whether the folio fits as a barcode at this width; when it does
                // not, its reason is logged if it gave one, and the ticket prints without the
                // code.
                if (OpcionesDocumento.FolioEnBarras("TICKET_VENTA"))
                {
                    var plan = IxriZo.Core.Impresion.FolioCodigoBarras.Planear(folio, formato.Columnas);
                    if (plan.Imprime) folioEnBarras = plan.Datos;
                    else if (plan.Motivo.Length > 0)
                        AppLogger.Debug($"[TicketPrintService] sin código de folio: {plan.Motivo}");
                }
                // One call prints the lines, paper options, folio barcode, QR and copies. The
                // preview flag comes from the cash-register setting, and mensaje receives the
                // error text used below.
                resultado = SalidaTexto.Imprimir(null, modo, lineas, papel, formato.Columnas, opos,
                    salida.Copias, SalidaImpresionUi.PreviaDeCaja("TICKET_VENTA"),
                    "Ticket " + folio, out mensaje, folioEnBarras, urlQr, lineasQr, copiasArchivo);
            }
            catch (Exception x)
            {
                // Any exception while building or printing becomes a failure with a readable
                // message, so it takes the same default branch as a failed print.
                AppLogger.Debug($"[TicketPrintService] texto ({modo}): {x.Message}");
                resultado = ResultadoTexto.Fallo;
                mensaje = "No se pudo armar el ticket de texto: " + x.Message;
            }
            // The OPOS summary is kept for the log entry, which uses it only when the mode is
            // OPOS.
            opposResumen = opos;

            switch (resultado)
            {
                case ResultadoTexto.Impreso:
                    // A successful text print is logged with the copies of the output; the OPOS
                    // summary is attached only in OPOS mode.
                    BitacoraImpresionService.Registrar(registro,
                        modo == ModoImpresora.Opos ? opposResumen : null,
                        salida.Copias,
                        false);
                    return true;

                case ResultadoTexto.Cancelado:
                    // A cancellation returns false without logging and without a warning.
                    return false;

                default:
                    // An OPOS failure is only logged and answered with null, so ImprimirNotaVenta
                    // builds the report. Any other mode shows the message to the user and stops
                    // with false.
                    if (modo == ModoImpresora.Opos)
                    {
                        AppLogger.Debug("[TicketPrintService] OPOS: " + mensaje);
                        return null; // la ruta del reporte reintenta con la configuración del documento
                    }
                    SalidaTexto.Avisar(null, "ticket " + folio, mensaje);
                    return false;
            }
        }

        /// <summary>
        /// Renglones del ticket de texto: encabezado del emisor, folio y cliente, partidas,
        /// totales, formas de pago, puntos, observaciones, leyenda de crédito y pie.
        /// </summary>
        internal List<string> ConstruirLineasTicketTexto(
            string folio,
            string fecha,
            string caja,
            string cajero,
            decimal subtotal,
            decimal descuento,
            decimal impuesto,
            decimal total,
            decimal pagado,
            decimal cambio,
            DataTable detalle,
            string formaPago,
            string observaciones,
            string vendedor,
            decimal ieps,
            ConfigService cfg,
            int ancho,
            int idVenta = 0)
        {
            // Lines are appended top to bottom: issuer header, folio and customer, items, totals,
            // payments, points, observations, credit legend, footer and the QR note; each section
            // ends in a dash line only where shown.
            var lineas = new List<string>();
            // When restaurant totals exist for the sale, the detail is replaced by a version
            // carrying per-item discounts, and the totals section prints the restaurant rows
            // instead of subtotal, tax and TOTAL.
            var totRest = IxriZo.Restaurante.TicketRestauranteTotales.Leer(idVenta);
            if (totRest != null)
                detalle = totRest.ConDescuentoPorPartida(detalle);
            // Decimal places come from ART_DECIMALES when it holds 0 to 8, otherwise 2; the same
            // count formats every money amount below.
            int decimales = DecimalesTicket();

            // Trims, cuts text longer than the width, and pads only on the left with half the free
            // space. At width 32, a 7-character text gets 12 leading spaces and no trailing ones.
            string Centrar(string texto)
            {
                texto = (texto ?? string.Empty).Trim();
                if (texto.Length >= ancho) return texto.Substring(0, ancho);
                return new string(' ', (ancho - texto.Length) / 2) + texto;
            }

            // Puts the left text flush left and the right text flush right with at least one space
            // between. When they do not fit, the left text is cut: at width 32 with a 20-character
            // label and a 15-character amount, the label is cut to 16 so the line is 32 wide.
            string DosColumnas(string izq, string der)
            {
                izq ??= string.Empty;
                der ??= string.Empty;
                int espacios = ancho - izq.Length - der.Length;
                if (espacios < 1)
                {
                    izq = izq.Substring(0, Math.Max(0, ancho - der.Length - 1));
                    espacios = 1;
                }
                return izq + new string(' ', espacios) + der;
            }

            // Unlike DosColumnas this never cuts the label: when label, space and amount exceed
            // the width, the label is wrapped and the amount goes on its own right-aligned line.
            IEnumerable<string> ParCompleto(string izq, string der)
            {
                izq ??= string.Empty;
                der ??= string.Empty;
                if (izq.Length + 1 + der.Length <= ancho)
                    return new[] { DosColumnas(izq, der) };
                return new List<string>(TicketTexto.Envolver(izq, ancho)) { der.PadLeft(ancho) };
            }

            // Invariant formatting gives comma thousands and a dot decimal, so 1234.5 with 2
            // decimals prints "$1,234.50". Callers add a leading "-" themselves for discount rows.
            string Money(decimal monto) =>
                "$" + monto.ToString("N" + decimales, CultureInfo.InvariantCulture);

            string Linea() => new string('-', ancho);

            // Encabezado del emisor.
            EmpresaIdentidad emisor = ObtenerEmisorTicket();
            // The business name comes from the company identity; when that is blank or
            // unavailable, the first non-empty of three configuration keys is used.
            string razonSocial = !string.IsNullOrWhiteSpace(emisor?.RazonSocial)
                ? emisor.RazonSocial
                : PrimeroNoVacio(cfg, "GEN_RAZON_SOCIAL", "EMISOR_RAZON_SOCIAL", "RAZON_SOCIAL");
            // The configured header text goes into the issuer as its legend, and each row composed
            // for the width is centred.
            string encabezado = cfg.Get(KEY_TICKET_HEADER);
            foreach (var renglon in EncabezadoTicket.Componer(EmisorParaTicket(emisor, razonSocial, encabezado), ancho))
                lineas.Add(Centrar(renglon.Texto));
            lineas.Add(Linea());

            // Folio, fecha, caja y cliente.
            string folioTexto = "Folio: " + folio;
            // Folio and date share one line only when both plus a space fit. At width 32, a
            // 15-character folio text and a 19-character date need 35, so the folio prints alone
            // and the date goes right-aligned on the next line.
            if (folioTexto.Length + fecha.Length + 1 > ancho)
            {
                lineas.Add(folioTexto);
                lineas.Add(DosColumnas(string.Empty, fecha));
            }
            else
            {
                lineas.Add(DosColumnas(folioTexto, fecha));
            }
            // Register and cashier are printed on one line, without wrapping or cutting.
            lineas.Add("Caja: " + caja + "   Cajero: " + cajero);
            if (!string.IsNullOrWhiteSpace(vendedor))
                lineas.Add("Vendedor: " + vendedor);
            // The warehouse line is off by default; when on, the name is wrapped to the width
            // rather than cut.
            if (LeerCfgBool("POS_TICKET_IMPRIME_ALMACEN", false))
            {
                string almacen = NombreAlmacenDeLaVenta(idVenta);
                if (!string.IsNullOrWhiteSpace(almacen))
                    foreach (string l in TicketTexto.Envolver("Almacen: " + almacen, ancho))
                        lineas.Add(l);
            }
            // The customer block is on by default. A blank name prints the general-public label,
            // and the address is split at its own line breaks without wrapping.
            if (OpcionesDocumento.Bandera("TICKET_VENTA", "CLIENTE", true))
            {
                var (cliente, rfc, domicilio) = ObtenerClienteTicket(idVenta);
                lineas.Add("Cliente: " + (string.IsNullOrWhiteSpace(cliente) ? "PUBLICO EN GENERAL" : cliente));
                if (!string.IsNullOrWhiteSpace(rfc))
                    lineas.Add("RFC: " + rfc);
                if (!string.IsNullOrWhiteSpace(domicilio))
                    foreach (string l in PartirLineas(domicilio))
                        lineas.Add(l);
                // The delivery address is off by default and can only print inside the customer
                // block.
                if (OpcionesDocumento.Bandera("TICKET_VENTA", "ENTREGA", false))
                {
                    string entrega = ObtenerDomicilioEntrega(idVenta);
                    if (!string.IsNullOrWhiteSpace(entrega))
                        foreach (string l in PartirLineas("Entrega: " + entrega))
                            lineas.Add(l);
                }
            }
            lineas.Add(Linea());

            // Partidas.
            IdentificadorRenglon identificador = IdentificadorDelRenglon();
            // Per-item switches: POS_TICKET_OBSERVACION_PARTIDA prints item notes,
            // POS_TICKET_SEPARA_RENGLONES adds separators between items, COMPACTO comes from the
            // document flag, and POS_TICKET_IMPRIMIR_PRECIO_UNITARIO chooses the amount format.
            bool imprimeObsPartida = LeerCfgBool("POS_TICKET_OBSERVACION_PARTIDA", false);
            bool separaRenglones = LeerCfgBool("POS_TICKET_SEPARA_RENGLONES", false);
            bool compacto = OpcionesDocumento.Bandera("TICKET_VENTA", "COMPACTO", false);
            bool precioUnitario = LeerCfgBool("POS_TICKET_IMPRIMIR_PRECIO_UNITARIO", false);
            // The row count and the running index let Separador know which row is last.
            int renglones = detalle.Rows.Count;
            int indice = -1;
            // The copy keeps the caller's table unchanged by the enrichment, and the loop reads
            // the enriched copy.
            DataTable partidas = detalle.Copy();
            UnidadesImpresionHelper.Enriquecer(partidas, "Descripcion", false);
            foreach (DataRow row in partidas.Rows)
            {
                indice++;
                // Each value is read from the first listed column that exists, is not null and
                // parses, so tables from different sources work; a missing quantity, amount or
                // discount reads as 0.
                decimal cantidad = LeerDec(row, "Cantidad", "cant", "det_cantidad");
                string descripcion = LeerStr(row, "Descripcion", "ArticuloNombre", "Nombre", "det_descripcion");
                decimal importe = LeerDec(row, "Total", "Importe", "Subtotal", "det_importe");
                decimal descuentoPartida = LeerDec(row, "Descuento", "descuento", "det_descuento");
                string unidad = LeerStr(row, "Unidad", "unidad", "UdM", "udm", "det_unidad");
                // A row without any description still prints, with a placeholder text.
                if (string.IsNullOrWhiteSpace(descripcion))
                    descripcion = "(artículo)";
                string clave = LeerStr(row, "Clave", "det_clave", "SKU", "ArticuloClave", "Codigo");
                string barras = LeerStr(row, "CodigoBarras", "codigo_barras", "Barras", "det_codigo");
                string observacion = LeerStr(row, "Observacion", "ObservacionLinea", "det_observacion");
                string kit = LeerStr(row, "KitComponentesTexto");
                // Componer joins the description with the identifier chosen by
                // POS_TICKET_IDENTIFICADOR and returns any extra lines, such as the item note or
                // kit parts.
                var partida = RenglonTicket.Componer(descripcion, clave, barras, observacion,
                    identificador, imprimeObsPartida, ancho, kit);
                lineas.AddRange(TicketTexto.Envolver(partida.Descripcion, ancho));
                // The amounts line is indented two spaces; with unit price on it uses the full row
                // layout, otherwise the layout without price.
                lineas.Add("  " + (precioUnitario
                    ? TicketLineaFormato.Renglon(cantidad, importe, descuentoPartida, unidad, decimales)
                    : TicketLineaFormato.RenglonSinPrecio(cantidad, importe, descuentoPartida, unidad, decimales)));
                foreach (string extra in partida.Extras)
                    lineas.Add(extra);
                // An optional ExtraRenglon column adds free text under the item, one ticket line
                // per non-blank line.
                if (row.Table.Columns.Contains("ExtraRenglon"))
                    foreach (string l in PartirLineas(row["ExtraRenglon"]?.ToString() ?? string.Empty))
                        lineas.Add(l);
                // An empty separator means none is printed for this row.
                string separador = RenglonTicket.Separador(separaRenglones, compacto, indice, renglones, ancho);
                if (separador.Length > 0)
                    lineas.Add(separador);
            }
            lineas.Add(Linea());

            // Totales.
            bool verIva = LeerCfgBool("POS_TICKET_DESGLOSA_IVA", true);
            // Savings are computed from the restaurant subtotal and discount when present, else
            // from the arguments. A minimum of decimal.MaxValue from MinimoAhorro keeps the
            // savings line off.
            var pie = totRest?.PieGrafico();
            var ahorro = AhorroTicket.DesdeTotales(
                pie.HasValue ? pie.Value.Item1 : subtotal,
                pie.HasValue ? pie.Value.Item2 : descuento,
                DescuentoDeRegalos(detalle), MinimoAhorro());
            // Volume discounts are summed over the restaurant-adjusted detail and kept within 0
            // and the document discount. Lines of 30 and 40 under a document discount of 50 give
            // 50.
            decimal descuentoVolumen = detalle.Rows.Cast<DataRow>()
                .Sum(r => LeerDec(r, "DescuentoVolumen", "DescVolumenLinea", "descuentovolumen",
                                  "det_descuentovolumen"));
            if (descuentoVolumen < 0m) descuentoVolumen = 0m;
            if (descuentoVolumen > descuento) descuentoVolumen = descuento;
            // The document discount is split into labelled rows, with the payment-method part read
            // from the sale only when there is a sale id and a positive discount.
            var renglonesDescuento = DesgloseDescuentoTicket.Renglones(
                descuento, descuentoVolumen, DescuentoDeFormaPago(idVenta, descuento));
            // Three layouts: restaurant rows with their own sign; the IVA breakdown with subtotal,
            // discounts and taxes; or, with IVA hidden, only the discount rows.
            if (totRest != null)
            {
                foreach (var rt in totRest.RenglonesTicket(verIva))
                    lineas.Add(DosColumnas(rt.Rotulo, (rt.Resta ? "-" : string.Empty) + Money(rt.Importe)));
            }
            else if (verIva)
            {
                lineas.Add(DosColumnas("Subtotal:", Money(subtotal)));
                foreach (var rg in renglonesDescuento)
                    lineas.Add(DosColumnas(rg.Etiqueta, "-" + Money(rg.Importe)));
                // With IEPS above zero, IVA and IEPS print on separate lines; otherwise one
                // combined tax line.
                if (ieps > 0m)
                {
                    lineas.Add(DosColumnas("IVA:", Money(impuesto)));
                    lineas.Add(DosColumnas("IEPS:", Money(ieps)));
                }
                else
                {
                    lineas.Add(DosColumnas("Impuesto:", Money(impuesto)));
                }
            }
            else
            {
                foreach (var rg in renglonesDescuento)
                    lineas.Add(DosColumnas(rg.Etiqueta, "-" + Money(rg.Importe)));
            }
            // TOTAL is printed here only without restaurant totals, whose rows carry their own
            // total.
            if (totRest == null)
                lineas.Add(DosColumnas("TOTAL:", Money(total)));
            // The amount in words is always based on the total argument, even when restaurant rows
            // printed the figures.
            lineas.AddRange(TicketTexto.Envolver("Son: " + NumerosALetras.Convertir(total, "pesos"), ancho));
            // The savings text is preceded by a blank line and appears only when AhorroTicket
            // decided it should print.
            if (ahorro.SeImprime)
            {
                lineas.Add(string.Empty);
                lineas.Add(AhorroTicket.Texto(ahorro));
            }

            // Formas de pago.
            var cobros = DesglosePagosTicket.Armar(ObtenerPagosGuardados(idVenta), pagado, cambio,
                () => NombreFormaEfectivo(null));
            if (cobros.Count > 0)
            {
                // Each payment prints label and amount; authorization text is split at line breaks
                // and each non-blank part printed indented below it.
                lineas.Add(Centrar("- FORMAS DE PAGO -"));
                foreach (var cobro in cobros)
                {
                    lineas.AddRange(ParCompleto(cobro.Etiqueta + ":", Money(cobro.Importe)));
                    if (!string.IsNullOrWhiteSpace(cobro.Autorizacion))
                        foreach (string aut in cobro.Autorizacion.Replace("\r\n", "\n").Split('\n'))
                            if (!string.IsNullOrWhiteSpace(aut))
                                lineas.Add("  " + aut.Trim());
                }
            }
            else
            {
                // Without saved payments, a single backup line uses the given payment form, or the
                // sale's stored form when none was given; FormaDeRespaldo may decline, and then
                // nothing prints.
                var respaldo = CobroImpreso.FormaDeRespaldo(
                    string.IsNullOrWhiteSpace(formaPago) ? FormaDeLaVenta(idVenta).Item1 : formaPago,
                    pagado, total);
                if (respaldo.HasValue)
                    lineas.AddRange(ParCompleto("Pago (" + respaldo.Value.Item1 + "):", Money(respaldo.Value.Item2)));
            }
            // Change prints only when positive.
            if (cambio > 0m)
                lineas.Add(DosColumnas("Cambio:", Money(cambio)));

            // Points lines come pre-formatted, possibly empty.
            foreach (string l in LineasPuntosTicket(idVenta, ancho))
                lineas.Add(l);

            // Observations get their own dash separator; each paragraph is wrapped to the width.
            if (!string.IsNullOrWhiteSpace(observaciones))
            {
                lineas.Add(Linea());
                foreach (string parrafo in PartirLineas(observaciones))
                    foreach (string l in TicketTexto.Envolver(parrafo, ancho))
                        lineas.Add(l);
            }

            // The credit legend uses the unpaid balance: total 500 with 200 paid gives 300, while
            // 0 or less prints nothing.
            foreach (string l in LineasCreditoTicket(total - pagado, ancho))
                lineas.Add(l);

            // The footer includes the printed version; its dash line appears only when the footer
            // has rows.
            var pieTicket = EncabezadoTicket.Pie(cfg.Get(KEY_TICKET_FOOTER), ancho, VersionImpresa.Actual, true);
            if (pieTicket.Count > 0)
            {
                lineas.Add(Linea());
                foreach (var renglon in pieTicket)
                    lineas.Add(Centrar(renglon.Texto));
            }

            // The scan note repeats the flag and URL checks made in TryImprimirNotaVentaTexto, so
            // it appears exactly when a QR URL exists.
            if (QrAutofacturaEncendido() && IxriZo.Fiscal.AutofacturaService.UrlParaTicket(idVenta, folio) != null)
            {
                lineas.Add(Linea());
                foreach (string l in TicketTexto.Envolver("Factura este ticket escaneando el código", ancho))
                    lineas.Add(Centrar(l));
            }
            return lineas;
        }

        /// <summary>La URL de autofactura partida al ancho del papel, más la leyenda de vigencia.</summary>
        private static List<string> LineasAutofacturaTexto(string url, int ancho)
        {
            // The URL is cut into fixed chunks of the paper width: a 70-character URL at width 32
            // gives lines of 32, 32 and 6.
            var lineas = new List<string>();
            for (int i = 0; i < url.Length; i += ancho)
                lineas.Add(url.Substring(i, Math.Min(ancho, url.Length - i)));
            // A fixed validity legend follows the URL lines.
            lineas.Add("(vigencia 72 h - Art. CFF)");
            return lineas;
        }

        /// <summary>
        /// Returns null when building the company identity throws; the line builder reads it with
        /// null-conditional access and falls back to configuration keys.
        /// </summary>
        private static EmpresaIdentidad ObtenerEmisorTicket()
        {
            try
            {
                return new EmpresaIdentidad();
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService.ObtenerEmisorTicket] " + x.Message);
                return null;
            }
        }

        /// <summary>
        /// Emisor impreso en el ticket: datos de la empresa y la leyenda del encabezado.
        /// </summary>
        internal static IxriZo.Core.Impresion.EmisorTicket EmisorParaTicket(
            EmpresaIdentidad emisor, string razonSocial, string leyenda)
        {
            // The explicit business name wins over the identity's own. Every other field becomes
            // empty when the identity is null, and the regime description is looked up from the
            // regime code.
            return new IxriZo.Core.Impresion.EmisorTicket(
                    razonSocial ?? emisor?.RazonSocial ?? string.Empty,
                    emisor?.NombreComercial ?? string.Empty,
                    emisor?.RFC ?? string.Empty,
                    emisor?.RegimenFiscal ?? string.Empty,
                    IxriZo.Fiscal.RegimenFiscalSat.Descripcion(emisor?.RegimenFiscal),
                    emisor?.LugarExpedicion ?? string.Empty,
                    emisor?.DomicilioExpedicion ?? string.Empty,
                    emisor?.Direccion ?? string.Empty,
                    emisor?.Telefono ?? string.Empty,
                    emisor?.Correo ?? string.Empty,
                    leyenda ?? string.Empty);
        }

        /// <summary>
        /// Renglones de puntos de lealtad del ticket, a lo ancho del papel. Si las consultas
        /// fallan, el ticket sale sin la sección.
        /// </summary>
        internal static List<string> LineasPuntosTicket(int idVenta, int ancho)
        {
            // Same centring as in ConstruirLineasTicketTexto but without trimming, so leading
            // spaces in the text count toward the width.
            string Centrar(string texto)
            {
                texto ??= string.Empty;
                if (texto.Length >= ancho) return texto.Substring(0, ancho);
                return new string(' ', (ancho - texto.Length) / 2) + texto;
            }

            // Same two-column layout as DosColumnas: the left text is cut so that one space and
            // the right text fit.
            string DosCol(string izq, string der)
            {
                izq ??= string.Empty;
                der ??= string.Empty;
                int espacios = ancho - izq.Length - der.Length;
                if (espacios < 1)
                {
                    izq = izq.Substring(0, Math.Max(0, ancho - der.Length - 1));
                    espacios = 1;
                }
                return izq + new string(' ', espacios) + der;
            }

            var lineas = new List<string>();
            try
            {
                // The guards sit inside the try, so a failing option lookup also yields an empty
                // section.
                if (idVenta <= 0) return lineas;
                if (!OpcionesTicket.ImprimePuntos()) return lineas;

                // With balances on, previous balance, earned points with "+", redeemed points when
                // positive and current balance all print. Without them, earned and redeemed appear
                // only when positive, followed by the balance.
                bool conSaldos = OpcionesTicket.PuntosConSaldos();
                var resumen = IxriZo.Clientes.PuntosClientesService.ResumenDeVenta(idVenta);
                // Sin puntos y sin canjes: ninguna sección.
                if (!resumen.HayAlgoQueDecir) return lineas;

                lineas.Add(new string('-', ancho));
                lineas.Add(Centrar("PUNTOS DE LEALTAD"));
                if (conSaldos)
                {
                    lineas.Add(DosCol("Saldo anterior:", resumen.SaldoAnterior.ToString("N0")));
                    lineas.Add(DosCol("Ganados en esta compra:", "+" + resumen.Ganados.ToString("N0")));
                    if (resumen.Canjeados > 0m)
                        lineas.Add(DosCol("Canjeados:", "-" + resumen.Canjeados.ToString("N0")));
                    lineas.Add(DosCol("Saldo actual:", resumen.Saldo.ToString("N0")));
                }
                else
                {
                    if (resumen.Ganados > 0m)
                        lineas.Add(DosCol("Ganados en esta compra:", resumen.Ganados.ToString("N0")));
                    if (resumen.Canjeados > 0m)
                        lineas.Add(DosCol("Canjeados:", "-" + resumen.Canjeados.ToString("N0")));
                    lineas.Add(DosCol("Saldo de puntos:", resumen.Saldo.ToString("N0")));
                }

                // The next expiry line appears only when the customer has points with a known
                // upcoming expiry.
                var proximoVence = IxriZo.Clientes.PuntosClientesService
                                          .ProximoVencimiento(resumen.IdCliente);
                if (proximoVence.HasValue && proximoVence.Value.Puntos > 0m)
                    lineas.Add(Centrar($"Vencen {proximoVence.Value.Puntos:N0} pts el " +
                        FormatoFechaDocumento.SoloFecha(proximoVence.Value.Fecha)));
            }
            catch (Exception x)
            {
                // A failure drops any partly built section, so the ticket prints without points
                // rather than with half of them.
                AppLogger.Debug($"[TicketPrintService.LineasPuntos] venta {idVenta}: {x.Message}");
                return new List<string>();
            }
            return lineas;
        }

        /// <summary>
        /// Returns three empty strings for no sale id, no matching row or any error. The inner join
        /// includes v.IdCliente &gt; 1, so sales with customer id 0 or 1 return no row and print
        /// the general-public label.
        /// </summary>
        private static (string cliente, string rfc, string domicilio) ObtenerClienteTicket(int idVenta)
        {
            if (idVenta <= 0) return (string.Empty, string.Empty, string.Empty);
            try
            {
                // Si la tabla no trae RFC / Direccion (esquemas anteriores), se pide una
                // expresión vacía en vez de referenciar la columna y reventar la consulta.
                string exprRfc = ColumnaExiste("dbo.Clientes", "RFC") ? "ISNULL(c.RFC,'')" : "''";
                string exprDir = ColumnaExiste("dbo.Clientes", "Direccion") ? "ISNULL(c.Direccion,'')" : "''";

                // Both column probes above open their own connections before this one.
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    $@"SELECT TOP 1 ISNULL(c.Nombre,'') AS Nombre, {exprRfc} AS Rfc, {exprDir} AS Direccion
                       FROM   dbo.Ventas v
                       INNER JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente AND v.IdCliente > 1
                       WHERE  v.IdVenta = @idVenta
                       ORDER BY v.IdVenta DESC", cnn);
                cmd.Parameters.AddWithValue("@idVenta", idVenta);
                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                {
                    // When the customer row has no address, the first address from the customer
                    // parameters of this sale is used instead.
                    string dir = rd["Direccion"]?.ToString() ?? string.Empty;
                    // Sin dirección en el cliente, se usa el domicilio de sus parámetros.
                    if (string.IsNullOrWhiteSpace(dir))
                        dir = ParametrosCliente.Domicilios(
                                  ParametrosCliente.IdClienteDe(
                                      "Ventas", "IdVenta", idVenta)).Item1;
                    return (rd["Nombre"]?.ToString() ?? string.Empty,
                            rd["Rfc"]?.ToString() ?? string.Empty,
                            dir);
                }
            }
            catch (Exception x) { AppLogger.Debug($"[TicketPrintService.ObtenerClienteTicket] {x.Message}"); }
            return (string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Descuento por forma de pago de la venta (<c>dbo.Ventas.DescuentoFormaPago</c>).
        /// Tolerante a bases sin la columna: devuelve 0.
        /// </summary>
        private static decimal DescuentoDeFormaPago(int idVenta, decimal descuentoDocumento)
        {
            // With no sale or no document discount there is nothing to split, so no query is run.
            if (idVenta <= 0 || descuentoDocumento <= 0m) return 0m;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The column check runs on the server; the statement naming the column sits inside
                // sp_executesql, so it is compiled only when the column exists.
                using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Ventas','DescuentoFormaPago') IS NULL
    SELECT CAST(0 AS DECIMAL(18,2));
ELSE
    EXEC sp_executesql
        N'SELECT ISNULL(DescuentoFormaPago, 0) FROM dbo.Ventas WHERE IdVenta = @id',
        N'@id INT', @id = @id;", cnn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                object v = cmd.ExecuteScalar();
                // A missing row or a null gives 0, which leaves the whole discount in the other
                // rows of the breakdown.
                return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService.DescuentoDeFormaPago] " + x.Message);
                return 0m;
            }
        }

        /// <summary>
        /// Returns empty for no sale id, no IdAlmacen column, a sale without a warehouse (the WHERE
        /// filters it, so the scalar is null) or an error; an unmatched warehouse id yields an
        /// empty name through ISNULL.
        /// </summary>
        private static string NombreAlmacenDeLaVenta(int idVenta)
        {
            if (idVenta <= 0) return string.Empty;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Ventas','IdAlmacen') IS NULL
    SELECT CAST('' AS NVARCHAR(200));
ELSE
    EXEC sp_executesql
        N'SELECT TOP 1 ISNULL(a.Nombre, '''') FROM dbo.Ventas v
             LEFT JOIN dbo.Almacenes a ON a.IdAlmacen = v.IdAlmacen
           WHERE v.IdVenta = @id AND v.IdAlmacen IS NOT NULL',
        N'@id INT', @id = @id;", cnn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService.NombreAlmacenDeLaVenta] " + x.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Leyenda de crédito (pronto pago) que el ticket lleva cuando queda saldo. Regresa una
        /// lista vacía si no aplica o si la configuración no se pudo leer.
        /// </summary>
        private static IReadOnlyList<string> LineasCreditoTicket(decimal saldo, int ancho)
        {
            // The first element is a dash separator whose width defaults to 32 when the width is
            // not positive; AplicarDatosConfigurables drops it with Skip(1). The legend is chosen
            // for the current system time.
            var lineas = new List<string>();
            try
            {
                if (saldo <= 0m) { return lineas; }

                string leyenda = IxriZo.Cobranza.ProntoPagoConfig
                                        .Leyenda(IxriZo.Configuracion.HorarioSistema.Ahora());
                if (string.IsNullOrWhiteSpace(leyenda)) { return lineas; }

                lineas.Add(new string('-', ancho > 0 ? ancho : 32));
                foreach (string l in IxriZo.Core.Impresion.TicketTexto.Envolver(leyenda, ancho))
                    lineas.Add(l);
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService.LineasCredito] " + x.Message);
            }
            return lineas;
        }

        /// <summary>
        /// The delivery address is looked up through the customer id stored on this sale.
        /// </summary>
        private static string ObtenerDomicilioEntrega(int idVenta) =>
            ParametrosCliente.DomicilioEntrega(
                ParametrosCliente.IdClienteDe("Ventas", "IdVenta", idVenta));

        /// <summary>
        /// Keys are tried in the given order; the first non-blank value is returned trimmed, else
        /// an empty string.
        /// </summary>
        private static string PrimeroNoVacio(ConfigService cfg, params string[] claves)
        {
            foreach (string clave in claves)
            {
                string valor = cfg.Get(clave);
                if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Pagos guardados de la venta. Tolerante a bases sin Pagos: lista vacía.
        /// </summary>
        private static List<IxriZo.Core.Impresion.PagoGuardado> ObtenerPagosGuardados(int idVenta)
        {
            // No sale id means no query and an empty list.
            if (idVenta <= 0) return new List<IxriZo.Core.Impresion.PagoGuardado>();

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The connection lives only for this read; CargarDesglosePagos calls
                // LeerPagosGuardados with the report's own connection instead.
                return LeerPagosGuardados(cnn, idVenta);
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] desglose pagos: " + x.Message);
                return new List<IxriZo.Core.Impresion.PagoGuardado>();
            }
        }

        /// <summary>
        /// Lee los pagos con la conexión (y transacción) del llamador. Las columnas Referencia,
        /// Propina y PropinaPorForma son opcionales.
        /// </summary>
        internal static List<IxriZo.Core.Impresion.PagoGuardado> LeerPagosGuardados(
            SqlConnection cnn, int idVenta, SqlTransaction? tx = null)
        {
            // Every command receives the caller's transaction, because ADO.NET refuses commands on
            // a connection with a pending transaction unless that transaction is set on them.
            var lista = new List<IxriZo.Core.Impresion.PagoGuardado>();

            bool hayRef, hayPropina, hayPorForma;
            using (var probe = new SqlCommand(
                       "SELECT COL_LENGTH('dbo.Pagos','Referencia'), COL_LENGTH('dbo.Pagos','Propina'),\r\n" +
                       "                                                COL_LENGTH('dbo.Pagos','PropinaPorForma')", cnn, tx))
            using (var rp = probe.ExecuteReader())
            {
                // COL_LENGTH gives NULL for a missing column, so each flag records presence.
                // PropinaPorForma counts only when Propina exists.
                rp.Read();
                hayRef       = !rp.IsDBNull(0);
                hayPropina   = !rp.IsDBNull(1);
                hayPorForma  = hayPropina && !rp.IsDBNull(2);
            }
            // Missing columns are replaced by typed constants, so the query always returns the
            // same six columns.
            string sqlRef = hayRef ? "LTRIM(RTRIM(p.Referencia))" : "CAST(NULL AS NVARCHAR(200))";
            string sqlPropina  = hayPropina  ? "ISNULL(p.Propina, 0)" : "CAST(0 AS DECIMAL(18, 2))";
            string sqlPorForma = hayPorForma ? "CAST(ISNULL(p.PropinaPorForma, 0) AS INT)" : "CAST(0 AS INT)";
            // Una fila de pago con propina cuenta aunque su Monto sea 0.
            string filtro = hayPropina
                ? "(p.Monto > 0 OR ISNULL(p.Propina, 0) > 0)"
                : "p.Monto > 0";

            // Only rows of type 'Pago' are read, a null type counting as one, in IdPago order so
            // payments print in the order they were captured.
            using var cmd = new SqlCommand(
                $@"
SELECT p.IdFormaPago, fp.Nombre AS Forma, p.Monto AS Monto, {sqlRef} AS Aut,
       {sqlPropina} AS Propina, {sqlPorForma} AS PorForma
FROM   dbo.Pagos p
INNER JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
WHERE  p.IdVenta = @id AND ISNULL(p.Tipo,'Pago') = 'Pago' AND {filtro}
ORDER BY p.IdPago", cnn, tx);
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idVenta;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string nombre = rd["Forma"]?.ToString() ?? string.Empty;
                // Rows whose payment form has no name are skipped.
                if (string.IsNullOrWhiteSpace(nombre)) continue;
                int idFormaPago = Convert.ToInt32(rd["IdFormaPago"]);
                // Each row becomes a PagoGuardado: id, form name, amount, trimmed authorization,
                // cash flag from FormasPagoFlags, tip, and whether the tip is per form (stored
                // value 1).
                lista.Add(new IxriZo.Core.Impresion.PagoGuardado(
                    idFormaPago,
                    nombre,
                    rd["Monto"] == DBNull.Value ? 0 : Convert.ToDecimal(rd["Monto"]),
                    rd["Aut"] is DBNull ? string.Empty : rd["Aut"]?.ToString() ?? string.Empty,
                    IxriZo.Cajas.FormasPagoFlags.EsEfectivo(idFormaPago),
                    rd["Propina"] == DBNull.Value ? 0 : Convert.ToDecimal(rd["Propina"]),
                    Convert.ToInt32(rd["PorForma"]) == 1));
            }
            return lista;
        }

        /// <summary>
        /// Splits only at line breaks, trims each line and drops blank ones; long lines are not
        /// wrapped here.
        /// </summary>
        private static IEnumerable<string> PartirLineas(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) yield break;
            foreach (string linea in texto.Replace("\r\n", "\n").Split('\n'))
                if (!string.IsNullOrWhiteSpace(linea)) yield return linea.Trim();
        }

        /// <summary>
        /// Suma del descuento de los renglones marcados como regalo (EsRegalo) en el detalle
        /// de la venta: lo que el cliente se ahorra por los regalos.
        /// </summary>
        private static decimal DescuentoDeRegalos(DataTable detalle)
        {
            // Uses the first regalo flag column present and non-null. A value that
            // Convert.ToBoolean cannot read sends the whole sum to the catch, giving 0, and a
            // negative sum is also returned as 0.
            try
            {
                decimal total = 0m;
                foreach (DataRow r in detalle.Rows)
                {
                    object esRegalo = null;
                    foreach (string col in new[] { "EsRegalo", "esregalo", "det_EsRegalo" })
                        if (r.Table.Columns.Contains(col) && r[col] != DBNull.Value)
                        { esRegalo = r[col]; break; }
                    if (esRegalo != null && Convert.ToBoolean(esRegalo))
                        total += LeerDec(r, "Descuento", "descuento", "det_Descuento");
                }
                return total < 0m ? 0m : total;
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService.DescuentoDeRegalos] " + x.Message);
                return 0m;
            }
        }

        /// <summary>
        /// Mínimo de ahorro para imprimir la línea de ahorro:
        ///   POS_TICKET_AHORRO          = "1", "TRUE" o "SI" para encenderla.
        ///   POS_TICKET_AHORRO_MINIMO   = monto mínimo en pesos; 0 ó vacío = sin límite.
        /// Con la línea apagada devuelve decimal.MaxValue: ningún ahorro alcanza el mínimo.
        /// </summary>
        private static decimal MinimoAhorro()
        {
            // The line counts as on for "1", "TRUE" or "SI" in any case. A minimum of "50,5"
            // becomes 50.5, while a blank, zero, negative or unreadable minimum becomes 0, meaning
            // any savings qualify.
            const decimal Apagada = decimal.MaxValue;
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                string on = (cfg.Get("POS_TICKET_AHORRO") ?? "").Trim();
                bool encendida = on == "1" || on.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                              || on.Equals("SI", StringComparison.OrdinalIgnoreCase);
                if (!encendida) return Apagada;

                decimal lim = 0m;
                string raw = (cfg.Get("POS_TICKET_AHORRO_MINIMO") ?? "").Trim().Replace(',', '.');
                decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out lim);
                return lim > 0m ? lim : 0m;
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService.MinimoAhorro] " + x.Message);
                return Apagada;
            }
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture; a column holding unreadable text is skipped
        /// and the next name tried, so "2.5" in Cantidad reads as 2.5.
        /// </summary>
        private static decimal LeerDec(DataRow row, params string[] columnas)
        {
            foreach (var c in columnas)
                if (row.Table.Columns.Contains(c) && row[c] != DBNull.Value &&
                    decimal.TryParse(row[c]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                    return v;
            return 0m;
        }

        /// <summary>Lee una columna de texto de la fila; cadena vacía si no viene.</summary>
        private static string LeerStr(DataRow row, params string[] columnas)
        {
            // Blank values are skipped as well as missing ones, so the next column name gets a
            // chance.
            foreach (var c in columnas)
                if (row.Table.Columns.Contains(c) && row[c] != DBNull.Value)
                {
                    string v = row[c].ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            return string.Empty;
        }

        // =============================================================================
        //  EXPORTAR TICKET/NOTA A PDF
        // =============================================================================

        /// <summary>
        /// Exporta la nota de venta a PDF con el formato del ticket.
        /// Devuelve la ruta del archivo generado.
        /// </summary>
        public string ExportarNotaVentaPdf(
            string rutaPdf,
            string folio,
            string fecha,
            string caja,
            string cajero,
            decimal subtotal,
            decimal descuento,
            decimal impuesto,
            decimal total,
            decimal pagado,
            decimal cambio,
            DataTable detalle,
            string formaPago = "",
            string observaciones = "",
            int idVenta = 0,
            string vendedor = "",
            decimal ieps = 0m,
            FormatoImpresion? formato = null)
        {
            // The PDF path builds the report directly: no output is resolved, no text route is
            // tried even for thermal formats, and the ticket is never marked as a reprint.
            FormatoImpresion fmt = formato ?? FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA");

            // Plantilla como XtraReport (con detalle enlazado vía DataMember).
            XtraReport report = ConstruirReporteNotaVenta(
                folio, fecha, caja, cajero, subtotal, descuento, impuesto, total, pagado, cambio,
                detalle, formaPago, observaciones, idVenta, vendedor, ieps, fmt);

            // Crear carpeta si no existe
            Directory.CreateDirectory(Path.GetDirectoryName(rutaPdf) ?? AppDomain.CurrentDomain.BaseDirectory);

            // Exportar a PDF
            report.ExportToPdf(rutaPdf);
            // Returns the same path it was given, after the folder was created when missing.
            return rutaPdf;
        }

        /// <summary>
        /// Construye el reporte del ticket rellenando cabecera, detalle y parámetros. Al detalle
        /// se le agregan las columnas de identificador/observación que el sistema calcula.
        /// </summary>
        internal XtraReport ConstruirReporteNotaVenta(
            string folio,
            string fecha,
            string caja,
            string cajero,
            decimal subtotal,
            decimal descuento,
            decimal impuesto,
            decimal total,
            decimal pagado,
            decimal cambio,
            DataTable detalle,
            string formaPago,
            string observaciones,
            int idVenta,
            string vendedor,
            decimal ieps,
            FormatoImpresion formato,
            bool esReimpresion = false)
        {
            // El desglose de IVA se lee una vez y sirve para los impuestos y su desglose.
            bool verIva = LeerCfgBool("POS_TICKET_DESGLOSA_IVA", defecto: true);

            // Con el restaurante, los totales se toman de su propio cálculo.
            var totRest   = IxriZo.Restaurante.TicketRestauranteTotales.Leer(idVenta);
            // With restaurant totals, subtotal, discount, IVA and IEPS are all replaced by the
            // restaurant figures before any parameter is set.
            if (totRest != null)
            {
                detalle     = totRest.ConDescuentoPorPartida(detalle);
                var pie     = totRest.PieGrafico();
                subtotal    = pie.Item1;
                descuento   = pie.Item2;
                impuesto    = totRest.Iva;
                ieps        = totRest.Ieps;
            }
            // Taxes are combined for the data set and the Impuesto parameter, and split again for
            // the labels.
            decimal impuestosTotal = impuesto + ieps;
            int decTicket = DecimalesTicket();
            string fmt    = "N" + decTicket;
            // Labels and amounts are parallel strings split by line breaks. Outside the
            // restaurant, IVA 16 and IEPS 8 at 2 decimals give "IVA:\r\nIEPS:" and
            // "16.00\r\n8.00". With restaurant IVA only, the result is "IVA incluido:" over the
            // combined amount.
            string impNombres = totRest != null
                ? (impuesto > 0m && ieps > 0m ? "IVA incluido:\r\nIEPS incluido:"
                   : (ieps > 0m ? "IEPS incluido:" : "IVA incluido:"))
                : (ieps > 0m ? "IVA:\r\nIEPS:" : "Impuesto:");
            string impMontos = (totRest != null
                    ? (impuesto > 0m && ieps > 0m
                        ? impuesto.ToString(fmt, CultureInfo.InvariantCulture) + "\r\n" +
                          ieps.ToString(fmt, CultureInfo.InvariantCulture)
                        : (ieps > 0m ? ieps : impuestosTotal)
                            .ToString(fmt, CultureInfo.InvariantCulture))
                    : (ieps > 0m
                        ? impuesto.ToString(fmt, CultureInfo.InvariantCulture) + "\r\n" +
                          ieps.ToString(fmt, CultureInfo.InvariantCulture)
                        : impuestosTotal.ToString(fmt, CultureInfo.InvariantCulture)));
            // Decides between the sheet report class and the configurable template below.
            bool esFormatoHoja = UsaMaquetaHoja(formato);
            // This value is read from the unit-price key and passed to NormalizarDetalle as its
            // precioUnitario argument.
            bool imprimeIdentificador = LeerCfgBool("POS_TICKET_IMPRIMIR_PRECIO_UNITARIO", false);
            IdentificadorRenglon identificador = IdentificadorDelRenglon();
            bool imprimeObsPartida = LeerCfgBool("POS_TICKET_OBSERVACION_PARTIDA", false);
            bool separaRenglones = LeerCfgBool("POS_TICKET_SEPARA_RENGLONES", false);
            // Compact mode here comes from OpcionesTicket, while the text route reads the
            // document's COMPACTO flag.
            bool compacto = OpcionesTicket.Compacto();
            // El separador mide el ancho útil del papel.
            int guionesSeparador = (int)Math.Round(formato.Util * 48.0 / 270.0);
            // The report binds to a normalized copy of the detail, so the caller's table is
            // unchanged.
            DataTable detalleNormalizado = NormalizarDetalle(detalle, esFormatoHoja, imprimeIdentificador, identificador, imprimeObsPartida,
                                                             separaRenglones, compacto, guionesSeparador);
            XtraReport report;
            DataSet ds;
            string cajeroExtra;
            if (esFormatoHoja)
            {
                // The sheet report is told whether any item carries a positive discount.
                bool hayDescuentoPartida = detalleNormalizado.Rows.Cast<DataRow>()
                    .Any(r => LeerDec(r, "Descuento", "descuento", "det_descuento") > 0m);
                report = new NotaVentaHojaReport(formato, hayDescuentoPartida);
            }
            else
            {
                // The non-sheet route uses the template and then applies the page size of the
                // format.
                report = _plantillaService.CrearReporteNotaVenta();
                TicketVenta.AplicarFormatoPagina(report, formato);
            }

            // The data set receives the combined tax and the normalized detail; null payment form
            // or observations become empty strings.
            ds = ReportDataSetFactory.CrearNotaVenta(
                folio, fecha, caja, cajero, subtotal, descuento, impuestosTotal, total, pagado, cambio,
                formaPago ?? string.Empty, observaciones ?? string.Empty, detalleNormalizado);
            // The detail band binds to the Detalle table, and RequestParameters is off so the
            // report does not prompt for parameter values.
            report.DataSource = ds;
            report.DataMember = "Detalle";
            report.RequestParameters = false;

            // Formatos numéricos derivados de los decimales configurados (ART_DECIMALES).
            AgregarParametroSiFalta(report, "FmtMoneda", fmt);
            // Quantities show at least three optional decimals: 2 configured decimals give
            // "#,##0.###" and 4 give "#,##0.####".
            AgregarParametroSiFalta(report, "FmtCantidad",
                "#,##0." + new string('#', Math.Max(3, decTicket)));

            // Valores calculados antes de abrir ReportPrintTool.
            SetParametro(report, "Folio", folio);
            SetParametro(report, "Fecha", fecha);
            SetParametro(report, "Caja", caja);
            // cajeroExtra starts as the cashier and may gain the warehouse name below.
            cajeroExtra = cajero ?? string.Empty;
            // Almacén configurable junto al cajero, apagado por defecto. Solo se agrega si cabe
            // en las columnas del papel; nunca se corta el texto.
            if (LeerCfgBool("POS_TICKET_IMPRIME_ALMACEN", false))
            {
                string almacen = NombreAlmacenDeLaVenta(idVenta);
                if (!string.IsNullOrWhiteSpace(almacen))
                {
                    // The fit test uses a fixed "Caja: 00" prefix. With cashier "ANA" and
                    // warehouse "CENTRAL" the test line is 43 characters, so it is dropped at 42
                    // columns and kept at 48.
                    string extra     = cajeroExtra + "    Almacen: " + almacen;
                    int    anchoRollo = (formato ?? FormatoImpresion.Para(
                                             "FORMATO_IMPRESION_TICKET_VENTA")).Columnas;
                    string segura    = ("Caja: 00    Cajero: " + extra).Length <= anchoRollo
                                           ? extra : cajeroExtra;
                    if (segura != extra)
                        AppLogger.Debug($"[TicketPrintService] el almacen «{almacen}» no cabe en " +
                                        $"{anchoRollo} columnas: no se imprime en vez de recortarse");
                    // Either the extended text or the plain cashier is kept, never a cut version.
                    cajeroExtra = segura;
                }
            }
            SetParametro(report, "Cajero", cajeroExtra);
            SetParametro(report, "Vendedor", vendedor ?? string.Empty);
            // Subtotal is the restaurant figure when restaurant totals were found above.
            SetParametro(report, "Subtotal", subtotal);

            // Descuento por volumen: suma de las partidas, acotada al descuento del documento.
            // Con el restaurante vale 0.
            decimal descuentoVolumen = totRest != null ? 0m : detalleNormalizado.Rows.Cast<DataRow>()
                .Sum(r => LeerDec(r, "DescuentoVolumen", "DescVolumenLinea", "descuentovolumen",
                                  "det_descuentovolumen"));
            // The volume discount is clamped between 0 and the document discount, and is 0 with
            // restaurant totals.
            if (descuentoVolumen < 0m) descuentoVolumen = 0m;
            if (descuentoVolumen > descuento) descuentoVolumen = descuento;
            // AgregarParametroSiFalta creates the parameter when the layout lacks it, because
            // SetParametro alone ignores missing names.
            AgregarParametroSiFalta(report, "DescuentoVolumen", descuentoVolumen, typeof(decimal));
            SetParametro(report, "DescuentoVolumen", descuentoVolumen);

            // Las líneas de descuento salen del mismo desglose que usa el ticket de texto.
            var renglonesDescuento = IxriZo.Core.Impresion.DesgloseDescuentoTicket.Renglones(
                descuento, descuentoVolumen,
                totRest != null ? 0m : DescuentoDeFormaPago(idVenta, descuento));
            // Only the plain and payment-method rows are picked out, by exact label; the volume
            // part is already in its own parameter.
            decimal descuentoFormaPago = 0m, soloDescuento = 0m;
            foreach (var rg in renglonesDescuento)
                if (rg.Etiqueta == "Descuento por forma de pago:") descuentoFormaPago = rg.Importe;
                else if (rg.Etiqueta == "Descuento:") soloDescuento = rg.Importe;
            AgregarParametroSiFalta(report, "DescuentoFormaPago", descuentoFormaPago, typeof(decimal));
            SetParametro(report, "DescuentoFormaPago", descuentoFormaPago);

            // Línea de ahorro: descuento mostrado más los regalos.
            decimal descuentoRegalos = DescuentoDeRegalos(detalleNormalizado);
            // Savings use the possibly restaurant-adjusted subtotal and discount plus the regalo
            // discounts of the normalized detail.
            var ahorro = IxriZo.Core.Impresion.AhorroTicket.DesdeTotales(
                subtotal, descuento, descuentoRegalos, MinimoAhorro());
            AgregarParametroSiFalta(report, "Ahorro", ahorro.Ahorro, typeof(decimal));
            SetParametro(report, "Ahorro", ahorro.Ahorro);
            AgregarParametroSiFalta(report, "AhorroTexto", IxriZo.Core.Impresion.AhorroTicket.Texto(ahorro), typeof(string));
            SetParametro(report, "AhorroTexto", IxriZo.Core.Impresion.AhorroTicket.Texto(ahorro));
            // The Descuento parameter holds only the plain discount, not the whole document
            // discount.
            SetParametro(report, "Descuento", soloDescuento);
            // Percentage of the plain discount over subtotal, rounded to 2 places: 25 over 200
            // gives 12.5, and a zero subtotal gives 0.
            decimal pct = subtotal > 0m
                ? Math.Round(soloDescuento / subtotal * 100m, 2, MidpointRounding.AwayFromZero)
                : 0m;
            AgregarParametroSiFalta(report, "DescuentoPct", pct, typeof(decimal));

            // Con el restaurante y sin desglose de IVA el impuesto va en 0; el desglose se
            // muestra con el IVA encendido, o con el restaurante si hubo descuento.
            SetParametro(report, "Impuesto", totRest != null && !verIva ? 0m : impuestosTotal);
            SetParametro(report, "ImpuestosNombres", impNombres);
            SetParametro(report, "ImpuestosMontos", impMontos);
            // With restaurant totals the breakdown also shows when there was any discount, even
            // with the IVA switch off.
            SetParametro(report, "DesglosaImpuestos", totRest != null ? verIva || descuento > 0m : verIva);
            SetParametro(report, "Total", total);
            SetParametro(report, "TotalLetras", "Son: " + NumerosALetras.Convertir(total, "pesos"));

            SetParametro(report, "Pagado", pagado);
            SetParametro(report, "Cambio", cambio);
            SetParametro(report, "FormaPago", formaPago);
            // Articulos counts detail rows, not the sum of quantities.
            SetParametro(report, "Articulos", detalleNormalizado.Rows.Count);
            SetParametro(report, "Observaciones", observaciones ?? string.Empty);

            // Resumen de respaldo (forma de pago y monto recibido); el desglose de los pagos
            // guardados lo pone CargarDesglosePagos.
            var respaldo = IxriZo.Core.Impresion.CobroImpreso.FormaDeRespaldo(
                formaPago, pagado, total);
            // A backup payment summary is set first; CargarDesglosePagos replaces it when saved
            // payments exist. Amounts carry no "$" yet.
            SetParametro(report, "PagosNombres", respaldo?.Item1 ?? string.Empty);
            SetParametro(report, "PagosMontos", respaldo?.Item2.ToString(fmt, CultureInfo.InvariantCulture) ?? string.Empty);

            // This step reads the Total and Pagado parameters set above, so it must run after
            // them.
            AplicarDatosConfigurables(report, idVenta, folio, esReimpresion);

            // Runs after AplicarDatosConfigurables because the payment breakdown loaded there
            // changes PagosNombres and PagosMontos.
            PublicarMontosConSigno(report);

            // The sheet report places its totals and applies appearance only after every parameter
            // is set.
            if (report is NotaVentaHojaReport hojaReport)
            {
                NotaVentaHojaReport.PonerTotales(hojaReport);
                hojaReport.AplicarApariencia();
            }
            // The folio barcode is added last, sized by the column count of the format.
            if (OpcionesDocumento.FolioEnBarras("TICKET_VENTA"))
                OpcionesTicket.AgregarCodigoFolio(report, folio,
                    (formato ?? FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA")).Columnas);
            return report;
        }

        /// <summary>Publica los montos de impuestos y pagos con su signo de pesos.</summary>
        internal static void PublicarMontosConSigno(XtraReport report)
        {
            // Payments are first wrapped to their label, then the "Signo" copies are made; the
            // original parameters keep the bare amounts. "16.00\r\n-3.50" becomes
            // "$16.00\r\n-$3.50".
            AjustarPagosAlAncho(report);
            foreach (string nombre in new[] { "ImpuestosMontos", "PagosMontos" })
            {
                string montos = report.Parameters[nombre]?.Value as string ?? string.Empty;
                AgregarParametroSiFalta(report, nombre + "Signo", string.Empty);
                SetParametro(report, nombre + "Signo", ConSigno(montos));
            }
        }

        /// <summary>
        /// Parte al ancho de su etiqueta los nombres de pago que no caben (la etiqueta no envuelve) y
        /// deja un renglón vacío en los montos por cada renglón agregado, para que sigan alineados.
        /// </summary>
        private static void AjustarPagosAlAncho(XtraReport report)
        {
            // Finds the label whose Text expression is ?PagosNombres; without such a label, or
            // with no names, nothing changes.
            var etiqueta = report.AllControls<XRLabel>().FirstOrDefault(l =>
                l.ExpressionBindings.Any(b => b.PropertyName == "Text" && b.Expression == "?PagosNombres"));
            string nombres = report.Parameters["PagosNombres"]?.Value as string ?? string.Empty;
            if (etiqueta == null || nombres.Length == 0) return;
            // The column count is derived from the label width and font size, 7 when no font is
            // set.
            int columnas = TicketTexto.Columnas((int)etiqueta.WidthF, etiqueta.Font?.Size ?? 7f);
            if (columnas <= 0) return;

            string[] montos = (report.Parameters["PagosMontos"]?.Value as string ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            string[] renglones = nombres.Replace("\r\n", "\n").Split('\n');
            var nuevosNombres = new List<string>();
            var nuevosMontos = new List<string>();
            // A name too wide for the label is wrapped, and the amount stays on its first line
            // with empty amount lines after it, so the two columns stay aligned line by line.
            for (int i = 0; i < renglones.Length; i++)
            {
                List<string> partes = renglones[i].Length > columnas ? TicketTexto.Envolver(renglones[i], columnas) : new List<string> { renglones[i] };
                // An empty name still occupies one line so the amount index does not shift.
                if (partes.Count == 0) partes.Add(string.Empty);
                nuevosNombres.AddRange(partes);
                // El monto va en el primer renglón del nombre partido.
                nuevosMontos.Add(i < montos.Length ? montos[i] : string.Empty);
                for (int k = 1; k < partes.Count; k++) nuevosMontos.Add(string.Empty);
            }
            SetParametro(report, "PagosNombres", string.Join("\r\n", nuevosNombres));
            SetParametro(report, "PagosMontos", string.Join("\r\n", nuevosMontos));
        }

        /// <summary>
        /// Parte un renglón por palabras según lo que cabe; las palabras que no caben solas se
        /// cortan. Las continuaciones llevan dos espacios más de sangría.
        /// </summary>
        internal static List<string> Partir(string renglon, Func<string, bool> cabe)
        {
            // Returns the line unchanged when it fits or is blank; otherwise fills words greedily,
            // and continuation lines get the original indent plus two spaces. With lines of at
            // most 10 characters, "  pago con tarjeta" becomes "  pago con", "    tarjet", "
            // a".
            var partes = new List<string>();
            if (cabe(renglon) || renglon.Trim().Length == 0)
            {
                partes.Add(renglon);
                return partes;
            }
            string sangria = renglon.StartsWith("  ") ? "  " : string.Empty;
            string actual = sangria;
            foreach (string palabra in renglon.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // After a break, the current text is only spaces, so the next word is appended
                // without an extra space.
                string prueba = actual.Trim().Length == 0 ? actual + palabra : actual + " " + palabra;
                if (cabe(prueba))
                {
                    actual = prueba;
                }
                else
                {
                    // A line with content is closed before the word that did not fit starts a
                    // continuation line.
                    if (actual.Trim().Length > 0)
                    {
                        partes.Add(actual);
                        actual = sangria + "  ";
                    }
                    string resto = palabra;
                    // A word too long on its own is cut at the longest prefix that fits, at least
                    // one character per piece.
                    while (!cabe(actual + resto) && resto.Length > 1)
                    {
                        int corte = resto.Length - 1;
                        while (corte > 1 && !cabe(actual + resto.Substring(0, corte)))
                            corte--;
                        partes.Add(actual + resto.Substring(0, corte));
                        resto = resto.Substring(corte);
                        actual = sangria + "  ";
                    }
                    actual += resto;
                }
            }
            // The last partial line is kept unless it is only indentation.
            if (actual.Trim().Length > 0)
                partes.Add(actual);
            return partes;
        }

        /// <summary>Antepone «$» (o «-$») a cada renglón de montos que no lo trae.</summary>
        internal static string ConSigno(string montos) =>
            string.Join("\r\n", (montos ?? string.Empty).Replace("\r\n", "\n").Split('\n')
                .Select(l => l.Trim().Length == 0 || l.TrimStart().StartsWith("$")
                    ? l
                    : l.TrimStart().StartsWith("-")
                        ? "-$" + l.TrimStart().Substring(1)
                        : "$" + l.TrimStart()));

        /// <summary>
        /// Parameter names match case-insensitively; a missing parameter is silently skipped. The
        /// value is hidden from the prompt and passed through ReportParamGuard.ValorSeguro for the
        /// parameter's type.
        /// </summary>
        private static void SetParametro(XtraReport report, string nombre, object value)
        {
            var p = report.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                          .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (p == null) return;
            p.Visible = false;
            p.Value = ReportParamGuard.ValorSeguro(p, value);
        }

        /// <summary>
        /// ART_DECIMALES "3" gives 3; a blank, non-numeric or out-of-range value such as "10", or a
        /// configuration error, gives 2.
        /// </summary>
        private static int DecimalesTicket()
        {
            try { if (int.TryParse((new IxriZo.Configuracion.ConfigService().Get("ART_DECIMALES") ?? string.Empty).Trim(), out int dec) && dec >= 0 && dec <= 8) return dec; }
            catch { /* sin config: 2 decimales */ }
            return 2;
        }

        /// <summary>
        /// Shortcut for string parameters.
        /// </summary>
        private static void AgregarParametroSiFalta(XtraReport report, string nombre, string valor) =>
            AgregarParametroSiFalta(report, nombre, valor, typeof(string));

        /// <summary>
        /// Creates the parameter with the given type only when absent; an existing one keeps its
        /// type and just gets the new value.
        /// </summary>
        private static void AgregarParametroSiFalta(XtraReport report, string nombre, object valor, Type tipo)
        {
            var p = report.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                          .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (p == null)
            {
                p = new DevExpress.XtraReports.Parameters.Parameter { Name = nombre, Type = tipo };
                report.Parameters.Add(p);
            }
            p.Visible = false;
            p.Value = ReportParamGuard.ValorSeguro(p, valor);
        }

        /// <summary>
        /// Copia del detalle con las columnas que el reporte usa: descripción, porcentaje de
        /// descuento, unidades y, según el formato, la descripción de hoja o los extras del renglón.
        /// </summary>
        private static DataTable NormalizarDetalle(DataTable detalle, bool hoja, bool precioUnitario,
            IdentificadorRenglon identificador, bool imprimeObs, bool separaRenglones, bool compacto,
            int guionesSeparador)
        {
            // Works on a copy and first makes sure Descripcion exists and is filled from
            // ArticuloNombre for rows that lack it.
            DataTable tabla = detalle.Copy();
            if (!tabla.Columns.Contains("Descripcion"))
                tabla.Columns.Add("Descripcion", typeof(string));
            foreach (DataRow row in tabla.Rows)
            {
                if (row["Descripcion"] != DBNull.Value && !string.IsNullOrWhiteSpace(row["Descripcion"]?.ToString()))
                    continue;
                if (tabla.Columns.Contains("ArticuloNombre"))
                    row["Descripcion"] = row["ArticuloNombre"]?.ToString() ?? string.Empty;
            }

            // DescuentoPct is computed per row from its amount and discount by
            // TicketLineaFormato.Porcentaje.
            if (!tabla.Columns.Contains("DescuentoPct"))
                tabla.Columns.Add("DescuentoPct", typeof(decimal));
            foreach (DataRow row in tabla.Rows)
            {
                decimal importe = LeerDec(row, "Total", "Importe", "Subtotal", "det_importe");
                decimal descuentoPartida = LeerDec(row, "Descuento", "descuento", "det_descuento");
                row["DescuentoPct"] = TicketLineaFormato.Porcentaje(importe, descuentoPartida);
            }

            // Unit enrichment asks for unit prices only for the non-sheet layout with the
            // unit-price switch on.
            UnidadesImpresionHelper.EnriquecerVentaTicket(tabla, "Descripcion", precioUnitario && !hoja);
            if (hoja && !tabla.Columns.Contains("DescripcionUnidades"))
                tabla.Columns.Add("DescripcionUnidades", typeof(string));

            // Sheet layout: DescripcionHoja joins the description (the unit-enriched one when
            // present), the note and the kit text with line breaks, skipping empty parts; codes
            // are passed as null with the automatic identifier.
            if (hoja)
            {
                if (!tabla.Columns.Contains("DescripcionHoja"))
                    tabla.Columns.Add("DescripcionHoja", typeof(string));
                foreach (DataRow row in tabla.Rows)
                {
                    string observacion = LeerStr(row, "Observacion", "ObservacionLinea", "det_observacion");
                    string kit = LeerStr(row, "KitComponentesTexto");
                    string idObs = RenglonTicket.IdentificadorYObservacionParaReporte(
                        null, null, observacion, IdentificadorRenglon.Automatico, imprimeObs);
                    string kitTexto = RenglonTicket.TextoDeKitParaReporte(kit);
                    string conUnidades = LeerStr(row, "DescripcionUnidades");
                    string descripcion = conUnidades.Length > 0 ? conUnidades : LeerStr(row, "Descripcion");
                    row["DescripcionHoja"] = string.Join(Environment.NewLine,
                        new[] { descripcion, idObs, kitTexto }.Where(s => !string.IsNullOrEmpty(s)));
                }
            }

            // Non-sheet layout: ExtrasRenglonTicket joins identifier and note, kit text and
            // separator, so the template prints them under each item.
            if (!hoja)
            {
                UnidadesImpresionHelper.Enriquecer(tabla, "Descripcion", false);
                if (!tabla.Columns.Contains("ExtrasRenglonTicket"))
                    tabla.Columns.Add("ExtrasRenglonTicket", typeof(string));
                int renglones = tabla.Rows.Count;
                int indice = -1;
                foreach (DataRow row in tabla.Rows)
                {
                    indice++;
                    string clave = LeerStr(row, "Clave", "det_clave", "SKU", "ArticuloClave", "Codigo");
                    string barras = LeerStr(row, "CodigoBarras", "codigo_barras", "Barras", "det_codigo");
                    string observacion = LeerStr(row, "Observacion", "ObservacionLinea", "det_observacion");
                    string kit = LeerStr(row, "KitComponentesTexto");
                    string idObs = RenglonTicket.IdentificadorYObservacionParaReporte(
                        clave, barras, observacion, identificador, imprimeObs);
                    string kitTexto = RenglonTicket.TextoDeKitParaReporte(kit);
                    // The separator uses the dash count derived from the paper width rather than a
                    // column count.
                    string separador = RenglonTicket.Separador(separaRenglones, compacto, indice, renglones, guionesSeparador);
                    row["ExtrasRenglonTicket"] = string.Join(Environment.NewLine,
                        new[] { idObs, kitTexto, separador }.Where(s => !string.IsNullOrEmpty(s)));
                }
            }
            return tabla;
        }

        /// <summary>Identificador impreso en cada renglón (POS_TICKET_IDENTIFICADOR).</summary>
        private static IdentificadorRenglon IdentificadorDelRenglon()
        {
            // POS_TICKET_IDENTIFICADOR is compared trimmed and upper-cased; any other value, a
            // blank or an error gives Automatico.
            try
            {
                string valor = (new ConfigService().Get("POS_TICKET_IDENTIFICADOR") ?? string.Empty)
                    .Trim().ToUpperInvariant();
                switch (valor)
                {
                    case "CLAVE":   return IdentificadorRenglon.Clave;
                    case "CODIGO":  return IdentificadorRenglon.Codigo;
                    case "NINGUNO": return IdentificadorRenglon.Ninguno;
                    default:        return IdentificadorRenglon.Automatico;
                }
            }
            catch
            {
                return IdentificadorRenglon.Automatico;
            }
        }

        /// <summary>
        /// A blank value or an error returns the default; any other value is true only for "1",
        /// "true", "si" or "sí", so "no" or "2" read as false.
        /// </summary>
        private static bool LeerCfgBool(string clave, bool defecto)
        {
            try
            {
                string valor = new ConfigService().Get(clave);
                if (string.IsNullOrWhiteSpace(valor)) return defecto;
                valor = valor.Trim();
                return valor == "1"
                    || valor.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("si", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("sí", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return defecto;
            }
        }

        /// <summary>«CANCELADA» si la venta está cancelada y el documento imprime su estado; si no, null.</summary>
        private static string EstadoDeLaVenta(int idVenta)
        {
            // Three cheap checks come before any query: a sale id, the document supports a state
            // option, and the ESTADO flag is on.
            if (idVenta <= 0) return null;
            if (!DocumentosImpresion.Admite("TICKET_VENTA", OpcionDocumento.Estado)) return null;
            if (!OpcionesDocumento.Bandera("TICKET_VENTA", "ESTADO", false)) return null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using (var probe = new SqlCommand(
                           "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','Cancelada') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    // When the Cancelada column is missing, no state is printed.
                    if (Convert.ToInt32(probe.ExecuteScalar() ?? 0) != 1) return null;
                }
                using var cmd = new SqlCommand("SELECT ISNULL(Cancelada, 0) FROM Ventas WHERE IdVenta = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                object v = cmd.ExecuteScalar();
                // Returns "CANCELADA" only when the stored flag is true; null otherwise.
                return v != null && v != DBNull.Value && Convert.ToBoolean(v) ? "CANCELADA" : null;
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] estado de la venta: " + x.Message);
                return null;
            }
        }

        /// <summary>
        /// Datos de empresa, encabezado, pie, logo, cliente y tienda que el reporte toma de la
        /// configuración y de la base.
        /// </summary>
        private static void AplicarDatosConfigurables(XtraReport report, int idVenta = 0, string folio = "",
            bool esReimpresion = false)
        {
            // Company data and the issuer heading are set even without system configuration; when
            // it could not load, the method stops before header, footer, logo, customer and store
            // data.
            SystemConfigService cfg = CargarConfigSistema();
            EmpresaIdentidad empresa = ObtenerIdentidadEmpresa(cfg);
            ParametrosEmpresa.Aplicar(report, empresa);
            // The heading is decided from the business and trade names only; the other issuer
            // fields are passed empty.
            var (titular, razonDebajo) = EncabezadoTicket.Titular(new EmisorTicket(
                empresa?.RazonSocial ?? string.Empty, empresa?.NombreComercial ?? string.Empty,
                "", "", "", "", "", "", "", "", ""));
            SetParametro(report, "EmisorTitular", titular);
            SetParametro(report, "EmisorRazonSocialDebajo", razonDebajo);
            if (cfg == null) return;

            try
            {
                SetParametro(report, "Encabezado", cfg.Get(KEY_TICKET_HEADER));
                // The issuer block and title are filled only while still empty, so a value set
                // earlier is kept; their width comes from the configured ticket format, not from
                // this report's format.
                if (string.IsNullOrEmpty(report.Parameters["EmisorBloque"]?.Value as string))
                    SetParametro(report, "EmisorBloque", EncabezadoTicket.CuerpoTexto(
                        EmisorParaTicket(empresa, null, cfg.Get(KEY_TICKET_HEADER)),
                        FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA").Columnas));
                if (string.IsNullOrEmpty(report.Parameters["EmisorTitulo"]?.Value as string)
                    && !string.IsNullOrWhiteSpace(empresa?.NombreComercial))
                    SetParametro(report, "EmisorTitulo", EncabezadoTicket.TituloTexto(
                        EmisorParaTicket(empresa, null, cfg.Get(KEY_TICKET_HEADER)),
                        FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA").Columnas));

                // Pie: leyenda de crédito y puntos antes del pie configurado.
                string pie = cfg.Get(KEY_TICKET_FOOTER) ?? string.Empty;
                // The credit legend uses Total minus Pagado as already set on the report, at a
                // fixed width of 40; Skip(1) drops its leading dash line.
                var credito = LineasCreditoTicket(
                    LeerParametroDecimal(report, "Total") - LeerParametroDecimal(report, "Pagado"), 40);
                if (credito.Count > 0)
                {
                    string leyenda = string.Join(Environment.NewLine, credito.Skip(1));
                    if (leyenda.Length > 0)
                        pie = string.IsNullOrWhiteSpace(pie) ? leyenda : leyenda + Environment.NewLine + pie;
                }
                // Points are prepended after the credit legend, so the final order is points,
                // credit legend, configured footer.
                var puntos = LineasPuntosTicket(idVenta, 40);
                if (puntos.Count > 0)
                {
                    string textoPuntos = string.Join(Environment.NewLine, puntos);
                    pie = string.IsNullOrWhiteSpace(pie) ? textoPuntos : textoPuntos + Environment.NewLine + pie;
                }
                SetParametro(report, "PiePagina", pie);

                // The base64 logo goes into the data set and the byte logo into the Logo
                // parameter; on roll paper both are adjusted to the usable width.
                bool conLogo = OpcionesTicket.ImprimeLogo();
                string logoBase64 = conLogo ? cfg.Get(KEY_TICKET_LOGO) ?? string.Empty : string.Empty;
                byte[] logo = conLogo ? LogoEmpresa.ObtenerBytes(cfg) : Array.Empty<byte>();
                if (report.RollPaper && (logo.Length != 0 || logoBase64.Length > 0))
                {
                    AjusteImagen ajuste = LogoEmpresa.AjusteLogo(cfg);
                    float anchoUtil = AnchoUtilCentesimas(report);
                    logo = LogoEmpresa.PrepararBytes(logo, ajuste, anchoUtil);
                    logoBase64 = LogoTratadoBase64(logoBase64, ajuste, anchoUtil);
                }
                // The Logo parameter is left untouched when there are no bytes.
                if (logo.Length != 0)
                    SetParametro(report, "Logo", logo);

                ParametrosCliente.Aplicar(report, ParametrosCliente.IdClienteDe("Ventas", "IdVenta", idVenta));
                // Data set steps run in order: company and store tables, parameters copied from
                // them, then the sale query, which may overwrite customer parameters and the
                // payment breakdown.
                if (report.DataSource is DataSet ds)
                {
                    PoblarEmpresaEnDataSet(ds, empresa, logoBase64);
                    PoblarTiendaEnDataSet(ds);
                    AplicarParametrosDesdeDataSet(report, ds);
                    CargarDatosVentaDesdeDB(report, ds, idVenta);
                }
                // Document options receive the reprint flag, the cancelled state and the QR text
                // for this sale.
                OpcionesDocumento.Aplicar(report, "TICKET_VENTA", new ContextoImpresion
                {
                    EsReimpresion      = esReimpresion,
                    Estado             = EstadoDeLaVenta(idVenta),
                    TextoQrAutofactura = IxriZo.Fiscal.AutofacturaService.UrlParaTicket(idVenta, folio)
                });
            }
            catch (Exception x)
            {
                // An exception skips every remaining step of this block; the report keeps whatever
                // was set before it.
                AppLogger.Debug("[TicketPrintService] " + x.Message);
            }
        }

        /// <summary>Ancho útil del reporte en centésimas de pulgada.</summary>
        private static float AnchoUtilCentesimas(XtraReport report)
        {
            // Converts the page width minus both margins: 700 tenths of a millimetre give about
            // 275.6, and 384 pixels give 400; other units are returned unchanged.
            float util = Math.Max(0f, report.PageWidth - report.Margins.Left - report.Margins.Right);
            switch (report.ReportUnit)
            {
                case ReportUnit.TenthsOfAMillimeter:
                    return util / 2.54f;
                case ReportUnit.Pixels:
                    return util * 100f / 96f;
                default:
                    return util;
            }
        }

        private static string LogoTratadoBase64(string logoBase64, AjusteImagen ajuste, float anchoUtil)
        {
            // Blank input or the Original treatment return the string unchanged, as does text that
            // is not valid base64.
            if (string.IsNullOrWhiteSpace(logoBase64) || ajuste.Tratamiento == TratamientoImagen.Original)
                return logoBase64;
            try
            {
                byte[] original = Convert.FromBase64String(logoBase64);
                byte[] tratado = LogoEmpresa.PrepararBytes(original, ajuste, anchoUtil);
                // When PrepararBytes hands back the same array, the original string is reused
                // instead of re-encoding it.
                return tratado == original ? logoBase64 : Convert.ToBase64String(tratado);
            }
            catch (FormatException)
            {
                return logoBase64;
            }
        }

        private static void AplicarParametrosDesdeDataSet(XtraReport report, DataSet ds)
        {
            // Company, store, date, tax rate and customer parameters are copied from the first row
            // of their tables when present.
            if (ds.Tables.Contains("Empresa") && ds.Tables["Empresa"].Rows.Count > 0)
            {
                DataRow emp = ds.Tables["Empresa"].Rows[0];
                SetParametro(report, "EmpresaNombre", emp["emp_nombre"]?.ToString() ?? string.Empty);
                SetParametro(report, "EmpresaRFC", emp["emp_rfc"]?.ToString() ?? string.Empty);
                SetParametro(report, "EmpresaDireccion", emp["emp_direccion"]?.ToString() ?? string.Empty);
                SetParametro(report, "EmpresaTelefono", emp["emp_telefono"]?.ToString() ?? string.Empty);
                SetParametro(report, "EmpresaCorreo", emp["emp_correo"]?.ToString() ?? string.Empty);
                SetParametro(report, "EmpresaRegimen", emp["emp_regimen"]?.ToString() ?? string.Empty);
                SetParametro(report, "EmpresaCP", emp["emp_lugar_expedicion"]?.ToString() ?? string.Empty);
            }

            if (ds.Tables.Contains("Tienda") && ds.Tables["Tienda"].Rows.Count > 0)
            {
                DataRow tda = ds.Tables["Tienda"].Rows[0];
                SetParametro(report, "NombreTienda", tda["tda_nombre"]?.ToString() ?? string.Empty);
                SetParametro(report, "ClaveTienda", tda["tda_clave"]?.ToString() ?? string.Empty);
            }

            if (ds.Tables.Contains("Header") && ds.Tables["Header"].Rows.Count > 0)
            {
                string texto = ds.Tables["Header"].Rows[0]["doc_fecha"]?.ToString() ?? string.Empty;
                string[] formatos =
                {
                    FormatoFechaTicket, "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss",
                    "dd/MM/yyyy HH:mm", "yyyy-MM-dd HH:mm:ss"
                };
                // The header date is parsed with several formats, first in the document culture
                // and then in the invariant one; when none matches, the short date and time
                // parameters keep their previous values.
                if (DateTime.TryParseExact(texto, formatos, FormatoFechaDocumento.Cultura, DateTimeStyles.None, out DateTime fechaDoc)
                    || DateTime.TryParseExact(texto, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out fechaDoc))
                {
                    SetParametro(report, "FechaCorta", FormatoFechaDocumento.SoloFecha(fechaDoc));
                    SetParametro(report, "Hora", FormatoFechaDocumento.SoloHora(fechaDoc));
                    SetParametro(report, "HoraCorta", FormatoFechaDocumento.SoloHora(fechaDoc));
                }
            }

            if (ds.Tables.Contains("Impuestos") && ds.Tables["Impuestos"].Rows.Count > 0)
            {
                // The stored rate is a fraction: 0.16 becomes "16%".
                object tasa = ds.Tables["Impuestos"].Rows[0]["imp_tasa"];
                if (tasa != DBNull.Value && tasa != null &&
                    decimal.TryParse(tasa.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal t))
                    SetParametro(report, "TasaIVA", (t * 100m).ToString("N0", CultureInfo.InvariantCulture) + "%");
            }

            // Los datos del cliente se limpian (salvo los de entrega) antes de llenarlos.
            foreach (var p in report.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                         .Where(p => p.Name.StartsWith("Cliente", StringComparison.OrdinalIgnoreCase)
                                  && !p.Name.StartsWith("ClienteEntrega", StringComparison.OrdinalIgnoreCase)))
                p.Value = ReportParamGuard.ValorSeguro(p, null);
            // Customer parameters other than delivery ones are reset, and the name defaults to the
            // general-public label before the Cliente table may replace it.
            SetParametro(report, "ClienteNombre", "PUBLICO EN GENERAL");

            if (ds.Tables.Contains("Cliente") && ds.Tables["Cliente"].Rows.Count > 0)
            {
                DataRow cli = ds.Tables["Cliente"].Rows[0];
                SetParametro(report, "ClienteNombre", cli["cli_nombre"]?.ToString() ?? string.Empty);
                SetParametro(report, "ClienteRFC", cli["cli_rfc"]?.ToString() ?? string.Empty);
                SetParametro(report, "ClienteDireccion", cli["cli_direccion"]?.ToString() ?? string.Empty);
                SetParametro(report, "ClienteTelefono", cli["cli_telefono"]?.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// Datos de la venta y de su cliente leídos de la base (por IdVenta o, sin él, por folio),
        /// tolerante a columnas faltantes.
        /// </summary>
        private static void CargarDatosVentaDesdeDB(XtraReport report, DataSet ds, int idVenta)
        {
            try
            {
                // The sale is looked up by id, or by the header folio when there is no id; with
                // neither, nothing is loaded.
                string folio = string.Empty;
                if (ds.Tables.Contains("Header") && ds.Tables["Header"].Rows.Count > 0)
                    folio = ds.Tables["Header"].Rows[0]["doc_folio"]?.ToString() ?? string.Empty;
                if (idVenta <= 0 && string.IsNullOrWhiteSpace(folio)) return;

                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(null, cnn);
                string filtro;
                // Filtering by folio may match several sales; the ORDER BY picks the one with the
                // highest id.
                if (idVenta > 0)
                {
                    filtro = "v.IdVenta = @idVenta";
                    cmd.Parameters.AddWithValue("@idVenta", idVenta);
                }
                else
                {
                    filtro = "v.Folio = @folio";
                    cmd.Parameters.AddWithValue("@folio", folio);
                }

                // Each optional column is probed separately, trying alternative names in order,
                // and missing ones become constants so the select list stays fixed.
                string exprRazon = ColumnaExiste("dbo.Clientes", "RazonSocial") ? "ISNULL(c.RazonSocial, '')" : "''";
                string exprRfc = ColumnaExiste("dbo.Clientes", "RFC") ? "ISNULL(c.RFC, '')" : "''";
                string exprDir = ColumnaExiste("dbo.Clientes", "Direccion") ? "ISNULL(c.Direccion, '')" : "''";
                string exprRegimen = ColumnaExiste("dbo.Clientes", "RegimenFiscalReceptor") ? "ISNULL(c.RegimenFiscalReceptor, '')"
                    : ColumnaExiste("dbo.Clientes", "RegimenFiscal") ? "ISNULL(c.RegimenFiscal, '')" : "''";
                string exprUso = ColumnaExiste("dbo.Clientes", "UsoCFDI") ? "ISNULL(c.UsoCFDI, '')" : "''";
                string exprCp = ColumnaExiste("dbo.Clientes", "CodigoPostalFiscal") ? "ISNULL(c.CodigoPostalFiscal, '')"
                    : ColumnaExiste("dbo.Clientes", "CodigoPostal") ? "ISNULL(c.CodigoPostal, '')" : "''";
                string exprClave = ColumnaExiste("dbo.Clientes", "Codigo") ? "ISNULL(c.Codigo, '')"
                    : ColumnaExiste("dbo.Clientes", "Clave") ? "ISNULL(c.Clave, '')" : "''";
                string exprLimite = ColumnaExiste("dbo.Clientes", "LimiteCredito") ? "ISNULL(c.LimiteCredito, 0)" : "0";
                string exprColonia = ColumnaExiste("dbo.Clientes", "Colonia") ? "ISNULL(c.Colonia, '')" : "''";
                string exprCiudad = ColumnaExiste("dbo.Clientes", "Ciudad") ? "ISNULL(c.Ciudad, '')" : "''";
                string exprEstado = ColumnaExiste("dbo.Clientes", "Estado") ? "ISNULL(c.Estado, '')" : "''";
                string exprPais = ColumnaExiste("dbo.Clientes", "Pais") ? "ISNULL(c.Pais, '')" : "''";
                string exprObs = ColumnaExiste("dbo.Ventas", "Observaciones") ? "ISNULL(v.Observaciones, '')" : "''";
                string exprEstatus = ColumnaExiste("dbo.Ventas", "Estatus") ? "ISNULL(v.Estatus, '')"
                    : ColumnaExiste("dbo.Ventas", "Estado") ? "ISNULL(v.Estado, '')" : "''";
                string exprMoneda = ColumnaExiste("dbo.Ventas", "Moneda") ? "ISNULL(v.Moneda, 'MXN')" : "'MXN'";

                // The left join keeps the sale row for walk-in sales, whose customer columns then
                // read as empty strings.
                cmd.CommandText = $@"
SELECT TOP 1
    CAST(v.IdVenta AS int)        AS VentaId,
    {exprEstatus}                AS VentaEstado,
    {exprMoneda}                AS VentaMoneda,
    {exprObs}                   AS VentaComentarios,
    {exprClave}                AS ClienteClave,
    ISNULL(c.Nombre, '')          AS ClienteNombre,
    {exprRazon}                 AS ClienteRazonSocial,
    {exprRfc}                   AS ClienteRFC,
    ISNULL(c.Email, '')           AS ClienteEmail,
    ISNULL(c.Telefono, '')        AS ClienteTelefono,
    {exprDir}                   AS ClienteDireccion,
    {exprLimite}                AS ClienteLimiteCredito,
    {exprUso}               AS ClienteUsoCFDI,
    {exprRegimen}               AS ClienteRegimenFiscal,
    {exprCp}                    AS ClienteCP,
    {exprColonia}               AS ClienteColonia,
    {exprCiudad}                AS ClienteCiudad,
    {exprEstado}                AS ClienteEstado,
    {exprPais}                  AS ClientePais
FROM   dbo.Ventas v
-- IdCliente <= 1 es la convención de TODO el POS para 'venta SIN cliente' (PÚBLICO EN GENERAL):
-- ver VentasFrm  ->  idCliente = _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : 1.
-- Sin el 'AND v.IdCliente > 1' esta unión traía al cliente que TENGA el id 1 en la BD (que no
-- tiene por qué ser el mostrador) e imprimía SUS datos —nombre, RFC, dirección, teléfono— en el
-- ticket de una venta de mostrador.
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente AND v.IdCliente > 1
WHERE  {filtro}
ORDER BY v.IdVenta DESC";

                int ventaId = 0;
                using (var rd = cmd.ExecuteReader())
                {
                    // No matching sale leaves every parameter as it was.
                    if (!rd.Read()) return;

                    ventaId = rd["VentaId"] == DBNull.Value ? 0 : Convert.ToInt32(rd["VentaId"]);
                    SetParametro(report, "VentaId", ventaId);
                    SetParametro(report, "VentaEstado", rd["VentaEstado"]?.ToString() ?? string.Empty);
                    SetParametro(report, "VentaMoneda", rd["VentaMoneda"]?.ToString() ?? string.Empty);
                    SetParametro(report, "VentaComentarios", rd["VentaComentarios"]?.ToString() ?? string.Empty);
                    SetParametro(report, "ClienteClave", rd["ClienteClave"]?.ToString() ?? string.Empty);
                    SetParametro(report, "ClienteRazonSocial", rd["ClienteRazonSocial"]?.ToString() ?? string.Empty);
                    SetParametro(report, "ClienteEmail", rd["ClienteEmail"]?.ToString() ?? string.Empty);
                    SetParametro(report, "ClienteUsoCFDI", rd["ClienteUsoCFDI"]?.ToString() ?? string.Empty);
                    SetParametro(report, "ClienteRegimenFiscal", rd["ClienteRegimenFiscal"]?.ToString() ?? string.Empty);
                    SetParametro(report, "ClienteCP", rd["ClienteCP"]?.ToString() ?? string.Empty);
                    SetParametro(report, "ClienteLimiteCredito",
                        rd["ClienteLimiteCredito"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ClienteLimiteCredito"]));

                    // Name, RFC, phone and address overwrite the parameters only when non-blank,
                    // so the general-public default survives for walk-in sales.
                    string nombre = rd["ClienteNombre"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(nombre))
                        SetParametro(report, "ClienteNombre", nombre);
                    string rfc = rd["ClienteRFC"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(rfc))
                        SetParametro(report, "ClienteRFC", rfc);
                    string telefono = rd["ClienteTelefono"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(telefono))
                        SetParametro(report, "ClienteTelefono", telefono);
                    string direccion = rd["ClienteDireccion"]?.ToString() ?? string.Empty;
                    // The address fallback uses the idVenta argument, not the id found by the
                    // query.
                    if (string.IsNullOrWhiteSpace(direccion))
                        direccion = ParametrosCliente.Domicilios(
                            ParametrosCliente.IdClienteDe("Ventas", "IdVenta", idVenta)).Item1;
                    if (!string.IsNullOrWhiteSpace(direccion))
                        SetParametro(report, "ClienteDireccion", direccion);

                    // The Cliente table is refilled for layouts bound to the data set instead of
                    // to parameters.
                    ReportDataSetFactory.PoblarTablaCliente(ds, rfc, nombre,
                        rd["ClienteRegimenFiscal"]?.ToString() ?? string.Empty,
                        rd["ClienteUsoCFDI"]?.ToString() ?? string.Empty,
                        direccion, telefono,
                        rd["ClienteEmail"]?.ToString() ?? string.Empty,
                        rd["ClienteClave"]?.ToString() ?? string.Empty,
                        rd["ClienteCP"]?.ToString() ?? string.Empty,
                        rd["ClienteColonia"]?.ToString() ?? string.Empty,
                        rd["ClienteCiudad"]?.ToString() ?? string.Empty,
                        rd["ClienteEstado"]?.ToString() ?? string.Empty,
                        rd["ClientePais"]?.ToString() ?? string.Empty);
                }

                // Both run only with a sale id from the query, so folio lookups get them too; the
                // reader is already closed, so CargarDesglosePagos can reuse the same connection.
                if (ventaId > 0)
                    CargarDesglosePagos(report, cnn, ventaId);
                if (ventaId > 0)
                    EnriquecerDetalleConUnidades(ds, ventaId);
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] " + x.Message);
            }
        }

        /// <summary>
        /// Desglose de los pagos guardados: cada forma en su renglón con su monto y sus
        /// autorizaciones. Sin pagos, el resumen de respaldo con la forma de la venta.
        /// </summary>
        private static void CargarDesglosePagos(XtraReport report, SqlConnection cnn, int ventaId)
        {
            try
            {
                // Builds the payment breakdown from the saved payments read on the open
                // connection, with the Pagado and Cambio parameters set earlier.
                var cobros = DesglosePagosTicket.Armar(LeerPagosGuardados(cnn, ventaId),
                    LeerParametroDecimal(report, "Pagado"), LeerParametroDecimal(report, "Cambio"),
                    () => NombreFormaEfectivo(cnn));
                var nombres = new StringBuilder();
                var montos = new StringBuilder();
                int renglones = 0;
                foreach (var cobro in cobros)
                {
                    // Names and amounts grow in step: each payment adds one line to both, and each
                    // authorization adds an indented name line and an empty amount line.
                    if (renglones > 0)
                    {
                        nombres.Append("\r\n");
                        montos.Append("\r\n");
                    }
                    nombres.Append(cobro.Etiqueta);
                    montos.Append(cobro.Importe.ToString("N" + DecimalesTicket(), CultureInfo.InvariantCulture));
                    renglones++;
                    if (!string.IsNullOrWhiteSpace(cobro.Autorizacion))
                    {
                        foreach (string aut in cobro.Autorizacion.Replace("\r\n", "\n").Split('\n'))
                        {
                            if (string.IsNullOrWhiteSpace(aut)) continue;
                            nombres.Append("\r\n  ").Append(aut.Trim());
                            montos.Append("\r\n");
                            renglones++;
                        }
                    }
                }

                // Saved payments replace the backup summary. With none, the sale's stored form is
                // used only when no backup name was set yet.
                if (renglones > 0)
                {
                    SetParametro(report, "PagosNombres", nombres.ToString());
                    SetParametro(report, "PagosMontos", montos.ToString());
                }
                else if (string.IsNullOrWhiteSpace(report.Parameters["PagosNombres"]?.Value as string))
                {
                    var respaldo = CobroImpreso.FormaDeRespaldo(FormaDeLaVenta(ventaId).Item1,
                        LeerParametroDecimal(report, "Pagado"), LeerParametroDecimal(report, "Total"));
                    SetParametro(report, "PagosNombres", respaldo?.Item1 ?? string.Empty);
                    SetParametro(report, "PagosMontos",
                        respaldo?.Item2.ToString("N" + DecimalesTicket(), CultureInfo.InvariantCulture) ?? string.Empty);
                }
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] desglose pagos: " + x.Message);
            }
        }

        /// <summary>Nombre de la primera forma de pago en efectivo; «Efectivo» si no hay.</summary>
        private static string NombreFormaEfectivo(SqlConnection cnn)
        {
            try
            {
                using SqlConnection propia = cnn == null ? SqlConnectionFactory.OpenNew() : null;
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 Nombre FROM dbo.FormasPago WHERE " +
                    IxriZo.Cajas.FormasPagoFlags.ExprEsEfectivo("") + " ORDER BY IdFormaPago", cnn ?? propia);
                // A non-string or missing result gives the "Efectivo" fallback.
                string nombre = cmd.ExecuteScalar() as string;
                if (!string.IsNullOrWhiteSpace(nombre)) return nombre;
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] forma efectivo: " + x.Message);
            }
            return "Efectivo";
        }

        /// <summary>
        /// Missing, null, DBNull or non-convertible parameter values all read as 0.
        /// </summary>
        private static decimal LeerParametroDecimal(XtraReport report, string nombre)
        {
            try
            {
                var p = report.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                              .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
                if (p?.Value == null || p.Value == DBNull.Value) return 0m;
                return Convert.ToDecimal(p.Value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>Completa la unidad de las partidas del detalle que no la traen, por su clave.</summary>
        private static void EnriquecerDetalleConUnidades(DataSet ds, int ventaId)
        {
            // Only the Detalle table of the data set is touched; keys needing a unit are collected
            // once, case-insensitively.
            try
            {
                if (!ds.Tables.Contains("Detalle")) return;
                DataTable detalle = ds.Tables["Detalle"];
                List<string> claves = detalle.Rows.Cast<DataRow>()
                    .Where(r => string.IsNullOrWhiteSpace(r["det_unidad"]?.ToString())
                             && !string.IsNullOrWhiteSpace(r["det_clave"]?.ToString()))
                    .Select(r => r["det_clave"].ToString())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (!claves.Any()) return;

                // Each key gets its own placeholder, @s0, @s1 and so on, so the IN list stays
                // parameterized.
                string marcadores = string.Join(", ", claves.Select((_, i) => $"@s{i}"));
                // Two schema variants are tried in order; the first that returns any unit stops
                // the loop, and a failing variant is logged and skipped.
                string[] consultas =
                {
                    "SELECT a.Clave AS sku, ISNULL(u.Nombre,'') AS UnidadNombre, ISNULL(u.Abreviatura,'') AS UnidadAbrev\r\n" +
                    "                       FROM Articulos a LEFT JOIN Unidades u ON u.IdUnidad = a.IdUnidad\r\n" +
                    "                       WHERE a.Clave IN (" + marcadores + ")",
                    "SELECT a.clave AS sku, ISNULL(u.nombre,'') AS UnidadNombre, ISNULL(u.abreviatura,'') AS UnidadAbrev\r\n" +
                    "                       FROM articulos a LEFT JOIN unidades u ON u.id = a.unidad_id\r\n" +
                    "                       WHERE a.clave IN (" + marcadores + ")"
                };

                using var cnn = SqlConnectionFactory.OpenNew();
                var unidades = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string sql in consultas)
                {
                    try
                    {
                        using var cmd = new SqlCommand(sql, cnn);
                        for (int i = 0; i < claves.Count; i++)
                            cmd.Parameters.AddWithValue($"@s{i}", claves[i]);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string sku = rd["sku"]?.ToString() ?? string.Empty;
                                string unidad = rd["UnidadNombre"]?.ToString() ?? string.Empty;
                                if (!string.IsNullOrWhiteSpace(sku) && !string.IsNullOrWhiteSpace(unidad))
                                    unidades[sku] = unidad;
                            }
                        }
                        if (unidades.Count > 0) break;
                    }
                    catch (Exception x)
                    {
                        AppLogger.Debug("[TicketPrintService.Unidad] " + x.Message);
                    }
                }

                // Units are assigned by key alone, from the unit name rather than the
                // abbreviation.
                foreach (DataRow row in detalle.Rows)
                {
                    string clave = row["det_clave"]?.ToString() ?? string.Empty;
                    if (unidades.TryGetValue(clave, out string unidad))
                        row["det_unidad"] = unidad;
                }
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] " + x.Message);
            }
        }

        /// <summary>
        /// Returns null on failure; AplicarDatosConfigurables then stops after the issuer heading.
        /// </summary>
        private static SystemConfigService CargarConfigSistema()
        {
            try
            {
                var cfg = new SystemConfigService();
                cfg.Load();
                return cfg;
            }
            catch (Exception x)
            {
                AppLogger.Error("[TicketPrintService] No se pudo cargar la configuración del sistema; el ticket sale sin encabezado, logo ni datos de empresa.", x);
                return null;
            }
        }

        /// <summary>
        /// Returns null on failure; every use in this class guards against a null identity.
        /// </summary>
        private static EmpresaIdentidad ObtenerIdentidadEmpresa(SystemConfigService cfg)
        {
            try
            {
                return new EmpresaIdentidad(new IxriZo.Fiscal.FiscalConfig(), cfg);
            }
            catch (Exception x)
            {
                AppLogger.Error("[TicketPrintService] No se pudo leer la identidad de la empresa; el ticket sale sin razón social, RFC ni domicilio.", x);
                return null;
            }
        }

        private static void PoblarEmpresaEnDataSet(DataSet ds, EmpresaIdentidad empresa, string logoBase64)
        {
            // Without an identity, the Empresa table is left as the data set factory built it.
            if (empresa == null) return;
            try
            {
                ReportDataSetFactory.PoblarTablaEmpresa(ds, empresa.RFC, empresa.RazonSocial, empresa.RegimenFiscal,
                    empresa.LugarExpedicion, empresa.Direccion, empresa.Telefono, empresa.Correo, logoBase64);
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] " + x.Message);
            }
        }

        /// <summary>Datos de la tienda actual, con los dos esquemas de la tabla de tiendas.</summary>
        private static void PoblarTiendaEnDataSet(DataSet ds)
        {
            try
            {
                // Uses the store id from Program; 0 or less skips the lookup.
                int idTienda = Program.IdTienda;
                if (idTienda <= 0) return;

                // Two table layouts are tried; the first query that returns a row fills the Tienda
                // table and ends the method.
                string[] consultas =
                {
                    "SELECT TOP 1 IdTienda AS id, ISNULL(Clave,'') AS clave, ISNULL(Nombre,'') AS nombre FROM Tiendas WHERE IdTienda = @id",
                    "SELECT TOP 1 id, ISNULL(CLAVE,'') AS clave, ISNULL(DESCRIPCION,'') AS nombre FROM tiendas WHERE id = @id"
                };
                using var cnn = SqlConnectionFactory.OpenNew();
                foreach (string sql in consultas)
                {
                    try
                    {
                        using var cmd = new SqlCommand(sql, cnn);
                        cmd.Parameters.AddWithValue("@id", idTienda);
                        using var rd = cmd.ExecuteReader();
                        if (!rd.Read()) continue;
                        int id = Convert.ToInt32(rd["id"]);
                        string clave = rd["clave"]?.ToString() ?? string.Empty;
                        string nombre = rd["nombre"]?.ToString() ?? string.Empty;
                        ReportDataSetFactory.PoblarTablaTienda(ds, id, clave, nombre);
                        return;
                    }
                    catch (Exception x)
                    {
                        AppLogger.Debug("[TicketPrintService.Tienda] " + x.Message);
                    }
                }
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] " + x.Message);
            }
        }

        /// <summary>Forma de pago registrada en la venta y si es crédito a clientes.</summary>
        internal static (string nombre, bool esCredito) FormaDeLaVenta(int idVenta)
        {
            if (idVenta <= 0) return (string.Empty, false);
            try
            {
                // Without an IdFormaPago column there is no stored form, so an empty name and
                // false are returned.
                if (!ColumnaExiste("dbo.Ventas", "IdFormaPago")) return (string.Empty, false);

                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
SELECT TOP 1 v.IdFormaPago, ISNULL(fp.Nombre, '') AS Nombre
FROM dbo.Ventas v
LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = v.IdFormaPago
WHERE v.IdVenta = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return (string.Empty, false);
                // The credit flag needs a positive form id and the credit-to-customers check from
                // FormasPagoFlags.
                int idFormaPago = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
                return ((rd["Nombre"]?.ToString() ?? string.Empty).Trim(),
                        idFormaPago > 0 && IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(idFormaPago));
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] FormaDeLaVenta: " + x.Message);
                return (string.Empty, false);
            }
        }

        /// <summary>
        /// Opens its own connection per call and does not catch errors; each caller in this class
        /// calls it inside its own try.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@tabla", tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>IEPS guardado en la venta; 0 si la base no tiene la columna.</summary>
        public static decimal LeerIepsVenta(int idVenta)
        {
            // No sale id, a missing IEPS column, a missing row or an error all give 0.
            if (idVenta <= 0) return 0m;
            try
            {
                if (!ColumnaExiste("dbo.Ventas", "IEPS")) return 0m;

                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT ISNULL(IEPS, 0) FROM dbo.Ventas WHERE IdVenta = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] LeerIepsVenta: " + x.Message);
                return 0m;
            }
        }

        public static string FechaHoraTicket(DateTime fechaHora) =>
            FormatoFechaDocumento.FechaHora(fechaHora);

        /// <summary>
        /// Caja, cajero, vendedor y observaciones de la venta, con el pagado y el cambio para
        /// la reimpresión calculados desde los pagos guardados.
        /// </summary>
        public static DatosVenta LeerDatosVenta(int idVenta, decimal total)
        {
            // Without a sale, only the given total is returned as paid, with no change.
            if (idVenta <= 0)
                return new DatosVenta(string.Empty, string.Empty, string.Empty, total, 0m, string.Empty);

            string caja = string.Empty;
            string cajero = string.Empty;
            string vendedor = string.Empty;
            string observaciones = string.Empty;
            decimal pagadoGuardado = 0m;
            decimal propinas = 0m;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                bool hayObs = ColumnaExiste("dbo.Ventas", "Observaciones");
                bool hayCaja = ColumnaExiste("dbo.Ventas", "IdCaja");
                bool hayUsuario = ColumnaExiste("dbo.Ventas", "IdUsuario");
                bool hayVendedor = ColumnaExiste("dbo.Ventas", "IdVendedor");
                // The register shows its name when the Cajas table has one, otherwise its id as
                // text, and an empty string when the sale has no register column.
                string exprCaja = hayCaja
                    ? ColumnaExiste("dbo.Cajas", "Nombre")
                        ? "ISNULL(cj.Nombre, CONVERT(NVARCHAR(20), v.IdCaja))"
                        : "CONVERT(NVARCHAR(20), v.IdCaja)"
                    : "''";
                string joinCaja = hayCaja ? "LEFT JOIN dbo.Cajas cj ON cj.IdCaja = v.IdCaja" : string.Empty;
                string exprCajero = hayUsuario ? "ISNULL(u.Nombre, '')" : "''";
                string joinUsuario = hayUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario" : string.Empty;
                string exprVendedor = hayVendedor ? "ISNULL(ve.Nombre, '')" : "''";
                string joinVendedor = hayVendedor ? "LEFT JOIN dbo.Vendedores ve ON ve.IdVendedor = v.IdVendedor" : string.Empty;
                string exprObs = hayObs ? "ISNULL(v.Observaciones, '')" : "''";

                using (var cmd = new SqlCommand($@"
SELECT TOP 1 {exprCaja} AS Caja, {exprCajero} AS Cajero, {exprVendedor} AS Vendedor,
       {exprObs} AS Observaciones
FROM dbo.Ventas v
{joinCaja}
{joinUsuario}
{joinVendedor}
WHERE v.IdVenta = @id", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idVenta);
                    using var rd = cmd.ExecuteReader();
                    if (rd.Read())
                    {
                        caja = rd["Caja"]?.ToString() ?? string.Empty;
                        cajero = rd["Cajero"]?.ToString() ?? string.Empty;
                        vendedor = rd["Vendedor"]?.ToString() ?? string.Empty;
                        observaciones = rd["Observaciones"]?.ToString() ?? string.Empty;
                    }
                }

                // Sums positive amounts and positive tips of Pago rows; without a Propina column
                // tips are 0.
                string exprPropina = ColumnaExiste("dbo.Pagos", "Propina")
                    ? "ISNULL(SUM(CASE WHEN p.Propina > 0 THEN p.Propina ELSE 0 END), 0)"
                    : "CAST(0 AS DECIMAL(18, 2))";
                using (var cmd = new SqlCommand(@"
SELECT ISNULL(SUM(CASE WHEN p.Monto > 0 THEN p.Monto ELSE 0 END), 0), " + exprPropina + @"
FROM dbo.Pagos p
WHERE p.IdVenta = @id
  AND ISNULL(p.Tipo, 'Pago') = 'Pago'", cnn))
                {
                    cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idVenta;
                    using var rd = cmd.ExecuteReader();
                    if (rd.Read())
                    {
                        if (!rd.IsDBNull(0)) pagadoGuardado = Convert.ToDecimal(rd.GetValue(0));
                        if (!rd.IsDBNull(1)) propinas = Convert.ToDecimal(rd.GetValue(1));
                    }
                }
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] LeerDatosVenta: " + x.Message);
            }

            // The sale counts as credit only when nothing was paid and its stored form is credit.
            // CobroImpreso.Reimpresion then derives paid and change from the saved amount, tips
            // and total, and a failed query leaves zeros here.
            bool esCredito = pagadoGuardado <= 0m && FormaDeLaVenta(idVenta).Item2;
            var (pagado, cambio) = CobroImpreso.Reimpresion(pagadoGuardado, propinas, total, esCredito);
            return new DatosVenta(caja, cajero, vendedor, pagado, cambio, observaciones);
        }

        /// <summary>Fecha y hora de la venta con el formato del ticket; vacía si no se puede leer.</summary>
        public static string LeerFechaHoraVenta(int idVenta)
        {
            // Returns empty for no sale id, no row, a null date or any error.
            if (idVenta <= 0) return string.Empty;
            try
            {
                // Without a Hora column a typed null time keeps the select list fixed.
                string exprHora = ColumnaExiste("dbo.Ventas", "Hora") ? "Hora" : "CAST(NULL AS TIME)";
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 Fecha, " + exprHora + " AS Hora FROM dbo.Ventas WHERE IdVenta = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read() || rd.IsDBNull(0)) return string.Empty;

                // A date with no time part is completed from the Hora column when it holds a
                // TimeSpan; otherwise midnight is kept.
                DateTime fecha = rd.GetDateTime(0);
                // Fecha sin hora: se completa con la columna Hora cuando existe.
                if (fecha.TimeOfDay == TimeSpan.Zero && !rd.IsDBNull(1) && rd.GetValue(1) is TimeSpan hora)
                    fecha = fecha.Date + hora;
                return FechaHoraTicket(fecha);
            }
            catch (Exception x)
            {
                AppLogger.Debug("[TicketPrintService] LeerFechaHoraVenta: " + x.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Resultado de LeerDatosVenta: caja, cajero, vendedor, pagado, cambio y observaciones para el ticket.
        /// </summary>
        public readonly struct DatosVenta
        {
            /// <summary>
            /// Null strings become empty, so ticket code can concatenate fields without null
            /// checks.
            /// </summary>
            public DatosVenta(string caja, string cajero, string vendedor, decimal pagado, decimal cambio,
                string observaciones)
            {
                Caja = caja ?? string.Empty;
                Cajero = cajero ?? string.Empty;
                Vendedor = vendedor ?? string.Empty;
                Pagado = pagado;
                Cambio = cambio;
                Observaciones = observaciones ?? string.Empty;
            }

            public string Caja { get; }
            public string Cajero { get; }
            public string Vendedor { get; }
            public string Observaciones { get; }
            public decimal Pagado { get; }
            public decimal Cambio { get; }
        }
    }
}
