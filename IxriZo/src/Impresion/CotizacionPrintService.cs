/*
 * Builds a DevExpress report for one sales document read from SQL Server (a quotation by default,
 * or another origin table such as Pedidos), then previews or prints it, exports it to PDF, or
 * mails it as an attachment. Every public entry point goes through CrearReporte. CrearReporte
 * reads the company identity, the header and the detail, and normalizes the detail rows twice. It
 * then picks one of four layouts (pedido, 80 mm ticket, economic proposal or quotation template)
 * and fills the report parameters. Most schema-dependent reads probe columns with COL_LENGTH
 * first, so a missing column yields an empty or zero value instead of an error. The field
 * _iepsSinGuardar is written inside CrearReporte and read back later in the same call by
 * LeerIepsCotizacion, so two concurrent CrearReporte calls on one instance would share it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Imprime, exporta a PDF y envía por correo documentos de venta leídos de la tabla de
    /// su origen (la cotización por omisión).
    ///
    /// Según el origen y el formato arma el reporte del pedido, el ticket de 80 mm, la
    /// propuesta económica o la plantilla de cotización.
    /// </summary>
    public sealed class CotizacionPrintService
    {
        /// <summary>
        /// Supplies the table name, id column, id alias, candidate detail tables and options
        /// document id. Every SQL statement and every layout branch depends on it, mostly through
        /// an ordinal comparison of Tabla with "Pedidos" or "Cotizaciones".
        /// </summary>
        private readonly OrigenImpresionDocumento _origen;
        /// <summary>
        /// One template service per instance; it creates the pedido, proposal and quotation layouts
        /// that CrearReporte chooses between.
        /// </summary>
        private readonly PlantillaImpresionService _plantillaService = new PlantillaImpresionService();
        // IEPS deducido del pie cuando el documento no lo guarda en su columna.
        private decimal _iepsSinGuardar;
        // Nombre del control que lleva la fila de entrega en cada plantilla donde aplica.
        private const string NombreControlEntrega = "lblDatosEntrega";
        // Rótulo «* * *  P E D I D O  * * *» bajo el encabezado.
        private const string NombreControlLeyenda = "lblLeyendaPedido";
        /// <summary>
        /// Name given to the quotation-ticket caption label. PintarLeyenda returns early when a
        /// label with this name already exists, so painting twice does not stack two captions.
        /// </summary>
        private const string NombreControlLeyendaCotizacion = "lblLeyendaCotizacion";

        /// <summary>
        /// Column that both normalizers add to the detail, holding the tax stored per line. It
        /// stays DBNull when no value can be derived, and ImpuestosEnRenglones treats DBNull as
        /// "unknown" rather than zero.
        /// </summary>
        private const string ColumnaImpuestoGuardado = "ImpuestoGuardado";
        /// <summary>
        /// Column that PartirEnFranjas fills with each row's group title. It is empty on every row
        /// when grouping is off, so the group header band has nothing to show and is hidden.
        /// </summary>
        private const string ColumnaAgrupacion = "Agrupacion";

        /// <summary>
        /// Default note shown under the proposal table when the line amounts exclude taxes;
        /// AplicarPropuesta swaps it for a different note when the amount column includes them.
        /// </summary>
        internal const string NotaPreciosSinImpuestos =
            "Precios más IVA / IEPS según aplique.";

        /// <summary>
        /// The parameterless constructor always prints from the quotation origin.
        /// </summary>
        public CotizacionPrintService()
            : this(OrigenImpresionDocumento.Cotizacion)
        {
        }

        public CotizacionPrintService(OrigenImpresionDocumento origen)
        {
            _origen = origen;
        }

        /// <summary>
        /// Formato configurado para la cotización; sin configuración, carta.
        /// </summary>
        public static FormatoImpresion FormatoDeLaCotizacion()
        {
            // Reads the configured quotation format under this key; when nothing is configured
            // (Configurado is false) letter format is used instead.
            FormatoImpresion formato = FormatoImpresion.Para("FORMATO_IMPRESION_COTIZACION");
            return formato.Configurado ? formato : FormatoImpresion.De(TipoFormatoImpresion.Carta);
        }

        /// <summary>
        /// Formato del documento que se está imprimiendo: el pedido usa el del ticket de venta;
        /// lo demás, el de la cotización.
        /// </summary>
        private FormatoImpresion FormatoDelDocumento()
        {
            // A pedido takes the sale-ticket format as returned, with no letter fallback; any
            // other origin table goes through the quotation lookup and its letter fallback.
            return _origen.Tabla == "Pedidos"
                ? FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA")
                : FormatoDeLaCotizacion();
        }

        /// <summary>
        /// Returns false only when the output selection comes back null (nothing is printed or
        /// previewed); otherwise it returns true for both preview and print. Exceptions raised
        /// while building the report are not caught here and reach the caller.
        /// </summary>
        public bool ImprimirCotizacion(
            int idCotizacion,
            bool mostrarPreview = true,
            string? tipoImpresoraPreferida = null,
            FormatoImpresion? formato = null)
        {
            // Preview is assumed when the caller asks for it or when PrintCopiesHelper reports
            // that this options document previews, so the selector can adapt its choices before
            // anything is built.
            SalidaImpresion? seleccion = SalidaImpresionUi.Resolver(
                owner: null,
                idDocumento: _origen.IdDocumentoOpciones,
                formatoConfigurado: this.FormatoDelDocumento(),
                formatoForzado: formato,
                seraPrevia: mostrarPreview || PrintCopiesHelper.SeraPrevia(_origen.IdDocumentoOpciones),
                tipoPreferido: tipoImpresoraPreferida);
            if (seleccion is null) return false;
            // The format chosen in the selector replaces the caller's argument, so a format passed
            // in only acts as the forced choice offered to Resolver.
            formato = seleccion.Formato;

            CotizacionHeaderData header;
            // The out header is needed afterwards for the folio that labels the print record.
            XtraReport report = CrearReporte(idCotizacion, formato, out header);
            var printTool = new ReportPrintTool(report);

            // The print record is keyed by folio; a blank folio falls back to the numeric id, e.g.
            // folio "" and id 57 give "57".
            var registro = new RegistroImpresion(
                _origen.IdDocumentoOpciones,
                string.IsNullOrWhiteSpace(header.Folio) ? idCotizacion.ToString() : header.Folio);

            // Preview returns right after handing over the tool, so the direct-print call below
            // runs only when no preview was requested.
            if (mostrarPreview)
            {
                PrintCopiesHelper.Previa(printTool, _origen.IdDocumentoOpciones, registro);
                return true;
            }

            PrintCopiesHelper.Imprimir(printTool, seleccion, _origen.IdDocumentoOpciones, registro);
            return true;
        }

        /// <summary>
        /// Always uses the digital-paper format, so a thermal configuration still produces a letter
        /// PDF. Failures propagate to the caller.
        /// </summary>
        public void ExportarCotizacionPdf(int idCotizacion, string rutaPdf)
        {
            CotizacionHeaderData header;
            XtraReport report = CrearReporte(idCotizacion, FormatoPapelDigital(), out header);
            report.ExportToPdf(rutaPdf);
        }

        /// <summary>
        /// Formato para el PAPEL DIGITAL (PDF y correo): un formato térmico viaja en carta,
        /// sin tocar la configuración de impresión.
        /// </summary>
        private FormatoImpresion FormatoPapelDigital()
        {
            // The configured document format decides: a thermal one (EsTermico) is replaced by
            // letter, e.g. a pedido set to 80 mm exports as letter. Any other format is kept.
            FormatoImpresion formato = FormatoDelDocumento();
            return formato.EsTermico ? FormatoImpresion.De(TipoFormatoImpresion.Carta) : formato;
        }

        /// <summary>
        /// Envía la cotización por correo: exporta el PDF a un archivo temporal, toma el correo del
        /// cliente de la cabecera y delega en ConfigCorreoFrm.EnviarCorreoAsync. El nombre del archivo
        /// lleva un timestamp para no chocar con un envío anterior del mismo folio.
        /// </summary>
        public async System.Threading.Tasks.Task<ResultadoEnvioCotizacion> EnviarCotizacionAsync(int idCotizacion)
        {
            // The method reports every outcome through ResultadoEnvioCotizacion instead of
            // throwing. The steps run in order: build the report, check the recipient, name the
            // file, export, send, and delete the temporary file.
            CotizacionHeaderData header;
            XtraReport report;
            string folio;
            try
            {
                // Report building is isolated so that a header or detail failure ends here with a
                // message, before any temporary file exists.
                report = CrearReporte(idCotizacion, FormatoPapelDigital(), out header);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[CotizacionPrintService] No se pudo armar la cotización {idCotizacion} para enviarla.", ex);
                return ResultadoEnvioCotizacion.Falla(
                    "No se pudo preparar el PDF de la cotización, así que no se envió nada.\n\n" +
                    "Revise la bitácora de errores y reintente.");
            }

            // The recipient list is split from the header e-mail. Zero addresses stops the send
            // with a capture hint, even though the report was already built.
            if (Core.Correo.CorreoDestinatarios.Separar(header.ClienteCorreo).Count == 0)
            {
                return ResultadoEnvioCotizacion.Falla(
                    "El cliente no tiene correo capturado.\n\n" +
                    "Captúrelo en su ficha (Clientes → Correo) y vuelva a enviar la cotización.");
            }

            // Invariant culture keeps the numeric fallback folio in plain digits inside the file
            // name and the subject.
            folio = string.IsNullOrWhiteSpace(header.Folio)
                ? idCotizacion.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : header.Folio;

            // The 14-digit yyyyMMddHHmmss stamp makes two sends of the same folio in different
            // seconds write different temp files.
            string stamp = HorarioSistema.Ahora().ToString("yyyyMMddHHmmss");
            string rutaPdf = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"Cotizacion_{folio}_{stamp}.pdf");

            try
            {
                // The export happens inside the try, so the finally block removes the PDF even
                // when the mail step fails or throws.
                report.ExportToPdf(rutaPdf);
                bool ok = await ConfigCorreoFrm.EnviarCorreoAsync(
                    header.ClienteCorreo,
                    "Cotización " + folio,
                    "<p>Estimado cliente:</p><p>Se adjunta la cotización <b>" + folio + "</b>.</p>",
                    "Cotizacion", idCotizacion, folio, rutaPdf);
                // A false result from the mail helper becomes a generic failure pointing to the
                // mail settings; on success the returned address is the raw header e-mail text.
                return ok
                    ? ResultadoEnvioCotizacion.Ok(header.ClienteCorreo)
                    : ResultadoEnvioCotizacion.Falla(
                        "No fue posible enviar el correo.\n\n" +
                        "Revise la configuración de correo y el historial de envíos (Configuración → Correo).");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[CotizacionPrintService] Falló el envío de la cotización {idCotizacion}.", ex);
                // An unexpected exception is logged and its message is included in the text shown
                // to the user.
                return ResultadoEnvioCotizacion.Falla("No fue posible enviar la cotización por correo: " + ex.Message);
            }
            finally
            {
                // Deleting the temporary PDF is best effort; any error here is swallowed so it
                // cannot replace the send result.
                try { if (System.IO.File.Exists(rutaPdf)) System.IO.File.Delete(rutaPdf); }
                catch { /* el PDF temporal no es crítico */ }
            }
        }

        // ── IEPS ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// El IEPS del documento: el guardado en su columna y, si no hay, el deducido del pie.
        /// </summary>
        private decimal LeerIepsCotizacion(int idCotizacion)
        {
            // A stored IEPS above zero wins. Otherwise the value derived from the totals in
            // CrearReporte is used, so this must run after that derivation for the same document.
            // Example: stored 0, derived 12.50 → 12.50.
            decimal guardado = LeerIepsGuardado(idCotizacion);
            return guardado > 0m ? guardado : _iepsSinGuardar;
        }

        /// <summary>
        /// El IEPS que el documento GUARDA en su columna; cero cuando la columna aún no existe.
        /// </summary>
        private decimal LeerIepsGuardado(int idCotizacion)
        {
            // Non-positive ids return zero without opening a connection.
            if (idCotizacion <= 0) return 0m;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                // Checks that the IEPS column exists in the origin table first, so installations
                // without it read zero instead of failing the query.
                using var chk = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo." + _origen.Tabla + "','IEPS') IS NULL THEN 0 ELSE 1 END", cnn);
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return 0m;

                // The id is parameterized; ISNULL turns a stored NULL into zero on the server
                // side.
                using var com = new SqlCommand(
                    $"SELECT ISNULL(IEPS, 0) FROM dbo.{_origen.Tabla} WHERE {_origen.ColumnaId} = @id",
                    cnn);
                com.Parameters.AddWithValue("@id", idCotizacion);
                object? valor = com.ExecuteScalar();
                // No row (null) or DBNull both give zero, which CrearReporte reads as "nothing
                // stored" and may then derive the IEPS from the totals.
                return valor is null || valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);
            }
            catch (Exception ex)
            {
                // Any database error is logged at debug level and treated as zero, which lets the
                // derived IEPS take over.
                AppLogger.Debug("[CotizacionPrintService] LeerIepsCotizacion: " + ex.Message);
                return 0m;
            }
        }

        /// <summary>
        /// Central builder shared by print, PDF, mail and ExportarParaEnvio. The steps run in
        /// order: header and vigencia, derived IEPS, detail, dataset, optional proposal regrouping,
        /// layout choice, then parameters and visual adjustments. The header goes out to the caller
        /// for folio, e-mail and totals.
        /// </summary>
        private XtraReport CrearReporte(int idCotizacion, FormatoImpresion formato, out CotizacionHeaderData header)
        {
            // May be null when the identity cannot be read; the header's company fields then
            // become empty strings.
            EmpresaIdentidad? empresa = LeerIdentidadEmpresa();
            // LeerCabecera throws InvalidOperationException when the id has no row, which aborts
            // the whole build.
            header = LeerCabecera(idCotizacion, empresa);

            // Sólo cotizaciones: la vigencia impresa sale del mismo cálculo que usa la caja, y el
            // prospecto del CRM, que no tiene padrón de cliente, llena el encabezado del cliente.
            if (_origen.Tabla == "Cotizaciones")
            {
                // For quotations the printed vigencia is recomputed from configured days and
                // replaces whatever the header read from its vigencia column. When there is no
                // expiry (zero days or an error), Vigencia becomes empty.
                header.VigenciaVence = VigenciaQueRespetaLaCaja(idCotizacion);
                header.Vigencia = header.VigenciaVence.HasValue
                    ? FormatoFechaVigencia(header.VigenciaVence)
                    : string.Empty;
                // A CRM prospect, when one is returned for this quotation, overwrites the client
                // fields the header read from Clientes.
                AplicarProspectoCrm(header, Crm.CrmService.ProspectoParaImprimir(idCotizacion));
            }

            // Si el total rebasa subtotal - descuento + impuestos y no hay IEPS guardado, el
            // sobrante es IEPS: se suma a los impuestos y se rotula como tal.
            _iepsSinGuardar = 0m;
            // Excess = Total − (Subtotal − Descuento) − Impuestos, rounded to cents. Example: 1080
            // − (1000 − 100) − 144 = 36.
            decimal excedente = Math.Round(header.Total - (header.Subtotal - header.Descuento) - header.Impuestos, 2);
            // Only an excess of at least one cent counts, and only when no IEPS is stored. The
            // excess is added to Impuestos and remembered, e.g. Impuestos 144 + 36 = 180 with
            // _iepsSinGuardar 36. A zero or negative excess changes nothing.
            if (excedente >= 0.01m && LeerIepsGuardado(idCotizacion) == 0m)
            {
                header.Impuestos += excedente;
                _iepsSinGuardar = excedente;
            }

            // LeerDetalle already returns normalized rows; this second pass adds the
            // Clave/Articulo copies and unit enrichment. A detail with no rows still yields a
            // table with the full column set.
            DataTable detalleOrigenCopia = NormalizarDetalle(LeerDetalle(idCotizacion));
            // The observation goes to the ticket extras column for pedidos and thermal formats,
            // and under the description otherwise.
            ColocarObservacionPartida(detalleOrigenCopia, _origen.Tabla == "Pedidos" || formato.EsTermico);

            // The dataset is built from a copy of the header values and the normalized detail. For
            // a proposal, its Detalle table is refilled further down.
            DataSet ds = ReportDataSetFactory.CrearCotizacion(
                idCotizacion,
                header.Folio,
                header.Fecha,
                header.Vigencia,
                header.Vendedor,
                header.ClienteNombre,
                header.ClienteDireccion,
                header.ClienteTelefono,
                header.ClienteCorreo,
                header.EmpresaNombre,
                header.EmpresaDireccion,
                header.EmpresaTelefono,
                header.EmpresaCorreo,
                header.Subtotal,
                header.Descuento,
                header.Impuestos,
                header.Total,
                header.Observaciones,
                detalleOrigenCopia,
                header.ClienteRFC,
                header.ClienteRegimen,
                header.ClienteUsoCFDI,
                header.ClienteClave,
                header.ClienteCodigoPostal,
                header.ClienteColonia,
                header.ClienteCiudad,
                header.ClienteEstado,
                header.ClientePais);

            // A non-pedido printed on a thermal format uses the TicketVenta layout instead of a
            // template.
            bool esCotizacionTicket = _origen.Tabla != "Pedidos" && formato.EsTermico;
            // Proposal means a non-pedido whose format type is PropuestaEconomica.
            bool esPropuesta = EsPropuesta(_origen, formato);
            // Set only by PartirEnFranjas; it stays false outside the proposal, which later hides
            // the group header.
            bool agrupaCatalogo = false;

            // El importe CON impuestos por renglón sólo aplica a la propuesta.
            bool importeConImpuestos = false;

            // La propuesta parte el detalle en franjas y, si se configura, calcula el importe
            // con impuestos por renglón; después el dataset toma el detalle resultante.
            if (esPropuesta)
            {
                // PartirEnFranjas may return a new, reordered table. The dataset still holds the
                // earlier rows, hence the clear-and-import below.
                detalleOrigenCopia = PartirEnFranjas(detalleOrigenCopia, out agrupaCatalogo);
                // The per-line tax column is a configuration option of the proposal only.
                importeConImpuestos = PropuestaConfig.ImporteConImpuestos;

                if (importeConImpuestos)
                {
                    // Distributes header.Impuestos, which already includes any derived IEPS, over
                    // the rows so the per-line amounts add up to the footer.
                    ImpuestosEnRenglones(detalleOrigenCopia, header.Impuestos, header.Folio);
                    // The dataset's own Detalle table gets the same two columns before the rows
                    // are imported into it.
                    PrepararColumnasImpuestos(ds.Tables["Detalle"]!);
                }

                // Clearing and re-importing keeps the dataset table bound while its rows take the
                // grouped order and the new per-line values.
                ds.Tables["Detalle"]!.Clear();
                foreach (DataRow row in detalleOrigenCopia.Rows)
                    ds.Tables["Detalle"]!.ImportRow(row);
            }

            // Prioridad: Pedido → ticket → propuesta → plantilla de cotización.
            XtraReport? report =
                _origen.Tabla == "Pedidos" ? _plantillaService.CrearReportePedido() :
                esCotizacionTicket ? new TicketVenta(formato) :
                esPropuesta ? _plantillaService.CrearReporteCotizacionPropuesta() :
                _plantillaService.CrearReporteCotizacion();
            // The report is bound to the dataset with Detalle as its member, so the detail band
            // repeats once per normalized row.
            report.DataSource = ds;
            report.DataMember = "Detalle";
            // Turning RequestParameters off keeps the viewer from prompting the user for the
            // parameters filled below.
            report.RequestParameters = false;
            // Only the plain quotation template takes its page setup from the chosen format. The
            // pedido, ticket and proposal layouts keep their own page setup.
            if (_origen.Tabla != "Pedidos" && !esCotizacionTicket && !esPropuesta)
                TicketVenta.AplicarFormatoPagina(report, formato);
            ParametrosEmpresa.Aplicar(report, empresa);
            // The client id for the client parameters is resolved from the origin table and id
            // column, not from the header.
            ParametrosCliente.Aplicar(report, ParametrosCliente.IdClienteDe(_origen.Tabla, _origen.ColumnaId, idCotizacion));

            // Datos del ticket de caja (caja, cajero, tienda, fecha/hora).
            AplicarDatosDelTicket(report, idCotizacion, header, _origen.Tabla == "Pedidos" || esCotizacionTicket);

            // Datos de ENTREGA a domicilio y la fecha-hora prometida (sólo pedidos).
            AplicarDatosDeEntrega(report, idCotizacion);

            // Cantidad de renglones del detalle.
            SetParametro(report, "Articulos", detalleOrigenCopia.Rows.Count);

            // Parameters the layout does not declare are ignored by SetParametro, so each layout
            // picks only the names it uses.
            SetParametro(report, "id_cotizacion", idCotizacion);

            // Locals start from the header and are replaced below, except on TicketVenta, which
            // builds its own issuer header.
            string empresaNombre = header.EmpresaNombre;
            string empresaDireccion = header.EmpresaDireccion;
            // TicketVenta arma su propio titular; los demás reportes reciben aquí el titular
            // estructurado y el domicilio antepuesto.
            if (report is not TicketVenta)
            {
                // Only the legal and commercial names are given to the issuer; the remaining
                // issuer fields are empty. Titular returns a title and an address body built from
                // them.
                var (tituloEmisor, cuerpoDomicilio) = Core.Impresion.EncabezadoTicket.Titular(
                    new Core.Impresion.EmisorTicket(
                        header.EmpresaNombre ?? string.Empty, empresa?.NombreComercial ?? string.Empty,
                        "", "", "", "", "", "", "", "", ""));
                // A non-empty title replaces the legal name. A non-empty body is placed above the
                // stored address, e.g. body "A" and address "B" give "A" + newline + "B", or just
                // "A" when the address is blank.
                if (tituloEmisor.Length > 0) empresaNombre = tituloEmisor;
                if (cuerpoDomicilio.Length > 0)
                    empresaDireccion = string.IsNullOrWhiteSpace(header.EmpresaDireccion)
                        ? cuerpoDomicilio : cuerpoDomicilio + System.Environment.NewLine + header.EmpresaDireccion;
            }
            // The possibly restructured name and address are sent; the remaining values come
            // straight from the header.
            SetParametro(report, "EmpresaNombre", empresaNombre);
            SetParametro(report, "EmpresaDireccion", empresaDireccion);
            SetParametro(report, "EmpresaTelefono", header.EmpresaTelefono);
            SetParametro(report, "EmpresaCorreo", header.EmpresaCorreo);
            SetParametro(report, "Folio", header.Folio);
            SetParametro(report, "Fecha", header.Fecha);
            SetParametro(report, "Vigencia", header.Vigencia);
            SetParametro(report, "Vendedor", header.Vendedor);
            SetParametro(report, "ClienteNombre", header.ClienteNombre);
            SetParametro(report, "ClienteDireccion", header.ClienteDireccion);
            SetParametro(report, "ClienteTelefono", header.ClienteTelefono);
            SetParametro(report, "ClienteCorreo", header.ClienteCorreo);
            SetParametro(report, "Subtotal", header.Subtotal);
            SetParametro(report, "Descuento", header.Descuento);
            // El IEPS del documento se trae UNA vez y de ahí sale el desglose IVA/IEPS.
            decimal ieps = LeerIepsCotizacion(idCotizacion);

            // El signo de pesos sólo va al frente en la propuesta.
            string signoMoneda = esPropuesta ? "$" : string.Empty;
            string impuestosDesglose;
            // With IEPS, IVA is shown as total taxes minus IEPS, e.g. Impuestos 180 and IEPS 36 →
            // "IVA: 144.00" and "IEPS: 36.00" on two lines, prefixed with "$" only in a proposal.
            // N2 in invariant culture prints 1,234.50 style numbers.
            if (ieps > 0m)
            {
                impuestosDesglose = "IVA: " + signoMoneda + (header.Impuestos - ieps).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
                                  + "\r\nIEPS: " + signoMoneda + ieps.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // Without IEPS a single "Impuestos:" line carries the whole tax amount.
                impuestosDesglose = "Impuestos: " + signoMoneda + header.Impuestos.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            }
            SetParametro(report, "Impuestos", header.Impuestos);
            SetParametro(report, "ImpuestosDesglose", impuestosDesglose);
            SetParametro(report, "Total", header.Total);
            // Fuera de la propuesta, la leyenda de la condición de pago encabeza las observaciones.
            string condicionPago = LeyendaCondicionPago(idCotizacion);
            // The observations are left as stored when there is no payment-condition text or the
            // document is a proposal, which shows the condition in its own band. Blank
            // observations become just the condition. Otherwise the condition comes first, then a
            // blank line, then the observations.
            string observaciones =
                condicionPago.Length == 0 || esPropuesta ? header.Observaciones :
                string.IsNullOrWhiteSpace(header.Observaciones) ? condicionPago :
                condicionPago + Environment.NewLine + Environment.NewLine + header.Observaciones;
            SetParametro(report, "Observaciones", observaciones);
            // The condition is also published on its own, for layouts that place it separately.
            SetParametro(report, "CondicionPago", condicionPago);
            SetParametro(report, "MensajeAgradecimiento", "Gracias por su preferencia");

            // Ticket-specific steps for quotations; pedidos skip the caption and keep their
            // payment block.
            if (esCotizacionTicket)
            {
                // The pattern match applies the ticket configuration only when the chosen layout
                // really is a TicketVenta.
                if (report is TicketVenta tv) tv.AplicarConfiguracionTicket();

                // El ticket de cotización abre con su rótulo para no confundirse con uno de venta.
                PintarLeyenda(report, "* * *  C O T I Z A C I O N  * * *", NombreControlLeyendaCotizacion);
                // «Formas de pago / Cambio:» no aplica a una cotización.
                QuitarBloqueDePagos(report);
            }

            // La maqueta del ticket recibe formatos, desglose de impuestos, emisor, montos con
            // signo y las leyendas del pie propias del documento.
            if (_origen.Tabla == "Pedidos" || esCotizacionTicket)
                AjustarMaquetaTicket(report, header, ieps, esCotizacionTicket);

            // Proposal steps run after the common parameters so that its own values, such as
            // ImpuestosMontos, are written last.
            if (esPropuesta)
            {
                // Passes the IEPS read above and the raw payment condition, which the proposal
                // joins with its configured text.
                AplicarPropuesta(report, header, empresa, ieps, condicionPago,
                    agrupaCatalogo, importeConImpuestos);

                // Checks the final (possibly regrouped) table: the discount column counts as used
                // if any row has a decimal Descuento above zero.
                bool hayDescuento = detalleOrigenCopia.Columns.Contains("Descuento") &&
                    detalleOrigenCopia.Rows.Cast<DataRow>().Any(r => r["Descuento"] is decimal d && d > 0m);

                // Shows the per-line tax column only when the option is on and the layout is the
                // proposal class.
                if (importeConImpuestos && report is CotizacionPropuestaReport conImpuestos)
                    conImpuestos.ConColumnaImpuestos();

                // With no discounted row, the discount column is removed from the proposal layout.
                if (!hayDescuento && report is CotizacionPropuestaReport sinDescuento)
                    sinDescuento.SinColumnaDescuento();
            }

            // Runs after every layout adjustment, so the logo lands in whichever layout was
            // chosen.
            AplicarLogo(report);
            ParametrosSinSombra.Aplicar(report);

            return report;
        }

        /// <summary>
        /// Datos de entrega a domicilio del pedido: contacto, teléfono, domicilio, referencia,
        /// fecha prometida y repartidor, por parámetro y como bloque en lblDatosEntrega.
        /// </summary>
        private void AplicarDatosDeEntrega(XtraReport report, int idPedido)
        {
            // Applies only to the Pedidos origin with a positive id; any other document keeps its
            // layout untouched here.
            if (_origen.Tabla != "Pedidos" || idPedido <= 0) return;

            // The PEDIDO caption is painted before the query, so it appears even when the query
            // fails or returns no row.
            PintarLeyendaPedido(report);

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // LEFT JOINs keep the row when the pedido has no active delivery person;
                // Repartidor then falls back to the user name, and to an empty string when there
                // is no user. Only the first row read is used.
                using var cmd = new SqlCommand(@"
SELECT ISNULL(p.EntregaContacto,'')   AS Contacto,
       ISNULL(p.EntregaTelefono,'')   AS Telefono,
       ISNULL(p.EntregaDireccion,'')  AS Direccion,
       ISNULL(p.EntregaReferencia,'') AS Referencia,
       p.FechaEntregaPrometida        AS Prometida,
       ISNULL(u.Nombre, ISNULL(u.Usuario,'')) AS Repartidor
  FROM dbo.Pedidos p
  LEFT JOIN dbo.PedidoRepartidor pr ON pr.IdPedido = p.IdPedido AND pr.Activo = 1
  LEFT JOIN dbo.Usuarios u          ON u.IdUsuario = pr.IdUsuario
 WHERE p.IdPedido = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idPedido);

                string contacto = "",
                       telefono = "",
                       direccion = "",
                       referencia = "",
                       repartidor = "";
                DateTime? prometida = null;

                using (var rd = cmd.ExecuteReader())
                {
                    // No row means no delivery parameters are set and no block is painted; the
                    // caption stays.
                    if (!rd.Read()) return;

                    contacto   = rd["Contacto"]?.ToString() ?? "";
                    telefono   = rd["Telefono"]?.ToString() ?? "";
                    direccion  = rd["Direccion"]?.ToString() ?? "";
                    referencia = rd["Referencia"]?.ToString() ?? "";
                    repartidor = rd["Repartidor"]?.ToString() ?? "";
                    // The promised date stays null when the column is NULL, which leaves
                    // EntregaFecha empty and skips the "Entregar" line.
                    if (rd["Prometida"] != DBNull.Value) prometida = Convert.ToDateTime(rd["Prometida"]);
                }

                SetParametro(report, "EntregaContacto", contacto);
                SetParametro(report, "EntregaTelefono", telefono);
                SetParametro(report, "EntregaDireccion", direccion);
                SetParametro(report, "EntregaReferencia", referencia);
                SetParametro(report, "Repartidor", repartidor);
                SetParametro(report, "EntregaFecha",
                    prometida.HasValue ? Core.Impresion.FormatoFechaDocumento.FechaHora(prometida.Value) : string.Empty);

                var lineas = new List<string>();
                // Adds "label: value" only for non-blank values, trimmed, so the block holds only
                // the data actually captured.
                void Renglon(string etiqueta, string valor)
                {
                    if (!string.IsNullOrWhiteSpace(valor))
                        lineas.Add(etiqueta + ": " + valor.Trim());
                }

                Renglon("Entregar a", contacto);
                Renglon("Tel", telefono);
                Renglon("Domicilio", direccion);
                Renglon("Referencia", referencia);
                if (prometida.HasValue)
                    Renglon("Entregar", Core.Impresion.FormatoFechaDocumento.FechaHora(prometida.Value));
                Renglon("Reparte", repartidor);

                // Lines are joined by newlines, e.g. contact and phone only give two lines. With
                // nothing captured the block is empty and the label is hidden or not created.
                string bloque = lineas.Count == 0 ? string.Empty : string.Join(Environment.NewLine, lineas);
                SetParametro(report, "DatosEntrega", bloque);
                PintarBloqueEntrega(report, bloque);
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level; the pedido still prints without the delivery
                // block.
                AppLogger.Debug("[CotizacionPrintService] AplicarDatosDeEntrega: " + ex.Message);
            }
        }

        /// <summary>
        /// Vacía el bloque «Formas de pago / Cambio:» y la línea de guiones que lo encabeza.
        /// </summary>
        private static void QuitarBloqueDePagos(XtraReport report)
        {
            // A label belongs to the payment block when its text is exactly "Cambio:" or "Formas
            // de pago:" (case-insensitive), or when any expression binding mentions ?Cambio,
            // ?PagosNombres or ?PagosMontos.
            try
            {
                XRLabel? encabezadoPagos = null;

                // The list is a snapshot, so clearing labels while iterating does not touch the
                // collection being walked.
                foreach (XRLabel lbl in report.AllControls<XRLabel>().ToList())
                {
                    string texto = (lbl.Text ?? string.Empty).Trim();
                    bool esDePagos =
                        string.Equals(texto, "Cambio:", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(texto, "Formas de pago:", StringComparison.OrdinalIgnoreCase) ||
                        lbl.ExpressionBindings.Any(b =>
                        {
                            string expresion = b.Expression ?? string.Empty;
                            return expresion.Contains("?Cambio", StringComparison.OrdinalIgnoreCase) ||
                                   expresion.Contains("?PagosNombres", StringComparison.OrdinalIgnoreCase) ||
                                   expresion.Contains("?PagosMontos", StringComparison.OrdinalIgnoreCase);
                        });
                    if (!esDePagos) continue;

                    // The "Formas de pago:" label is remembered to locate the dashed separator; if
                    // more than one exists, the last one seen is used.
                    if (string.Equals(texto, "Formas de pago:", StringComparison.OrdinalIgnoreCase))
                        encabezadoPagos = lbl;
                    Vaciar(lbl);
                }

                // The separator search is limited to the header label's own container.
                XRControl? contenedor = encabezadoPagos?.Parent;
                if (contenedor is not null)
                {
                    // The separator is a label in the same container at most 20 units above the
                    // header, whose trimmed text is at least five dashes, e.g. "-----".
                    float topEncabezado = encabezadoPagos!.TopF;
                    XRLabel? separador = contenedor.Controls.OfType<XRLabel>()
                        .Where(l => l.TopF < topEncabezado && topEncabezado - l.TopF <= 20f)
                        .FirstOrDefault(l =>
                            (l.Text ?? string.Empty).Trim().Length >= 5 &&
                            (l.Text ?? string.Empty).Trim().All(c => c == '-'));
                    if (separador is not null) Vaciar(separador);
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the block as the template had it and is only logged.
                AppLogger.Debug("[CotizacionPrintService] QuitarBloqueDePagos: " + ex.Message);
            }
        }

        /// <summary>
        /// Bindings are cleared first, otherwise an expression would refill the text at print time.
        /// The label stays visible but empty, and CanShrink lets it collapse.
        /// </summary>
        private static void Vaciar(XRLabel lbl)
        {
            lbl.ExpressionBindings.Clear();
            lbl.Text = string.Empty;
            lbl.CanShrink = true;
            lbl.Visible = true;
        }

        /// <summary>
        /// Ajusta la maqueta del ticket: formatos numéricos, desglose IVA/IEPS, montos con signo,
        /// bloque del emisor si la maqueta no lo trae y las leyendas del pie según el documento.
        /// </summary>
        private static void AjustarMaquetaTicket(XtraReport report, CotizacionHeaderData header, decimal ieps, bool esCotizacion)
        {
            // Works on the pedido or quotation ticket layout. Each parameter is created hidden if
            // missing, so the layout expressions always resolve.
            try
            {
                // Format strings consumed by the layout's own expressions: money with two decimals
                // and quantities with up to three.
                FijarParametro(report, "FmtMoneda", "#,##0.00");
                FijarParametro(report, "FmtCantidad", "#,##0.###");

                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                // IVA is derived as total taxes minus IEPS, as in the desglose built in
                // CrearReporte.
                decimal iva = header.Impuestos - ieps;
                bool conIeps = ieps > 0m;
                FijarParametro(report, "ImpuestosNombres", conIeps ? "IVA:\r\nIEPS:" : "Impuesto:");
                // Invariant #,##0.00 amounts are aligned with the names above, e.g. Impuestos 180
                // and IEPS 36 → "144.00" and "36.00" on two lines.
                FijarParametro(report, "ImpuestosMontos", conIeps
                    ? iva.ToString("#,##0.00", ci) + "\r\n" + ieps.ToString("#,##0.00", ci)
                    : header.Impuestos.ToString("#,##0.00", ci));
                FijarParametro(report, "Impuesto", header.Impuestos);
                FijarParametro(report, "DesglosaImpuestos", true);

                // Signed money parameters are published by the sale-ticket service so the
                // quotation ticket shares its formatting.
                TicketPrintService.PublicarMontosConSigno(report);

                // An issuer block is built only when the layout has none (missing or empty). The
                // ticket column width comes from the sale-ticket format, not from the format being
                // printed.
                if (string.IsNullOrEmpty(report.Parameters["EmisorBloque"]?.Value as string))
                {
                    var identidad = new EmpresaIdentidad();
                    int columnas = FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA").Columnas;
                    Core.Impresion.EmisorTicket emisor = TicketPrintService.EmisorParaTicket(identidad, null, null);
                    FijarParametro(report, "EmisorBloque", Core.Impresion.EncabezadoTicket.CuerpoTexto(emisor, columnas));
                    // A separate issuer title is set only when a commercial name is configured.
                    if (!string.IsNullOrWhiteSpace(identidad.NombreComercial))
                        FijarParametro(report, "EmisorTitulo", Core.Impresion.EncabezadoTicket.TituloTexto(emisor, columnas));
                }

                // For a pedido, the payment block is removed when no payment names were published.
                // A quotation already had it removed in CrearReporte.
                if (!esCotizacion && string.IsNullOrWhiteSpace(report.Parameters["PagosNombres"]?.Value as string))
                    QuitarBloqueDePagos(report);

                // Footer texts are matched by their literal template text, so a template with
                // different wording is left as is.
                foreach (XRLabel lbl in report.AllControls<XRLabel>().ToList())
                {
                    string texto = (lbl.Text ?? string.Empty).Trim();
                    if (texto == "¡Gracias por su compra!")
                    {
                        lbl.Text = "Gracias por su preferencia";
                    }
                    else if (texto == "Conserve su ticket")
                    {
                        // On a quotation, "Conserve su ticket" becomes the price validity line.
                        // Without vigencia the label is emptied, and a pedido gets its own receipt
                        // text.
                        string vigencia = (header.Vigencia ?? string.Empty).Trim();
                        if (esCotizacion && vigencia.Length > 0)
                            lbl.Text = "Precios válidos hasta: " + vigencia;
                        else if (esCotizacion)
                            Vaciar(lbl);
                        else
                            lbl.Text = "Conserve este comprobante de su pedido";
                    }
                    else if (esCotizacion && string.Equals(lbl.Name, "lblLeyendaPieConfig", StringComparison.Ordinal))
                    {
                        Vaciar(lbl);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here is logged and the ticket prints with the template's defaults.
                AppLogger.Debug("[CotizacionPrintService] AjustarMaquetaTicket: " + ex.Message);
            }
        }

        /// <summary>Fija el parámetro y, si la maqueta no lo trae, lo crea oculto.</summary>
        private static void FijarParametro(XtraReport report, string nombre, object valor)
        {
            // Unlike SetParametro, the lookup uses the indexer and creates a missing parameter
            // typed from the value's runtime type. A null value would throw on GetType, and the
            // exception would be caught by the caller's try.
            Parameter? parametro = report.Parameters[nombre];
            if (parametro is null)
            {
                parametro = new Parameter { Name = nombre, Type = valor.GetType(), Visible = false };
                report.Parameters.Add(parametro);
            }
            // Also hides an existing parameter so the viewer never lists it.
            parametro.Visible = false;
            parametro.Value = valor;
        }

        /// <summary>
        /// Leyenda de la condición de pago de la cotización; vacía cuando la columna no existe
        /// o la cotización no tiene condición.
        /// </summary>
        private static string LeyendaCondicionPago(int idCotizacion)
        {
            // Always reads dbo.Cotizaciones by IdCotizacion, whatever the origin table.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                // Without the CondicionPago column there is no condition to print, so the method
                // returns an empty string.
                using (var chk = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Cotizaciones','CondicionPago') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return string.Empty;
                }

                object? valor = null;
                int idCliente = 0;
                // Reads the raw condition and the client id together; a missing client is read as
                // 0.
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 CondicionPago, ISNULL(IdCliente,0) AS IdCliente FROM dbo.Cotizaciones WHERE IdCotizacion = @id", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idCotizacion);
                    using var rd = cmd.ExecuteReader();
                    if (!rd.Read()) return string.Empty;

                    valor = rd["CondicionPago"];
                    idCliente = rd["IdCliente"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdCliente"]);
                }

                // The raw value, possibly DBNull, is parsed by the shared reader. Its default
                // value means "no condition" and yields an empty legend.
                Core.Ventas.CondicionCotizacion condicion = Core.Ventas.CondicionPagoCotizacion.Leer(valor);
                if (condicion == default) return string.Empty;

                int? diasCredito = null;
                // Credit days are looked up only for a real client; a lookup failure leaves them
                // null instead of aborting the legend.
                if (idCliente > 0)
                {
                    try
                    {
                        diasCredito = Cobranza.DiasCreditoRepo.Resolver(idCliente, null, null).Dias;
                    }
                    catch
                    {
                        diasCredito = null;
                    }
                }

                // The legend also depends on whether the document has a client at all (idCliente >
                // 0).
                return Core.Ventas.CondicionPagoCotizacion.Resolver(condicion, diasCredito, idCliente > 0).Leyenda;
            }
            catch (Exception ex)
            {
                // Any error yields an empty condition, so the observations print without it.
                AppLogger.Debug("[CotizacionPrintService] condición de pago: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Llena los parámetros que dependen del ticket de caja: caja, cajero, clave de la
        /// tienda y fecha/hora DEL DOCUMENTO.
        ///
        /// - El número de caja se resuelve contra el catálogo.
        /// - Sin cajero registrado se imprime el vendedor.
        /// - La fecha/hora es la del documento, no la de este momento.
        /// </summary>
        /// <remarks>
        /// Solo aplica con <paramref name="esMaquetaTicket"/>.
        /// </remarks>
        private void AplicarDatosDelTicket(XtraReport report, int idPedido, CotizacionHeaderData header, bool esMaquetaTicket)
        {
            // Runs only for ticket layouts (pedido or quotation ticket) and positive ids.
            if (!esMaquetaTicket || idPedido <= 0) return;

            try
            {
                string caja = string.Empty,
                       cajero = string.Empty,
                       clave = string.Empty;
                DateTime? momento = null;

                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // Las columnas que falten se omiten y sus parámetros quedan vacíos.
                    bool tieneCaja = ColumnaExisteEn(cnn, _origen.Tabla, "IdCaja");
                    bool tieneMomento = ColumnaExisteEn(cnn, _origen.Tabla, "Hora");
                    bool tieneUsuario = ColumnaExisteEn(cnn, _origen.Tabla, "IdUsuario");
                    bool tieneTienda = ColumnaExisteEn(cnn, _origen.Tabla, "IdTienda");

                    // Sin caja (o caja 0) el parámetro queda vacío.
                    int numeroCaja = 0;

                    string selCaja = tieneCaja ? "p.IdCaja" : "CAST(NULL AS INT)";
                    string selCajero = tieneUsuario ? "ISNULL(u.Nombre, ISNULL(u.Usuario,''))" : "''";
                    string joinUsuario = tieneUsuario ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = p.IdUsuario" : string.Empty;
                    string selClave = tieneTienda ? "ISNULL(CAST(p.IdTienda AS NVARCHAR(20)),'')" : "''";

                    // Fecha (DATE) + Hora (TIME); sin columna Hora, sólo la fecha.
                    string selMomento = tieneMomento
                        ? "DATEADD(SECOND, DATEDIFF(SECOND, '00:00:00', p.Hora), CAST(p.Fecha AS DATETIME))"
                        : "CAST(p.Fecha AS DATETIME)";

                    // Column names come from the probe results and the origin; only the id value
                    // is a parameter.
                    string sql = $@"
SELECT {selCaja}     AS Caja,
       {selCajero}   AS Cajero,
       {selMomento}  AS Momento,
       {selClave}   AS ClaveTienda
  FROM dbo.{_origen.Tabla} p
  {joinUsuario}
 WHERE p.{_origen.ColumnaId} = @id";

                    using var cmd = new SqlCommand(sql, cnn);
                    cmd.Parameters.AddWithValue("@id", idPedido);

                    using var rd = cmd.ExecuteReader();
                    // With no row, all values stay empty and numeroCaja stays 0.
                    if (rd.Read())
                    {
                        if (rd["Caja"] != DBNull.Value) numeroCaja = Convert.ToInt32(rd["Caja"]);
                        cajero = rd["Cajero"]?.ToString() ?? "";
                        clave  = rd["ClaveTienda"]?.ToString() ?? "";
                        if (rd["Momento"] != DBNull.Value) momento = Convert.ToDateTime(rd["Momento"]);
                    }

                    // A register number above zero is resolved through the register catalog; when
                    // it is not found, the Caja parameter stays empty.
                    if (numeroCaja > 0)
                    {
                        var encontrada = Cajas.CatalogoCajas.Buscar(cnn, null, numeroCaja, out _);
                        caja = encontrada?.Numero.ToString() ?? string.Empty;
                    }
                }

                SetParametro(report, "Caja", caja);
                // When the document has no user, or the user has no name, the seller's name is
                // printed as cashier.
                SetParametro(report, "Cajero", string.IsNullOrWhiteSpace(cajero) ? header.Vendedor : cajero);

                // La fila «Caja: … Cajero: …» sólo muestra la caja cuando hay dato.
                foreach (XRLabel lbl in report.AllControls<XRLabel>())
                {
                    // Finds a Text binding that, once spaces are removed, starts with
                    // 'Caja:'+?Caja+' and rewrites it so "Caja: …" is printed only when ?Caja is
                    // non-blank. Example: Caja "" prints just "Cajero: …".
                    ExpressionBinding? b = lbl.ExpressionBindings.FirstOrDefault(eb =>
                        eb.PropertyName == "Text" &&
                        (eb.Expression ?? string.Empty).Replace(" ", string.Empty).StartsWith("'Caja:'+?Caja+'",
                            StringComparison.Ordinal));
                    if (b is not null)
                        b.Expression =
                            "Iif(Len(Trim(?Caja)) > 0, 'Caja: ' + ?Caja + '    ', '') + 'Cajero: ' + ?Cajero";
                }
                SetParametro(report, "ClaveTienda", clave);
                SetParametro(report, "Vendedor", header.Vendedor);
                // The document's own timestamp feeds Fecha, FechaCorta, Hora and HoraCorta;
                // HoraCorta uses the same time format as Hora.
                if (momento.HasValue)
                {
                    var c = momento.Value;
                    SetParametro(report, "Fecha", Core.Impresion.FormatoFechaDocumento.FechaHora(c));
                    SetParametro(report, "FechaCorta", Core.Impresion.FormatoFechaDocumento.SoloFecha(c));
                    SetParametro(report, "Hora", Core.Impresion.FormatoFechaDocumento.SoloHora(c));
                    SetParametro(report, "HoraCorta", Core.Impresion.FormatoFechaDocumento.SoloHora(c));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level and leave whatever parameters were set before
                // the failure.
                AppLogger.Debug("[CotizacionPrintService] AplicarDatosDelTicket: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses a parameterized COL_LENGTH check on dbo.&lt;tabla&gt;; any error counts as "column
        /// missing".
        /// </summary>
        private static bool ColumnaExisteEn(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Ancho útil de la banda: el suyo, el mayor de las bandas o el de la página sin márgenes.</summary>
        private static float AnchoUtil(XtraReport report, Band banda)
        {
            // Width fallback order: the band's own width, then the widest band, then page width
            // minus margins, e.g. 850 − 50 − 50 = 750. If that is not positive, the full page
            // width is used.
            if (banda.WidthF > 0f) return banda.WidthF;

            float maximo = report.Bands.OfType<Band>()
                .Select(b => b.WidthF)
                .Where(w => w > 0f)
                .DefaultIfEmpty(0f)
                .Max();
            if (maximo > 0f) return maximo;

            float util = report.PageWidth - report.Margins.Left - report.Margins.Right;
            return util > 0f ? util : report.PageWidth;
        }

        /// <summary>
        /// Uses the pedido caption name, so the caption is painted at most once per report.
        /// </summary>
        private static void PintarLeyendaPedido(XtraReport report)
        {
            PintarLeyenda(report, "* * *  P E D I D O  * * *", NombreControlLeyenda);
        }

        /// <summary>
        /// Agrega el rótulo en el encabezado, justo antes del folio si lo hay (recorriendo hacia
        /// abajo lo demás), o al final de la banda. No hace nada si el control ya existe.
        /// </summary>
        private static void PintarLeyenda(XtraReport report, string texto, string nombreControl)
        {
            // Adds a bold, centered 16-unit caption to the report header, or to the page header
            // when the report has none. It does nothing when a label with the given name already
            // exists or when neither header band exists.
            try
            {
                if (report.AllControls<XRLabel>().Any(l => string.Equals(l.Name, nombreControl, StringComparison.OrdinalIgnoreCase)))
                    return;

                Band? banda = (Band?)report.Bands.OfType<ReportHeaderBand>().FirstOrDefault()
                              ?? report.Bands.OfType<PageHeaderBand>().FirstOrDefault();
                if (banda is null) return;

                float ancho = AnchoUtil(report, banda);
                var leyenda = new XRLabel
                {
                    Name = nombreControl,
                    Text = texto,
                    WidthF = ancho,
                    HeightF = 16f,
                    LocationF = new DevExpress.Utils.PointFloat(0f, banda.HeightF),
                    TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
                    CanShrink = true,
                    WordWrap = false,
                    TextFitMode = TextFitMode.ShrinkOnly
                };
                // The font is one point larger than the report font and bold, using the report's
                // font family.
                leyenda.Font = new DevExpress.Drawing.DXFont(report.Font.Name, report.Font.Size + 1f, DevExpress.Drawing.DXFontStyle.Bold);

                // The folio is the first control in the band whose binding mentions ?Folio; only
                // direct children of the band are examined.
                XRControl? folio = banda.Controls.Cast<XRControl>().FirstOrDefault(c =>
                    c.ExpressionBindings.Any(b =>
                        (b.Expression ?? string.Empty).Contains("?Folio", StringComparison.OrdinalIgnoreCase)));

                // Every control whose top is at or below the folio's (0.5 tolerance) moves down by
                // 18 units (16 + 2), and the caption takes the folio's former top. Example: folio
                // at 40 moves to 58 and the caption sits at 40.
                if (folio is not null)
                {
                    float top = folio.TopF;
                    float desplazamiento = leyenda.HeightF + 2f;
                    foreach (XRControl control in banda.Controls)
                    {
                        if (control.TopF >= top - 0.5f)
                            control.TopF += desplazamiento;
                    }
                    leyenda.TopF = top;
                    banda.Controls.Add(leyenda);
                    // The band height becomes the lowest control bottom, so the shifted controls
                    // are not clipped.
                    banda.HeightF = banda.Controls.Cast<XRControl>().Max(c => c.TopF + c.HeightF);
                    return;
                }

                // Without a folio, the caption goes below the existing content and the band grows
                // by its 16 units.
                banda.Controls.Add(leyenda);
                banda.HeightF += leyenda.HeightF;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CotizacionPrintService] PintarLeyenda: " + ex.Message);
            }
        }

        /// <summary>
        /// Pinta el bloque de entrega en lblDatosEntrega; si la plantilla no lo trae, lo agrega
        /// al pie del reporte.
        /// </summary>
        private static void PintarBloqueEntrega(XtraReport report, string bloque)
        {
            try
            {
                // A template label with the delivery name takes the text and is hidden when the
                // text is blank; nothing new is created in that case.
                XRLabel? existente = report.AllControls<XRLabel>().FirstOrDefault(l =>
                    string.Equals(l.Name, NombreControlEntrega, StringComparison.OrdinalIgnoreCase));
                if (existente is not null)
                {
                    existente.Text = bloque;
                    existente.Visible = !string.IsNullOrWhiteSpace(bloque);
                    return;
                }

                // A blank block with no template label adds nothing, so no empty footer band is
                // created.
                if (string.IsNullOrWhiteSpace(bloque)) return;

                // The first report footer is reused; if the report has none, a zero-height footer
                // is added to hold the label.
                ReportFooterBand? pie = report.Bands.OfType<ReportFooterBand>().FirstOrDefault();
                if (pie is null)
                {
                    pie = new ReportFooterBand { Name = "bandaPieEntrega", HeightF = 0f };
                    report.Bands.Add(pie);
                }

                float ancho = AnchoUtil(report, pie);
                // The label starts at the current bottom of the footer, grows with its lines and
                // has a top border that separates it from the totals.
                var lbl = new XRLabel
                {
                    Name = NombreControlEntrega,
                    Text = bloque,
                    Multiline = true,
                    WordWrap = true,
                    CanGrow = true,
                    CanShrink = true,
                    WidthF = ancho,
                    LocationF = new DevExpress.Utils.PointFloat(0f, pie.HeightF),
                    HeightF = 14f,
                    Borders = DevExpress.XtraPrinting.BorderSide.Top
                };
                lbl.Font = new DevExpress.Drawing.DXFont(report.Font.Name, report.Font.Size, DevExpress.Drawing.DXFontStyle.Bold);
                pie.Controls.Add(lbl);
                pie.HeightF += lbl.HeightF;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CotizacionPrintService] PintarBloqueEntrega: " + ex.Message);
            }
        }

        /// <summary>Fija el parámetro sólo si la plantilla lo define, oculto al usuario.</summary>
        private static void SetParametro(XtraReport report, string nombre, object value)
        {
            // The name is matched case-insensitively. A parameter the template does not declare is
            // skipped silently, which lets every layout share one list of SetParametro calls.
            Parameter? parametro = report.Parameters.Cast<Parameter>()
                .FirstOrDefault(p => string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (parametro is null) return;

            parametro.Visible = false;
            // The value goes through ReportParamGuard together with the parameter before it is
            // assigned.
            parametro.Value = ReportParamGuard.ValorSeguro(parametro, value);
        }

        private static void AplicarLogo(XtraReport report)
        {
            // Applies the company logo to the control named picLogoCotizacion; the proposal also
            // gets picLogoPagina in AplicarPropuesta.
            LogoEmpresa.AplicarA(report, "picLogoCotizacion");
        }

        /// <summary>
        /// Depth-first search: each control is checked before its children, and the first match by
        /// type and case-insensitive name is returned, or null.
        /// </summary>
        private static T? BuscarControlRecursivo<T>(XRControlCollection controls, string nombre) where T : XRControl
        {
            foreach (XRControl control in controls)
            {
                if (control is T encontrado && string.Equals(control.Name, nombre, StringComparison.OrdinalIgnoreCase))
                    return encontrado;

                T? hijo = BuscarControlRecursivo<T>(control.Controls, nombre);
                if (hijo is not null) return hijo;
            }
            return null;
        }

        /// <summary>
        /// A failing identity constructor is logged and turned into null, and the header then gets
        /// empty company fields instead of aborting the print.
        /// </summary>
        private static EmpresaIdentidad? LeerIdentidadEmpresa()
        {
            try
            {
                return new EmpresaIdentidad();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[CotizacionPrintService] No se pudo leer la identidad de la empresa; la cotización sale sin razón social, domicilio ni contacto.", ex);
                return null;
            }
        }

        /// <summary>
        /// Datos del prospecto del CRM en el encabezado del cliente: nombre comercial con la razón
        /// social entre paréntesis cuando difieren.
        /// </summary>
        private static void AplicarProspectoCrm(CotizacionHeaderData header, Crm.ProspectoDeCotizacion? p)
        {
            // Does nothing without a prospect, so the client from Clientes stays in place.
            if (p is null) return;

            string razonSocial = (p.RazonSocial ?? string.Empty).Trim();
            // The legal name is appended in parentheses only when it differs from the commercial
            // name, ignoring case. Example: "Alfa" and "Alfa Comercial" give "Alfa (Alfa
            // Comercial)"; "Alfa" and "ALFA" give "Alfa".
            header.ClienteNombre = razonSocial.Length > 0 &&
                                   !string.Equals(razonSocial, p.NombreComercial.Trim(), StringComparison.OrdinalIgnoreCase)
                ? p.NombreComercial.Trim() + " (" + razonSocial + ")"
                : p.NombreComercial.Trim();
            // Address and client key are cleared rather than kept from Clientes, since the
            // prospect supplies neither.
            header.ClienteDireccion = string.Empty;
            header.ClienteTelefono = p.Telefono ?? string.Empty;
            header.ClienteCorreo = p.Correo ?? string.Empty;
            header.ClienteRFC = p.Rfc ?? string.Empty;
            header.ClienteClave = string.Empty;
            header.ClienteCodigoPostal = p.CodigoPostal ?? string.Empty;
            header.ClienteColonia = p.Colonia ?? string.Empty;
            // The prospect's municipality fills the city field.
            header.ClienteCiudad = p.Municipio ?? string.Empty;
            header.ClienteEstado = p.Estado ?? string.Empty;
        }


        /// <summary>
        /// Vencimiento de la cotización con el mismo cálculo compartido que usa la caja, medido
        /// desde la fecha de creación si la tabla la guarda y, si no, desde «Fecha».
        /// </summary>
        private DateTime? VigenciaQueRespetaLaCaja(int idCotizacion)
        {
            // Zero or negative configured days means no expiry, so nothing is printed.
            int dias = Ventas.VigenciaCotizacionConfig.Dias;
            if (dias <= 0) return null;

            try
            {
                // The creation column is probed in the origin table, which is Cotizaciones
                // whenever this method is called.
                string? colCreacion = PrimeraColumnaCotizaciones("FechaCreacion");
                // The shared helper builds the SQL date expression from the creation column when
                // present, or from Fecha alone.
                string expresionFecha = Core.Ventas.VigenciaCotizacion.ExpresionFechaSql(colCreacion is null ? null : "c.[" + colCreacion + "]", "c.[Fecha]");
                string sql = "SELECT " + expresionFecha + " FROM dbo.Cotizaciones c WHERE c.IdCotizacion = @id";

                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@id", idCotizacion);

                // A NULL or non-DateTime result means no expiry.
                if (cmd.ExecuteScalar() is not DateTime creada)
                    return null;

                // The expiry is evaluated against the current system time and the configured days;
                // only the Vence part of the evaluation is kept.
                return Core.Ventas.VigenciaCotizacion.Evaluar(
                    creada, HorarioSistema.Ahora(), dias).Vence;
            }
            catch (Exception ex)
            {
                // Ante un error se imprime sin vencimiento.
                AppLogger.Debug("[CotizacionPrintService] vigencia: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// PRIMERA columna existente de la tabla del documento, en el orden de las candidatas.
        /// </summary>
        private string? PrimeraColumnaCotizaciones(params string[] candidatas) => PrimeraColumnaDe(_origen.Tabla, candidatas);

        /// <summary>
        /// Opens one connection and probes the candidates in order, returning the first that
        /// exists. It returns null when none exists or when any probe fails.
        /// </summary>
        private static string? PrimeraColumnaDe(string tabla, params string[] candidatas)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                const string sqlChk =
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END";
                foreach (string c in candidatas)
                {
                    using var chk = new SqlCommand(sqlChk, cnn);
                    chk.Parameters.AddWithValue("@t", "dbo." + tabla);
                    chk.Parameters.AddWithValue("@c", c);
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1) return c;
                }
                return null;
            }
            catch (Exception ex) { AppLogger.Debug("[CotizacionPrintService.PrimeraColumnaDe] " + tabla + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// The header always comes from the physical origin table.
        /// </summary>
        private CotizacionHeaderData LeerCabecera(int idCotizacion, EmpresaIdentidad? empresa)
        {
            return this.LeerCabeceraFallbackTabla(idCotizacion, empresa);
        }

        // Cabecera leída de la tabla física del documento, con clientes y usuarios.
        private CotizacionHeaderData LeerCabeceraFallbackTabla(int idCotizacion, EmpresaIdentidad? empresa)
        {
            // Tolera instalaciones con esquemas distintos para no reventar en producción.
            string vigenciaCol = this.PrimeraColumnaCotizaciones("FechaExpiracion", "FechaVigencia", "Vigencia", "fecha_vigencia")
                                ?? "CAST(NULL AS DATETIME)";
            // These lookups may return null; gir turns a null column into the literal '' so the
            // SELECT stays valid.
            string obsCol = PrimeraColumnaDe(_origen.Tabla, "Observaciones");
            string dirCol = PrimeraColumnaDe("Clientes", "Direccion");
            string telCol = PrimeraColumnaDe("Clientes", "Telefono");
            string emailCol = PrimeraColumnaDe("Clientes", "Email", "Correo");
            string clienteClaveCol = PrimeraColumnaDe("Clientes", "Clave");
            string clienteRfcCol = PrimeraColumnaDe("Clientes", "RFC");

            // Folio, Fecha, Subtotal, Descuento, IVA and Total are selected unconditionally.
            // Example of the optional columns: gir("Direccion","cl") gives cl.[Direccion], and a
            // missing column gives ISNULL('', ''), an empty string.
            string sql = $@"
SELECT TOP 1
    c.Folio,
    c.Fecha,
    {(vigenciaCol.StartsWith("CAST") ? vigenciaCol : $"c.{vigenciaCol}")} AS Vigencia,
    ISNULL(u.Nombre, '') AS Vendedor,
    ISNULL(cl.Nombre, '') AS Cliente,
    ISNULL({gir(dirCol, "cl")}, '') AS DireccionCliente,
    ISNULL({gir(telCol, "cl")}, '') AS TelefonoCliente,
    ISNULL({gir(emailCol, "cl")}, '') AS EmailCliente,
    ISNULL({gir(clienteClaveCol, "cl")}, '') AS ClienteClave,
    ISNULL({gir(clienteRfcCol, "cl")}, '') AS ClienteRFC,
    ISNULL(c.Subtotal, 0) AS Subtotal,
    ISNULL(c.Descuento, 0) AS Descuento,
    ISNULL(c.IVA, 0) AS IVA,
    ISNULL(c.Total, 0) AS Total,
    ISNULL({gir(obsCol, "c")}, '') AS Observaciones
FROM {_origen.Tabla} c
LEFT JOIN Clientes cl ON cl.IdCliente = c.IdCliente
LEFT JOIN Usuarios u ON u.IdUsuario = c.IdUsuario
WHERE c.{_origen.ColumnaId} = @id";

            using var cnn = SqlConnectionFactory.OpenNew();
            // A 30-second timeout bounds the header query.
            using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@id", idCotizacion);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);

            // A missing document is the one header error raised on purpose; it stops the print,
            // export or send.
            if (dt.Rows.Count == 0)
                throw new InvalidOperationException($"No se encontró la cotización {idCotizacion}.");

            DataRow r = dt.Rows[0];

            // Fecha is the formatted emission date with time, while FechaDocumento keeps the raw
            // value for the proposal date line. Impuestos comes from the IVA alias. Company fields
            // use the legal name, not the commercial one.
            return new CotizacionHeaderData
            {
                Folio = GetString(r, "Folio", "folio"),
                Fecha = FormatoFechaEmision(GetDate(r, "Fecha", "fecha")),
                FechaDocumento = GetDate(r, "Fecha", "fecha"),
                Vigencia = FormatoFechaVigencia(GetDate(r, "Vigencia", "vigencia")),
                Vendedor = GetString(r, "Vendedor", "vendedor"),
                ClienteNombre = GetString(r, "Cliente", "cliente"),
                ClienteDireccion = GetString(r, "DireccionCliente", "direccioncliente"),
                ClienteTelefono = GetString(r, "TelefonoCliente", "telefonocliente"),
                ClienteCorreo = GetString(r, "EmailCliente", "emailcliente"),
                ClienteRFC = GetString(r, "ClienteRFC", "clienterfc", "RFC", "rfc"),
                ClienteRegimen = GetString(r, "ClienteRegimen", "clienteregimen", "RegimenFiscalReceptor", "regimenfiscalreceptor"),
                ClienteUsoCFDI = GetString(r, "ClienteUsoCFDI", "clienteusocfdi", "UsoCFDI", "usocfdi"),
                ClienteClave = GetString(r, "ClienteClave", "clienteclave", "Clave", "clave"),
                ClienteCodigoPostal = GetString(r, "ClienteCP", "clientecp", "CodigoPostalFiscal", "codigopostalfiscal", "CodigoPostal", "codigopostal"),
                ClienteColonia = GetString(r, "ClienteColonia", "clientecolonia", "Colonia", "colonia"),
                ClienteCiudad = GetString(r, "ClienteCiudad", "clienteciudad", "Ciudad", "ciudad"),
                ClienteEstado = GetString(r, "ClienteEstado", "clienteestado", "Estado", "estado"),
                ClientePais = GetString(r, "ClientePais", "clientepais", "Pais", "pais"),
                Subtotal = GetDecimal(r, "Subtotal", "subtotal"),
                Descuento = GetDecimal(r, "Descuento", "descuento"),
                Impuestos = GetDecimal(r, "IVA", "iva", "Impuestos", "impuestos"),
                Total = GetDecimal(r, "Total", "total"),
                Observaciones = GetString(r, "Observaciones", "observaciones"),
                EmpresaNombre = empresa?.RazonSocial ?? string.Empty,
                EmpresaDireccion = empresa?.Direccion ?? string.Empty,
                EmpresaTelefono = empresa?.Telefono ?? string.Empty,
                EmpresaCorreo = empresa?.Correo ?? string.Empty
            };
        }


        /// <summary>
        /// The detail always comes from the origin's candidate detail tables.
        /// </summary>
        private DataTable LeerDetalle(int idCotizacion)
        {
            return LeerDetalleFallbackTabla(idCotizacion);
        }

        // El detalle se busca en las tablas de detalle del origen, en su orden; gana la
        // primera que traiga renglones.
        private DataTable LeerDetalleFallbackTabla(int idCotizacion)
        {
            // Tables are tried in the origin's order, and the first one that returns rows wins.
            // When none returns rows, a table without columns is returned.
            foreach (string tablaDetalle in _origen.TablasDetalle)
            {
                DataTable t = LeerDetalleFallbackDesdeTabla(tablaDetalle, idCotizacion);
                if (t.Rows.Count > 0) return t;
            }
            return new DataTable();
        }


        /// <summary>
        /// Reads the schema first so the id column can be found by alias, then selects the rows for
        /// that id.
        /// </summary>
        private DataTable LeerDetalleFallbackDesdeTabla(string tabla, int idCotizacion)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                DataTable structure = new DataTable();
                // FillSchema loads only the table's column schema, without rows, to get the column
                // names.
                using (var sqlStructure = new SqlCommand($"SELECT * FROM [{tabla}]", cnn))
                using (var adapter = new SqlDataAdapter(sqlStructure))
                    adapter.FillSchema(structure, SchemaType.Source);

                if (structure.Columns.Count == 0) return new DataTable();

                string[] columnas = structure.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                // The id column is located by the origin's aliases; without a match this table is
                // skipped.
                string cIdCotizacion = BuscarColumna(columnas, _origen.AliasColumnaId);
                if (string.IsNullOrWhiteSpace(cIdCotizacion)) return new DataTable();

                string sql = $"SELECT * FROM [{tabla}] WHERE [{cIdCotizacion}] = @id";
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@id", idCotizacion);

                DataTable dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);

                // An empty result returns a column-less table so the caller moves on to the next
                // candidate table.
                if (dt.Rows.Count == 0) return new DataTable();
                return NormalizarDetalleConArticulos(dt);
            }
            catch
            {
                // Any failure is silent here and makes the caller try the next detail table.
                return new DataTable();
            }
        }



        /// <summary>
        /// Maps any detail table to a fixed schema. Each field is found by candidate names, blanks
        /// are completed from the article catalog, tax-included lines are converted to net values,
        /// and the discount, net total, observation and stored tax are derived.
        /// </summary>
        private static DataTable NormalizarDetalleConArticulos(DataTable source)
        {
            var dest = new DataTable("DetalleCotizacion");
            dest.Columns.Add("SKU", typeof(string));
            dest.Columns.Add("Descripcion", typeof(string));
            dest.Columns.Add("Unidad", typeof(string));
            dest.Columns.Add("UnidadNombre", typeof(string));
            dest.Columns.Add("UnidadMedida", typeof(string));
            dest.Columns.Add("UM", typeof(string));
            dest.Columns.Add("Cantidad", typeof(decimal));
            dest.Columns.Add("PrecioUnitario", typeof(decimal));
            dest.Columns.Add("Importe", typeof(decimal));
            dest.Columns.Add("IdArticulo", typeof(int));
            dest.Columns.Add("Descuento", typeof(decimal));
            dest.Columns.Add("DescuentoPct", typeof(decimal));
            dest.Columns.Add("Total", typeof(decimal));
            dest.Columns.Add("Observacion", typeof(string));               // Observación individual del renglón
            dest.Columns.Add(ColumnaImpuestoGuardado, typeof(decimal));     // IVA / IEPS guardado por partida

            string[] columnas = source.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            // The article id column is found by exact name first and then by contained name;
            // BuscarColumna may return null, which the checks below treat as "no column".
            string cIdArticulo = BuscarColumna(columnas, "IdArticulo", "id_articulo", "ArticuloId", "idarticulo");
            // Insensible a mayúsculas y minúsculas.
            string? cObservacion = columnas.FirstOrDefault(c => string.Equals(c, "Observacion", StringComparison.OrdinalIgnoreCase));
            string? cTotal = columnas.FirstOrDefault(c => string.Equals(c, "Total", StringComparison.OrdinalIgnoreCase));
            string? cIva = columnas.FirstOrDefault(c => string.Equals(c, "IVA", StringComparison.OrdinalIgnoreCase));
            // Contained-name matching is guarded by EsLlave, so candidates such as "Articulo"
            // cannot pick up a key column like IdArticulo.
            string cSku = BuscarColumna(columnas, "SKU", "Sku", "Clave", "clave", "Codigo", "codigo");
            string cDescripcion = BuscarColumna(columnas, "Descripcion", "descripción", "Nombre", "ArticuloNombre", "Articulo");
            string cUnidad = BuscarColumna(columnas, "Unidad", "UnidadNombre", "UnidadMedida", "UM");
            string cCantidad = BuscarColumna(columnas, "Cantidad", "cantidad", "Qty");
            string cPrecio = BuscarColumna(columnas, "PrecioUnitario", "precio_unitario", "Precio", "precio");
            string cImporte = BuscarColumna(columnas, "Importe", "importe");
            string cDescuento = BuscarColumna(columnas, "Descuento", "descuento", "DescuentoMonto", "DescuentoImporte");
            string cDescuentoPct = BuscarColumna(columnas, "DescuentoPropio", "DescuentoPct", "PorcentajeDescuento", "DescuentoPorcentaje");
            // The row subtotal is optional and is passed to the tax-included check as null when
            // the column is missing or DBNull.
            string? cSubtotal = columnas.FirstOrDefault(c => string.Equals(c, "Subtotal", StringComparison.OrdinalIgnoreCase));

            // Si el detalle no trae clave, descripción o unidad pero sí Id de artículo, se
            // completan desde Articulos en UNA sola consulta.
            Dictionary<int, (string Clave, string Descripcion, string Unidad)> articulosCache =
                CargarDatosArticulos(source.Rows.Cast<DataRow>()
                    .Where(r => !string.IsNullOrWhiteSpace(cIdArticulo) && r[cIdArticulo] != DBNull.Value)
                    .Select(r => Convert.ToInt32(r[cIdArticulo]))
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray());

            foreach (DataRow row in source.Rows)
            {
                DataRow dr = dest.NewRow();

                int idArticulo = 0;
                if (!string.IsNullOrWhiteSpace(cIdArticulo) && row[cIdArticulo] != DBNull.Value)
                    idArticulo = Convert.ToInt32(row[cIdArticulo]);

                string sku = string.IsNullOrWhiteSpace(cSku) || row[cSku] == DBNull.Value
                    ? string.Empty : row[cSku]?.ToString() ?? string.Empty;
                string desc = string.IsNullOrWhiteSpace(cDescripcion) || row[cDescripcion] == DBNull.Value
                    ? string.Empty : row[cDescripcion]?.ToString() ?? string.Empty;
                string un = string.IsNullOrWhiteSpace(cUnidad) || row[cUnidad] == DBNull.Value
                    ? string.Empty : row[cUnidad]?.ToString() ?? string.Empty;

                // Catalog values fill only fields that are blank in the row; values captured on
                // the line win.
                if (idArticulo > 0 && articulosCache.TryGetValue(idArticulo, out var articulo))
                {
                    if (string.IsNullOrWhiteSpace(sku)) sku = articulo.Clave;
                    if (string.IsNullOrWhiteSpace(desc)) desc = articulo.Descripcion;
                    if (string.IsNullOrWhiteSpace(un)) un = articulo.Unidad;
                }

                dr["IdArticulo"] = idArticulo;

                // Missing or NULL quantity and price count as zero.
                decimal cantidad = !string.IsNullOrWhiteSpace(cCantidad) && row[cCantidad] != DBNull.Value
                    ? Convert.ToDecimal(row[cCantidad]) : 0m;
                decimal precio = !string.IsNullOrWhiteSpace(cPrecio) && row[cPrecio] != DBNull.Value
                    ? Convert.ToDecimal(row[cPrecio]) : 0m;
                // Without an amount column, the amount is quantity × price, e.g. 3 × 12.50 =
                // 37.50.
                decimal importe = !string.IsNullOrWhiteSpace(cImporte) && row[cImporte] != DBNull.Value
                    ? Convert.ToDecimal(row[cImporte]) : cantidad * precio;

                dr["SKU"] = sku;
                dr["Descripcion"] = desc;
                dr["Unidad"] = un;
                dr["UnidadNombre"] = un;
                dr["UnidadMedida"] = un;
                dr["UM"] = un;

                decimal descuento = !string.IsNullOrWhiteSpace(cDescuento) && row[cDescuento] != DBNull.Value
                    ? Convert.ToDecimal(row[cDescuento]) : 0m;
                decimal descuentoCapturadoPct = !string.IsNullOrWhiteSpace(cDescuentoPct) && row[cDescuentoPct] != DBNull.Value
                    ? Convert.ToDecimal(row[cDescuentoPct]) : 0m;
                decimal? subtotal = string.IsNullOrWhiteSpace(cSubtotal) || row[cSubtotal] == DBNull.Value
                    ? null : Convert.ToDecimal(row[cSubtotal]);

                // Un renglón guardado con impuestos incluidos se lleva a valores sin impuestos.
                RenglonBase renglon = RenglonSinImpuestos.Valuar(cantidad, precio, descuento, subtotal);
                // When the line was stored with taxes included, the converted price, amount and
                // discount replace the raw ones before the discount is split.
                if (renglon.Convertido)
                {
                    precio = renglon.PrecioUnitario;
                    importe = renglon.Importe;
                    descuento = renglon.Descuento;
                }

                dr["Cantidad"] = cantidad;
                dr["PrecioUnitario"] = precio;

                // The discount split uses the possibly converted price, amount and discount.
                var (descuentoMonto, descuentoPct, totalLinea) =
                    DescuentoDelRenglon(cantidad, precio, importe, descuento, descuentoCapturadoPct);

                dr["Importe"] = importe;
                dr["Descuento"] = descuentoMonto;
                dr["DescuentoPct"] = descuentoPct;
                dr["Total"] = totalLinea;
                dr["Observacion"] = ObservacionDeLaFila(row, cObservacion);

                // IVA / IEPS del renglón; sin dato, la celda queda vacía.
                dr[ColumnaImpuestoGuardado] = (object?)ImpuestoGuardadoDelRenglon(row, cTotal, cIva, totalLinea) ?? DBNull.Value;

                dest.Rows.Add(dr);
            }

            // The ticket normalization runs on the finished table, after all rows are added.
            ReportDataSetFactory.NormalizarDetalleParaTicket(dest);

            return dest;
        }



        /// <summary>
        /// IVA / IEPS de un renglón: el total guardado menos el neto y, si no hay total, la
        /// columna de IVA.
        /// </summary>
        private static decimal? ImpuestoGuardadoDelRenglon(DataRow row, string? cTotal, string? cIva, decimal neto)
        {
            // Una diferencia negativa de hasta un centavo (redondeo) cuenta como cero.
            if (cTotal is not null && row[cTotal] != DBNull.Value)
            {
                // Stored tax = row total − net line total, rounded to cents. Example: 116 − 100 =
                // 16. A result down to −0.01 counts as 0, and anything lower gives null. When a
                // total column exists, the IVA column is not consulted.
                decimal bruto = Convert.ToDecimal(row[cTotal]);
                decimal pedido = Math.Round(bruto - neto, 2, MidpointRounding.AwayFromZero);

                return pedido >= -0.01m
                    ? Math.Max(0m, pedido)
                    : (decimal?)null;
            }

            // Without a total, the IVA column is used with negatives clamped to zero; with neither
            // column, the result is null.
            return cIva is not null && row[cIva] != DBNull.Value
                ? Math.Max(0m, Convert.ToDecimal(row[cIva]))
                : (decimal?)null;
        }

        /// <summary>
        /// Desglose del descuento del renglón: con monto, el % se deriva de él; sin monto, el
        /// monto se calcula del % capturado.
        /// </summary>
        private static (decimal descuentoMonto, decimal descuentoPct, decimal total) DescuentoDelRenglon(
            decimal cantidad, decimal precio, decimal importe, decimal descuentoDinero, decimal pctCapturado)
        {
            // The percentage is derived from an existing amount: 2 × 50 = 100 gross, 10 discount →
            // 10.00%. When the amount is zero or the gross is zero, the captured percentage is
            // kept.
            decimal bruto = cantidad * precio;
            decimal descuentoMonto = descuentoDinero;
            decimal descuentoPct = bruto > 0 && descuentoMonto != 0
                ? Math.Round(descuentoMonto * 100m / bruto, 2, MidpointRounding.AwayFromZero)
                : pctCapturado;

            // Only when no amount exists is it computed from the percentage: gross 100 at 15% →
            // 15.00.
            if (descuentoMonto == 0 && descuentoPct != 0 && bruto > 0)
                descuentoMonto = Math.Round(bruto * descuentoPct / 100m, 2, MidpointRounding.AwayFromZero);

            // The line total is the amount minus the discount, floored at zero; it uses importe,
            // which may differ from the gross.
            return (descuentoMonto, descuentoPct, Math.Max(0, importe - descuentoMonto));
        }

        /// <summary>
        /// Returns the first table column, in table order, that equals any candidate ignoring case.
        /// Failing that, it returns the first column containing a candidate, where key columns only
        /// match key candidates. It returns null when nothing matches.
        /// </summary>
        private static string BuscarColumna(string[] columnas, params string[] candidatas)
        {
            // 1) Exacta por nombre (insensible a mayúsculas y minúsculas).
            string? exacta = columnas.FirstOrDefault(c => candidatas.Any(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase)));
            if (!string.IsNullOrWhiteSpace(exacta)) return exacta;

            // 2) Contiene el texto, sin que una candidata que no es llave atrape una columna llave.
            return columnas.FirstOrDefault(c => candidatas.Any(x =>
                (c.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) &&
                (!EsLlave(c) || EsLlave(x))));
        }

        // Columnas llave: "id_...", "IdXxx" o "idarticulo".
        private static bool EsLlave(string nombre) =>
            nombre.StartsWith("id_", StringComparison.OrdinalIgnoreCase) ||
            (nombre.Length > 2 && nombre.StartsWith("Id", StringComparison.Ordinal) && char.IsUpper(nombre[2])) ||
            nombre.StartsWith("idarticulo", StringComparison.Ordinal);

        /// <summary>
        /// Un solo SELECT IN (...) para todos los artículos referenciados por el detalle.
        /// </summary>
        private static Dictionary<int, (string Clave, string Descripcion, string Unidad)> CargarDatosArticulos(int[] ids)
        {
            // Maps article id to (clave, description, unit) for the ids the detail references.
            var cache = new Dictionary<int, (string, string, string)>();

            // An empty id list returns an empty map without touching the database.
            if (ids.Length == 0) return cache;

            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand { Connection = cnn };

            // One parameter per id, @p0, @p1, and so on, listed in the IN clause.
            var paramNames = ids.Select((_, i) => "@p" + i).ToArray();
            for (int i = 0; i < ids.Length; i++)
                cmd.Parameters.AddWithValue(paramNames[i], ids[i]);

            // The description falls back to Nombre when Descripcion is NULL or empty; a missing
            // unit gives an empty string through the LEFT JOIN.
            cmd.CommandText = $@"
SELECT a.IdArticulo,
       ISNULL(a.Clave, '') AS Clave,
       ISNULL(NULLIF(a.Descripcion, ''), ISNULL(a.Nombre, '')) AS Descripcion,
       ISNULL(u.Nombre, '') AS Unidad
FROM Articulos a
LEFT JOIN Unidades u ON u.IdUnidad = a.IdUnidad
WHERE a.IdArticulo IN (" + string.Join(",", paramNames) + ")";

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int id = rd["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdArticulo"]);
                if (id <= 0) continue;

                string clave = rd["Clave"]?.ToString() ?? string.Empty;
                string desc = rd["Descripcion"]?.ToString() ?? string.Empty;
                string un = rd["Unidad"]?.ToString() ?? string.Empty;

                cache[id] = (clave, desc, un);
            }

            return cache;
        }

        /// <summary>Observación del renglón, recortada; vacía se devuelve como DBNull.</summary>
        private static object ObservacionDeLaFila(DataRow row, string? columna)
        {
            // A missing column, DBNull or whitespace-only text all return DBNull, so the printed
            // observation stays empty.
            if (string.IsNullOrWhiteSpace(columna) || row[columna] == DBNull.Value)
                return DBNull.Value;

            string texto = (row[columna]?.ToString() ?? string.Empty).Trim();
            return texto.Length != 0 ? texto : DBNull.Value;
        }

        /// <summary>
        /// Si la configuración lo activa, imprime la observación de cada partida: en la maqueta
        /// del ticket va en la columna de extras del renglón; en las demás, debajo de la
        /// descripción.
        /// </summary>
        private static void ColocarObservacionPartida(DataTable? detalle, bool enMaquetaDeTicket)
        {
            // Does nothing unless the detail has an Observacion column and the configuration flag
            // is "1", "true", "si" or "sí" (trimmed, case-insensitive).
            try
            {
                if (detalle is null || !detalle.Columns.Contains("Observacion")) return;

                string valor = new ConfigService().Get("POS_TICKET_OBSERVACION_PARTIDA") ?? string.Empty;
                valor = valor.Trim();
                if (!(valor == "1" || valor.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                      valor.Equals("si", StringComparison.OrdinalIgnoreCase) || valor.Equals("sí", StringComparison.OrdinalIgnoreCase)))
                    return;

                // The ticket layout reads observations from the extras column, which is created
                // when missing.
                if (enMaquetaDeTicket && !detalle.Columns.Contains("ExtrasRenglonTicket"))
                    detalle.Columns.Add("ExtrasRenglonTicket", typeof(string));

                foreach (DataRow fila in detalle.Rows)
                {
                    // La observación se guarda separada de la descripción y se une sólo al imprimir.
                    string dato = fila["Observacion"] != DBNull.Value ? (fila["Observacion"]?.ToString() ?? string.Empty) : string.Empty;
                    // The report text is built by the shared ticket-line helper from the
                    // observation alone; an empty result skips the row.
                    string texto = RenglonTicket.IdentificadorYObservacionParaReporte(null, null, dato);
                    if (texto.Length == 0) continue;

                    if (enMaquetaDeTicket)
                    {
                        string extras = fila["ExtrasRenglonTicket"] != DBNull.Value ? (fila["ExtrasRenglonTicket"]?.ToString() ?? string.Empty) : string.Empty;
                        // The observation goes before any existing extras, separated by a newline.
                        fila["ExtrasRenglonTicket"] = extras.Length == 0 ? texto : texto + Environment.NewLine + extras;
                        continue;
                    }

                    string desc = fila["Descripcion"] != DBNull.Value ? (fila["Descripcion"]?.ToString() ?? string.Empty) : string.Empty;
                    // Outside the ticket, the observation is appended under the description. An
                    // empty description takes the text alone with its leading whitespace trimmed.
                    fila["Descripcion"] = desc.Length == 0 ? texto.TrimStart() : desc + Environment.NewLine + texto;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CotizacionPrintService] observación de la partida: " + ex.Message);
            }
        }

        /// <summary>
        /// Second normalization, applied to rows already normalized by LeerDetalle. It matches
        /// exact column names ignoring case and adds Clave and Articulo copies of SKU and
        /// description.
        /// </summary>
        private static DataTable NormalizarDetalle(DataTable source)
        {
            var dest = new DataTable("DetalleCotizacion");

            dest.Columns.Add("SKU", typeof(string));
            dest.Columns.Add("Clave", typeof(string));
            dest.Columns.Add("Descripcion", typeof(string));
            dest.Columns.Add("Articulo", typeof(string));
            dest.Columns.Add("Unidad", typeof(string));
            dest.Columns.Add("UnidadNombre", typeof(string));
            dest.Columns.Add("UnidadMedida", typeof(string));
            dest.Columns.Add("UM", typeof(string));
            dest.Columns.Add("Cantidad", typeof(decimal));
            dest.Columns.Add("PrecioUnitario", typeof(decimal));
            dest.Columns.Add("Importe", typeof(decimal));
            dest.Columns.Add("IdArticulo", typeof(int));
            dest.Columns.Add("Descuento", typeof(decimal));
            dest.Columns.Add("DescuentoPct", typeof(decimal));
            dest.Columns.Add("Total", typeof(decimal));
            dest.Columns.Add("Observacion", typeof(string));               // Observación individual del renglón
            dest.Columns.Add(ColumnaImpuestoGuardado, typeof(decimal));     // IVA / IEPS guardado por partida

            string[] columnas = source.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            string cIdArticulo = BuscarColumna(columnas, "IdArticulo", "id_articulo", "ArticuloId", "idarticulo");
            string? cObservacion = columnas.FirstOrDefault(c => string.Equals(c, "Observacion", StringComparison.OrdinalIgnoreCase));
            // A stored-tax column already present in the source is carried over as is; otherwise
            // the column is DBNull.
            bool tieneImpuestoGuardado = source.Columns.Contains(ColumnaImpuestoGuardado);

            Dictionary<int, (string Clave, string Descripcion, string Unidad)> articulosCache =
                CargarDatosArticulos(source.Rows.Cast<DataRow>()
                    .Where(r => !string.IsNullOrWhiteSpace(cIdArticulo) && r[cIdArticulo] != DBNull.Value)
                    .Select(r => Convert.ToInt32(r[cIdArticulo]))
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray());

            foreach (DataRow row in source.Rows)
            {
                DataRow dr = dest.NewRow();

                int idArticulo = 0;
                if (!string.IsNullOrWhiteSpace(cIdArticulo) && row[cIdArticulo] != DBNull.Value)
                    idArticulo = Convert.ToInt32(row[cIdArticulo]);

                // GetString takes the first candidate column present with a non-NULL value, so an
                // empty string in "sku" still wins over a filled "Clave".
                string sku = GetString(row, "sku", "SKU", "clave", "Clave", "codigo", "Codigo", "codigo_articulo", "CodigoArticulo");
                string desc = GetString(row, "descripcion", "Descripcion", "articulo", "Articulo", "articulo_nombre", "ArticuloNombre", "nombre", "Nombre");
                string un = GetString(row, "unidad", "Unidad", "unidad_medida", "UnidadMedida", "unidad_nombre", "UnidadNombre", "UM");

                if (idArticulo > 0 && articulosCache.TryGetValue(idArticulo, out var articulo))
                {
                    if (string.IsNullOrWhiteSpace(sku)) sku = articulo.Clave;
                    if (string.IsNullOrWhiteSpace(desc)) desc = articulo.Descripcion;
                    if (string.IsNullOrWhiteSpace(un)) un = articulo.Unidad;
                }

                dr["IdArticulo"] = idArticulo;
                dr["SKU"] = sku;
                dr["Clave"] = sku;
                dr["Descripcion"] = desc;
                dr["Articulo"] = desc;
                dr["Unidad"] = un;
                dr["UnidadNombre"] = un;
                dr["UnidadMedida"] = un;
                dr["UM"] = un;
                dr["Cantidad"] = GetDecimal(row, "cantidad", "Cantidad");
                dr["PrecioUnitario"] = GetDecimal(row, "precio_unitario", "PrecioUnitario", "precio", "Precio");

                decimal importe = GetDecimal(row, "importe", "Importe");
                // An amount of zero, whether missing or stored, is recomputed as quantity × price.
                if (importe == 0m)
                    importe = Convert.ToDecimal(dr["Cantidad"]) * Convert.ToDecimal(dr["PrecioUnitario"]);

                dr["Importe"] = importe;

                // The discount amount and percentage from the first normalization are recombined,
                // which keeps amount and percentage consistent.
                var (descuentoMonto, descuentoPct, totalLinea) =
                    DescuentoDelRenglon(Convert.ToDecimal(dr["Cantidad"]),
                                        Convert.ToDecimal(dr["PrecioUnitario"]),
                                        importe,
                                        GetDecimal(row, "Descuento", "descuento"),
                                        GetDecimal(row, "DescuentoPct"));

                dr["Descuento"] = descuentoMonto;
                dr["DescuentoPct"] = descuentoPct;
                dr["Total"] = totalLinea;
                dr["Observacion"] = ObservacionDeLaFila(row, cObservacion);

                dr[ColumnaImpuestoGuardado] = tieneImpuestoGuardado ? row[ColumnaImpuestoGuardado] : DBNull.Value;

                dest.Rows.Add(dr);
            }

            // Unit enrichment is applied on the Descripcion column after all rows are built.
            UnidadesImpresionHelper.Enriquecer(dest, "Descripcion", false);

            return dest;
        }

        private static string GetString(DataRow row, params string[] nombres)
        {
            return GetString(row, nombres, string.Empty);
        }

        /// <summary>
        /// Candidates are tried in order. A missing column or a DBNull value moves on to the next
        /// candidate, and the fallback is returned when none yields a value.
        /// </summary>
        private static string GetString(DataRow row, string[] nombres, string fallback)
        {
            foreach (var name in nombres)
            {
                var col = row.Table.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));
                if (col == null) continue;
                var val = row[col];
                if (val != DBNull.Value) return Convert.ToString(val) ?? fallback;
            }
            return fallback;
        }

        /// <summary>
        /// Fixed-argument overload: blank optional names are dropped before the lookup, so the
        /// defaults never match a column.
        /// </summary>
        private static string GetString(DataRow row, string n1, string n2, string n3, string n4,
            string n5 = "", string n6 = "", string n7 = "", string n8 = "", string n9 = "", string n10 = "",
            string fallback = "")
        {
            string[] nombres = new[] { n1, n2, n3, n4, n5, n6, n7, n8, n9, n10 }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
            return GetString(row, nombres, fallback);
        }

        /// <summary>
        /// Returns the bracketed column with its alias, e.g. gir("Telefono","cl") gives
        /// cl.[Telefono], or the given empty literal when the column is null.
        /// </summary>
        internal static string gir(string? c, string alias, string vacio = "''")
            => c == null ? vacio : alias + ".[" + c + "]";

        /// <summary>
        /// The value is converted to text and parsed with the current culture. An unparsable value
        /// moves on to the next candidate, and no match gives 0.
        /// </summary>
        private static decimal GetDecimal(DataRow row, params string[] nombres)
        {
            foreach (var name in nombres)
            {
                var col = row.Table.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));
                if (col == null) continue;
                var val = row[col];
                if (val != DBNull.Value && decimal.TryParse(Convert.ToString(val), out var d))
                    return d;
            }
            return 0m;
        }

        /// <summary>
        /// Same candidate walk as GetDecimal, parsing a date through its text form; no match gives
        /// null.
        /// </summary>
        private static DateTime? GetDate(DataRow row, params string[] nombres)
        {
            foreach (var name in nombres)
            {
                var col = row.Table.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, name, StringComparison.OrdinalIgnoreCase));
                if (col == null) continue;
                var val = row[col];
                if (val != DBNull.Value && DateTime.TryParse(Convert.ToString(val), out var d))
                    return d;
            }
            return null;
        }

        /// <summary>
        /// La emisión se imprime con fecha y hora.
        /// </summary>
        private static string FormatoFechaEmision(DateTime? fecha)
            => Core.Impresion.FormatoFechaDocumento.FechaHora(fecha);

        /// <summary>
        /// Vigencia is printed as a date only, while emission includes the time.
        /// </summary>
        private static string FormatoFechaVigencia(DateTime? fecha)
            => Core.Impresion.FormatoFechaDocumento.SoloFecha(fecha);

        /// <summary>
        /// Same build and export as ExportarCotizacionPdf, returning the folio, total, vigencia,
        /// client and company data needed to share the PDF; null strings become empty.
        /// </summary>
        public DatosEnvioCotizacion ExportarParaEnvio(int idCotizacion, string rutaPdf)
        {
            CotizacionHeaderData header;
            XtraReport report = CrearReporte(idCotizacion, FormatoPapelDigital(), out header);
            report.ExportToPdf(rutaPdf);

            return new DatosEnvioCotizacion(
                header.Folio ?? string.Empty,
                header.Total,
                header.Vigencia ?? string.Empty,
                header.ClienteNombre ?? string.Empty,
                header.ClienteTelefono ?? string.Empty,
                header.EmpresaNombre ?? string.Empty);
        }

        // ─── Propuesta económica ─────────────────────────────────────────────

        private static bool EsPropuesta(OrigenImpresionDocumento origen, FormatoImpresion formato)
            => origen.Tabla != "Pedidos" && formato.Tipo == TipoFormatoImpresion.PropuestaEconomica;



        /// <summary>
        /// Parte la tabla de detalle en franjas según el agrupador del catálogo.
        ///
        /// Con el agrupador apagado, sin IdArticulo o si falla la consulta de nombres, el
        /// detalle se entrega como está, con la columna de agrupación vacía.
        /// </summary>
        private static DataTable PartirEnFranjas(DataTable? detalle, out bool agrupa)
        {
            // agrupa is reported true only when rows were actually regrouped.
            agrupa = false;
            if (detalle is null) return detalle!;

            // The grouping column is ensured and blanked on every row, so layouts find it even
            // when nothing is grouped.
            if (!detalle.Columns.Contains(ColumnaAgrupacion))
                detalle.Columns.Add(ColumnaAgrupacion, typeof(string));

            foreach (DataRow r in detalle.Rows) r[ColumnaAgrupacion] = string.Empty;

            AgrupadorPropuesta agrupador = PropuestaConfig.Agrupador;
            // Grouping is off or the detail is empty, so the table is returned unchanged with
            // blank titles.
            if (agrupador == AgrupadorPropuesta.Ninguno || detalle.Rows.Count == 0) return detalle;
            if (!detalle.Columns.Contains("IdArticulo")) return detalle;

            // Group names are fetched once for the distinct positive article ids, according to the
            // configured grouping criterion.
            var consulta = AgrupacionNombreRepo.Nombres(
                detalle.Rows.Cast<DataRow>()
                       .Select(r => r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]))
                       .Where(id => id > 0).Distinct().ToArray(),
                agrupador);

            if (consulta.Fallo) return detalle;

            // Names are listed by row position; rows without an id or without a name get an empty
            // string.
            var nombres = new List<string>(detalle.Rows.Count);
            foreach (DataRow r in detalle.Rows)
            {
                int id = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
                nombres.Add(id > 0 && consulta.Nombres.TryGetValue(id, out string? nombre) ? nombre : string.Empty);
            }

            // Agrupar returns groups with a title and the positions of their rows in the original
            // table.
            var grupos = PropuestaEconomica.Agrupar(nombres, agrupador);

            // Clone copies only the schema, so the rows appear in group order. Only positions
            // listed in some group are copied.
            var destino = detalle.Clone();
            foreach (GrupoPropuesta g in grupos)
            {
                // Se importa el renglón y después se escribe su título de franja en la copia.
                foreach (int i in g.Renglones)
                {
                    destino.ImportRow(detalle.Rows[i]);
                    // The title is written on the freshly imported copy, the last row of the
                    // destination, leaving the source row untouched.
                    destino.Rows[destino.Rows.Count - 1][ColumnaAgrupacion] = g.Titulo;
                }
            }

            agrupa = true;
            return destino;
        }

        /// <summary>
        /// Fills the proposal-only parameters from configured texts and header data, hides bands
        /// whose text is empty, and applies the proposal logo and header colors.
        /// </summary>
        private void AplicarPropuesta(XtraReport report, CotizacionHeaderData header, EmpresaIdentidad? empresa,
            decimal ieps, string condicionDelDocumento, bool agrupa, bool importeConImpuestos = false)
        {
            string titulo = PropuestaConfig.Texto(BloquePropuesta.Titulo);
            string presentacion = PropuestaConfig.Texto(BloquePropuesta.Presentacion);
            string notaTabla = PropuestaConfig.Texto(BloquePropuesta.NotaTabla);
            string condicionesFijas = PropuestaConfig.Texto(BloquePropuesta.Condiciones);
            string terminos = PropuestaConfig.Texto(BloquePropuesta.Terminos);
            string despedida = PropuestaConfig.Texto(BloquePropuesta.Despedida);
            string firmaNombre = PropuestaConfig.Texto(BloquePropuesta.FirmaNombre);
            string firmaCargo = PropuestaConfig.Texto(BloquePropuesta.FirmaCargo);

            // The document's payment condition is combined with the configured payment-conditions
            // text by the shared proposal helper.
            string condiciones = PropuestaEconomica.BloqueCondicionesPago(
                condicionDelDocumento,
                PropuestaConfig.Texto(BloquePropuesta.CondicionesPago));

            // Las condiciones fijas y la condición de pago del documento van en la misma banda,
            // separadas por una línea en blanco.
            string bloqueCondiciones = UnirSecciones(condicionesFijas, condiciones);

            // The date line combines the configured city with the raw document date.
            SetParametro(report, "PropuestaFechaLinea",
                PropuestaEconomica.LineaFecha(PropuestaConfig.Texto(BloquePropuesta.Ciudad), header.FechaDocumento));

            SetParametro(report, "PropuestaTitulo", titulo);
            SetParametro(report, "PropuestaPresentacion", presentacion);
            // The table note is the configured note plus a line saying whether line amounts
            // include taxes, which must match the column shown.
            SetParametro(report, "PropuestaNotaTabla", Unir(notaTabla, importeConImpuestos
                ? "El precio unitario es sin impuestos; el importe ya incluye el descuento y los impuestos."
                : NotaPreciosSinImpuestos));

            // The letterhead is built from the company RFC and the header's address, phone and
            // e-mail; the RFC is null when the identity could not be read.
            SetParametro(report, "PropuestaMembrete",
                PropuestaEconomica.Membrete(empresa?.RFC, header.EmpresaDireccion, header.EmpresaTelefono, header.EmpresaCorreo));

            // Uses the computed expiry, which is null when no days are configured or the document
            // is not a quotation.
            SetParametro(report, "PropuestaVigenciaLinea",
                PropuestaEconomica.LineaVigencia(header.VigenciaVence));

            // The proposal gets its own tax labels and amounts, which replace the ImpuestosMontos
            // set earlier on tickets.
            var (rotulosImpuestos, montosImpuestos) = PropuestaEconomica.DesgloseImpuestos(header.Impuestos, ieps);
            SetParametro(report, "ImpuestosRotulos", rotulosImpuestos);
            SetParametro(report, "ImpuestosMontos", montosImpuestos);

            // The total is written out in words with the currency name "pesos".
            SetParametro(report, "ImporteLetra",
                "Son: " + Helpers.NumerosALetras.Convertir(header.Total, "pesos"));

            SetParametro(report, "PropuestaCondiciones", bloqueCondiciones);
            SetParametro(report, "PropuestaTerminos", terminos);
            SetParametro(report, "PropuestaDespedida", despedida);
            SetParametro(report, "PropuestaFirmaNombre", firmaNombre);
            SetParametro(report, "PropuestaFirmaCargo", firmaCargo);
            SetParametro(report, "PropuestaFirmaEmpresa", header.EmpresaNombre);
            // Name, position and company are joined on separate lines, skipping blanks; e.g. with
            // no name, only position and company remain.
            SetParametro(report, "PropuestaFirmaBloque", Unir(firmaNombre, firmaCargo, header.EmpresaNombre));

            // Each optional band is hidden when its text is blank, so it leaves no empty space.
            ApagarBandaSiVacio(report, "subBandCondiciones", bloqueCondiciones);
            ApagarBandaSiVacio(report, "subBandTerminos", terminos);
            ApagarBandaSiVacio(report, "subBandDespedida", despedida);
            ApagarBandaSiVacio(report, "subBandObservaciones", header.Observaciones);

            // Without grouping, the group header band is hidden so no blank title row repeats.
            if (!agrupa) ApagarBanda(report, "groupHeaderAgrupacion");

            LogoEmpresa.AplicarA(report, "picLogoPagina");

            if (report is CotizacionPropuestaReport propuesta)
            {
                // Header background and text colors come from the saved report configuration.
                ReporteConfig cfg = ReporteConfig.Cargar();
                propuesta.AplicarColorEncabezado(cfg.ColorCabeceraFondo, cfg.ColorCabeceraTexto);
            }
        }


        /// <summary>
        /// Reparte el impuesto del pie entre los renglones y calcula el importe con impuestos
        /// de cada uno.
        /// </summary>
        internal static void ImpuestosEnRenglones(DataTable detalle, decimal impuestosPie, string folio)
        {
            // Columns are added before the early return, so even an empty detail matches the
            // layout's bindings.
            PrepararColumnasImpuestos(detalle);
            if (detalle.Rows.Count == 0) return;

            bool hayImpuestoGuardado = detalle.Columns.Contains(ColumnaImpuestoGuardado);
            var brutos = new List<decimal>(detalle.Rows.Count);
            var guardados = new List<decimal?>(detalle.Rows.Count);
            foreach (DataRow r in detalle.Rows)
            {
                // The base of each line is the net Total after discount; a non-decimal value
                // counts as 0.
                brutos.Add(r["Total"] is decimal totalLinea ? totalLinea : 0m);
                // A stored tax is used only when it is a decimal; otherwise it is null, which the
                // split treats as unknown.
                guardados.Add(hayImpuestoGuardado && r[ColumnaImpuestoGuardado] is decimal g ? g : null);
            }

            // The shared helper splits the footer tax over the lines, using the stored taxes where
            // possible.
            var reparto = PropuestaEconomica.ImpuestosPorRenglon(brutos, guardados, impuestosPie);

            for (int i = 0; i < detalle.Rows.Count; i++)
            {
                detalle.Rows[i]["ImpuestosRenglon"] = reparto.Impuestos[i];
                // The amount with taxes is the net total plus the line's share, e.g. 100 + 16 =
                // 116.
                detalle.Rows[i]["ImporteConImpuestos"] = brutos[i] + reparto.Impuestos[i];
            }

            // When the stored per-line taxes did not explain the footer, the split was
            // proportional, and that is logged with the folio.
            if (reparto.Prorrateado)
                AppLogger.Info(
                    $"[Propuesta] {folio}: el impuesto guardado por renglón no explicaba el del pie ({impuestosPie:N2}); " +
                    "se repartió en proporción para que la columna cuadre.");
        }

        /// <summary>
        /// Agrega las columnas de impuesto e importe con impuestos por renglón si faltan.
        /// </summary>
        private static void PrepararColumnasImpuestos(DataTable t)
        {
            // Each column is added only when missing, so calling this twice on the same table is
            // harmless.
            if (!t.Columns.Contains("ImpuestosRenglon"))
                t.Columns.Add("ImpuestosRenglon", typeof(decimal));
            if (!t.Columns.Contains("ImporteConImpuestos"))
                t.Columns.Add("ImporteConImpuestos", typeof(decimal));
        }

        /// <summary>
        /// Trims each part, drops blank ones and joins the rest with single newlines.
        /// </summary>
        private static string Unir(params string?[] partes)
            => string.Join(Environment.NewLine, partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

        // Como Unir, pero con una línea en blanco entre secciones.
        private static string UnirSecciones(params string?[] partes)
            => string.Join(Environment.NewLine + Environment.NewLine,
                partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

        // Una banda vacía que siguiera «Visible» dejaría un hueco del alto del subband.
        private static void ApagarBandaSiVacio(XtraReport report, string banda, string? texto)
        {
            // A blank text hides the named band; a band that is not found is ignored.
            if (string.IsNullOrWhiteSpace(texto)) ApagarBanda(report, banda);
        }

        private static void ApagarBanda(XtraReport report, string nombre)
        {
            Band? banda = BuscarBanda(report, nombre);
            if (banda is not null) banda.Visible = false;
        }

        /// <summary>Busca la banda por nombre, también dentro de los subbands.</summary>
        private static Band? BuscarBanda(XtraReport report, string nombre)
        {
            // Searches top-level bands and their direct subbands only, matching the name
            // case-insensitively.
            foreach (Band banda in report.Bands)
            {
                if (string.Equals(banda.Name, nombre, StringComparison.OrdinalIgnoreCase)) return banda;

                foreach (SubBand sub in banda.SubBands)
                {
                    if (string.Equals(sub.Name, nombre, StringComparison.OrdinalIgnoreCase)) return sub;
                }
            }
            return null;
        }

        /// <summary>
        /// Result of a mail send: Ok carries the address used, and Falla carries the message to
        /// show with an empty address.
        /// </summary>
        public sealed record ResultadoEnvioCotizacion(bool Enviado, string Motivo, string Correo)
        {
            public static ResultadoEnvioCotizacion Ok(string correo)
                => new ResultadoEnvioCotizacion(true, string.Empty, correo);

            public static ResultadoEnvioCotizacion Falla(string motivo)
                => new ResultadoEnvioCotizacion(false, motivo, string.Empty);
        }

        /// <summary>
        /// Holds the header values for one build. Setters marked set are changed after reading:
        /// vigencia by the quotation recomputation, Impuestos by the derived IEPS, and the client
        /// fields by a CRM prospect.
        /// </summary>
        private sealed class CotizacionHeaderData
        {
            public DateTime? FechaDocumento { get; init; }
            public DateTime? VigenciaVence { get; set; }
            public decimal Subtotal { get; init; }
            public decimal Descuento { get; init; }
            public decimal Impuestos { get; set; }
            public decimal Total { get; init; }
            public string EmpresaNombre { get; init; } = string.Empty;
            public string EmpresaDireccion { get; init; } = string.Empty;
            public string EmpresaTelefono { get; init; } = string.Empty;
            public string EmpresaCorreo { get; init; } = string.Empty;
            public string Folio { get; init; } = string.Empty;
            public string Fecha { get; init; } = string.Empty;
            public string Vigencia { get; set; } = string.Empty;
            public string Vendedor { get; init; } = string.Empty;
            public string ClienteNombre { get; set; } = string.Empty;
            public string ClienteDireccion { get; set; } = string.Empty;
            public string ClienteTelefono { get; set; } = string.Empty;
            public string ClienteCorreo { get; set; } = string.Empty;
            public string ClienteRFC { get; set; } = string.Empty;
            public string ClienteRegimen { get; init; } = string.Empty;
            public string ClienteUsoCFDI { get; init; } = string.Empty;
            public string ClienteClave { get; set; } = string.Empty;
            public string ClienteCodigoPostal { get; set; } = string.Empty;
            public string ClienteColonia { get; set; } = string.Empty;
            public string ClienteCiudad { get; set; } = string.Empty;
            public string ClienteEstado { get; set; } = string.Empty;
            public string ClientePais { get; init; } = string.Empty;
            public string Observaciones { get; init; } = string.Empty;
        }
    }
}
