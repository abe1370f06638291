/*
 * Builds and outputs the printed form of a CFDI type P payment receipt (REP) for one row of
 * dbo.PagosCFDI, either on screen, on a printer or as a PDF. LeerDatos assembles one
 * ComplementoPagoPrintData by reading the header and related invoices from SQL Server, then the
 * company identity, then the stamped XML, which overwrites whatever it carries. When the XML has
 * no usable payments, they are taken from dbo.PagosCFDIPago or, failing that, built as a single
 * payment. A custom template is tried first, and the built-in ComplementoPagoReport is used
 * whenever that fails. Both report paths then receive the company parameters before output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Representación impresa del CFDI 4.0 de tipo P — REP (Pago 2.0).
    ///
    /// Los datos fiscales salen del XML timbrado cuando existe: es el documento que firmó el PAC. La BD solo completa
    /// lo que el XML no trae.
    /// </summary>
    public sealed class ComplementoPagoPrintService
    {
        /// <summary>
        /// Working model for one payment receipt. Database values are written first, then
        /// overwritten by the stamped XML wherever the XML has the attribute, so its defaults only
        /// survive when neither source supplies a value.
        /// </summary>
        private sealed class ComplementoPagoPrintData
        {
            public int IdPagoCfdi { get; set; }
            public int IdFactura { get; set; }
            /// <summary>
            /// Kept as "P" unless the XML root carries a Serie attribute.
            /// </summary>
            public string SerieComprobante { get; set; } = "P";
            public string Folio { get; set; } = string.Empty;
            public DateTime? FechaComprobante { get; set; }
            public string LugarExpedicion { get; set; } = string.Empty;

            public string EmisorRfc { get; set; } = string.Empty;
            public string EmisorNombre { get; set; } = string.Empty;
            public string EmisorRegimen { get; set; } = string.Empty;

            public string ReceptorRfc { get; set; } = string.Empty;
            public string ReceptorNombre { get; set; } = string.Empty;
            public string ReceptorCp { get; set; } = string.Empty;
            public string ReceptorRegimen { get; set; } = string.Empty;
            /// <summary>
            /// Stays "CP01" when the XML has no UsoCFDI attribute on Receptor or there is no XML at
            /// all.
            /// </summary>
            public string UsoCfdi { get; set; } = "CP01";

            public string UuidFacturaRelacionada { get; set; } = string.Empty;
            public string UuidComplemento { get; set; } = string.Empty;
            public string SerieFactura { get; set; } = string.Empty;
            public string FolioFactura { get; set; } = string.Empty;
            public DateTime FechaPago { get; set; }
            public DateTime? FechaTimbrado { get; set; }
            public string Moneda { get; set; } = "MXN";
            public string MonedaDocumentoRelacionado { get; set; } = "MXN";
            public string FormaPago { get; set; } = string.Empty;
            /// <summary>
            /// NumParcialidad and the three Imp fields below copy the first related document when
            /// the XML supplies documents; they summarise that document and are not totals across
            /// all documents.
            /// </summary>
            public int NumParcialidad { get; set; }
            public decimal Monto { get; set; }
            public decimal ImpSaldoAnterior { get; set; }
            public decimal ImpPagado { get; set; }
            public decimal ImpSaldoInsoluto { get; set; }
            /// <summary>
            /// Zero means "not known yet": it comes from Pagos20 Totales when present, and
            /// LeerDatos otherwise sums the payment amounts.
            /// </summary>
            public decimal MontoTotalPagos { get; set; }

            public string RfcPac { get; set; } = string.Empty;
            public string SelloSat { get; set; } = string.Empty;
            public string SelloCfdi { get; set; } = string.Empty;
            /// <summary>
            /// Only filled when the XML has a TimbreFiscalDigital node; it is built from that
            /// node's attributes in EnriquecerDesdeXml.
            /// </summary>
            public string CadenaOriginal { get; set; } = string.Empty;
            public string NoCertificadoEmisor { get; set; } = string.Empty;
            public string NoCertificadoSat { get; set; } = string.Empty;
            /// <summary>
            /// Computed last in LeerDatos, because it needs the UUID, both RFCs and the CFDI seal
            /// that the XML may have replaced.
            /// </summary>
            public string QrSat { get; set; } = string.Empty;
            public string Estatus { get; set; } = string.Empty;
            /// <summary>
            /// Flat list of all paid invoices across every payment; the template path prints from
            /// this list while the built-in report prints through Pagos.
            /// </summary>
            public List<ComplementoPagoDocumentoPrintData> DocumentosRelacionados { get; set; } = new();
            public List<ComplementoPagoPagoPrintData> Pagos { get; set; } = new();
        }

        /// <summary>
        /// One Pago node of the receipt, with only the invoices that it pays.
        /// </summary>
        private sealed class ComplementoPagoPagoPrintData
        {
            /// <summary>
            /// 1-based position; from the XML it is the node's order in the document, from the
            /// database it is the Orden column.
            /// </summary>
            public int Orden { get; set; } = 1;
            public DateTime? FechaPago { get; set; }
            public string FormaPago { get; set; } = string.Empty;
            public string Moneda { get; set; } = "MXN";
            /// <summary>
            /// Stays 1 unless a TipoCambioP greater than zero is parsed or the database column is
            /// not NULL.
            /// </summary>
            public decimal TipoCambio { get; set; } = 1m;
            public decimal Monto { get; set; }
            public string NumOperacion { get; set; } = string.Empty;
            public string RfcEmisorCtaOrd { get; set; } = string.Empty;
            public string NomBancoOrdExt { get; set; } = string.Empty;
            public string CtaOrdenante { get; set; } = string.Empty;
            public string RfcEmisorCtaBen { get; set; } = string.Empty;
            public string CtaBeneficiario { get; set; } = string.Empty;
            public List<ComplementoPagoDocumentoPrintData> Documentos { get; set; } = new();
        }

        /// <summary>
        /// One paid invoice (DoctoRelacionado) within a payment.
        /// </summary>
        private sealed class ComplementoPagoDocumentoPrintData
        {
            public int IdFactura { get; set; }
            public string SerieFactura { get; set; } = string.Empty;
            public string FolioFactura { get; set; } = string.Empty;
            public string UuidFactura { get; set; } = string.Empty;
            public string MonedaDr { get; set; } = "MXN";
            public int NumParcialidad { get; set; }
            public decimal ImpSaldoAnterior { get; set; }
            public decimal ImpPagado { get; set; }
            public decimal ImpSaldoInsoluto { get; set; }
            /// <summary>
            /// Links the document to a row of dbo.PagosCFDIPago; it is 0 when the detail table
            /// lacks that column, and XML documents never set it.
            /// </summary>
            public int IdPagoCFDIPago { get; set; }
            /// <summary>
            /// Tax summary text, filled only from the XML by DescribirImpuestosDr; database
            /// documents leave it empty.
            /// </summary>
            public string ImpuestosLinea { get; set; } = string.Empty;
        }

        /// <summary>
        /// Shared by the template checks and the template report creation for this instance.
        /// </summary>
        private readonly PlantillaImpresionService _plantillaService = new PlantillaImpresionService();

        /// <summary>
        /// Printing entry point: resolves the output, loads the data, builds the report, then
        /// either previews it or prints the requested copies and logs the job.
        /// </summary>
        public void ImprimirComplementoPago(int idPagoCfdi, bool mostrarPreview = true)
        {
            var salida = SalidaImpresionUi.Resolver(null, "COMPLEMENTO_PAGO", ComplementoPagoFormato.Resolver(), null, mostrarPreview);
            // A null output means nothing is printed and nothing is logged.
            if (salida == null) return;

            var data = LeerDatos(idPagoCfdi);
            // The template report is tried first; the built-in one uses the paper format already
            // resolved for this output.
            var report = CrearReporteDesdePlantilla(data) ?? CrearReporte(data, salida.Formato);
            AplicarParametrosEmpresa(report, data);

            var tool = new ReportPrintTool(report);
            // The log key is the receipt UUID, or series plus folio when there is no UUID, or the
            // numeric id when both are blank.
            var identificador = string.IsNullOrWhiteSpace(data.UuidComplemento)
                ? $"{data.SerieComprobante}{data.Folio}".Trim()
                : data.UuidComplemento;
            var registro = new RegistroImpresion("COMPLEMENTO_PAGO", string.IsNullOrWhiteSpace(identificador)
                ? idPagoCfdi.ToString()
                : identificador);

            if (mostrarPreview)
            {
                // The preview is logged before the dialog opens, with no printer and zero copies.
                BitacoraImpresionService.Registrar(registro, null, 0, true);
                tool.ShowPreviewDialog();
            }
            else
            {
                // With no printer name the default printer is used through the parameterless Print
                // overload.
                var impresora = salida.Hay ? PrinterResolver.ResolverImpresora(salida.Impresora) : null;
                // Copias of 0 or less prints nothing, but the job is still logged with that count.
                for (var i = 0; i < salida.Copias; i++)
                {
                    if (string.IsNullOrWhiteSpace(impresora)) tool.Print();
                    else tool.Print(impresora);
                }
                BitacoraImpresionService.Registrar(registro, impresora, salida.Copias, false);
            }
        }

        /// <summary>
        /// Writes the PDF to rutaPdf and returns the bytes read back from that file. An optional
        /// XML string takes priority over the stored XML, so a receipt can be rendered from XML
        /// that is not yet saved.
        /// </summary>
        public byte[] ExportarComplementoPagoPdf(int idPagoCfdi, string rutaPdf, string? xmlTimbradoOverride = null)
        {
            var data = LeerDatos(idPagoCfdi, xmlTimbradoOverride);
            var report = CrearReporteDesdePlantilla(data) ?? CrearReporte(data);
            AplicarParametrosEmpresa(report, data);

            var directorio = Path.GetDirectoryName(rutaPdf) ?? AppDomain.CurrentDomain.BaseDirectory;
            // The target folder is created first so ExportToPdf has a directory to write into.
            Directory.CreateDirectory(directorio);
            report.ExportToPdf(rutaPdf);
            return File.ReadAllBytes(rutaPdf);
        }

        /// <summary>
        /// Exports to the system temp folder and returns the path; the caller owns the file and its
        /// removal.
        /// </summary>
        public string ExportarComplementoPagoPdfTemporal(int idPagoCfdi)
        {
            // The name combines the id with the system clock to the second, as given by
            // HorarioSistema.Ahora.
            var fileName = $"ComplementoPago_{idPagoCfdi}_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.pdf";
            var rutaPdf = Path.Combine(Path.GetTempPath(), fileName);

            ExportarComplementoPagoPdf(idPagoCfdi, rutaPdf);
            return rutaPdf;
        }

        /// <summary>
        /// Returns null in every case where the custom layout cannot be used: no layout registered,
        /// required controls missing, or any exception while creating or filling it. Callers then
        /// fall back to CrearReporte.
        /// </summary>
        private XtraReport? CrearReporteDesdePlantilla(ComplementoPagoPrintData data)
        {
            try
            {
                if (!_plantillaService.HayLayoutPersonalizado("COMPLEMENTO_PAGO"))
                {
                    return null;
                }

                var report = _plantillaService.CrearReporteComplementoPago();
                // A layout that lacks any expected control is rejected as a whole rather than
                // printed half-filled.
                if (!AplicarDatosAReportePlantilla(report, data))
                {
                    return null;
                }

                return report;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills a custom layout by control name. It returns false before writing anything if any
        /// of the eight named controls is missing or of another type. Documents come from the flat
        /// DocumentosRelacionados list.
        /// </summary>
        private static bool AplicarDatosAReportePlantilla(XtraReport report, ComplementoPagoPrintData data)
        {
            var lblComprobante = BuscarControlPorNombre<XRLabel>(report, "lblComprobante");
            var lblEmisor = BuscarControlPorNombre<XRLabel>(report, "lblEmisor");
            var lblReceptor = BuscarControlPorNombre<XRLabel>(report, "lblReceptor");
            var lblDatosPago = BuscarControlPorNombre<XRLabel>(report, "lblDatosPago");
            var lblTimbre = BuscarControlPorNombre<XRLabel>(report, "lblTimbre");
            var lblQrTexto = BuscarControlPorNombre<XRLabel>(report, "lblQrTexto");
            var qr = BuscarControlPorNombre<XRBarCode>(report, "qrSat");
            var tblDocumentos = BuscarControlPorNombre<XRTable>(report, "tblDocumentos");

            // Every control is checked before any text is set, so a rejected layout is left
            // untouched.
            if (lblComprobante == null || lblEmisor == null || lblReceptor == null || lblDatosPago == null ||
                lblTimbre == null || lblQrTexto == null || qr == null || tblDocumentos == null)
            {
                return false;
            }

            lblComprobante.Text = $"Comprobante: {data.SerieComprobante}{data.Folio}    UUID: {data.UuidComplemento}";
            lblEmisor.Text = $"EMISOR\nRFC: {data.EmisorRfc}\nNombre: {data.EmisorNombre}\nRégimen fiscal: {data.EmisorRegimen}\nLugar expedición: {data.LugarExpedicion}";
            lblReceptor.Text = $"RECEPTOR\nRFC: {data.ReceptorRfc}\nNombre: {data.ReceptorNombre}\nCP fiscal: {data.ReceptorCp}\nRégimen fiscal: {data.ReceptorRegimen}\nUso CFDI: {data.UsoCfdi}";
            lblDatosPago.Text =
                $"DATOS DEL PAGO\n" +
                $"Fecha comprobante: {ToFecha(data.FechaComprobante)}\n" +
                $"Fecha timbrado: {ToFecha(data.FechaTimbrado)}\n" +
                $"Fecha pago: {ToFecha(data.FechaPago)}\n" +
                $"Forma pago SAT: {data.FormaPago}\n" +
                $"Moneda: {data.Moneda}\n" +
                $"Monto total pago: {data.Monto:N2}\n" +
                $"Estatus: {data.Estatus}";
            lblTimbre.Text =
                $"RFC PAC: {data.RfcPac}\n" +
                $"Sello CFDI: {Acortar(data.SelloCfdi)}\n" +
                $"Sello SAT: {Acortar(data.SelloSat)}\n" +
                $"Cadena original: {Acortar(data.CadenaOriginal)}";
            lblQrTexto.Text = data.QrSat;
            qr.Text = data.QrSat;

            // Keeps only the first row, which is taken to be the layout's header, and removes rows
            // left from earlier runs or from the design.
            while (tblDocumentos.Rows.Count > 1)
            {
                tblDocumentos.Rows.RemoveAt(tblDocumentos.Rows.Count - 1);
            }
            // Column widths 90+240+45+55+90+90+90 add up to 700. A NumParcialidad of 0 or less
            // prints as blank here.
            foreach (var doc in data.DocumentosRelacionados)
            {
                var fila = new XRTableRow();
                fila.Cells.Add(Celda($"{doc.SerieFactura}{doc.FolioFactura}", 90f));
                fila.Cells.Add(Celda(doc.UuidFactura, 240f));
                fila.Cells.Add(Celda(doc.NumParcialidad <= 0 ? string.Empty : doc.NumParcialidad.ToString(), 45f));
                fila.Cells.Add(Celda(doc.MonedaDr, 55f));
                fila.Cells.Add(Celda(doc.ImpSaldoAnterior.ToString("N2"), 90f, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
                fila.Cells.Add(Celda(doc.ImpPagado.ToString("N2"), 90f, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
                fila.Cells.Add(Celda(doc.ImpSaldoInsoluto.ToString("N2"), 90f, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
                tblDocumentos.Rows.Add(fila);
            }
            return true;
        }

        /// <summary>
        /// Searches band by band and returns the first control whose type is T and whose name
        /// matches without regard to case. It returns null when no band contains one.
        /// </summary>
        private static T? BuscarControlPorNombre<T>(XtraReport report, string nombre) where T : XRControl
        {
            foreach (Band band in report.Bands)
            {
                var encontrado = BuscarControlRecursivo<T>(band.Controls, nombre);
                if (encontrado != null)
                {
                    return encontrado;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search: a control is tested before its children, and a control with the
        /// right name but another type is passed over while its children are still searched.
        /// </summary>
        private static T? BuscarControlRecursivo<T>(XRControlCollection controls, string nombre) where T : XRControl
        {
            foreach (XRControl control in controls)
            {
                if (control is T tipado && string.Equals(control.Name, nombre, StringComparison.OrdinalIgnoreCase))
                {
                    return tipado;
                }
                var encontrado = BuscarControlRecursivo<T>(control.Controls, nombre);
                if (encontrado != null)
                {
                    return encontrado;
                }
            }
            return null;
        }

        /// <summary>
        /// Any exception from building the identity is logged and turned into null, so the emisor
        /// fields then depend only on the XML.
        /// </summary>
        private static EmpresaIdentidad? LeerIdentidadEmpresa()
        {
            try { return new EmpresaIdentidad(); }
            catch (Exception ex)
            {
                AppLogger.Error("[ComplementoPagoPrintService] No se pudo leer la identidad de la empresa; el complemento sale sin razón social, RFC ni domicilio.", ex);
                return null;
            }
        }

        /// <summary>
        /// The receipt's emisor values are written after ParametrosEmpresa.Aplicar, so for these
        /// four parameter names they are the last values set.
        /// </summary>
        private static void AplicarParametrosEmpresa(XtraReport report, ComplementoPagoPrintData data)
        {
            ParametrosEmpresa.Aplicar(report);

            FijarSiHayDato(report, "EmpresaRazonSocial", data.EmisorNombre);
            FijarSiHayDato(report, "EmpresaRFC", data.EmisorRfc);
            FijarSiHayDato(report, "EmpresaRegimenFiscal", data.EmisorRegimen);
            FijarSiHayDato(report, "EmpresaLugarExpedicion", data.LugarExpedicion);
        }

        /// <summary>
        /// Sets a hidden report parameter by case-insensitive name and creates it as a string
        /// parameter when the report lacks it. Blank values are skipped so the existing value
        /// stays, and errors are logged rather than thrown.
        /// </summary>
        private static void FijarSiHayDato(XtraReport report, string nombre, string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return;
            }

            try
            {
                var parameter = report.Parameters.Cast<Parameter>().FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                {
                    parameter = new Parameter { Name = nombre, Type = typeof(string) };
                    report.Parameters.Add(parameter);
                }

                parameter.Visible = false;
                // The trimmed value passes through ReportParamGuard.ValorSeguro with the parameter
                // before it is assigned.
                parameter.Value = ReportParamGuard.ValorSeguro(parameter, valor.Trim());
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ComplementoPagoPrintService] No se pudo fijar el parámetro '{nombre}'.", ex);
            }
        }

        /// <summary>
        /// Loads everything needed to print one receipt. It throws InvalidOperationException when
        /// the id does not exist and lets SQL, file and XML parsing errors propagate. The steps run
        /// in a set order: documents from the database, then company identity, then XML, then
        /// payment fallbacks, then totals and QR.
        /// </summary>
        private static ComplementoPagoPrintData LeerDatos(int idPagoCfdi, string? xmlTimbradoOverride = null)
        {
            // Each optional column is probed with its own ColumnaExiste query, and a literal is
            // put in its place when the column is absent. The same header query then runs on
            // schemas with or without these columns.
            var folioExpr = ColumnaExiste("dbo.PagosCFDI", "Folio") ? "ISNULL(p.Folio, CONVERT(NVARCHAR(30), p.IdPagoCFDI))" : "CONVERT(NVARCHAR(30), p.IdPagoCFDI)";
            var uuidExpr = ColumnaExiste("dbo.PagosCFDI", "UUID") ? "ISNULL(p.UUID,'')" : "''";
            var xmlExpr = ColumnaExiste("dbo.PagosCFDI", "XMLTimbrado") ? "ISNULL(p.XMLTimbrado,'')" : "''";
            var rutaXmlExpr = ColumnaExiste("dbo.PagosCFDI", "RutaXML") ? "ISNULL(p.RutaXML,'')" : "''";
            var fechaTimbradoExpr = ColumnaExiste("dbo.PagosCFDI", "FechaTimbrado") ? "p.FechaTimbrado" : "NULL";
            var facturaSerieExpr = ColumnaExiste("dbo.Facturas", "Serie") ? "ISNULL(f.Serie,'')" : "''";
            var facturaFolioExpr = ColumnaExiste("dbo.Facturas", "Folio") ? "ISNULL(CONVERT(NVARCHAR(40),f.Folio),'')" : "''";
            // Receptor name prefers a non-empty RazonSocial and falls back to Nombre, or to an
            // empty string when neither column exists.
            var receptorNombreExpr = ColumnaExiste("dbo.Clientes", "RazonSocial") ? "ISNULL(NULLIF(c.RazonSocial,''), ISNULL(c.Nombre,''))" : (ColumnaExiste("dbo.Clientes", "Nombre") ? "ISNULL(c.Nombre,'')" : "''");
            var receptorRfcExpr = ColumnaExiste("dbo.Clientes", "RFC") ? "ISNULL(c.RFC,'')" : "''";

            const string sqlCabecera = @"
SELECT TOP 1
    p.IdPagoCFDI,
    {0} AS Folio,
    ISNULL(p.IdFactura,0) AS IdFactura,
    {1} AS SerieFactura,
    {2} AS FolioFactura,
    ISNULL(p.UUIDFactura,'') AS UUIDFactura,
    {3} AS UUIDComplemento,
    ISNULL(p.FechaPago, {6}) AS FechaPago,
    {4} AS FechaTimbrado,
    ISNULL(p.Monto,0) AS Monto,
    ISNULL(p.Moneda,'MXN') AS Moneda,
    ISNULL(p.FormaPago,'') AS FormaPago,
    ISNULL(p.Estatus,'') AS Estatus,
    {5} AS XMLTimbrado,
    {7} AS RutaXML,
    {8} AS ReceptorNombre,
    {9} AS ReceptorRFC
FROM dbo.PagosCFDI p
LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE p.IdPagoCFDI = @IdPagoCFDI";

            // The arguments are not in placeholder order: index 6 is the current SQL time used
            // when FechaPago is NULL, and indexes 7 to 9 come after it.
            var sql = string.Format(sqlCabecera, folioExpr, facturaSerieExpr, facturaFolioExpr, uuidExpr, fechaTimbradoExpr, xmlExpr, IxriZo.Configuracion.HorarioSistema.SqlAhora(), rutaXmlExpr, receptorNombreExpr, receptorRfcExpr);

            using var cn = SqlConnectionFactory.OpenNew("LeerDatos");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
            using var dr = cmd.ExecuteReader();
            // An unknown id ends the whole print or export with an exception.
            if (!dr.Read())
            {
                throw new InvalidOperationException($"No existe el complemento de pago {idPagoCfdi}.");
            }

            var data = new ComplementoPagoPrintData
            {
                IdPagoCfdi = idPagoCfdi,
                Folio = dr["Folio"]?.ToString() ?? string.Empty,
                IdFactura = Convert.ToInt32(dr["IdFactura"]),
                SerieFactura = dr["SerieFactura"]?.ToString() ?? string.Empty,
                FolioFactura = dr["FolioFactura"]?.ToString() ?? string.Empty,
                UuidFacturaRelacionada = dr["UUIDFactura"]?.ToString() ?? string.Empty,
                UuidComplemento = dr["UUIDComplemento"]?.ToString() ?? string.Empty,
                FechaPago = Convert.ToDateTime(dr["FechaPago"]),
                FechaTimbrado = dr["FechaTimbrado"] == DBNull.Value ? null : Convert.ToDateTime(dr["FechaTimbrado"]),
                Monto = Convert.ToDecimal(dr["Monto"]),
                Moneda = dr["Moneda"]?.ToString() ?? "MXN",
                FormaPago = dr["FormaPago"]?.ToString() ?? string.Empty,
                Estatus = dr["Estatus"]?.ToString() ?? string.Empty,
                ReceptorNombre = dr["ReceptorNombre"]?.ToString() ?? string.Empty,
                ReceptorRfc = dr["ReceptorRFC"]?.ToString() ?? string.Empty
            };

            // The reader is closed after the last column is read, before the following helpers
            // open their own connections.
            var xmlTimbrado = dr["XMLTimbrado"]?.ToString() ?? string.Empty;
            var rutaXml = dr["RutaXML"]?.ToString() ?? string.Empty;
            dr.Close();

            // XML source priority: explicit override, then the XMLTimbrado column, then the file
            // named by RutaXML, but only when that file exists.
            if (!string.IsNullOrWhiteSpace(xmlTimbradoOverride))
            {
                xmlTimbrado = xmlTimbradoOverride;
            }
            else if (string.IsNullOrWhiteSpace(xmlTimbrado) && !string.IsNullOrWhiteSpace(rutaXml) && File.Exists(rutaXml))
            {
                xmlTimbrado = File.ReadAllText(rutaXml);
            }

            // Database documents must be loaded before the XML is applied, since
            // EnriquecerDesdeXml matches XML documents to them by UUID to get series, folio and
            // invoice id.
            data.DocumentosRelacionados = LeerDocumentosRelacionados(data.IdPagoCfdi, data.IdFactura, data.SerieFactura, data.FolioFactura, data.UuidFacturaRelacionada);

            // El emisor se toma de la identidad de la empresa; si hay XML timbrado, éste lo reemplaza después.
            var emisorJson = LeerIdentidadEmpresa();
            // When the identity cannot be read, the emisor fields stay empty unless the XML
            // provides them.
            if (emisorJson != null)
            {
                data.EmisorRfc = emisorJson.RFC;
                data.EmisorNombre = emisorJson.RazonSocial;
                data.EmisorRegimen = emisorJson.RegimenFiscal;
                data.LugarExpedicion = emisorJson.LugarExpedicion;
            }

            if (!string.IsNullOrWhiteSpace(xmlTimbrado))
            {
                EnriquecerDesdeXml(xmlTimbrado, data);
            }

            // An XML that has no Pago with related documents leaves Pagos empty, so the database
            // payment rows are tried next.
            if (data.Pagos.Count == 0)
            {
                ArmarPagosDesdeBaseDeDatos(data);
            }

            // Last resort: a single payment holding every related document. Example: no XML and no
            // dbo.PagosCFDIPago table give one payment with the header Monto, the header FormaPago
            // and exchange rate 1.
            if (data.Pagos.Count == 0)
            {
                data.Pagos.Add(new ComplementoPagoPagoPrintData
                {
                    Orden = 1,
                    FechaPago = data.FechaPago,
                    FormaPago = data.FormaPago,
                    Moneda = data.Moneda,
                    TipoCambio = 1m,
                    Monto = data.Monto,
                    Documentos = data.DocumentosRelacionados
                });
            }

            // Example: payments of 1000.00 and 250.50 with no Totales value give MontoTotalPagos
            // 1250.50.
            if (data.MontoTotalPagos <= 0m)
            {
                data.MontoTotalPagos = data.Pagos.Sum(p => p.Monto);
            }

            data.QrSat = ConstruirQrSat(data);
            return data;
        }

        /// <summary>
        /// Builds payments from dbo.PagosCFDIPago and attaches to each the documents whose
        /// IdPagoCFDIPago equals that row's id. Payment rows that end up with no documents are left
        /// out.
        /// </summary>
        private static void ArmarPagosDesdeBaseDeDatos(ComplementoPagoPrintData data)
        {
            // Without the table Pagos stays empty and LeerDatos adds its single-payment fallback.
            if (!TablaExiste("dbo.PagosCFDIPago"))
            {
                return; // cae al fallback de un solo pago
            }

            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ArmarPagosDesdeBaseDeDatos");
                using var cmd = new SqlCommand(@"
SELECT IdPagoCFDIPago, Orden, FechaPago, FormaPago, Moneda, TipoCambio, Monto,
       ISNULL(NumOperacion,'')    AS NumOperacion,
       ISNULL(RfcEmisorCtaOrd,'') AS RfcEmisorCtaOrd,
       ISNULL(NomBancoOrdExt,'')  AS NomBancoOrdExt,
       ISNULL(CtaOrdenante,'')    AS CtaOrdenante,
       ISNULL(RfcEmisorCtaBen,'') AS RfcEmisorCtaBen,
       ISNULL(CtaBeneficiario,'') AS CtaBeneficiario
FROM dbo.PagosCFDIPago
WHERE IdPagoCFDI = @IdPagoCFDI
ORDER BY Orden, IdPagoCFDIPago", cn);
                cmd.Parameters.AddWithValue("@IdPagoCFDI", data.IdPagoCfdi);

                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    var idPago = Convert.ToInt32(dr["IdPagoCFDIPago"]);
                    var pago = new ComplementoPagoPagoPrintData
                    {
                        Orden = Convert.ToInt32(dr["Orden"]),
                        FechaPago = Convert.ToDateTime(dr["FechaPago"]),
                        FormaPago = dr["FormaPago"]?.ToString() ?? string.Empty,
                        Moneda = dr["Moneda"]?.ToString() ?? "MXN",
                        TipoCambio = dr["TipoCambio"] == DBNull.Value ? 1m : Convert.ToDecimal(dr["TipoCambio"]),
                        Monto = dr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Monto"]),
                        NumOperacion = dr["NumOperacion"]?.ToString() ?? string.Empty,
                        RfcEmisorCtaOrd = dr["RfcEmisorCtaOrd"]?.ToString() ?? string.Empty,
                        NomBancoOrdExt = dr["NomBancoOrdExt"]?.ToString() ?? string.Empty,
                        CtaOrdenante = dr["CtaOrdenante"]?.ToString() ?? string.Empty,
                        RfcEmisorCtaBen = dr["RfcEmisorCtaBen"]?.ToString() ?? string.Empty,
                        CtaBeneficiario = dr["CtaBeneficiario"]?.ToString() ?? string.Empty,
                        Documentos = data.DocumentosRelacionados.Where(d => d.IdPagoCFDIPago == idPago).ToList()
                    };

                    // A payment that no document references is not printed.
                    if (pago.Documentos.Count > 0) data.Pagos.Add(pago);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a NULL FechaPago rejected by Convert.ToDateTime, discards
                // every payment read so far so that the single-payment fallback applies instead of
                // a partial list.
                AppLogger.Debug("[ComplementoPagoPrintService.ArmarPagosDesdeBaseDeDatos] " + ex.Message);
                data.Pagos.Clear();
            }
        }

        /// <summary>
        /// Reads the paid invoices from dbo.PagosCFDIDetalle in detail-id order. When the table is
        /// missing or has no rows for this receipt, it returns one document built from the header's
        /// invoice with currency MXN and all amounts zero.
        /// </summary>
        private static List<ComplementoPagoDocumentoPrintData> LeerDocumentosRelacionados(int idPagoCfdi, int idFacturaFallback, string serieFallback, string folioFallback, string uuidFallback)
        {
            var docs = new List<ComplementoPagoDocumentoPrintData>();

            if (TablaExiste("dbo.PagosCFDIDetalle"))
            {
                var monedaExpr = ColumnaExiste("dbo.Facturas", "Moneda") ? "ISNULL(f.Moneda,'MXN')" : "'MXN'";
                var serieExpr = ColumnaExiste("dbo.Facturas", "Serie") ? "ISNULL(f.Serie,'')" : "''";
                var folioExpr = ColumnaExiste("dbo.Facturas", "Folio") ? "ISNULL(CONVERT(NVARCHAR(40),f.Folio),'')" : "''";
                // Missing optional columns become zero literals, so a document without
                // IdPagoCFDIPago matches no payment row in ArmarPagosDesdeBaseDeDatos.
                var idPagoExpr = ColumnaExiste("dbo.PagosCFDIDetalle", "IdPagoCFDIPago") ? "ISNULL(d.IdPagoCFDIPago,0)" : "0";
                var numParcialidadExpr = ColumnaExiste("dbo.PagosCFDIDetalle", "NumParcialidad") ? "ISNULL(d.NumParcialidad,0)" : "0";
                var impSaldoAntExpr = ColumnaExiste("dbo.PagosCFDIDetalle", "ImpSaldoAnt") ? "ISNULL(d.ImpSaldoAnt,0)" : "CAST(0 AS DECIMAL(18,2))";
                var impSaldoInsolutoExpr = ColumnaExiste("dbo.PagosCFDIDetalle", "ImpSaldoInsoluto") ? "ISNULL(d.ImpSaldoInsoluto,0)" : "CAST(0 AS DECIMAL(18,2))";

                // The detail UUID falls back to the invoice's UUID, and the detail currency to the
                // invoice currency or "MXN". The detail Monto is read as the amount paid.
                var sqlDetalle = $@"
SELECT
    d.IdFactura,
    {serieExpr} AS Serie,
    {folioExpr} AS Folio,
    ISNULL(d.UUIDFactura, ISNULL(f.UUID,'')) AS UUIDFactura,
    ISNULL(d.MonedaDR, {monedaExpr}) AS MonedaDR,
    ISNULL(d.Monto,0) AS Monto,
    {idPagoExpr} AS IdPagoCFDIPago,
    {numParcialidadExpr} AS NumParcialidad,
    {impSaldoAntExpr} AS ImpSaldoAnt,
    {impSaldoInsolutoExpr} AS ImpSaldoInsoluto
FROM dbo.PagosCFDIDetalle d
LEFT JOIN dbo.Facturas f ON f.IdFactura = d.IdFactura
WHERE d.IdPagoCFDI = @IdPagoCFDI
ORDER BY d.IdPagoCFDIDetalle";

                using var cn2 = SqlConnectionFactory.OpenNew("LeerDocumentosRelacionados");
                using var cmd2 = new SqlCommand(sqlDetalle, cn2);
                cmd2.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                using var dr2 = cmd2.ExecuteReader();
                while (dr2.Read())
                {
                    docs.Add(new ComplementoPagoDocumentoPrintData
                    {
                        IdFactura = Convert.ToInt32(dr2["IdFactura"]),
                        SerieFactura = dr2["Serie"]?.ToString() ?? string.Empty,
                        FolioFactura = dr2["Folio"]?.ToString() ?? string.Empty,
                        UuidFactura = dr2["UUIDFactura"]?.ToString() ?? string.Empty,
                        MonedaDr = dr2["MonedaDR"]?.ToString() ?? "MXN",
                        ImpPagado = Convert.ToDecimal(dr2["Monto"]),
                        IdPagoCFDIPago = Convert.ToInt32(dr2["IdPagoCFDIPago"]),
                        NumParcialidad = Convert.ToInt32(dr2["NumParcialidad"]),
                        ImpSaldoAnterior = Convert.ToDecimal(dr2["ImpSaldoAnt"]),
                        ImpSaldoInsoluto = Convert.ToDecimal(dr2["ImpSaldoInsoluto"])
                    });
                }
            }

            // The fallback keeps at least one row, so the document table is never printed empty.
            if (docs.Count == 0)
            {
                docs.Add(new ComplementoPagoDocumentoPrintData
                {
                    IdFactura = idFacturaFallback,
                    SerieFactura = serieFallback,
                    FolioFactura = folioFallback,
                    UuidFactura = uuidFallback,
                    MonedaDr = "MXN",
                    ImpPagado = 0m
                });
            }

            return docs;
        }

        /// <summary>
        /// Lee el XML timbrado y completa los datos con lo que registró el PAC: comprobante, emisor, receptor, pagos,
        /// documentos relacionados con sus impuestos y el timbre fiscal.
        /// </summary>
        private static void EnriquecerDesdeXml(string xmlTimbrado, ComplementoPagoPrintData data)
        {
            // Malformed XML throws here, and the exception reaches the caller of LeerDatos.
            // Elements are looked up by namespace, so nodes outside the CFDI 4.0, TFD and Pagos
            // 2.0 namespaces are not found.
            var doc = XDocument.Parse(xmlTimbrado);
            var cfdi = (XNamespace)"http://www.sat.gob.mx/cfd/4";
            var tfd = (XNamespace)"http://www.sat.gob.mx/TimbreFiscalDigital";
            var pagos20 = (XNamespace)"http://www.sat.gob.mx/Pagos20";

            var comprobante = doc.Root;
            if (comprobante != null)
            {
                // Throughout this method a missing attribute keeps the value already in data,
                // while a present but empty attribute replaces it with an empty string.
                data.SerieComprobante = comprobante.Attribute("Serie")?.Value ?? data.SerieComprobante;
                data.Folio = comprobante.Attribute("Folio")?.Value ?? data.Folio;
                if (DateTime.TryParse(comprobante.Attribute("Fecha")?.Value, out var fecha))
                {
                    data.FechaComprobante = fecha;
                }

                data.LugarExpedicion = comprobante.Attribute("LugarExpedicion")?.Value ?? data.LugarExpedicion;
                data.NoCertificadoEmisor = comprobante.Attribute("NoCertificado")?.Value ?? data.NoCertificadoEmisor;
            }

            var emisor = doc.Descendants(cfdi + "Emisor").FirstOrDefault();
            if (emisor != null)
            {
                data.EmisorRfc = emisor.Attribute("Rfc")?.Value ?? data.EmisorRfc;
                data.EmisorNombre = emisor.Attribute("Nombre")?.Value ?? data.EmisorNombre;
                data.EmisorRegimen = emisor.Attribute("RegimenFiscal")?.Value ?? data.EmisorRegimen;
            }

            var receptor = doc.Descendants(cfdi + "Receptor").FirstOrDefault();
            if (receptor != null)
            {
                data.ReceptorRfc = receptor.Attribute("Rfc")?.Value ?? data.ReceptorRfc;
                data.ReceptorNombre = receptor.Attribute("Nombre")?.Value ?? data.ReceptorNombre;
                data.ReceptorCp = receptor.Attribute("DomicilioFiscalReceptor")?.Value ?? data.ReceptorCp;
                data.ReceptorRegimen = receptor.Attribute("RegimenFiscalReceptor")?.Value ?? data.ReceptorRegimen;
                data.UsoCfdi = receptor.Attribute("UsoCFDI")?.Value ?? data.UsoCfdi;
            }

            // Header-level FechaPago, FormaPago, Moneda and Monto come from the first Pago node
            // only; the loop below reads every Pago.
            var pagoNode = doc.Descendants(pagos20 + "Pago").FirstOrDefault();
            if (pagoNode != null)
            {
                if (DateTime.TryParse(pagoNode.Attribute("FechaPago")?.Value, out var fechaPago))
                {
                    data.FechaPago = fechaPago;
                }

                data.FormaPago = pagoNode.Attribute("FormaDePagoP")?.Value ?? data.FormaPago;
                data.Moneda = pagoNode.Attribute("MonedaP")?.Value ?? data.Moneda;
                // Amounts are parsed with the invariant culture so the XML decimal point is read
                // the same on any machine culture. Dates use DateTime.TryParse with the current
                // culture and keep the old value when parsing fails.
                if (decimal.TryParse(pagoNode.Attribute("Monto")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var montoPago))
                {
                    data.Monto = montoPago;
                }
            }

            // MontoTotalPagos is only set when Totales exists and its attribute parses; otherwise
            // LeerDatos later sums the payments.
            var totales = doc.Descendants(pagos20 + "Totales").FirstOrDefault();
            if (totales != null
                && decimal.TryParse(totales.Attribute("MontoTotalPagos")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var montoTotalPagos))
            {
                data.MontoTotalPagos = montoTotalPagos;
            }

            // Un renglón (DoctoRelacionado) por factura pagada, con SUS impuestos.
            var documentosXml = new List<ComplementoPagoDocumentoPrintData>();

            // Todos los pagos del XML: un REP puede traer varios en el mismo timbre.
            data.Pagos.Clear();
            var orden = 0;
            // Payments are clear before this loop even when the XML has no Pago nodes, which
            // leaves the list empty for the database fallback in LeerDatos.
            foreach (var pagoElement in doc.Descendants(pagos20 + "Pago"))
            {
                orden++;
                var pago = new ComplementoPagoPagoPrintData
                {
                    Orden = orden,
                    FormaPago = pagoElement.Attribute("FormaDePagoP")?.Value ?? string.Empty,
                    Moneda = pagoElement.Attribute("MonedaP")?.Value ?? "MXN",
                    NumOperacion = pagoElement.Attribute("NumOperacion")?.Value ?? string.Empty,
                    RfcEmisorCtaOrd = pagoElement.Attribute("RfcEmisorCtaOrd")?.Value ?? string.Empty,
                    NomBancoOrdExt = pagoElement.Attribute("NomBancoOrdExt")?.Value ?? string.Empty,
                    CtaOrdenante = pagoElement.Attribute("CtaOrdenante")?.Value ?? string.Empty,
                    RfcEmisorCtaBen = pagoElement.Attribute("RfcEmisorCtaBen")?.Value ?? string.Empty,
                    CtaBeneficiario = pagoElement.Attribute("CtaBeneficiario")?.Value ?? string.Empty
                };

                if (DateTime.TryParse(pagoElement.Attribute("FechaPago")?.Value, out var fechaP))
                {
                    pago.FechaPago = fechaP;
                }

                // A missing, unparseable or non-positive TipoCambioP leaves the default of 1.
                if (decimal.TryParse(pagoElement.Attribute("TipoCambioP")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var tcp) && tcp > 0m)
                {
                    pago.TipoCambio = tcp;
                }

                if (decimal.TryParse(pagoElement.Attribute("Monto")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var montoDelPago))
                {
                    pago.Monto = montoDelPago;
                }

                // Only the direct DoctoRelacionado children of this Pago are taken, so documents
                // stay with the payment that pays them.
                foreach (var docNode in pagoElement.Elements(pagos20 + "DoctoRelacionado"))
                {
                    var docData = new ComplementoPagoDocumentoPrintData
                    {
                        UuidFactura = docNode.Attribute("IdDocumento")?.Value ?? string.Empty,
                        MonedaDr = docNode.Attribute("MonedaDR")?.Value ?? "MXN",
                        ImpuestosLinea = DescribirImpuestosDr(docNode, pagos20)
                    };

                    if (int.TryParse(docNode.Attribute("NumParcialidad")?.Value, out var numParcialidad))
                    {
                        docData.NumParcialidad = numParcialidad;
                    }

                    if (decimal.TryParse(docNode.Attribute("ImpSaldoAnt")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var impSaldoAnt))
                    {
                        docData.ImpSaldoAnterior = impSaldoAnt;
                    }

                    if (decimal.TryParse(docNode.Attribute("ImpPagado")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var impPagado))
                    {
                        docData.ImpPagado = impPagado;
                    }

                    if (decimal.TryParse(docNode.Attribute("ImpSaldoInsoluto")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var impSaldoInsoluto))
                    {
                        docData.ImpSaldoInsoluto = impSaldoInsoluto;
                    }

                    // Matching by UUID ignores case. An XML document with no database match keeps
                    // IdFactura 0 and a blank series and folio.
                    var datosBd = data.DocumentosRelacionados.FirstOrDefault(x => string.Equals(x.UuidFactura, docData.UuidFactura, StringComparison.OrdinalIgnoreCase));
                    if (datosBd != null)
                    {
                        docData.IdFactura = datosBd.IdFactura;
                        docData.SerieFactura = datosBd.SerieFactura;
                        docData.FolioFactura = datosBd.FolioFactura;
                    }

                    pago.Documentos.Add(docData);
                    documentosXml.Add(docData);
                }

                // Payments without documents are dropped here as they are in the database path.
                if (pago.Documentos.Count > 0) data.Pagos.Add(pago);
            }

            // The database list is only replaced when the XML has at least one document; the
            // header summary then mirrors the first one.
            if (documentosXml.Count > 0)
            {
                data.DocumentosRelacionados = documentosXml;
                var primerDocumento = data.DocumentosRelacionados[0];
                data.UuidFacturaRelacionada = primerDocumento.UuidFactura;
                data.MonedaDocumentoRelacionado = primerDocumento.MonedaDr;
                data.NumParcialidad = primerDocumento.NumParcialidad;
                data.ImpSaldoAnterior = primerDocumento.ImpSaldoAnterior;
                data.ImpPagado = primerDocumento.ImpPagado;
                data.ImpSaldoInsoluto = primerDocumento.ImpSaldoInsoluto;
            }

            // Without a TimbreFiscalDigital node the seals, PAC RFC and CadenaOriginal keep their
            // previous values.
            var tfdNode = doc.Descendants(tfd + "TimbreFiscalDigital").FirstOrDefault();
            if (tfdNode != null)
            {
                data.UuidComplemento = tfdNode.Attribute("UUID")?.Value ?? data.UuidComplemento;
                if (DateTime.TryParse(tfdNode.Attribute("FechaTimbrado")?.Value, out var fechaTimbrado))
                {
                    data.FechaTimbrado = fechaTimbrado;
                }

                data.RfcPac = tfdNode.Attribute("RfcProvCertif")?.Value ?? data.RfcPac;
                data.SelloSat = tfdNode.Attribute("SelloSAT")?.Value ?? data.SelloSat;
                data.SelloCfdi = tfdNode.Attribute("SelloCFD")?.Value ?? data.SelloCfdi;
                var noCertSat = tfdNode.Attribute("NoCertificadoSAT")?.Value ?? string.Empty;
                data.NoCertificadoSat = noCertSat;
                // The string joins version 1.1, UUID, stamp date in yyyy-MM-ddTHH:mm:ss, PAC RFC,
                // CFDI seal and SAT certificate number between pipes, with double pipes at each
                // end. A missing stamp date leaves an empty field between its pipes.
                data.CadenaOriginal = $"||1.1|{data.UuidComplemento}|{(data.FechaTimbrado.HasValue ? data.FechaTimbrado.Value.ToString("yyyy-MM-ddTHH:mm:ss") : string.Empty)}|{data.RfcPac}|{data.SelloCfdi}|{noCertSat}||";
            }

            if (data.Monto <= 0m && data.DocumentosRelacionados.Count > 0)
            {
                // This fills in Monto only when neither the first Pago nor the database gave a
                // positive amount, so the stamped Pago amount is kept. Zero and negative ImpPagado
                // values are left out: 1000.00, 500.00 and -20.00 give 1500.00.
                data.Monto = data.DocumentosRelacionados.Sum(d => d.ImpPagado > 0 ? d.ImpPagado : 0m);
            }
        }

        /// <summary>
        /// Resume los impuestos del <c>DoctoRelacionado</c> en texto. Cada traslado y retención se reporta UNO POR UNO,
        /// no se promedian las tasas.
        /// </summary>
        private static string DescribirImpuestosDr(XElement docto, XNamespace pagos20)
        {
            // Traslados are listed before retenciones, joined by " · ". Descendants is used, so
            // tax nodes at any depth under the document are found.
            var partes = new List<string>();

            foreach (var tr in docto.Descendants(pagos20 + "TrasladoDR"))
            {
                // El catálogo de impuesto en Pagos 2.0 es 001 ISR / 002 IVA / 003 IEPS.
                var impuesto = NombreImpuesto(tr.Attribute("ImpuestoDR")?.Value);

                // A missing TipoFactorDR is treated as "Tasa". Exempt transfers show only their
                // base, since they carry no rate or amount.
                if (string.Equals(tr.Attribute("TipoFactorDR")?.Value ?? "Tasa", "Exento", StringComparison.OrdinalIgnoreCase))
                {
                    // El complemento sí admite esta variante en TrasladoDR: no mostrar nada aquí sería imprimir el
                    // renglón como si no llevara impuesto.
                    partes.Add($"{impuesto} exento base {Decimal2(tr.Attribute("BaseDR")?.Value)}");
                    continue;
                }

                // Example: ImpuestoDR 002, TasaOCuotaDR 0.160000, BaseDR 1000 and ImporteDR 160
                // give "IVA 16% base 1,000.00 imp 160.00".
                partes.Add($"{impuesto} {Porcentaje(tr.Attribute("TasaOCuotaDR")?.Value)} base {Decimal2(tr.Attribute("BaseDR")?.Value)} imp {Decimal2(tr.Attribute("ImporteDR")?.Value)}");
            }

            foreach (var ret in docto.Descendants(pagos20 + "RetencionDR"))
            {
                // Example: ImpuestoDR 001 with ImporteDR 12.5 gives "Ret. ISR 12.50".
                partes.Add($"Ret. {NombreImpuesto(ret.Attribute("ImpuestoDR")?.Value)} {Decimal2(ret.Attribute("ImporteDR")?.Value)}");
            }

            // Returns an empty string, not a placeholder, when the document has no taxes.
            return partes.Count == 0 ? string.Empty : string.Join(" · ", partes);
        }

        /// <summary>
        /// Unknown keys are shown trimmed as they are, and a null or blank key shows "Imp.".
        /// </summary>
        private static string NombreImpuesto(string? clave) => (clave ?? string.Empty).Trim() switch
        {
            "001" => "ISR",
            "002" => "IVA",
            "003" => "IEPS",
            _ => string.IsNullOrWhiteSpace(clave) ? "Imp." : clave.Trim()
        };

        /// <summary>
        /// The value is multiplied by 100 and printed with up to two decimals: 0.160000 gives "16%"
        /// and 0.106667 gives "10.67%". Unparseable input gives an empty string.
        /// </summary>
        private static string Porcentaje(string? tasa)
        {
            return decimal.TryParse(tasa, NumberStyles.Any, CultureInfo.InvariantCulture, out var t)
                ? (t * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%"
                : string.Empty;
        }

        /// <summary>
        /// Formats with invariant N2, so 1234.5 becomes "1,234.50". Missing or unparseable input
        /// prints "0.00" rather than blank.
        /// </summary>
        private static string Decimal2(string? valor)
        {
            return decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                ? v.ToString("N2", CultureInfo.InvariantCulture)
                : "0.00";
        }

        /// <summary>
        /// Used by the PDF export, which has no resolved output, so the paper format is resolved
        /// here.
        /// </summary>
        private static XtraReport CrearReporte(ComplementoPagoPrintData data)
        {
            return CrearReporte(data, ComplementoPagoFormato.Resolver());
        }

        /// <summary>
        /// El reporte se arma con el papel que ya resolvió quien imprime.
        /// </summary>
        private static XtraReport CrearReporte(ComplementoPagoPrintData data, FormatoImpresion papel)
        {
            // Maps the internal model to the report's data type and builds the report on the given
            // paper.
            return new ComplementoPagoReport(ADatosDeImpresion(data), papel);
        }

        /// <summary>
        /// Converts the internal model into ComplementoPagoDatos for the built-in report. It prints
        /// through Pagos, so a document appears only under a payment, and a NumParcialidad of 0 or
        /// less is printed as 1 in this report.
        /// </summary>
        private static ComplementoPagoDatos ADatosDeImpresion(ComplementoPagoPrintData data)
        {
            var pagos = new List<ComplementoPagoDatosPago>();
            foreach (var pago in data.Pagos)
            {
                pagos.Add(new ComplementoPagoDatosPago
                {
                    Orden = pago.Orden,
                    Fecha = ToFecha(pago.FechaPago),
                    FormaPago = DescribirFormaPago(pago.FormaPago),
                    Moneda = pago.Moneda,
                    TipoCambio = pago.TipoCambio,
                    Monto = pago.Monto,
                    NumOperacion = pago.NumOperacion,
                    RfcEmisorCtaOrd = pago.RfcEmisorCtaOrd,
                    NomBancoOrdExt = pago.NomBancoOrdExt,
                    CtaOrdenante = pago.CtaOrdenante,
                    RfcEmisorCtaBen = pago.RfcEmisorCtaBen,
                    CtaBeneficiario = pago.CtaBeneficiario,
                    Documentos = pago.Documentos.Select(d => new ComplementoPagoDatosDocumento
                    {
                        Uuid = d.UuidFactura,
                        SerieFolio = $"{d.SerieFactura}{d.FolioFactura}".Trim(),
                        NumParcialidad = d.NumParcialidad <= 0 ? 1 : d.NumParcialidad,
                        MonedaDR = d.MonedaDr,
                        ImpSaldoAnt = d.ImpSaldoAnterior,
                        ImpPagado = d.ImpPagado,
                        ImpSaldoInsoluto = d.ImpSaldoInsoluto,
                        ImpuestosLinea = d.ImpuestosLinea
                    }).ToList()
                });
            }

            // Comprobante-level currency is fixed to "XXX" and the type to "P - Pago"; the
            // receptor postal code goes in ReceptorDomicilio, and MontoTotalPagos falls back to
            // the header Monto when it is not positive.
            return new ComplementoPagoDatos
            {
                EmisorRFC = data.EmisorRfc,
                EmisorNombre = data.EmisorNombre,
                EmisorRegimen = data.EmisorRegimen,
                LugarExpedicion = data.LugarExpedicion,
                ReceptorRFC = data.ReceptorRfc,
                ReceptorNombre = data.ReceptorNombre,
                ReceptorRegimen = data.ReceptorRegimen,
                ReceptorDomicilio = data.ReceptorCp,
                UsoCFDI = data.UsoCfdi,
                Serie = data.SerieComprobante,
                Folio = data.Folio,
                Fecha = ToFecha(data.FechaComprobante),
                TipoComprobante = "P - Pago",
                Moneda = "XXX",
                Pagos = pagos,
                MontoTotalPagos = data.MontoTotalPagos > 0m ? data.MontoTotalPagos : data.Monto,
                UUID = data.UuidComplemento,
                FechaTimbrado = ToFecha(data.FechaTimbrado),
                RfcPac = data.RfcPac,
                SelloCFDI = data.SelloCfdi,
                SelloSAT = data.SelloSat,
                CadenaOriginal = data.CadenaOriginal,
                NoCertificadoEmisor = data.NoCertificadoEmisor,
                NoCertificadoSat = data.NoCertificadoSat,
                QrSat = data.QrSat,
                Logo = LeerLogo()
            };
        }

        /// <summary>
        /// A failure to load the logo is logged at debug level and the report is built without an
        /// image.
        /// </summary>
        private static System.Drawing.Image? LeerLogo()
        {
            try { return LogoEmpresa.ObtenerImagen(); }
            catch (Exception ex)
            {
                AppLogger.Debug("[ComplementoPagoPrintService.LeerLogo] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Clave SAT de la forma de pago con su descripción del catálogo (SatCatalogService); sin catálogo queda la
        /// clave sola.
        /// </summary>
        private static string DescribirFormaPago(string? clave)
        {
            // Blank keys return an empty string without loading the catalog.
            clave = (clave ?? string.Empty).Trim();
            if (clave.Length == 0) return string.Empty;

            try
            {
                // The catalog is loaded and scanned linearly on every call, once per printed
                // payment, and the key is compared trimmed and without regard to case.
                foreach (DataRow fila in new CFDI.SatCatalogService().ObtenerFormasPago().Rows)
                {
                    var c = (fila["clave"]?.ToString() ?? string.Empty).Trim();
                    if (!string.Equals(c, clave, StringComparison.OrdinalIgnoreCase)) continue;

                    var d = (fila["descripcion"]?.ToString() ?? string.Empty).Trim();
                    // Example: key "03" whose catalog description is D gives "03 - D"; an empty
                    // description gives just "03".
                    return d.Length == 0 ? clave : clave + " - " + d;
                }
                return clave;
            }
            catch
            {
                // Any catalog error leaves the bare key so printing still goes on.
                return clave;
            }
        }

        private static XRTable CrearTablaDocumentos(List<ComplementoPagoDocumentoPrintData> docs)
        {
            var table = new XRTable
            {
                WidthF = 700f,
                Borders = BorderSide.All,
                Font = new DXFont("Segoe UI", 8f)
            };

            var row = new XRTableRow();
            row.BackColor = System.Drawing.Color.Gainsboro;
            row.Font = new DXFont("Segoe UI", 8f, DXFontStyle.Bold);
            row.Cells.Add(Celda("Factura", 90f));
            row.Cells.Add(Celda("UUID Factura", 240f));
            row.Cells.Add(Celda("Parc.", 45f));
            row.Cells.Add(Celda("Moneda", 55f));
            row.Cells.Add(Celda("Saldo Ant.", 90f));
            row.Cells.Add(Celda("Pagado", 90f));
            row.Cells.Add(Celda("Saldo Insoluto", 90f));
            table.Rows.Add(row);

            foreach (var doc in docs)
            {
                var r = new XRTableRow();
                r.Cells.Add(Celda($"{doc.SerieFactura}{doc.FolioFactura}", 90f));
                r.Cells.Add(Celda(doc.UuidFactura, 240f));
                r.Cells.Add(Celda(doc.NumParcialidad <= 0 ? string.Empty : doc.NumParcialidad.ToString(), 45f));
                r.Cells.Add(Celda(doc.MonedaDr, 55f));
                r.Cells.Add(Celda(doc.ImpSaldoAnterior.ToString("N2"), 90f, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
                r.Cells.Add(Celda(doc.ImpPagado.ToString("N2"), 90f, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
                r.Cells.Add(Celda(doc.ImpSaldoInsoluto.ToString("N2"), 90f, DevExpress.XtraPrinting.TextAlignment.MiddleRight));
                table.Rows.Add(r);
            }

            table.AdjustSize();
            return table;
        }

        /// <summary>
        /// Every cell gets the same padding of 3, 3, 2 and 2 at 96 dpi and left alignment unless
        /// given otherwise; amounts pass MiddleRight.
        /// </summary>
        private static XRTableCell Celda(string texto, float ancho, DevExpress.XtraPrinting.TextAlignment align = DevExpress.XtraPrinting.TextAlignment.MiddleLeft)
        {
            return new XRTableCell
            {
                Text = texto,
                WidthF = ancho,
                TextAlignment = align,
                Padding = new PaddingInfo(3f, 3f, 2f, 2f, 96f)
            };
        }

        /// <summary>
        /// The fe value is the last 8 characters of the CFDI seal, or the whole seal when it is 8
        /// characters or shorter, and empty without a seal. Empty UUID or RFCs are put into the
        /// string as empty values.
        /// </summary>
        private static string ConstruirQrSat(ComplementoPagoPrintData data)
        {
            var selloCorto = !string.IsNullOrWhiteSpace(data.SelloCfdi)
                ? (data.SelloCfdi.Length > 8 ? data.SelloCfdi[^8..] : data.SelloCfdi)
                : string.Empty;
            // The tt value is fixed at zero and does not follow Monto or MontoTotalPagos.
            var totalCfdi = "0.000000";
            return $"https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id={data.UuidComplemento}&re={data.EmisorRfc}&rr={data.ReceptorRfc}&tt={totalCfdi}&fe={selloCorto}";
        }

        /// <summary>
        /// Null dates print as an empty string; others use a fixed year-month-day 24-hour pattern.
        /// </summary>
        private static string ToFecha(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty;
        }

        /// <summary>
        /// Strings over 150 characters are cut to 150 plus "...", so a 344-character seal prints as
        /// 153 characters; null becomes an empty string.
        /// </summary>
        private static string Acortar(string value)
        {
            var src = value ?? string.Empty;
            return src.Length <= 150 ? src : src[..150] + "...";
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        /// give false. Each call opens its own connection.
        /// </summary>
        private static bool ColumnaExiste(string tablaCompleta, string columna)
        {
            using var cn = SqlConnectionFactory.OpenNew("ColumnaExiste");
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@tabla", tablaCompleta);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// OBJECT_ID with type 'U' only matches user tables, so a view with the same name gives
        /// false.
        /// </summary>
        private static bool TablaExiste(string tablaCompleta)
        {
            using var cn = SqlConnectionFactory.OpenNew("TablaExiste");
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@tabla, 'U') IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@tabla", tablaCompleta);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
