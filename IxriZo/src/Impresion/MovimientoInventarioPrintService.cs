/*
 * Prints, previews and exports acknowledgements of inventory movements. Imprimir maps the movement
 * type to a document key and asks SalidaImpresionUi for an output, which may come back null. A
 * non-thermal format goes to ImprimirHoja, which fills a configurable DevExpress template through
 * ConstruirReportePlantilla. A thermal format goes to ImprimirRollo, which builds a
 * DatosAcuseAlmacen and prints it as a laid-out report or as text lines, falling back after an
 * OPOS failure. Both paths normalize the caller's detail with MapearDetalle, derive missing
 * subtotal and total the same way, and read provider data through ObtenerProveedor, whose database
 * errors are logged and become empty strings.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Reportes;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Has no fields, and every helper is static, so calls share no state beyond the static Program
    /// session values read here.
    /// </summary>
    public sealed class MovimientoInventarioPrintService
    {
        /// <summary>
        /// Carries everything one acknowledgement needs. A Subtotal or Total of 0 means the value
        /// is derived from the detail rows. Pagos may be null, and an IdProveedor or IdAlmacen of 0
        /// skips the provider lookup and the per-warehouse extras.
        /// </summary>
        public sealed record DatosMovimientoImpresion(
            string Folio,
            string TipoMovimiento,
            DateTime Fecha,
            string AlmacenOrigen,
            string AlmacenDestino,
            string Usuario,
            string Proveedor,
            string Observaciones,
            DataTable Detalle,
            string UuidCfdi,
            int IdOrdenCompra,
            decimal Subtotal,
            decimal Impuestos,
            decimal Total,
            int IdProveedor = 0,
            decimal Descuentos = 0m,
            DataTable Pagos = null,
            decimal Iva = 0m,
            decimal Ieps = 0m,
            int IdAlmacen = 0,
            string Referencia = null);

        /// <summary>
        /// Takes the same values as DatosMovimientoImpresion as loose parameters and packs them
        /// into the record only after the output path is known.
        /// </summary>
        public void Imprimir(
            string folio, string tipoMovimiento, DateTime fecha,
            string almacenOrigen, string almacenDestino, string usuario, string proveedor,
            string observaciones, DataTable detalle,
            string uuidCfdi = null, int idOrdenCompra = 0,
            decimal subtotal = 0m, decimal impuestos = 0m, decimal total = 0m,
            int idProveedor = 0, decimal descuentos = 0m, DataTable pagos = null,
            decimal iva = 0m, decimal ieps = 0m, int idAlmacen = 0, string referencia = null)
        {
            // The document key is used to pick the format key, to decide on preview, and as the
            // print-log key.
            string documento = DocumentoDelMovimiento(tipoMovimiento);

            // When the document is not registered, the format key falls back to
            // FORMATO_IMPRESION_MOV_INVENTARIO.
            FormatoImpresion imprimible = FormatoImpresion.Para(ClaveFormatoDe(documento));
            // For a thermal format, the preview default follows the sale-ticket setting
            // "TICKET_VENTA" instead of the per-document rule. The last argument is true only when
            // the format is thermal and the printer is OPOS.
            SalidaImpresion salida = SalidaImpresionUi.Resolver(
                null, documento, imprimible,
                null,
                imprimible.EsTermico
                    ? SalidaImpresionUi.PreviaDeCaja("TICKET_VENTA")
                    : PrintCopiesHelper.SeraPrevia(documento),
                imprimible.EsTermico && SalidaImpresionUi.ImpresoraEsOpos());
            // A null output ends the call: nothing is built, printed or logged.
            if (salida == null) return;                     // canceló

            // The branch uses the format carried by the resolved output, which can differ from the
            // configured `imprimible`.
            FormatoImpresion formato = salida.Formato;      // el que se va a usar
            if (!formato.EsTermico)
            {
                // Sheet path: the template report goes to a printer, or to preview when no printer
                // prints.
                ImprimirHoja(new DatosMovimientoImpresion(folio, tipoMovimiento, fecha, almacenOrigen, almacenDestino,
                    usuario, proveedor, observaciones, detalle, uuidCfdi, idOrdenCompra, subtotal,
                    impuestos, total, idProveedor, descuentos, pagos, iva, ieps, idAlmacen, referencia),
                    formato, salida);
                return;
            }
            // Roll path for thermal paper. It receives the document key already resolved above.
            ImprimirRollo(new DatosMovimientoImpresion(folio, tipoMovimiento, fecha, almacenOrigen, almacenDestino,
                usuario, proveedor, observaciones, detalle, uuidCfdi, idOrdenCompra, subtotal,
                impuestos, total, idProveedor, descuentos, pagos, iva, ieps, idAlmacen, referencia),
                documento, salida);
        }

        /// <summary>
        /// El acuse en rollo para una térmica, en la ruta de texto: mismo motor que
        /// el ticket, con <see cref="AcuseAlmacenRollo"/> como armador.
        /// </summary>
        private static void ImprimirRollo(
            DatosMovimientoImpresion d, string documento, SalidaImpresion salida)
        {
            FormatoImpresion formato = salida.Formato;
            // The roll's column count sets the width for the row extras, the issuer header and the
            // product signature.
            int columnas = formato.Columnas;

            // 1. Los renglones del documento.
            DataTable detalle = MapearDetalle(d.Detalle);
            // Aplicar may add row extras in the "ExtraRenglon" column and returns how many items
            // lack a warehouse location. That count feeds AvisoUbicaciones below.
            int sinUbicacion = ExtrasRenglonAlmacenConfig.Aplicar(detalle, d.IdAlmacen, columnas);
            string colExtra = "ExtraRenglon";
            // Each mapped row becomes one roll line, and its amount comes from the normalized
            // "Total" column. The extra text is read only when Aplicar actually added that column.
            var renglones = detalle.AsEnumerable().Select(r => new RenglonAcuseAlmacen(
                clave: r["Clave"]?.ToString(),
                nombre: r["Nombre"]?.ToString(),
                cantidad: ToDecimal(r, "Cantidad"),
                unidad: r["Unidad"]?.ToString(),
                costoUnitario: ToDecimal(r, "CostoUnitario"),
                importe: ToDecimal(r, "Total"),
                extra: detalle.Columns.Contains(colExtra) ? r[colExtra]?.ToString() : null))
                .ToList();

            // 2. Los totales, con la misma conciliación que la hoja.
            decimal subtotal = d.Subtotal > 0 ? d.Subtotal : renglones.Sum(r => r.Importe);
            // Example: with d.Subtotal 0, d.Total 0 and row amounts 100 and 50.50, both subtotal
            // and total become 150.50.
            decimal total = d.Total > 0 ? d.Total : subtotal;
            // When subtotal and total are both 0, the roll carries no totals block at all instead
            // of a breakdown of zeros.
            var totales = (subtotal > 0 || total > 0)
                ? DesgloseDocumentoAlmacen.Armar(subtotal, d.Descuentos, d.Iva, d.Ieps,
                    total, DesgloseImpuestosConfig.Activo).Renglones
                : (System.Collections.Generic.IReadOnlyList<RenglonTotal>)Array.Empty<RenglonTotal>();

            // 3. Los pagos (solo compras).
            var pagos = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, decimal>>();
            // Payments are copied as they come, including blank forms and zero amounts.
            // FormatearPagos, used by the sheet, filters those out.
            if (d.Pagos != null && d.Pagos.Rows.Count > 0)
            {
                // The payment columns are found by candidate names. If either column is missing,
                // the list stays empty.
                string colForma = Primera(d.Pagos, "FormaPago", "Forma", "Nombre", "forma_pago");
                string colMonto = Primera(d.Pagos, "Monto", "monto", "Importe", "importe");
                if (colForma != null && colMonto != null)
                    foreach (DataRow pr in d.Pagos.Rows)
                        pagos.Add(new System.Collections.Generic.KeyValuePair<string, decimal>(
                            pr[colForma]?.ToString() ?? string.Empty, ToDecimal(pr, colMonto)));
            }

            // 4. El encabezado del emisor.
            var encabezado = new System.Collections.Generic.List<string>();
            // Any failure building the issuer header is only logged, and the acknowledgement
            // prints without a header.
            try
            {
                EmisorTicket emisor = TicketPrintService.EmisorParaTicket(new Configuracion.EmpresaIdentidad(), null, null);
                encabezado.AddRange(Core.Impresion.EncabezadoTicket.Componer(emisor, columnas).Select(x => x.Texto));
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[AcuseRollo] empresa: " + ex.Message);
            }

            // The provider name from the database wins over d.Proveedor whenever it is not blank.
            var (clave, rfc, nombre, razon, direccion, correo) = ObtenerProveedor(d.IdProveedor);
            // AvisoUbicaciones is empty for 0 items, singular for 1, and plural with the number
            // otherwise. For example, 3 gives "3 artículos no tienen…".
            var datos = new DatosAcuseAlmacen
            {
                Encabezado = encabezado,
                TipoMovimiento = d.TipoMovimiento,
                Folio = d.Folio,
                FechaHora = FormatoFechaDocumento.FechaHoraSiLaTrae(d.Fecha),
                Almacen = d.AlmacenOrigen,
                AlmacenDestino = d.AlmacenDestino ?? string.Empty,
                Proveedor = string.IsNullOrWhiteSpace(nombre) ? (d.Proveedor ?? string.Empty) : nombre,
                Referencia = (d.Referencia ?? string.Empty).Trim(),
                Uuid = d.UuidCfdi ?? string.Empty,
                IdOrdenCompra = d.IdOrdenCompra,
                Usuario = d.Usuario,
                Observaciones = d.Observaciones ?? string.Empty,
                Renglones = renglones,
                Totales = totales,
                Pagos = pagos,
                AvisoUbicaciones = sinUbicacion == 0 ? string.Empty
                    : (sinUbicacion == 1 ? "1 artículo no tiene ubicación asignada en el almacén."
                       : $"{sinUbicacion} artículos no tienen ubicación asignada en el almacén."),
                Columnas = columnas,
            };

            // ¿Es la impresora OPOS la de rollo?
            ModoImpresora modo = Dispositivos.Opos.OposDispositivos.ImpresoraModo(new ConfigService());
            // The same log entry is reused by every print attempt below, so whichever attempt
            // succeeds registers under this document and folio.
            var registro = new RegistroImpresion(documento, d.Folio);
            bool reimpresion = false;
            // A previous log entry marks the print as a reprint. If the log cannot be read, the
            // flag stays false and printing continues.
            try { reimpresion = BitacoraImpresionService.VecesImpreso(documento, d.Folio) > 0; }
            catch (Exception ex) { Helpers.AppLogger.Debug("[AcuseRollo] bitácora: " + ex.Message); }
            // `with` copies the text options from ParaTexto and replaces only Firma, so all other
            // options stay as ParaTexto set them.
            var op = OpcionesDocumento.ParaTexto(documento, new ContextoImpresion { EsReimpresion = reimpresion })
                     with
            {
                // Firma del producto con la fecha en que se armó el acuse, igual al pie del ticket.
                Firma = Core.Impresion.FirmaProducto.Lineas(
                    VersionImpresa.Actual, columnas, ascii: true),
            };

            // Uses the printer from the resolved output when it has one, otherwise the roll
            // printer configured for the ticket.
            string impresora = salida.Hay ? salida.Impresora : ImpresoraPorDocumento.DelTicketEnRollo();
            // Preview on the roll follows the sale-ticket preview setting, not the preview
            // decision made when resolving the output.
            bool previa = SalidaImpresionUi.PreviaDeCaja("TICKET_VENTA");
            string titulo = Core.Impresion.AcuseAlmacenRollo.Titulo(d.TipoMovimiento);
            // Carries the same reprint flag as the text options, for the graphic path.
            var ctx = new ContextoImpresion { EsReimpresion = reimpresion };

            // La impresora de gráficos: el acuse se maqueta, no se vacía.
            if (SalidaGrafica.EsGrafico(formato, impresora))
            {
                // A graphic printer receives a laid-out report, and the return skips the text path
                // entirely.
                ImprimirRolloGrafico(datos, formato, salida, impresora, documento, registro, ctx, previa, $"{titulo} {d.Folio}");
                return;
            }

            var lineas = IxriZo.Core.Impresion.AcuseAlmacenRollo.Armar(datos);
            var (m0, aviso0, imp0) = SalidaGrafica.CaminoTexto(impresora);
            // CaminoTexto can replace both the mode read from the OPOS configuration and the
            // printer name. Its warning flag is passed on as respaldoPorDriver.
            modo = m0;
            impresora = imp0;
            ResultadoTexto resultado = SalidaTexto.Imprimir(null, modo, lineas, op, columnas, impresora,
                salida.Copias, previa, titulo, out string error, respaldoPorDriver: aviso0);
            // The fallback runs only when an OPOS attempt fails. A failure in Windows mode goes
            // straight to the warning below.
            if (resultado == ResultadoTexto.Fallo && modo == ModoImpresora.Opos)
            {
                Helpers.AppLogger.Warn("[AcuseRollo] OPOS: " + error);
                // If the driver is not text-only, the report is laid out graphically instead, with
                // preview forced off.
                if (!SalidaGrafica.DriverSoloTexto(impresora))
                {
                    ImprimirRolloGrafico(datos, formato, salida, impresora, documento, registro, ctx, false, $"{titulo} {d.Folio}");
                    return;
                }
                // Driver solo-texto: se reintenta por Windows forzando el modo texto.
                modo = ModoImpresora.Windows;
                // The retry goes through the Windows spooler with this printer name, in text mode,
                // with no preview.
                impresora = SalidaGrafica.ImpresoraDeWindows(impresora);
                resultado = SalidaTexto.Imprimir(null, modo, lineas, op, columnas, impresora,
                    salida.Copias, false, titulo, out error, respaldoPorDriver: true);
            }
            // Only a printed result is logged, with a null printer name for OPOS. A failure shows
            // a warning, and any other result does neither.
            if (resultado == ResultadoTexto.Impreso)
                BitacoraImpresionService.Registrar(registro,
                    modo == ModoImpresora.Opos ? null : impresora, salida.Copias, esPrevia: false);
            else if (resultado == ResultadoTexto.Fallo)
                XtraMessageBox.Show($"No se pudo imprimir el acuse {d.Folio}: {error}",
                    titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// El acuse de rollo como reporte papel-y-rollo — las mismas definiciones
        /// de los demás papeles operativos.
        /// </summary>
        internal static DevExpress.XtraReports.UI.XtraReport ReporteRollo(DatosAcuseAlmacen datos, FormatoImpresion formato,
            PapelEstructuradoReport.Estilo estilo, string nombre) =>
            PapelEstructuradoReport.Crear(Core.Impresion.AcuseAlmacenRollo.Estructurado(datos),
                formato, estilo, nombre);

        // El documento se arma con la forma del papel destino.
        private static void ImprimirRolloGrafico(DatosAcuseAlmacen datos, FormatoImpresion formato,
            SalidaImpresion salida, string impresora, string documento, RegistroImpresion registro,
            ContextoImpresion ctx, bool previa, string nombre)
        {
            // Builds the report with the style derived from the roll format and sends it to
            // SalidaGrafica together with the log entry.
            try
            {
                DevExpress.XtraReports.UI.XtraReport reporte = ReporteRollo(
                    datos, formato, PapelEstructuradoReport.Estilo.DeLaCaja(formato), nombre);
                SalidaGrafica.Imprimir(reporte, salida, impresora, documento, registro, ctx, previa);
            }
            catch (Exception ex)   // el acuse ya está guardado: el fallo es aviso
            {
                // The error is shown with the document and printer as context and is not rethrown,
                // so the caller returns normally.
                Diagnostico.ErroresUi.Mostrar(null, "MovimientoInventarioPrintService.RolloConDiseno",
                    "No se pudo imprimir el acuse " + datos.Folio
                    + ". El movimiento ya está guardado: se puede reimprimir.",
                    ex, "Documento=" + documento + "; Impresora=" + impresora);
            }
        }

        // ===== Documento a partir del tipo de movimiento =====
        /// <summary>
        /// El documento de configuración del acuse según el tipo de movimiento.
        /// </summary>
        public static string DocumentoDelMovimiento(string tipoMovimiento) =>
            Core.Impresion.DestinoImpresora.DocumentoDelMovimiento(tipoMovimiento);

        /// <summary>
        /// An unregistered document, or one without a format key, uses
        /// FORMATO_IMPRESION_MOV_INVENTARIO.
        /// </summary>
        private static string ClaveFormatoDe(string documento) =>
            DocumentosImpresion.Buscar(documento)?.ClaveFormato ?? "FORMATO_IMPRESION_MOV_INVENTARIO";

        /// <summary>
        /// Used only by ExportarPdf and ExportarExcel, which have no resolved output and need a
        /// page format of their own.
        /// </summary>
        private static FormatoImpresion FormatoHoja(string tipoMovimiento)
        {
            var f = FormatoImpresion.Para(ClaveFormatoDe(DocumentoDelMovimiento(tipoMovimiento)));
            // El acuse de almacén no nació térmico: si la configuración trae el papel del
            // ticket por error, se usa Carta en lugar de abortar.
            return f.EsTermico ? FormatoImpresion.De(TipoFormatoImpresion.Carta) : f;
        }

        // ===== Impresión, exportación y vista previa según el diseño configurado =====
        private static void ImprimirHoja(DatosMovimientoImpresion d, FormatoImpresion formato, SalidaImpresion salida)
        {
            // Builds the template report for the resolved format and wraps it in a DevExpress
            // print tool.
            var tool = new ReportPrintTool(ConstruirReportePlantilla(d, formato), false);
            string documento = DocumentoDelMovimiento(d.TipoMovimiento);
            var registro = new RegistroImpresion(documento, d.Folio);
            // When ImprimirSiHayImpresora returns false, the same tool and log entry go to
            // preview, so the document is still shown.
            if (!PrintCopiesHelper.ImprimirSiHayImpresora(tool, salida, documento, registro))
                PrintCopiesHelper.Previa(tool, documento, registro);
        }

        /// <summary>
        /// Builds the sheet and writes it to a PDF file, creating the folder first when the path
        /// includes one. The report is disposed when the method returns.
        /// </summary>
        public void ExportarPdf(string rutaPdf, DatosMovimientoImpresion d) // archivo manual
        {
            using var report = ConstruirReportePlantilla(d, FormatoHoja(d.TipoMovimiento));
            string dir = Path.GetDirectoryName(rutaPdf);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            report.ExportToPdf(rutaPdf);
        }

        /// <summary>
        /// Same as ExportarPdf, but writes an .xlsx file.
        /// </summary>
        public void ExportarExcel(string rutaXlsx, DatosMovimientoImpresion d) // archivo manual
        {
            using var report = ConstruirReportePlantilla(d, FormatoHoja(d.TipoMovimiento));
            string dir = Path.GetDirectoryName(rutaXlsx);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            report.ExportToXlsx(rutaXlsx);
        }

        // ===== Armado a partir de la plantilla configurable (Diseñar Ticket) =====
        internal static XtraReport ConstruirReportePlantilla(DatosMovimientoImpresion d, FormatoImpresion formato)
        {
            // The page format is applied before the data and parameters are set.
            var report = new PlantillaImpresionService().CrearReporteMovimientoAlmacen();
            TicketVenta.AplicarFormatoPagina(report, formato);

            // Extras for the sheet are laid out for a fixed width of 90 columns, whatever the page
            // format.
            DataTable detalle = MapearDetalle(d.Detalle);
            // Extras configurables (por familia y almacén) + aviso si falta ubicación.
            int sinUbicacion = ExtrasRenglonAlmacenConfig.Aplicar(detalle, d.IdAlmacen, 90);
            // DataMember must match the table name "Detalle" set in MapearDetalle, or the report
            // binds no rows.
            var ds = new DataSet("MovimientoAlmacen");
            ds.Tables.Add(detalle);
            report.DataSource = ds;
            report.DataMember = "Detalle";

            // Any casing of "Compra" gets the purchase title. Other types are appended to the
            // title as passed.
            bool esCompra = string.Equals(d.TipoMovimiento, "Compra", StringComparison.OrdinalIgnoreCase);
            var config = new ConfigService();
            var (tiendaNombre, tiendaDireccion) = ObtenerTienda();
            // La impresión lleva la CAJA por su NOMBRE (cae al Id solo
            // ante instalaciones viejas donde esté vacío).
            // Jamás "Caja 0" en un papel.
            string cajaNombre = !string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCaja)
                ? Program.UsuarioActual.NombreCaja
                : ((Program.IdCaja ?? 0) > 0 ? Program.IdCaja.Value.ToString("D2") : string.Empty);

            // When the user has no cash-register name, the register id is used in two digits (3
            // prints as "03"). With neither, the field is empty.
            SetParam(report, "Titulo", esCompra ? "COMPRA · ENTRADA A ALMACÉN" : "MOVIMIENTO DE ALMACÉN · " + d.TipoMovimiento);
            SetParam(report, "Caja", cajaNombre);
            // Date and time go into separate parameters, and the time is filled only when the
            // value has one.
            SetParam(report, "Fecha", FormatoFechaDocumento.SoloFecha(d.Fecha));
            SetParam(report, "Hora", FormatoFechaDocumento.SoloHoraSiLaTrae(d.Fecha));
            SetParam(report, "Folio", d.Folio);
            SetParam(report, "Usuario", d.Usuario);
            SetParam(report, "Almacen", d.AlmacenOrigen);
            SetParam(report, "AlmacenDestino", d.AlmacenDestino ?? string.Empty);
            SetParam(report, "Tienda", tiendaNombre);
            SetParam(report, "DireccionTienda", tiendaDireccion);
            SetParam(report, "Observaciones", d.Observaciones ?? string.Empty);
            SetParam(report, "Referencia", (d.Referencia ?? string.Empty).Trim());
            // Aviso de artículos sin ubicación asignada en el almacén.
            SetParam(report, "AvisoUbicaciones", sinUbicacion > 0
                ? (sinUbicacion == 1 ? "1 articulo de este documento no tiene ubicacion asignada en el almacen."
                   : $"{sinUbicacion} articulos de este documento no tienen ubicacion asignada en el almacen.")
                : string.Empty);
            // Free header and footer texts are read from the configuration keys RPT_ENCABEZADO and
            // RPT_PIE_PAGINA.
            SetParam(report, "Encabezado", config.Get("RPT_ENCABEZADO"));
            SetParam(report, "PiePagina", config.Get("RPT_PIE_PAGINA"));

            // Every provider field is empty when the id is 0 or the lookup fails. The name then
            // falls back to d.Proveedor.
            var (provClave, provRfc, provNombre, provRazon, provDireccion, provCorreo) = ObtenerProveedor(d.IdProveedor);
            SetParam(report, "ProvClave", provClave);
            SetParam(report, "ProvRFC", provRfc);
            SetParam(report, "ProvNombre", string.IsNullOrWhiteSpace(provNombre) ? (d.Proveedor ?? string.Empty) : provNombre);
            SetParam(report, "ProvRazon", provRazon);
            SetParam(report, "ProvDireccion", provDireccion);
            SetParam(report, "ProvCorreo", provCorreo);

            // Same derivation as the roll: the subtotal sums the mapped "Total" column when
            // d.Subtotal is 0, and the total falls back to the subtotal.
            decimal sub = d.Subtotal > 0 ? d.Subtotal : detalle.AsEnumerable().Sum(r => ToDecimal(r, "Total"));
            decimal tot = d.Total > 0 ? d.Total : sub;
            SetParam(report, "Subtotal", sub);
            SetParam(report, "Descuentos", d.Descuentos);
            // Taxes are passed as given, never derived from the detail.
            SetParam(report, "Impuestos", d.Impuestos);
            SetParam(report, "Total", tot);

            // Bloque de totales: etiquetas e importes, un renglón por línea.
            System.Text.StringBuilder totalEtiquetas = new();
            // The labels and amounts are built in parallel, with one line per breakdown row in
            // each string.
            System.Text.StringBuilder totalImportes = new();

            // subtotal, descuentos, ieps, iva, impuestos, total — el mismo desglose
            // que los tickets.
            var conciliacion = DesgloseDocumentoAlmacen.Armar(
                sub, d.Descuentos, d.Iva, d.Ieps, tot, DesgloseImpuestosConfig.Activo);
            // Solo los renglones sin énfasis; el total va aparte.
            int renglonesSinEnfasis = 0;
            // Emphasized (Fuerte) rows are skipped here, and the separator goes only between kept
            // rows. For example, three kept rows produce "A⏎B⏎C" with a count of 3.
            foreach (var renglon in conciliacion.Renglones)
            {
                if (renglon.Fuerte) continue;
                if (renglonesSinEnfasis > 0)
                {
                    totalEtiquetas.Append(Environment.NewLine);
                    totalImportes.Append(Environment.NewLine);
                }
                totalEtiquetas.Append(renglon.Etiqueta);
                // Amounts use es-MX formatting, for example 1234.5 becomes "$ 1,234.50".
                totalImportes.Append(renglon.Importe.ToString("$ #,##0.00",
                    CultureInfo.GetCultureInfo("es-MX")));
                renglonesSinEnfasis++;
            }
            // The count of kept rows is passed so the block sizes itself, but only when the report
            // is a MovimientoAlmacenReport.
            SetParam(report, "TotalesEtiquetas", totalEtiquetas.ToString());
            SetParam(report, "TotalesImportes", totalImportes.ToString());

            // El bloque se acomoda a su número de renglones.
            if (report is Impresion.MovimientoAlmacenReport movHoja)
                movHoja.AcomodarTotales(renglonesSinEnfasis);

            // Bloque de pagos (compras). Salta solo si no llegaron pagos.
            (string nombres, string montos) = FormatearPagos(d.Pagos);
            // Both texts are empty when no payment table arrived, when its columns are not found,
            // or when every row is filtered out.
            SetParam(report, "PagosNombres", nombres);
            SetParam(report, "PagosMontos", montos);

            // Timbrado (compras facturadas). Vacío si no hay UUID/OC.
            SetParam(report, "Uuid", (d.UuidCfdi ?? string.Empty).Trim().ToUpperInvariant());
            // The order number prints as "#" plus the id in invariant digits, for example "#12".
            // An id of 0 or less leaves it empty.
            SetParam(report, "OrdenCompra", d.IdOrdenCompra > 0 ? "#" + d.IdOrdenCompra.ToString(CultureInfo.InvariantCulture) : string.Empty);

            // El estilo impreso de Configuración › Reportes (marca de agua, logo) se
            // aplica también a este documento.
            var cfgReporte = ReporteConfig.Cargar();
            // The letterhead comes from the saved report configuration loaded just above.
            var membrete = EstiloImpreso.LeerMembrete(cfgReporte);
            SetParam(report, "EmisorNombre", membrete.Nombre);
            // RFC and contact are joined with "  ·  ", and empty parts are dropped, so a missing
            // RFC leaves only the contact.
            SetParam(report, "EmisorDatos", string.Join("  ·  ",
                new[] { membrete.Rfc.Length > 0 ? "RFC: " + membrete.Rfc : "", membrete.Contacto }
                    .Where(x => x.Length > 0)));
            SetParam(report, "PieImpresion", EstiloImpreso.TextoPie(cfgReporte, "Impreso"));
            // Resumen de unidades del documento.
            SetParam(report, "Resumen", AcuseAlmacenHoja.Resumen(
                detalle.AsEnumerable().Select(r => (ToDecimal(r, "Cantidad"), r["Unidad"]?.ToString()))));
            // Styling, logo and signature lines apply only to a MovimientoAlmacenReport. The
            // signature labels come from INV_ACUSE_FIRMAS, with "Entregó|Recibió|Autorizó" passed
            // as the default.
            if (report is Impresion.MovimientoAlmacenReport movAlmacen)
            {
                movAlmacen.AplicarEstilo(cfgReporte, EstiloImpreso.Logo());
                // Firmas de los acuses de almacén (rotulado configurable).
                movAlmacen.AgregarFirmas(FirmasDocumento.Resolver(
                    config.Get("INV_ACUSE_FIRMAS"), "Entregó|Recibió|Autorizó"));
            }

            // The caller owns the returned report: ImprimirHoja hands it to the print tool, and
            // the exports dispose it.
            return report;
        }

        /// <summary>
        /// A parameter is looked up by name ignoring case, and a name the template lacks is
        /// silently skipped, so templates may omit any field.
        /// </summary>
        private static void SetParam(XtraReport report, string nombre, object valor)
        {
            var p = report.Parameters.Cast<Parameter>().FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (p == null) return;
            p.Visible = false;                 // nunca preguntar por el valor al imprimir/previsualizar
            // Hiding the parameter keeps the viewer from prompting for it. The value goes through
            // ReportParamGuard before it is assigned.
            p.Value = ReportParamGuard.ValorSeguro(p, valor);
        }

        /// <summary>
        /// Produces a fixed 11-column "Detalle" table whatever the caller's schema. Each target
        /// column is filled from the first candidate source column found, or with 0 or an empty
        /// string when none exists.
        /// </summary>
        private static DataTable MapearDetalle(DataTable src)
        {
            var dt = new DataTable("Detalle");
            dt.Columns.Add("IdArticulo", typeof(int));
            dt.Columns.Add("Familia", typeof(string));
            dt.Columns.Add("Clave", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal));
            dt.Columns.Add("Unidad", typeof(string));
            dt.Columns.Add("CantidadAuxiliar", typeof(decimal));
            dt.Columns.Add("UnidadAuxiliar", typeof(string));
            dt.Columns.Add("CostoUnitario", typeof(decimal));
            dt.Columns.Add("Descuento", typeof(decimal));
            dt.Columns.Add("Total", typeof(decimal));

            string cClave = Primera(src, "Clave", "clave", "Codigo", "codigo", "SKU");
            string cNombre = Primera(src, "Nombre", "ArticuloNombre", "Descripcion");
            string cCant = Primera(src, "Cantidad", "cantidad");
            string cUnidad = Primera(src, "Unidad", "unidad");
            string cCosto = Primera(src, "CostoUnitario", "PrecioUnitario", "Costo", "costo");
            string cCantAux = Primera(src, "CantidadAuxiliar", "cantidad_auxiliar");
            string cUnidAux = Primera(src, "UnidadAuxiliar", "unidad_auxiliar");
            string cDesc = Primera(src, "Descuento", "descuento");
            string cTotal = Primera(src, "Total", "Importe", "importe");
            string cId = Primera(src, "IdArticulo", "id_articulo", "IdArt");
            string cFamilia = Primera(src, "Familia", "familia", "NombreFamilia", "FamiliaNombre");

            // A source row that holds only empty values still yields a row here, with zeros and
            // empty strings.
            foreach (DataRow r in src.Rows)
            {
                decimal cant = cCant != null ? ToDecimal(r, cCant) : 0m;
                decimal cos = cCosto != null ? ToDecimal(r, cCosto) : 0m;
                // Without a total column, the amount is quantity times cost rounded to 2 places:
                // 2.5 × 10.10 gives 25.25.
                decimal ttl = cTotal != null ? ToDecimal(r, cTotal) : Math.Round(cant * cos, 2);
                DataRow nr = dt.NewRow();
                // A DBNull article id, or a missing id column, becomes 0.
                nr["IdArticulo"] = cId != null && r[cId] != DBNull.Value ? Convert.ToInt32(r[cId]) : 0;
                nr["Familia"] = cFamilia != null ? (r[cFamilia]?.ToString() ?? string.Empty) : string.Empty;
                nr["Clave"] = cClave != null ? (r[cClave]?.ToString() ?? string.Empty) : string.Empty;
                nr["Nombre"] = cNombre != null ? (r[cNombre]?.ToString() ?? string.Empty) : string.Empty;
                nr["Cantidad"] = cant;
                nr["Unidad"] = cUnidad != null ? (r[cUnidad]?.ToString() ?? string.Empty) : string.Empty;
                nr["CantidadAuxiliar"] = cCantAux != null ? ToDecimal(r, cCantAux) : 0m;
                nr["UnidadAuxiliar"] = cUnidAux != null ? (r[cUnidAux]?.ToString() ?? string.Empty) : string.Empty;
                nr["CostoUnitario"] = cos;
                nr["Descuento"] = cDesc != null ? ToDecimal(r, cDesc) : 0m;
                nr["Total"] = ttl;
                dt.Rows.Add(nr);
            }
            return dt;
        }

        /// <summary>
        /// Returns the first candidate that exists as a column, or null when none does, so callers
        /// test for null before indexing.
        /// </summary>
        private static string Primera(DataTable dt, params string[] candidatos) =>
            candidatos.FirstOrDefault(dt.Columns.Contains);

        /// <summary>
        /// The name starts from the session and is replaced by the database name only when that is
        /// not empty. The address comes only from the database.
        /// </summary>
        private static (string Nombre, string Direccion) ObtenerTienda()
        {
            string nombre = Program.UsuarioActual?.NombreTienda ?? string.Empty;
            string direccion = string.Empty;
            try
            {
                // Program.IdTienda takes precedence over the user's store. Without a positive id,
                // the database is not queried.
                int idTienda = Program.IdTienda > 0 ? Program.IdTienda : Program.UsuarioActual?.IdTienda ?? 0;
                if (idTienda <= 0) return (nombre, direccion);
                using var conn = Helpers.SqlConnectionFactory.OpenNew("ObtenerTienda");
                // The id is sent as a parameter, and only the first matching row is read.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT TOP 1 * FROM dbo.Tiendas WHERE IdTienda = @id", conn);
                cmd.Parameters.AddWithValue("@id", idTienda);
                using var dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    string n = Str(dr, "Nombre", "Descripcion", "Tienda"); if (n.Length > 0) nombre = n;
                    direccion = Str(dr, "Direccion", "Domicilio");
                }
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[MovimientoPrint] tienda: " + ex.Message); }
            // On any database error, the result keeps whatever the session provided.
            return (nombre, direccion);
        }

        /// <summary>
        /// Returns six empty strings when the id is 0 or less, when no row matches, or when the
        /// query throws. Each field accepts several possible column names.
        /// </summary>
        private static (string Clave, string Rfc, string Nombre, string Razon, string Direccion, string Correo) ObtenerProveedor(int idProveedor)
        {
            if (idProveedor <= 0) return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            try
            {
                using var conn = Helpers.SqlConnectionFactory.OpenNew("ObtenerProveedor");
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT TOP 1 * FROM dbo.Proveedores WHERE IdProveedor = @id", conn);
                cmd.Parameters.AddWithValue("@id", idProveedor);
                using var dr = cmd.ExecuteReader();
                if (dr.Read())
                    return (Str(dr, "Clave", "Codigo"), Str(dr, "RFC"), Str(dr, "Nombre"),
                            Str(dr, "RazonSocial", "Razon"), Str(dr, "Direccion", "Domicilio"),
                            Str(dr, "Email", "Correo"));
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[MovimientoPrint] proveedor: " + ex.Message); }
            return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Bloque de forma de pago de los acuses: una fila por pago (forma + importe),
        /// omitiendo los que no traen forma o cuyo importe no es positivo.
        /// </summary>
        private static (string Nombres, string Montos) FormatearPagos(DataTable pagos)
        {
            // A null table, an empty table, or a table missing either column yields two empty
            // texts.
            if (pagos == null || pagos.Rows.Count == 0) return (string.Empty, string.Empty);
            string colF = Primera(pagos, "FormaPago", "Forma", "Nombre", "forma_pago");
            string colM = Primera(pagos, "Monto", "monto", "Importe", "importe");
            if (colF == null || colM == null) return (string.Empty, string.Empty);
            var nombres = new System.Text.StringBuilder();
            var montos = new System.Text.StringBuilder();
            int n = 0;
            foreach (DataRow r in pagos.Rows)
            {
                string forma = r[colF]?.ToString() ?? string.Empty;
                decimal monto = ToDecimal(r, colM);
                // Payments with a blank form or a non-positive amount are omitted from both texts,
                // keeping the lines aligned.
                if (string.IsNullOrWhiteSpace(forma) || monto <= 0) continue;
                if (n > 0) { nombres.Append("\r\n"); montos.Append("\r\n"); }
                nombres.Append(forma);
                // Uses "N2" in the current culture, unlike the es-MX format used for totals.
                montos.Append("$ " + monto.ToString("N2"));
                n++;
            }
            return (nombres.ToString(), montos.ToString());
        }

        /// <summary>
        /// Returns the trimmed value of the first candidate column that exists and is not DBNull.
        /// Any exception on a candidate moves on to the next one, and no match gives an empty
        /// string.
        /// </summary>
        private static string Str(Microsoft.Data.SqlClient.SqlDataReader dr, params string[] cands)
        {
            foreach (var c in cands)
                try { if (HasColumn(dr, c) && dr[c] != DBNull.Value) return dr[c]?.ToString()?.Trim() ?? string.Empty; }
                catch { }
            return string.Empty;
        }

        /// <summary>
        /// Compares column names ignoring case by scanning every field of the reader.
        /// </summary>
        private static bool HasColumn(Microsoft.Data.SqlClient.SqlDataReader dr, string name)
        {
            for (int i = 0; i < dr.FieldCount; i++)
                if (string.Equals(dr.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// A missing column or DBNull gives 0. Any other value is converted to text and parsed with
        /// the current culture, and text that does not parse also gives 0.
        /// </summary>
        private static decimal ToDecimal(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0m;
            return decimal.TryParse(row[column]?.ToString(), out var v) ? v : 0m;
        }
    }
}
