/*
 * Builds the printed form of an invoice or credit note from the database and its stamped CFDI XML,
 * then previews it, prints it or exports it to a temporary PDF. LeerFactura collects everything
 * into one FacturaPrintData. It reads the Facturas row with a query that adapts to whichever
 * columns exist. When the stamped XML parses, is stamped and has concepts, most fields are then
 * overwritten from that XML. Otherwise concept lines come from invoice detail or linked sales, and
 * stamp data is patched in from the raw XML. CrearReporteFactura then builds either a thermal
 * ticket or the classic sheet template, which is filled through parameters, a detail DataSet and
 * controls edited in place.
 */
using DevExpress.XtraPrinting.BarCode;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Core.Reportes;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Impresion
{
    // FacturaPrintService
    //
    // IMPRESIÓN DE FACTURAS CFDI 4.0
    //
    // Flujo:
    //
    //   Botón Imprimir
    //       │
    //       ▼
    //   ImprimirFactura(idFactura, mostrarPreview)
    //       │
    //       ├── LeerFactura(...)         ← datos fiscales/comprobante/timbre/estado
    //       ├── CrearReporteFactura(...) ← hoja (plantilla clásica) o rollo térmico
    //       └── Imprimir o Preview
    //
    // El XML/CFDI se procesa solo para extraer datos fiscales; nunca se imprime crudo.
    public sealed class FacturaPrintService
    {
        // Color de marca de la factura.
        private static readonly System.Drawing.Color MarcaFacturaV6 = System.Drawing.Color.FromArgb(30, 56, 91);

        /// <summary>
        /// Supplies the classic sheet template; CrearReporteFacturaHoja asks it for a report each
        /// time a sheet invoice is built, so one service instance can print many invoices.
        /// </summary>
        private readonly PlantillaImpresionService _plantillaService = new PlantillaImpresionService();

        /// <summary>
        /// Output settings are resolved before any database read, so cancelling the configuration
        /// returns without touching the invoice. The resolver is told to expect a preview when the
        /// caller asks for one or when PrintCopiesHelper reports that FACTURA is set to preview. A
        /// missing invoice makes LeerFactura throw, and that exception reaches the caller.
        /// </summary>
        public void ImprimirFactura(int idFactura, bool mostrarPreview = true)
        {
            SalidaImpresion salida = SalidaImpresionUi.Resolver(null, "FACTURA", FormatoDeLaFactura(), null,
                mostrarPreview || PrintCopiesHelper.SeraPrevia("FACTURA"));
            if (salida == null) return; // canceló la configuración

            // The format comes from the resolved output, which can differ from the configured one
            // returned by FormatoDeLaFactura; the out data is kept only to label the print record.
            var report = CrearReporteFactura(idFactura, salida.Formato, out FacturaPrintData data);
            var printTool = new ReportPrintTool(report);
            // The record label is serie plus folio, or the numeric id when both are blank (see
            // FolioDe).
            var registro = new RegistroImpresion("FACTURA", FolioDe(data, idFactura));
            if (mostrarPreview)
                PrintCopiesHelper.Previa(printTool, "FACTURA", registro);
            else
            {
                // The resolved output is passed along, so the printer and copy settings chosen in
                // the resolver apply to this print.
                PrintCopiesHelper.Imprimir(printTool, salida, "FACTURA", registro);
            }
        }

        // Genera la factura (o nota de crédito) como PDF en la carpeta temporal
        // y devuelve la ruta del archivo.
        public string ExportarFacturaPdfTemporal(int idFactura)
        {
            // There is no dialog here: the configured format from FormatoDeLaFactura decides
            // between ticket and sheet, and LeerFactura still throws for an unknown id.
            XtraReport report = CrearReporteFactura(idFactura, out FacturaPrintData data);
            try
            {
                // NotaCreditoSerie decides from both the comprobante type and the serie whether
                // this is a credit note, which changes only the file-name prefix.
                string prefijo = NotaCreditoSerie.EsComprobante(data.TipoComprobante, data.Serie) ? "NotaCredito" : "Factura";
                // For id 57 the name is Factura_57_ followed by the current time as
                // yyyyMMdd_HHmmss, or NotaCredito_57_ and the time for a credit note.
                string nombre = $"{prefijo}_{idFactura}_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.pdf";
                string ruta = Path.Combine(Path.GetTempPath(), nombre);
                report.ExportToPdf(ruta);
                return ruta;
            }
            finally
            {
                // The report is disposed whether or not the export succeeds; only the path is
                // returned, and the caller owns the PDF file left in the temp folder.
                report?.Dispose();
            }
        }

        // Imprime la Factura en el formato que tenga configurado
        // (OPCIONES > Formatos de impresión); carta es la opción por defecto
        // cuando aún no se define.
        public static FormatoImpresion FormatoDeLaFactura()
        {
            // The setting is read under the key FORMATO_IMPRESION_FACTURA; Configurado tells a
            // saved choice apart from an empty one.
            FormatoImpresion formato = FormatoImpresion.Para("FORMATO_IMPRESION_FACTURA");
            return !formato.Configurado ? FormatoImpresion.De(TipoFormatoImpresion.Carta) : formato; // clásica por defecto (carta)
        }

        private XtraReport CrearReporteFactura(int idFactura)
            => CrearReporteFactura(idFactura, out _);

        /// <summary>
        /// Serie and folio are joined with no separator and trimmed, so "A" and "15" give "A15";
        /// with both blank the numeric id is used instead.
        /// </summary>
        private static string FolioDe(FacturaPrintData data, int idFactura)
        {
            string folio = ((data.Serie ?? string.Empty) + (data.Folio ?? string.Empty)).Trim();
            return folio.Length > 0 ? folio : idFactura.ToString();
        }

        /// <summary>
        /// This overload is used by the PDF export and always takes the configured format.
        /// </summary>
        private XtraReport CrearReporteFactura(int idFactura, out FacturaPrintData data)
            => CrearReporteFactura(idFactura, FormatoDeLaFactura(), out data);

        /// <summary>
        /// Every report path comes through here. The invoice data is read first and returned
        /// through the out parameter even though only the layout depends on the format. Callers get
        /// the data back for naming and logging.
        /// </summary>
        internal XtraReport CrearReporteFactura(
            int idFactura,
            FormatoImpresion formato,
            out FacturaPrintData data)
        {
            data = LeerFactura(idFactura);

            // Rollo térmico (OPCIONES > Formatos de impresión): ticket de una
            // sola columna para cajero.
            if (formato.EsTermico)
            {
                // The ticket path reads its logo, address and retention data separately from the
                // sheet path, but from the same FacturaPrintData.
                return CrearReporteFacturaRollo(idFactura, formato, data);
            }

            // Any format that is not thermal, letter included, goes to the classic sheet template.
            return CrearReporteFacturaHoja(idFactura, data, formato);
        }

        // Factura en rollo: reporte de ticket armado con el mismo
        // FacturaPrintData y las retenciones del XML timbrado que la factura carta.
        private XtraReport CrearReporteFacturaRollo(int idFactura, FormatoImpresion formato, FacturaPrintData data)
        {
            // The XML is read again here only to obtain the IVA and ISR retentions; LeerFactura
            // does not store retentions in FacturaPrintData.
            string xmlTimbrado = LeerXmlTimbrado(idFactura);

            // OPCIONES > Documentos de la factura: logo, domicilio del cliente
            // y domicilio de entrega.
            OpcionesImpresas opciones = OpcionesImpresas.Leer();
            string domicilioFiscal;
            string domicilioEntrega;
            // With the client option off both addresses stay empty, and OpcionesImpresas already
            // forces Entrega off in that case.
            if (!opciones.Cliente)
            {
                domicilioFiscal = string.Empty;
                domicilioEntrega = string.Empty;
            }
            else
            {
                // The client id is looked up from Facturas by IdFactura; the tuple gives the
                // fiscal address as Item1 and the delivery address as Item2.
                var domicilios = ParametrosCliente.Domicilios(ParametrosCliente.IdClienteDe("Facturas", "IdFactura", idFactura));
                domicilioFiscal = domicilios.Item1;
                domicilioEntrega = domicilios.Item2;
            }

            (decimal retIva, decimal retIsr) = ExtraerRetencionesDelXml(xmlTimbrado);

            // Catalog keys (regime, use, type, method, form, currency) are turned into "key -
            // description" text here, while the ticket's receptor address slot receives the client
            // postal code, which the stamped XML replaces when it carries one. The amount in words
            // is prefixed with "Son: ".
            var report = new FacturaTicketReport(
                new FacturaTicketDatos
                {
                    // Una Nota de Crédito (E) lleva su propio título.
                    Titulo = NotaCreditoSerie.NombreDocumento(data.TipoComprobante, data.Serie),
                    EmisorRFC = data.EmisorRFC,
                    EmisorNombre = data.EmisorNombre,
                    EmisorRegimen = FormatearRegimenFiscal(data.EmisorRegimen),
                    LugarExpedicion = data.LugarExpedicion,
                    ReceptorRFC = data.ReceptorRFC,
                    ReceptorNombre = data.ReceptorNombre,
                    ReceptorRegimen = FormatearRegimenFiscal(data.ReceptorRegimen),
                    ReceptorDomicilio = data.ClienteCodigoPostal,
                    UsoCFDI = FormatearUsoCfdi(data.UsoCFDI),
                    Serie = data.Serie,
                    Folio = data.Folio,
                    Fecha = data.Fecha,
                    TipoComprobante = FormatearTipoComprobante(data.TipoComprobante),
                    MetodoPago = FormatearMetodoPago(data.MetodoPago),
                    FormaPago = FormatearFormaPago(data.FormaPago),
                    Moneda = FormatearMoneda(data.Moneda),
                    InformacionGlobal = data.InformacionGlobal,

                    // Material fiscal (vacíos = sección omitida).
                    TipoCambio = data.TipoCambio,
                    Exportacion = data.Exportacion,
                    CondicionesPago = data.CondicionesPago,
                    Relacionados = data.Relacionados,
                    ReceptorExtranjero = data.ReceptorExtranjero,

                    EstadoMarca = EstadoFacturaImpresa.Marca(data.Estado),
                    EstadoLeyenda = EstadoFacturaImpresa.Leyenda(data.Estado, data.FechaCancelacion, data.MotivoCancelacion),

                    Subtotal = data.Subtotal,
                    Descuentos = data.Descuentos,
                    IVA = data.IVA,
                    IEPS = data.IEPS,
                    RetencionIVA = retIva,
                    RetencionISR = retIsr,
                    Total = data.Total,
                    TotalLetras = "Son: " + NumerosALetras.Convertir(data.Total, "pesos"),

                    UUID = data.UUID,
                    FechaTimbrado = data.FechaTimbrado,
                    RfcPac = data.RfcPac,
                    SelloCFDI = data.SelloCFDI,
                    SelloSAT = data.SelloSAT,
                    CadenaOriginal = data.CadenaOriginal,
                    NoCertificadoEmisor = data.NoCertificadoEmisor,
                    NoCertificadoSat = data.NoCertificadoSat,
                    QrSat = data.QrSat,

                    Observaciones = data.Observaciones,
                    Conceptos = data.Conceptos,

                    // Logo y domicilios según las opciones de la factura:
                    // por defecto logo sí, domicilio sí, entrega no.
                    Logo = opciones.Logo ? LogoEmpresa.ObtenerImagen() : null,
                    DomicilioFiscal = domicilioFiscal,
                    DomicilioEntrega = opciones.Entrega ? domicilioEntrega : string.Empty
                },
                formato);

            // Opciones generales de OPCIONES > Documentos para la FACTURA.
            OpcionesDocumento.Aplicar(report, "FACTURA");
            // The folio barcode is added only after the document options are applied, and only
            // when that option is on and the folio is not blank.
            AgregarCodigoFolio(report, data, formato);
            return report;
        }

        // Factura carta: la plantilla clásica recibe los datos fiscales por
        // parámetros y por el DataSet de detalle.
        private XtraReport CrearReporteFacturaHoja(int idFactura, FacturaPrintData data, FormatoImpresion formato)
        {
            // The page format from OPCIONES is applied to the fresh template before any data or
            // parameter is set.
            XtraReport report = _plantillaService.CrearReporteFacturaCFDI();
            TicketVenta.AplicarFormatoPagina(report, formato);
            // As in the ticket path, this XML is used for the retentions and is also passed into
            // the detail DataSet.
            string xmlTimbrado = LeerXmlTimbrado(idFactura);

            // The DataSet receives the raw catalog keys and the concept table, while the
            // parameters set below receive the formatted "key - description" text for the same
            // fields.
            var detalle = ReportDataSetFactory.CrearFactura(
                emisorRfc: data.EmisorRFC,
                emisorNombre: data.EmisorNombre,
                emisorRegimen: data.EmisorRegimen,
                emisorDomicilio: data.EmisorDomicilio,
                receptorRfc: data.ReceptorRFC,
                receptorNombre: data.ReceptorNombre,
                receptorRegimen: data.ReceptorRegimen,
                usoCfdi: data.UsoCFDI,
                receptorDomicilio: data.ReceptorDomicilio,
                serie: data.Serie,
                folio: data.Folio,
                fecha: data.Fecha,
                uuid: data.UUID,
                lugarExpedicion: data.LugarExpedicion,
                tipoComprobante: data.TipoComprobante,
                metodoPago: data.MetodoPago,
                formaPago: data.FormaPago,
                moneda: data.Moneda,
                subtotal: data.Subtotal,
                impuestosTrasladados: data.ImpuestosTrasladados,
                iva: data.IVA,
                descuentos: data.Descuentos,
                total: data.Total,
                fechaTimbrado: data.FechaTimbrado,
                rfcPac: data.RfcPac,
                selloSat: data.SelloSAT,
                selloCfdi: data.SelloCFDI,
                cadenaOriginal: data.CadenaOriginal,
                qrSat: data.QrSat,
                xmlTimbrado: xmlTimbrado,
                observaciones: data.Observaciones,
                conceptos: data.Conceptos,
                clienteClave: data.ClienteClave,
                clienteCodigoPostal: data.ClienteCodigoPostal,
                clienteColonia: data.ClienteColonia,
                clienteCiudad: data.ClienteCiudad,
                clienteEstado: data.ClienteEstado,
                clientePais: data.ClientePais);

            // The template binds its detail rows to the table named Detalle inside the DataSet
            // built above.
            report.DataSource = detalle;
            report.DataMember = "Detalle";
            // All values are supplied in code, so the preview is told not to ask the user for
            // parameter values.
            report.RequestParameters = false;

            // Mapeo explícito de parámetros del diseñador clásico.
            SetParametro(report, "EmisorRFC", data.EmisorRFC);
            // SetParametro does nothing for names the template does not declare, so an older
            // template simply leaves those fields unset.
            SetParametro(report, "EmisorNombre", data.EmisorNombre);
            SetParametro(report, "EmisorRegimen", FormatearRegimenFiscal(data.EmisorRegimen));
            SetParametro(report, "EmisorDomicilio", data.EmisorDomicilio);
            // Company parameters are applied after the emisor ones, and non-blank invoice emisor
            // data then replaces the matching Empresa values.
            AplicarParametrosEmpresa(report, data);

            SetParametro(report, "ReceptorRFC", data.ReceptorRFC);
            SetParametro(report, "ReceptorNombre", data.ReceptorNombre);
            SetParametro(report, "ReceptorRegimen", FormatearRegimenFiscal(data.ReceptorRegimen));
            SetParametro(report, "UsoCFDI", FormatearUsoCfdi(data.UsoCFDI));
            SetParametro(report, "ReceptorDomicilio", data.ReceptorDomicilio);

            SetParametro(report, "Serie", data.Serie);
            SetParametro(report, "Folio", data.Folio);
            SetParametro(report, "Fecha", data.Fecha);
            SetParametro(report, "UUID", data.UUID);
            SetParametro(report, "LugarExpedicion", data.LugarExpedicion);
            // The type is shown formatted, for example "E - Egreso" for a credit note.
            SetParametro(report, "TipoComprobante", FormatearTipoComprobante(data.TipoComprobante));
            // El título de la plantilla clásica viene del parámetro
            // TituloDocumento: la Nota de Crédito (E) lleva el suyo, igual que en el rollo.
            SetParametro(report, "TituloDocumento",
                NotaCreditoSerie.NombreDocumento(data.TipoComprobante, data.Serie) + " CFDI 4.0");
            SetParametro(report, "MetodoPago", FormatearMetodoPago(data.MetodoPago));
            SetParametro(report, "FormaPago", FormatearFormaPago(data.FormaPago));
            SetParametro(report, "Moneda", FormatearMoneda(data.Moneda));

            // Amounts are passed as decimals; ReportParamGuard converts each one to the type the
            // template declares for that parameter.
            SetParametro(report, "Subtotal", data.Subtotal);
            SetParametro(report, "ImpuestosTrasladados", data.ImpuestosTrasladados);
            SetParametro(report, "IVA", data.IVA);
            SetParametro(report, "IEPS", data.IEPS);
            (decimal retIva, decimal retIsr) = ExtraerRetencionesDelXml(xmlTimbrado);
            SetParametro(report, "RetencionIVA", retIva);
            SetParametro(report, "RetencionISR", retIsr);
            SetParametro(report, "Descuentos", data.Descuentos);
            SetParametro(report, "Total", data.Total);
            // Unlike the ticket, the sheet gets the amount in words without the "Son: " prefix.
            SetParametro(report, "TotalLetras", NumerosALetras.Convertir(data.Total, "pesos"));

            SetParametro(report, "FechaTimbrado", data.FechaTimbrado);
            SetParametro(report, "RfcPac", data.RfcPac);
            SetParametro(report, "SelloSAT", data.SelloSAT);
            SetParametro(report, "SelloCFDI", data.SelloCFDI);
            SetParametro(report, "CadenaOriginal", data.CadenaOriginal);
            SetParametro(report, "QrSat", data.QrSat);
            SetParametro(report, "Observaciones", data.Observaciones);
            SetParametro(report, "InformacionGlobal", data.InformacionGlobal);

            // Parámetros opcionales: se crean si la plantilla aún no los declara.
            FijarONuevo(report, "FolioCompleto", FolioImpreso(data));
            // An empty string is stored when the company record cannot be read, so the template
            // shows nothing rather than failing.
            FijarONuevo(report, "EmisorContacto", ContactoEmisor());
            FijarONuevo(report, "ReceptorCP", data.ClienteCodigoPostal); // el label interno toma esta clave
            FijarONuevo(report, "ReceptorExtranjero", data.ReceptorExtranjero);
            FijarONuevo(report, "TipoCambio", data.TipoCambio);
            FijarONuevo(report, "Exportacion", data.Exportacion);
            FijarONuevo(report, "CondicionesPago", data.CondicionesPago);
            FijarONuevo(report, "CfdiRelacionados", data.Relacionados);
            // Leyenda del estado (p. ej. CANCELADA + motivo); vacía si no aplica.
            string leyendaEstado = EstadoFacturaImpresa.Leyenda(data.Estado, data.FechaCancelacion, data.MotivoCancelacion);
            // The legend is stored as a parameter and also handed to AcomodarEstado, which adjusts
            // the template layout for it; an empty legend is passed as well.
            FijarONuevo(report, "EstadoLeyenda", leyendaEstado);
            FacturaCFDIReport.AcomodarEstado(report, leyendaEstado);
            FijarONuevo(report, "NoCertificadoEmisor", data.NoCertificadoEmisor);
            FijarONuevo(report, "NoCertificadoSat", data.NoCertificadoSat);

            // Bloque de totales: etiquetas e importes se arman juntos para que
            // cada importe quede junto a su etiqueta aunque falten renglones.
            IReadOnlyList<RenglonTotalFactura> renglonesTotales = TotalesFacturaImpresa.Renglones(
                subtotal: data.Subtotal,
                descuentos: data.Descuentos,
                iva: data.IVA,
                ieps: data.IEPS,
                retencionIva: retIva,
                retencionIsr: retIsr);
            // Labels and amounts come from the same row list as two strings, so line N of one
            // matches line N of the other; AcomodarTotales sizes the block from the row count.
            FijarONuevo(report, "TotalesEtiquetas", TotalesFacturaImpresa.Etiquetas(renglonesTotales));
            FijarONuevo(report, "TotalesImportes", TotalesFacturaImpresa.Importes(renglonesTotales));
            FacturaCFDIReport.AcomodarTotales(report, renglonesTotales.Count);

            // QR con la URL de verificación del SAT y datos vigentes del cliente.
            ConfigurarCodigoBidimensional(report, data.QrSat);
            // ParametrosCliente.Aplicar fills the client parameters, including ClienteDireccion,
            // which the address fallback below reads, so this call must come first.
            ParametrosCliente.Aplicar(report, ParametrosCliente.IdClienteDe("Facturas", "IdFactura", idFactura));

            // Sin domicilio en la factura se usa la dirección del cliente.
            if (string.IsNullOrWhiteSpace(data.ReceptorDomicilio))
            {
                // The lookup by name returns null when the template has no ClienteDireccion
                // parameter, and the cast yields null for a non-string value; either way the
                // address stays empty.
                string? direccion = report.Parameters["ClienteDireccion"]?.Value as string;
                if (!string.IsNullOrWhiteSpace(direccion))
                {
                    SetParametro(report, "ReceptorDomicilio", direccion.Trim());
                }
            }

            // Mismas opciones de logo y entrega que el rollo.
            OpcionesImpresas opciones = OpcionesImpresas.Leer();
            // With the logo option off, AplicarLogo is skipped; what the template shows in
            // picLogoFactura by default is left as it is.
            if (opciones.Logo)
            {
                AplicarLogo(report);
            }
            if (!opciones.Entrega)
            {
                // ApagarEntrega runs only when the delivery option is off, which is always the
                // case when the client option is off.
                FacturaCFDIReport.ApagarEntrega(report);
            }

            // The appearance config is loaded once; its header background colour tints the footer
            // legends and the same object drives AplicarApariencia below.
            var cfgApariencia = CargarApariencia();

            // Si el título quedó en un control del diseño, el pie no repite el
            // tipo de documento.
            bool iraEnBandaNaranja = AjustarTituloDocumento(report, data);
            // The footer adds the document type line only when no title control was found, so the
            // type is not printed twice.
            InyectarLeyendasFiscales(
                report, data, cfgApariencia.ColorCabeceraFondo, leyendaEstado, !iraEnBandaNaranja);

            // Con ancho útil angosto los datos se envuelven en vez de achicarse.
            bool sinLogo = report.PageWidth - report.Margins.Left - report.Margins.Right < 600f;

            // This runs on the finished layout, after the footer labels were added; those are not
            // bound to data, so they are not changed.
            NoRecortarDatos(report, sinLogo);

            // Appearance, the document options and the folio barcode come last, so they act on all
            // the controls added above; the barcode is added after the QR pass and is not
            // rewritten by it.
            AplicarApariencia(report, data, cfgApariencia);
            OpcionesDocumento.Aplicar(report, "FACTURA");
            AgregarCodigoFolio(report, data, formato);

            return report;
        }

        // Etiquetas con datos (binding sobre Text) que no crecen: se envuelven
        // (envolver = true) o se achican para no recortarse. Recorre bandas y
        // controles anidados.
        internal static void NoRecortarDatos(XRControl contenedor, bool envolver = false)
        {
            IEnumerable<XRControl> hijos = contenedor is XtraReport r
                ? r.Bands.Cast<XRControl>()
                : contenedor.Controls.Cast<XRControl>();
            foreach (XRControl hijo in hijos)
            {
                if (hijo is XRLabel etiqueta && !(etiqueta is XRTableCell) && !etiqueta.CanGrow)
                {
                    // A binding on any other property, such as a colour, does not make the label a
                    // data label.
                    bool esDato = etiqueta.ExpressionBindings.Any(b =>
                        string.Equals(b.PropertyName, "Text", StringComparison.OrdinalIgnoreCase));
                    if (esDato)
                    {
                        if (envolver)
                        {
                            etiqueta.CanGrow = true;
                            etiqueta.WordWrap = true;
                        }
                        else
                        {
                            // ShrinkOnly lowers the font to fit the text but never enlarges it, so
                            // short values keep their designed size.
                            etiqueta.TextFitMode = TextFitMode.ShrinkOnly;
                        }
                    }
                }
                // Every child is visited, including labels just handled, so controls nested inside
                // panels or other containers are reached.
                NoRecortarDatos(hijo, envolver);
            }
        }

        // Escribe el título del documento en el control de título de la
        // plantilla. Regresa true si lo encontró.
        private static bool AjustarTituloDocumento(XtraReport report, FacturaPrintData data)
        {
            // Una Nota de Crédito (TipoDeComprobante = E) debe decir su propio nombre.
            string titulo = NotaCreditoSerie.NombreDocumento(data.TipoComprobante, data.Serie) + " CFDI 4.0";
            bool encabezado = false;
            foreach (Band banda in report.Bands)
            {
                // The compound |= keeps the loop going after the first match, so title labels in
                // later bands are also rewritten.
                encabezado |= EscribirTituloEn(banda.Controls, titulo);
            }

            return encabezado;
        }

        /// <summary>
        /// A label counts as the title when it is named lblTituloDocumento or when its text reads
        /// FACTURA CFDI 4.0, ignoring case and spaces. A title driven by a Text binding keeps its
        /// binding, but still counts as found. Children of every control are searched recursively.
        /// </summary>
        private static bool EscribirTituloEn(XRControlCollection controles, string titulo)
        {
            bool encabezado = false;
            foreach (XRControl control in controles)
            {
                if (control is XRLabel label)
                {
                    bool esTituloNombrado = string.Equals(label.Name, "lblTituloDocumento", StringComparison.OrdinalIgnoreCase);
                    bool esTituloColocado = string.Equals(
                        (label.Text ?? string.Empty).Trim(),
                        "FACTURA CFDI 4.0",
                        StringComparison.OrdinalIgnoreCase);

                    if (esTituloNombrado || esTituloColocado)
                    {
                        if (!label.ExpressionBindings.Cast<ExpressionBinding>()
                                .Any(b => string.Equals(b.PropertyName, "Text", StringComparison.OrdinalIgnoreCase)))
                        {
                            label.Text = titulo;
                        }
                        encabezado = true;
                    }
                }

                encabezado |= EscribirTituloEn(control.Controls, titulo);
            }

            return encabezado;
        }

        // Leyendas fiscales al pie (margen inferior), colocadas una debajo de
        // otra: tipo de documento, estado, representación impresa, firma del
        // producto y números de certificado.
        private static void InyectarLeyendasFiscales(
            XtraReport report,
            FacturaPrintData data,
            System.Drawing.Color marca,
            string leyendaEstado,
            bool leyendaTipoDocumento = false)
        {
            BottomMarginBand banda = report.Bands.OfType<BottomMarginBand>().FirstOrDefault();
            if (banda == null)
            {
                return;
            }

            // Re-entrada: se reemplazan las leyendas inyectadas, no se duplican.
            string[] inyectadas = { "lblTipoDocumentoPie", "lblEstadoPie", "lblLeyendaImpresa", "lblEmitidoPorIxriZo", "lblNoCertEmisor", "lblNoCertSat" };
            // The loop walks backwards so that RemoveAt does not shift the indices of controls not
            // yet checked.
            for (int i = banda.Controls.Count - 1; i >= 0; i--)
            {
                if (Array.IndexOf(inyectadas, banda.Controls[i].Name) >= 0)
                {
                    banda.Controls.RemoveAt(i);
                }
            }

            // 74 holds the four lines that are always possible without the optional ones: printed
            // representation at 4, product signature at 20 and the two certificates at 38 and 54,
            // which end at 69.
            if (banda.HeightF < 74f)
            {
                banda.HeightF = 74f;
            }

            // Si la plantilla ya trae los certificados o el estado como controles
            // propios, no se duplican.
            bool traeCertEmisor = BuscarControlEnReporte(report, "valNoCertEmisor") != null;
            bool traeEstado = BuscarControlEnReporte(report, "lblEstadoDocumento") != null;
            // The labels span the usable page width, never less than 100.
            float w = Math.Max(100f, report.PageWidth - report.Margins.Left - report.Margins.Right);
            float y = 4f;

            if (leyendaTipoDocumento)
            {
                banda.HeightF += 16f;
                banda.Controls.Add(CrearEtiquetaFija("lblTipoDocumentoPie", NotaCreditoSerie.NombreDocumento(data.TipoComprobante, data.Serie), y, w, bold: true, color: marca));
                y += 16f;
            }

            // The status line appears only for a non-empty legend and when the template has no
            // lblEstadoDocumento control of its own; it uses the soft colour pair for the bad
            // state, with a stripe background and text colour.
            if (!traeEstado && !string.IsNullOrWhiteSpace(leyendaEstado))
            {
                (System.Drawing.Color franja, System.Drawing.Color texto) = IxriZo.Helpers.ColorSemantico.Suave(IxriZo.Helpers.ColorSemantico.Malo);
                banda.HeightF += 16f;
                var etqEstado = CrearEtiquetaFija("lblEstadoPie", leyendaEstado, y, w, bold: true, color: texto);
                etqEstado.BackColor = franja;
                // The label is a fixed single line, so a long cancellation motive is shrunk to fit
                // instead of being cut off.
                etqEstado.TextFitMode = TextFitMode.ShrinkOnly;
                banda.Controls.Add(etqEstado);
                y += 16f;
            }

            banda.Controls.Add(CrearEtiquetaFija("lblLeyendaImpresa", "Este documento es una representación impresa de un CFDI", y, w, bold: true, color: marca));
            y += 16f;

            banda.Controls.Add(CrearEtiquetaFija("lblEmitidoPorIxriZo", FirmaProducto.Texto(VersionImpresa.Actual), y, w, bold: true, color: marca));
            // The step after the signature is 18 rather than 16, which leaves a small gap before
            // the certificate lines.
            y += 18f;

            if (!traeCertEmisor && !string.IsNullOrWhiteSpace(data.NoCertificadoEmisor))
            {
                banda.Controls.Add(CrearEtiquetaFija("lblNoCertEmisor", "No. de Certificado del Emisor: " + data.NoCertificadoEmisor, y, w, bold: false, color: System.Drawing.Color.Black));
                y += 16f;
            }

            if (!traeCertEmisor && !string.IsNullOrWhiteSpace(data.NoCertificadoSat))
            {
                banda.Controls.Add(CrearEtiquetaFija("lblNoCertSat", "No. de Certificado del SAT: " + data.NoCertificadoSat, y, w, bold: false, color: System.Drawing.Color.Black));
            }
        }

        /// <summary>
        /// Every footer label is 15 high at x 0, single line and unable to grow, in Segoe UI 7.5,
        /// bold or regular as asked.
        /// </summary>
        private static XRLabel CrearEtiquetaFija(string name, string text, float y, float w, bool bold, System.Drawing.Color color)
        {
            return new XRLabel
            {
                Name = name,
                Text = text,
                BoundsF = new System.Drawing.RectangleF(0f, y, w, 15f),
                Font = new DXFont("Segoe UI", 7.5f, bold ? DXFontStyle.Bold : DXFontStyle.Regular),
                TextAlignment = TextAlignment.MiddleLeft,
                ForeColor = color,
                CanGrow = false,
                Multiline = false
            };
        }

        /// <summary>
        /// The name match ignores case. A parameter the template lacks is skipped without error,
        /// and a matched one is hidden from the parameter panel before its value is set.
        /// </summary>
        private static void SetParametro(XtraReport report, string nombre, object value)
        {
            Parameter? p = report.Parameters
                .Cast<Parameter>()
                .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));

            if (p == null)
            {
                return;
            }

            p.Visible = false;
            // ReportParamGuard adapta el valor al tipo declarado del parámetro.
            p.Value = ReportParamGuard.ValorSeguro(p, value);
        }

        // Fija un parámetro, creándolo (string) si la plantilla aún no lo
        // declara: así conviven diseños ya guardados con los parámetros nuevos.
        private static void FijarONuevo(XtraReport report, string nombre, string valor)
        {
            Parameter? p = report.Parameters
                .Cast<Parameter>()
                .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));

            if (p == null)
            {
                p = new Parameter { Name = nombre, Type = typeof(string) };
                report.Parameters.Add(p);
            }

            p.Visible = false;
            // A null value is stored as an empty string, so a parameter this method creates never
            // holds null.
            p.Value = ReportParamGuard.ValorSeguro(p, valor ?? string.Empty);
        }

        /// <summary>
        /// The barcode text is the dashed folio from FolioImpreso, and the template's column count
        /// from the format is passed along for placement.
        /// </summary>
        private static void AgregarCodigoFolio(XtraReport report, FacturaPrintData data, FormatoImpresion formato)
        {
            // OPCIONES > Documentos: folio en código de barras apagado.
            if (!OpcionesDocumento.FolioEnBarras("FACTURA"))
            {
                return;
            }

            // Because a blank folio returns here, the barcode never carries the serie-only or "Sin
            // folio" forms.
            if (string.IsNullOrWhiteSpace(data.Folio))
            {
                return;
            }

            OpcionesTicket.AgregarCodigoFolio(report, FolioImpreso(data), formato.Columnas);
        }

        /// <summary>
        /// Examples: "A" and "15" give "A-15", "" and "15" give "15", "A" and "" give "A", and both
        /// blank give "Sin folio".
        /// </summary>
        private static string FolioImpreso(FacturaPrintData data)
        {
            string serie = (data.Serie ?? string.Empty).Trim();
            string folio = (data.Folio ?? string.Empty).Trim();

            return serie.Length > 0 && folio.Length > 0
                ? serie + "-" + folio
                : folio.Length > 0 ? folio
                : serie.Length > 0 ? serie
                : "Sin folio";
        }

        // Contacto del emisor: domicilio + teléfono + correo de la ficha de
        // empresa. Vacío si la ficha no se puede leer.
        private static string ContactoEmisor()
        {
            // The parts present are joined with a spaced middle dot; an address and email without
            // a phone give "address  ·  email", and all blank gives an empty string.
            try
            {
                var identidad = new EmpresaIdentidad();
                var partes = new List<string>();
                if (!string.IsNullOrWhiteSpace(identidad.Direccion)) partes.Add(identidad.Direccion.Trim());
                if (!string.IsNullOrWhiteSpace(identidad.Telefono)) partes.Add("Tel. " + identidad.Telefono.Trim());
                if (!string.IsNullOrWhiteSpace(identidad.Correo)) partes.Add(identidad.Correo.Trim());
                return string.Join("  ·  ", partes);
            }
            catch (Exception ex)
            {
                // Sin ficha de empresa el resto de la factura sigue.
                AppLogger.Debug("[FacturaPrintService] contacto del emisor: " + ex.Message);
                return string.Empty;
            }
        }

        // Configuración de apariencia de reportes; si no se puede leer, la de
        // por defecto.
        private static ReporteConfig CargarApariencia()
        {
            // A failure while loading falls back to a default ReporteConfig, so the appearance and
            // footer colour steps still get a config.
            try
            {
                return ReporteConfig.Cargar();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FacturaPrintService] apariencia: " + ex.Message);
                return new ReporteConfig();
            }
        }

        /// <summary>
        /// Recolouring, font family and the letterhead tweak share one try, so an error in any of
        /// them skips the rest of that group but is only logged.
        /// </summary>
        private static void AplicarApariencia(XtraReport report, FacturaPrintData data, ReporteConfig cfg)
        {
            try
            {
                // Recoloreo del color de marca y, si hay fuente capturada, su familia.
                EstiloImpreso.RecolorearMarca(report, cfg, MarcaFacturaV6);
                // The font family changes only when a font was captured in the config; the
                // template's own font name, or Segoe UI, is the fallback handed to Familia.
                if (FuenteImpresa.EstaCapturada(cfg.Fuente))
                {
                    EstiloImpreso.CambiarFamilia(report, EstiloImpreso.Familia(cfg, report.Font?.Name ?? "Segoe UI"));
                }
                FacturaCFDIReport.AjustarMembreteSinLogo(report);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FacturaPrintService] apariencia: " + ex.Message);
            }

            // Marca de agua solo cuando el estado de la factura la define.
            string marca = EstadoFacturaImpresa.Marca(data.Estado);
            EstiloImpreso.AplicarMarcaAgua(report, cfg, marca.Length > 0 ? marca : null);
        }

        /// <summary>
        /// Each top-level band and its sub-bands are searched in order, and the first control of
        /// any type whose name matches, ignoring case, is returned; null means no match.
        /// </summary>
        private static XRControl? BuscarControlEnReporte(XtraReport report, string nombre)
        {
            foreach (Band banda in report.Bands.Cast<Band>().SelectMany(b => new[] { b }.Concat(b.SubBands.Cast<Band>())))
            {
                XRControl? control = BuscarControlRecursivo<XRControl>(banda.Controls, nombre);
                if (control != null)
                {
                    return control;
                }
            }

            return null;
        }

        // Parámetros de empresa; los datos del emisor de la factura prevalecen
        // cuando vienen con contenido.
        private static void AplicarParametrosEmpresa(XtraReport report, FacturaPrintData data)
        {
            ParametrosEmpresa.Aplicar(report);
            FijarSiHayDato(report, "EmpresaRazonSocial", data.EmisorNombre);
            FijarSiHayDato(report, "EmpresaRFC", data.EmisorRFC);
            FijarSiHayDato(report, "EmpresaRegimenFiscal", data.EmisorRegimen);
            FijarSiHayDato(report, "EmpresaLugarExpedicion", data.LugarExpedicion);
        }

        /// <summary>
        /// Blank values are skipped so that the company data set by ParametrosEmpresa stays; a
        /// failure while setting is logged as an error and the report build continues.
        /// </summary>
        private static void FijarSiHayDato(XtraReport report, string nombre, string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return;
            }

            try
            {
                SetParametro(report, nombre, valor.Trim());
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FacturaPrintService] No se pudo fijar el parámetro '" + nombre + "'.", ex);
            }
        }

        /// <summary>
        /// The tuple is IVA retained then ISR retained, both zero when
        /// CfdiRepresentacionImpresa.Leer returns null for the XML.
        /// </summary>
        private static (decimal, decimal) ExtraerRetencionesDelXml(string xmlTimbrado)
        {
            CfdiImpreso cfdi = CfdiRepresentacionImpresa.Leer(xmlTimbrado);
            if (cfdi != null)
            {
                return (cfdi.IvaRetenido, cfdi.IsrRetenido);
            }

            return (0m, 0m);
        }

        private static void AplicarLogo(XtraReport report)
        {
            // The logo goes to the template control named picLogoFactura.
            LogoEmpresa.AplicarA(report, "picLogoFactura");
        }

        /// <summary>
        /// This is a lazy depth-first walk: a control of type T is yielded and its children are
        /// still searched, so nested matches also come out.
        /// </summary>
        private static IEnumerable<T> BuscarControlesPorTipo<T>(XRControlCollection controls) where T : XRControl
        {
            foreach (XRControl control in controls)
            {
                if (control is T encontrado)
                {
                    yield return encontrado;
                }

                foreach (T anidado in BuscarControlesPorTipo<T>(control.Controls))
                {
                    yield return anidado;
                }
            }
        }

        /// <summary>
        /// A blank QR value leaves the template's barcode controls untouched, bindings included.
        /// Otherwise every XRBarCode in every band and sub-band becomes a QR code of this text,
        /// with the caption hidden.
        /// </summary>
        private static void ConfigurarCodigoBidimensional(XtraReport report, string qrSat)
        {
            string qr = (qrSat ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(qr))
            {
                return;
            }

            foreach (Band banda in report.Bands.Cast<Band>().SelectMany(b => new[] { b }.Concat(b.SubBands.Cast<Band>())))
            {
                foreach (XRBarCode control in BuscarControlesPorTipo<XRBarCode>(banda.Controls))
                {
                    // Existing expression bindings are cleared so that no template binding
                    // replaces the QR text at render time.
                    control.ExpressionBindings.Clear();
                    control.AutoModule = true;
                    control.ShowText = false;
                    // QR en modo Byte con corrección de errores nivel Q para la URL del SAT.
                    control.Symbology = new QRCodeGenerator
                    {
                        CompactionMode = QRCodeCompactionMode.Byte,
                        ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.Q
                    };
                    control.Text = qr;
                }
            }
        }

        /// <summary>
        /// Depth-first search; the first control of type T with a matching name, ignoring case,
        /// wins, and default (null) means none was found.
        /// </summary>
        private static T? BuscarControlRecursivo<T>(XRControlCollection controls, string nombre) where T : XRControl
        {
            foreach (XRControl control in controls)
            {
                if (control is T encontrado &&
                    string.Equals(control.Name, nombre, StringComparison.OrdinalIgnoreCase))
                {
                    return encontrado;
                }

                T? anidado = BuscarControlRecursivo<T>(control.Controls, nombre);
                if (anidado != null)
                {
                    return anidado;
                }
            }

            return default;
        }

        /// <summary>
        /// Each optional column is probed first; a missing one is replaced by a literal default so
        /// the same query runs on databases without it. Emisor data starts from FiscalConfig. The
        /// stamped XML then overrides or enriches what the row gave. An unknown id throws
        /// InvalidOperationException.
        /// </summary>
        private static FacturaPrintData LeerFactura(int idFactura)
        {
            var fiscalConfig = new FiscalConfig();
            var data = new FacturaPrintData();

            string serieExpr = ColumnaExiste("dbo.Facturas", "Serie") ? "ISNULL(f.Serie,'')" : "''";
            string folioExpr = ColumnaExiste("dbo.Facturas", "Folio") ? "ISNULL(f.Folio,'')" : "''";
            string lugarExpedicionExpr = ColumnaExiste("dbo.Facturas", "LugarExpedicion") ? "ISNULL(f.LugarExpedicion,'')" : "''";
            string metodoPagoExpr = ColumnaExiste("dbo.Facturas", "MetodoPago") ? "ISNULL(f.MetodoPago,'')" : "''";
            string formaPagoExpr = ColumnaExiste("dbo.Facturas", "FormaPago") ? "ISNULL(f.FormaPago,'')" : "''";
            // When the column is missing or null, the currency is MXN, and the same default holds
            // for the tipo, which falls back to I.
            string monedaExpr = ColumnaExiste("dbo.Facturas", "Moneda") ? "ISNULL(f.Moneda,'MXN')" : "'MXN'";
            string usoCfdiExpr = ColumnaExiste("dbo.Facturas", "UsoCFDI") ? "ISNULL(f.UsoCFDI,'')" : "''";
            string tipoCfdiExpr = ColumnaExiste("dbo.Facturas", "TipoComprobante") ? "ISNULL(f.TipoComprobante,'I')" : "'I'";
            string descuentoExpr = ColumnaExiste("dbo.Facturas", "Descuento") ? "ISNULL(f.Descuento,0)" : "0";
            string observacionesExpr = ColumnaExiste("dbo.Facturas", "Observaciones") ? "ISNULL(f.Observaciones,'')" : "''";
            string uuidExpr = ColumnaExiste("dbo.Facturas", "UUID") ? "ISNULL(f.UUID,'')" : "''";
            // Without a stamp date column or value, the invoice date is used as the stamp date.
            string fechaTimbradoExpr = ColumnaExiste("dbo.Facturas", "FechaTimbrado") ? "ISNULL(f.FechaTimbrado, f.Fecha)" : "f.Fecha";
            string esGlobalExpr = ColumnaExiste("dbo.Facturas", "EsFacturaGlobal") ? "ISNULL(f.EsFacturaGlobal,0)" : "0";
            string globalPeriodicidadExpr = ColumnaExiste("dbo.Facturas", "GlobalPeriodicidad") ? "ISNULL(f.GlobalPeriodicidad,'')" : "''";
            string globalMesesExpr = ColumnaExiste("dbo.Facturas", "GlobalMeses") ? "ISNULL(f.GlobalMeses,'')" : "''";
            string globalAnioExpr = ColumnaExiste("dbo.Facturas", "GlobalAnio") ? "ISNULL(f.GlobalAnio,'')" : "''";
            // A missing Cancelada column yields NULL rather than 0, so the classifier below can
            // tell "unknown" apart from "not cancelled".
            string canceladaExpr = ColumnaExiste("dbo.Facturas", "Cancelada") ? "CAST(ISNULL(f.Cancelada,0) AS INT)" : "CAST(NULL AS INT)";
            string estatusCancelacionExpr = ColumnaExiste("dbo.Facturas", "EstatusCancelacion") ? "ISNULL(f.EstatusCancelacion,'')" : "''";
            string estatusExpr = ColumnaExiste("dbo.Facturas", "Estatus") ? "ISNULL(CAST(f.Estatus AS NVARCHAR(50)),'')" : "''";
            string fechaCancelacionExpr = ColumnaExiste("dbo.Facturas", "FechaCancelacion") ? "f.FechaCancelacion" : "CAST(NULL AS DATETIME)";
            string motivoCancelacionExpr = ColumnaExiste("dbo.Facturas", "MotivoCancelacion") ? "ISNULL(f.MotivoCancelacion,'')" : "''";
            string regimenReceptorExpr = ColumnaExiste("dbo.Clientes", "RegimenFiscalReceptor") ? "ISNULL(c.RegimenFiscalReceptor,'')" : "''";
            string domicilioReceptorExpr = ColumnaExiste("dbo.Clientes", "Direccion") ? "ISNULL(c.Direccion,'')" : "''";
            // RazonSocial is preferred and an empty one falls back to Nombre; with neither column
            // the name is empty.
            string receptorNombreExpr = ColumnaExiste("dbo.Clientes", "RazonSocial") ? "ISNULL(NULLIF(c.RazonSocial,''), ISNULL(c.Nombre,''))" : ColumnaExiste("dbo.Clientes", "Nombre") ? "ISNULL(c.Nombre,'')" : "''";
            string receptorRfcExpr = ColumnaExiste("dbo.Clientes", "RFC") ? "ISNULL(c.RFC,'')" : "''";
            string receptorClaveExpr = ColumnaExiste("dbo.Clientes", "Codigo") ? "ISNULL(c.Codigo,'')" : "''";
            // The fiscal postal code is preferred over the plain postal code when both columns
            // exist.
            string receptorCpExpr = ColumnaExiste("dbo.Clientes", "CodigoPostalFiscal") ? "ISNULL(c.CodigoPostalFiscal,'')" : ColumnaExiste("dbo.Clientes", "CodigoPostal") ? "ISNULL(c.CodigoPostal,'')" : "''";
            string receptorColoniaExpr = ColumnaExiste("dbo.Clientes", "Colonia") ? "ISNULL(c.Colonia,'')" : "''";
            string receptorCiudadExpr = ColumnaExiste("dbo.Clientes", "Ciudad") ? "ISNULL(c.Ciudad,'')" : "''";
            string receptorEstadoExpr = ColumnaExiste("dbo.Clientes", "Estado") ? "ISNULL(c.Estado,'')" : "''";
            string receptorPaisExpr = ColumnaExiste("dbo.Clientes", "Pais") ? "ISNULL(c.Pais,'')" : "''";

            // Only the expressions chosen above are spliced into the text; the invoice id is
            // passed as @id. The LEFT JOIN keeps invoices without a matching client, whose
            // receptor fields then come out empty through ISNULL.
            string query = $@"SELECT f.IdFactura, {serieExpr} AS Serie, {folioExpr} AS Folio, f.Fecha, {uuidExpr} AS UUID, {lugarExpedicionExpr} AS LugarExpedicion,
{metodoPagoExpr} AS MetodoPago, {formaPagoExpr} AS FormaPago, {monedaExpr} AS Moneda, {usoCfdiExpr} AS UsoCFDI, ISNULL(f.Subtotal,0) AS Subtotal, ISNULL(f.IVA,0) AS IVA, ISNULL(f.Total,0) AS Total,
{tipoCfdiExpr} AS TipoComprobante, {descuentoExpr} AS Descuento, {observacionesExpr} AS Observaciones, {fechaTimbradoExpr} AS FechaTimbrado,
{esGlobalExpr} AS EsFacturaGlobal, {globalPeriodicidadExpr} AS GlobalPeriodicidad,
{globalMesesExpr} AS GlobalMeses, {globalAnioExpr} AS GlobalAnio,
{receptorRfcExpr} AS ReceptorRFC, {receptorNombreExpr} AS ReceptorNombre, {regimenReceptorExpr} AS ReceptorRegimen, {domicilioReceptorExpr} AS ReceptorDomicilio,
{receptorClaveExpr} AS ClienteClave, {receptorCpExpr} AS ClienteCodigoPostal, {receptorColoniaExpr} AS ClienteColonia,
{receptorCiudadExpr} AS ClienteCiudad, {receptorEstadoExpr} AS ClienteEstado, {receptorPaisExpr} AS ClientePais,
{canceladaExpr} AS CanceladaFlag, {estatusCancelacionExpr} AS EstatusCancelacion, {estatusExpr} AS EstatusTexto,
{fechaCancelacionExpr} AS FechaCancelacion, {motivoCancelacionExpr} AS MotivoCancelacion
FROM Facturas f
LEFT JOIN Clientes c ON f.IdCliente = c.IdCliente
WHERE f.IdFactura = @id";

            using (var conn = SqlConnectionFactory.OpenNew(nameof(LeerFactura)))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@id", idFactura);

                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    // No row means the id does not exist, and the whole print or export stops
                    // here.
                    throw new InvalidOperationException($"No se encontró la factura {idFactura}.");
                }

                data.Serie = reader["Serie"]?.ToString() ?? string.Empty;
                data.Folio = reader["Folio"]?.ToString() ?? string.Empty;
                // Both dates are stored as text in yyyy-MM-dd HH:mm:ss, the same form
                // FormatearFechaCfdi gives dates taken from the XML.
                data.Fecha = Convert.ToDateTime(reader["Fecha"]).ToString("yyyy-MM-dd HH:mm:ss");
                data.UUID = reader["UUID"]?.ToString() ?? string.Empty;
                data.LugarExpedicion = reader["LugarExpedicion"]?.ToString() ?? string.Empty;
                data.TipoComprobante = reader["TipoComprobante"]?.ToString() ?? "I";
                data.MetodoPago = reader["MetodoPago"]?.ToString() ?? string.Empty;
                data.FormaPago = reader["FormaPago"]?.ToString() ?? string.Empty;
                data.Moneda = reader["Moneda"]?.ToString() ?? "MXN";
                data.UsoCFDI = reader["UsoCFDI"]?.ToString() ?? string.Empty;
                data.Subtotal = ToDecimal(reader["Subtotal"]);
                data.IVA = ToDecimal(reader["IVA"]);
                // From the database the transferred tax equals the IVA column; IEPS stays zero
                // unless the XML supplies it.
                data.ImpuestosTrasladados = data.IVA;
                data.Total = ToDecimal(reader["Total"]);
                data.Descuentos = ToDecimal(reader["Descuento"]);
                data.Observaciones = reader["Observaciones"]?.ToString() ?? string.Empty;

                data.ReceptorRFC = reader["ReceptorRFC"]?.ToString() ?? string.Empty;
                data.ReceptorNombre = reader["ReceptorNombre"]?.ToString() ?? string.Empty;
                data.ReceptorRegimen = reader["ReceptorRegimen"]?.ToString() ?? string.Empty;
                data.ReceptorDomicilio = reader["ReceptorDomicilio"]?.ToString() ?? string.Empty;
                data.ClienteClave = reader["ClienteClave"]?.ToString() ?? string.Empty;
                data.ClienteCodigoPostal = reader["ClienteCodigoPostal"]?.ToString() ?? string.Empty;
                data.ClienteColonia = reader["ClienteColonia"]?.ToString() ?? string.Empty;
                data.ClienteCiudad = reader["ClienteCiudad"]?.ToString() ?? string.Empty;
                data.ClienteEstado = reader["ClienteEstado"]?.ToString() ?? string.Empty;
                data.ClientePais = reader["ClientePais"]?.ToString() ?? string.Empty;

                data.FechaTimbrado = Convert.ToDateTime(reader["FechaTimbrado"]).ToString("yyyy-MM-dd HH:mm:ss");

                // El estado sale de dbo.Facturas (Cancelada + EstatusCancelacion + Estatus):
                // el XML no lleva el estado ni la fecha/motivo de cancelación.
                bool? canceladaFlag = reader["CanceladaFlag"] != DBNull.Value
                    ? Convert.ToInt32(reader["CanceladaFlag"]) == 1
                    : null;
                // The UUID is passed along with the cancellation columns, so the classifier sees
                // the stamp state as well as the cancellation state.
                data.Estado = EstadoFacturaImpresa.Clasificar(
                    data.UUID,
                    canceladaFlag,
                    reader["EstatusCancelacion"]?.ToString(),
                    reader["EstatusTexto"]?.ToString());
                data.FechaCancelacion = (reader["FechaCancelacion"] == DBNull.Value)
                    ? null
                    : Convert.ToDateTime(reader["FechaCancelacion"]);
                data.MotivoCancelacion = reader["MotivoCancelacion"]?.ToString() ?? string.Empty;

                bool esGlobal = reader["EsFacturaGlobal"] != DBNull.Value &&
                                Convert.ToInt32(reader["EsFacturaGlobal"]) == 1;
                string globalPeriodicidad = reader["GlobalPeriodicidad"]?.ToString() ?? string.Empty;
                string globalMeses = reader["GlobalMeses"]?.ToString() ?? string.Empty;
                string globalAnio = reader["GlobalAnio"]?.ToString() ?? string.Empty;

                // A global invoice shows its periodicity and months text; a regular one keeps
                // InformacionGlobal empty.
                data.InformacionGlobal = esGlobal
                    ? FormatearInformacionGlobal(globalPeriodicidad, globalMeses, globalAnio)
                    : string.Empty;
            }

            // EmisorDomicilio takes the configured place of issue; all four fields are replaced
            // from the XML when the stamped path applies.
            data.EmisorRFC = fiscalConfig.RFC;
            data.EmisorNombre = fiscalConfig.RazonSocial;
            data.EmisorRegimen = fiscalConfig.RegimenFiscal;
            data.EmisorDomicilio = fiscalConfig.LugarExpedicion;

            string xmlTimbrado = LeerXmlTimbrado(idFactura);

            // Con un XML timbrado legible y con conceptos, el documento impreso
            // sale de él; si no, se arma desde la base de datos.
            var cfdiImpreso = CfdiRepresentacionImpresa.Leer(xmlTimbrado);
            // The XML drives the print only when it parses, is stamped and has at least one
            // concept; otherwise the database concepts are used and the XML only adds stamp and
            // tax details.
            if (cfdiImpreso != null && cfdiImpreso.EstaTimbrado && cfdiImpreso.Conceptos.Count > 0)
            {
                AplicarCfdiTimbrado(cfdiImpreso, data);
            }
            else
            {
                // This only logs; a blank XML takes the same database path without a message.
                if (!string.IsNullOrWhiteSpace(xmlTimbrado))
                {
                    AppLogger.Debug($"[FacturaPrintService] Factura {idFactura}: el XML no manda (¿sin timbre, UUID 'PEND-' o ilegible?); la impresión se arma del catálogo.");
                }

                data.Conceptos = LeerConceptos(idFactura);
                // Descuentos por renglón: el importe de cada concepto se
                // reconstruye sumándole su descuento y el total de descuentos
                // se refleja en el subtotal.
                try
                {
                    // Example: a line with Importe 90 and Descuento 10 becomes Importe 100. The
                    // total discount becomes 10, and a Subtotal of 90 becomes 100. A negative
                    // subtotal, -90, becomes -100. Rows without a discount are left untouched.
                    // Without a Descuento column the invoice-level discount read above stays.
                    if (data.Conceptos.Columns.Contains("Descuento"))
                    {
                        decimal totalCupon = 0m;
                        foreach (DataRow r in data.Conceptos.Rows)
                        {
                            decimal cupon = r["Descuento"] == DBNull.Value
                                ? 0m
                                : Math.Abs(Convert.ToDecimal(r["Descuento"]));
                            if (cupon <= 0m)
                            {
                                continue;
                            }
                            totalCupon += cupon;
                            if (r["Importe"] != DBNull.Value)
                            {
                                // The rebuilt amount is made positive before the discount is
                                // added, so a negative line amount also prints as positive.
                                r["Importe"] = Math.Abs(Convert.ToDecimal(r["Importe"])) + cupon;
                            }
                        }
                        if (totalCupon > 0m)
                        {
                            data.Descuentos = totalCupon;
                            data.Subtotal += (data.Subtotal < 0m ? -totalCupon : totalCupon);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // No debe tumbar la impresión.
                    AppLogger.Debug("[FacturaPrintService] desglose descuento: " + ex.Message);
                }

                // Stamp data is added after the discount rebuild; EnriquecerDesdeXml may still
                // replace IVA, IEPS and the place of issue and always rebuilds the QR from the
                // final Total.
                EnriquecerDesdeXml(xmlTimbrado, data);
                // Objeto de impuesto y desglose por concepto desde el XML, si existe.
                EnriquecerConceptosFiscales(xmlTimbrado, data.Conceptos);
            }
            // The configured place of issue fills in only when neither the row nor the XML gave
            // one.
            if (string.IsNullOrWhiteSpace(data.LugarExpedicion))
            {
                data.LugarExpedicion = (fiscalConfig.LugarExpedicion ?? string.Empty).Trim();
            }

            // The database queries return no NoIdentificacion column, so it is added empty here;
            // templates bound to these columns then find them on every path.
            AsegurarColumnaTexto(data.Conceptos, "NoIdentificacion");
            AsegurarColumnaTexto(data.Conceptos, "FiscalLinea");

            return data;
        }

        /// <summary>
        /// A null table or an existing column is left as it is; a new column is filled with empty
        /// strings in every row so no cell is DBNull.
        /// </summary>
        private static void AsegurarColumnaTexto(DataTable tabla, string columna)
        {
            if (tabla == null || tabla.Columns.Contains(columna)) return;

            tabla.Columns.Add(columna, typeof(string));
            foreach (DataRow row in tabla.Rows)
            {
                row[columna] = string.Empty;
            }
        }

        // Identidad, emisión, receptor, totales, conceptos y timbre de la
        // factura timbrada salen del XML. La base de datos solo aporta lo que
        // el CFDI no trae.
        internal static void AplicarCfdiTimbrado(CfdiImpreso cfdi, FacturaPrintData data)
        {
            data.Serie = cfdi.Serie;
            data.Folio = cfdi.Folio;
            // An empty XML date keeps the database date; an unparseable one is printed as the raw
            // XML text.
            string fechaCfdi = FormatearFechaCfdi(cfdi.Fecha);
            if (!string.IsNullOrEmpty(fechaCfdi)) data.Fecha = fechaCfdi;
            data.TipoComprobante = cfdi.TipoDeComprobante;
            data.MetodoPago = cfdi.MetodoPago;
            data.FormaPago = cfdi.FormaPago;
            data.Moneda = cfdi.Moneda;
            if (!string.IsNullOrWhiteSpace(cfdi.LugarExpedicion))
            {
                data.LugarExpedicion = cfdi.LugarExpedicion;
            }
            // Material fiscal del XML timbrado (vacío cuando el CFDI no trae el campo).
            data.NoCertificadoEmisor = cfdi.NoCertificado;
            // Exportacion is printed as key plus description through CfdiImpresoTextos, and the
            // same helper class formats exchange rate, related documents and foreign receptor
            // data.
            data.Exportacion = CfdiImpresoTextos.ClaveYDescripcion(
                cfdi.Exportacion, CfdiImpresoTextos.DescripcionExportacion(cfdi.Exportacion));
            data.TipoCambio = CfdiImpresoTextos.TextoTipoCambio(cfdi.Moneda, cfdi.TipoCambio);
            data.CondicionesPago = (cfdi.CondicionesDePago ?? string.Empty).Trim();
            data.Relacionados = CfdiImpresoTextos.TextoRelacionados(cfdi.Relacionados);
            data.ReceptorExtranjero = CfdiImpresoTextos.TextoReceptorExtranjero(
                cfdi.Receptor.ResidenciaFiscal, cfdi.Receptor.NumRegIdTrib);

            // Totales y conceptos del CFDI.
            data.Subtotal = cfdi.SubTotal;
            data.Descuentos = cfdi.Descuento;
            data.Total = cfdi.Total;
            data.IVA = cfdi.IvaTrasladado;
            data.IEPS = cfdi.IepsTrasladado;
            // The declared total of transferred taxes is preferred; without it the IVA and IEPS
            // sums are added.
            data.ImpuestosTrasladados = cfdi.TotalImpuestosTrasladados ?? (cfdi.IvaTrasladado + cfdi.IepsTrasladado);
            data.EmisorRFC = cfdi.Emisor.Rfc;
            data.EmisorNombre = cfdi.Emisor.Nombre;
            data.EmisorRegimen = cfdi.Emisor.RegimenFiscal;
            // The emisor address shown is the place of issue from the XML, not a street address.
            data.EmisorDomicilio = cfdi.LugarExpedicion;
            data.ReceptorRFC = cfdi.Receptor.Rfc;
            data.ReceptorNombre = cfdi.Receptor.Nombre;
            data.ReceptorRegimen = cfdi.Receptor.RegimenFiscalReceptor;
            data.UsoCFDI = cfdi.Receptor.UsoCFDI;
            // CP fiscal del receptor grabado al timbrar: prevalece sobre el de la BD.
            if (!string.IsNullOrWhiteSpace(cfdi.Receptor.DomicilioFiscalReceptor))
            {
                data.ClienteCodigoPostal = cfdi.Receptor.DomicilioFiscalReceptor;
            }
            data.InformacionGlobal = cfdi.InformacionGlobal == null
                ? string.Empty
                : FormatearInformacionGlobal(
                    cfdi.InformacionGlobal.Periodicidad,
                    cfdi.InformacionGlobal.Meses,
                    cfdi.InformacionGlobal.Anio);
            // The XML concepts replace the whole table, so no database concept line is used on
            // this path.
            data.Conceptos = ConceptosDesdeXml(cfdi);

            // Without a TimbreFiscalDigital node the UUID stays the database value and the stamp
            // fields keep their earlier values, which LeerFactura leaves empty before this call.
            if (cfdi.Timbre != null)
            {
                data.UUID = cfdi.Timbre.Uuid;
                data.FechaTimbrado = cfdi.Timbre.FechaTimbrado;
                data.RfcPac = cfdi.Timbre.RfcProvCertif;
                data.SelloSAT = cfdi.Timbre.SelloSAT;
                data.SelloCFDI = cfdi.Timbre.SelloCFD;
                data.NoCertificadoSat = cfdi.Timbre.NoCertificadoSAT;
                // The chain is built from the stamp attributes in a fixed order, for example UUID
                // U, date F, provider R, seal S and certificate N give ||1.1|U|F|R|S|N||.
                data.CadenaOriginal = $"||1.1|{data.UUID}|{data.FechaTimbrado}|{data.RfcPac}|{data.SelloCFDI}|{data.NoCertificadoSat}||";
            }

            // El QR lleva todos los parámetros de verificación (id, re, rr, tt, fe).
            data.QrSat = BuildQrSat(data.UUID, data.EmisorRFC, data.ReceptorRFC, data.Total, data.SelloCFDI);
        }

        // El XML guarda Fecha con T; se imprime "yyyy-MM-dd HH:mm:ss".
        // Si no se puede leer, se devuelve tal cual.
        private static string FormatearFechaCfdi(string fechaXml)
        {
            string texto = (fechaXml ?? string.Empty).Trim();
            if (texto.Length == 0) return string.Empty;

            return DateTime.TryParse(
                texto,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime fecha)
                ? fecha.ToString("yyyy-MM-dd HH:mm:ss")
                : texto;
        }

        /// <summary>
        /// Rows follow the XML concept order, and the column set matches what the database path
        /// ends up with after the enrichment steps, plus ObjetoImp and NoIdentificacion from the
        /// XML.
        /// </summary>
        private static DataTable ConceptosDesdeXml(CfdiImpreso cfdi)
        {
            var tabla = new DataTable("Conceptos");
            tabla.Columns.Add("ClaveProdServ", typeof(string));
            tabla.Columns.Add("NoIdentificacion", typeof(string));
            tabla.Columns.Add("Descripcion", typeof(string));
            tabla.Columns.Add("ClaveUnidad", typeof(string));
            tabla.Columns.Add("Cantidad", typeof(decimal));
            tabla.Columns.Add("ValorUnitario", typeof(decimal));
            tabla.Columns.Add("Importe", typeof(decimal));
            tabla.Columns.Add("Descuento", typeof(decimal));
            // Objeto de impuesto y línea fiscal de cada concepto.
            tabla.Columns.Add("ObjetoImp", typeof(string));
            tabla.Columns.Add("FiscalLinea", typeof(string));

            foreach (CfdiImpresoConcepto concepto in cfdi.Conceptos)
            {
                DataRow row = tabla.NewRow();
                row["ClaveProdServ"] = concepto.ClaveProdServ;
                row["NoIdentificacion"] = concepto.NoIdentificacion;
                row["Descripcion"] = concepto.Descripcion;
                row["ClaveUnidad"] = concepto.ClaveUnidad;
                row["Cantidad"] = concepto.Cantidad;
                row["ValorUnitario"] = concepto.ValorUnitario;
                row["Importe"] = concepto.Importe;
                row["Descuento"] = concepto.Descuento;
                row["ObjetoImp"] = concepto.ObjetoImp;
                row["FiscalLinea"] = CfdiImpresoTextos.LineaFiscal(concepto);
                tabla.Rows.Add(row);
            }

            return tabla;
        }

        /// <summary>
        /// Invoice detail lines win; linked sale lines are used only when the detail query returns
        /// no rows.
        /// </summary>
        private static DataTable LeerConceptos(int idFactura)
        {
            DataTable conceptosFactura = LeerConceptosDesdeFacturaDetalle(idFactura);
            if (conceptosFactura.Rows.Count > 0)
            {
                return conceptosFactura;
            }

            return LeerConceptosDesdeVenta(idFactura);
        }

        /// <summary>
        /// Column names differ between schemas: the unit value falls back from ValorUnitario to
        /// PrecioUnitario to 0, and the amount from Importe to Subtotal to Total. Null product and
        /// unit keys get fixed default codes. Discounts are returned as absolute values.
        /// </summary>
        private static DataTable LeerConceptosDesdeFacturaDetalle(int idFactura)
        {
            bool tieneValorUnitario = ColumnaExiste("dbo.FacturasDetalle", "ValorUnitario");
            bool tienePrecioUnitario = ColumnaExiste("dbo.FacturasDetalle", "PrecioUnitario");
            bool tieneImporte = ColumnaExiste("dbo.FacturasDetalle", "Importe");
            bool tieneSubtotal = ColumnaExiste("dbo.FacturasDetalle", "Subtotal");
            bool tieneIdFacturaDetalle = ColumnaExiste("dbo.FacturasDetalle", "IdFacturaDetalle");

            string valorUnitarioExpr = tieneValorUnitario ? "ISNULL(fd.ValorUnitario,0)" : tienePrecioUnitario ? "ISNULL(fd.PrecioUnitario,0)" : "0";
            string importeExpr = tieneImporte ? "ISNULL(fd.Importe,0)" : tieneSubtotal ? "ISNULL(fd.Subtotal,0)" : "ISNULL(fd.Total,0)";
            // Without a detail id, the lines are ordered by IdFactura.
            string order = tieneIdFacturaDetalle ? "fd.IdFacturaDetalle" : "fd.IdFactura";

            string query = $@"
SELECT ISNULL(fd.ClaveProdServ,'01010101') AS ClaveProdServ,
       ISNULL(fd.Descripcion,'') AS Descripcion,
       ISNULL(fd.ClaveUnidad,'H87') AS ClaveUnidad,
       ISNULL(fd.Cantidad,0) AS Cantidad,
       {valorUnitarioExpr} AS ValorUnitario,
       {importeExpr} AS Importe,
       ABS(ISNULL(fd.Descuento,0)) AS Descuento
FROM FacturasDetalle fd
WHERE fd.IdFactura = @id
ORDER BY {order}";

            using (var conn = SqlConnectionFactory.OpenNew(nameof(LeerConceptosDesdeFacturaDetalle)))
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@id", idFactura);
                var table = new DataTable("Conceptos");
                // SqlDataAdapter opens nothing extra here; it uses the already open connection and
                // takes column types from the query.
                new SqlDataAdapter(cmd).Fill(table);
                return table;
            }
        }

        private static DataTable LeerConceptosDesdeVenta(int idFactura)
        {
            // Expresión de la clave de unidad según el esquema del catálogo SAT.
            string expr = CfdiSchemaResolver.ObtenerExpresionClaveUnidad("a");

            using (var conn = SqlConnectionFactory.OpenNew(nameof(LeerConceptosDesdeVenta)))
            {
                // Tabla que liga facturas con ventas; null si no existe en este ambiente.
                string tablaLigas = IxriZo.Cobranza.FacturaVentaLiga.TablaLigas(
                    IxriZo.Cobranza.FacturaVentaLiga.Detectar(conn));

                // Sin liga no hay conceptos de venta: se regresa la tabla vacía
                // con sus columnas.
                if (tablaLigas == null)
                {
                    // The empty table keeps the same columns as the query, so later steps such as
                    // the Descuento check run without errors and simply find no rows.
                    var vacia = new DataTable("Conceptos");
                    foreach (string columna in new[] { "ClaveProdServ", "Descripcion", "ClaveUnidad" })
                    {
                        vacia.Columns.Add(columna, typeof(string));
                    }
                    foreach (string columna in new[] { "Cantidad", "ValorUnitario", "Importe", "Descuento" })
                    {
                        vacia.Columns.Add(columna, typeof(decimal));
                    }
                    return vacia;
                }

                // DISTINCT on invoice–sale pairs makes a sale linked more than once contribute its
                // lines only once; lines come out by sale and then by line number. The link table
                // name is spliced into the query text.
                string query = $@"
SELECT ISNULL(a.ClaveProdServSAT,'01010101') AS ClaveProdServ,
       ISNULL(dv.Descripcion,'') AS Descripcion,
       {expr} AS ClaveUnidad,
       ISNULL(dv.Cantidad,0) AS Cantidad,
       ISNULL(dv.PrecioUnitario,0) AS ValorUnitario,
       ISNULL(dv.Subtotal,0) AS Importe,
       ABS(ISNULL(dv.Descuento,0)) AS Descuento
FROM (SELECT DISTINCT IdFactura, IdVenta FROM {tablaLigas} lv0) lv
INNER JOIN DetalleVentas dv ON dv.IdVenta = lv.IdVenta
LEFT JOIN Articulos a ON a.IdArticulo = dv.IdArticulo
WHERE lv.IdFactura = @id
ORDER BY dv.IdVenta, dv.Linea";

                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@id", idFactura);
                    var table = new DataTable("Conceptos");
                    new SqlDataAdapter(cmd).Fill(table);
                    return table;
                }
            }
        }

        /// <summary>
        /// The Facturas column is tried first, then the FacturasXML table; a column that exists but
        /// holds NULL falls through to the table, and when neither gives a value the result is an
        /// empty string, never null.
        /// </summary>
        private static string LeerXmlTimbrado(int idFactura)
        {
            if (ColumnaExiste("dbo.Facturas", "XMLTimbrado"))
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(LeerXmlTimbrado));
                using var cmd = new SqlCommand("SELECT XMLTimbrado FROM Facturas WHERE IdFactura = @id", conn);
                {
                    cmd.Parameters.AddWithValue("@id", idFactura);
                    object value = cmd.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                    {
                        return value.ToString() ?? string.Empty;
                    }
                }
            }

            if (TablaExiste("dbo.FacturasXML"))
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(LeerXmlTimbrado));
                using var cmd = new SqlCommand("SELECT TOP 1 XMLTimbrado FROM FacturasXML WHERE IdFactura = @id", conn);
                {
                    cmd.Parameters.AddWithValue("@id", idFactura);
                    object value = cmd.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                    {
                        return value.ToString() ?? string.Empty;
                    }
                }
            }

            return string.Empty;
        }

        private static void EnriquecerConceptosFiscales(string xmlTimbrado, DataTable conceptos)
        {
            // The fiscal columns are added when missing and DBNull cells become empty strings, so
            // the report can bind to them even with no XML.
            if (conceptos == null) return;

            if (!conceptos.Columns.Contains("ObjetoImp"))
                conceptos.Columns.Add("ObjetoImp", typeof(string));
            if (!conceptos.Columns.Contains("FiscalLinea"))
                conceptos.Columns.Add("FiscalLinea", typeof(string));

            foreach (DataRow row in conceptos.Rows)
            {
                if (row["ObjetoImp"] == DBNull.Value) row["ObjetoImp"] = string.Empty;
                if (row["FiscalLinea"] == DBNull.Value) row["FiscalLinea"] = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(xmlTimbrado)) return;

            CfdiImpreso cfdi = CfdiRepresentacionImpresa.Leer(xmlTimbrado);
            if (cfdi == null)
            {
                AppLogger.Debug("[FacturaPrintService.EnriquecerConceptosFiscales] XML ilegible; los conceptos van sin desglose fiscal.");
                return;
            }

            // Rows are paired with XML concepts by position, so the database order has to match
            // the XML order. With 3 rows and 2 XML concepts the first two are filled and the third
            // keeps empty strings.
            int max = Math.Min(cfdi.Conceptos.Count, conceptos.Rows.Count);
            for (int i = 0; i < max; i++)
            {
                conceptos.Rows[i]["ObjetoImp"] = cfdi.Conceptos[i].ObjetoImp;
                conceptos.Rows[i]["FiscalLinea"] = CfdiImpresoTextos.LineaFiscal(cfdi.Conceptos[i]);
            }
        }

        private static void EnriquecerDesdeXml(string xmlTimbrado, FacturaPrintData data)
        {
            // With no XML the chain is empty and the QR carries no seal part, but it still carries
            // UUID, both RFCs and the total.
            if (string.IsNullOrWhiteSpace(xmlTimbrado))
            {
                data.CadenaOriginal = string.Empty;
                data.QrSat = BuildQrSat(data.UUID, data.EmisorRFC, data.ReceptorRFC, data.Total, string.Empty);
                return;
            }

            try
            {
                var doc = XDocument.Parse(xmlTimbrado);
                XNamespace tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

                // The Comprobante element is found by local name in any namespace, ignoring case,
                // while the stamp node below must be in the TimbreFiscalDigital namespace.
                XElement? comprobante = doc.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName.Equals("Comprobante", StringComparison.OrdinalIgnoreCase));

                if (comprobante != null)
                {
                    string lugarExpedicion = comprobante.Attribute("LugarExpedicion")?.Value?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(lugarExpedicion))
                    {
                        data.LugarExpedicion = lugarExpedicion;
                    }

                    DesglosarImpuestosTrasladados(comprobante, data);

                    // A missing NoCertificado attribute clears any earlier value to an empty
                    // string.
                    data.NoCertificadoEmisor = comprobante.Attribute("NoCertificado")?.Value?.Trim() ?? string.Empty;
                }

                XElement? timbre = doc
                    .Descendants(tfd + "TimbreFiscalDigital")
                    .FirstOrDefault();

                if (timbre != null)
                {
                    // UUID and stamp date keep their database values when the attributes are
                    // missing; the provider, seals and SAT certificate become empty instead.
                    data.UUID = timbre.Attribute("UUID")?.Value ?? data.UUID;
                    data.FechaTimbrado = timbre.Attribute("FechaTimbrado")?.Value ?? data.FechaTimbrado;
                    data.RfcPac = timbre.Attribute("RfcProvCertif")?.Value ?? string.Empty;
                    data.SelloSAT = timbre.Attribute("SelloSAT")?.Value ?? string.Empty;
                    data.SelloCFDI = timbre.Attribute("SelloCFD")?.Value ?? string.Empty;
                    string noCertSat = timbre.Attribute("NoCertificadoSAT")?.Value ?? string.Empty;
                    data.NoCertificadoSat = noCertSat.Trim();
                    data.CadenaOriginal = $"||1.1|{data.UUID}|{data.FechaTimbrado}|{data.RfcPac}|{data.SelloCFDI}|{noCertSat}||";
                }

                data.QrSat = BuildQrSat(data.UUID, data.EmisorRFC, data.ReceptorRFC, data.Total, data.SelloCFDI);
            }
            catch
            {
                // Any failure, such as malformed XML, drops the chain and the QR seal; fields set
                // before the failure keep their new values.
                data.CadenaOriginal = string.Empty;
                data.QrSat = BuildQrSat(data.UUID, data.EmisorRFC, data.ReceptorRFC, data.Total, string.Empty);
            }
        }

        // Los importes de los Traslados del XML se totalizan por impuesto (IVA 002 / IEPS 003).
        // Si el XML no trae el nodo, los valores previos se conservan.
        private static void DesglosarImpuestosTrasladados(XElement comprobante, FacturaPrintData data)
        {
            XElement? impuestos = comprobante.Elements()
                .FirstOrDefault(e => e.Name.LocalName.Equals("Impuestos", StringComparison.OrdinalIgnoreCase));
            if (impuestos == null) return;

            XElement? traslados = impuestos.Elements()
                .FirstOrDefault(e => e.Name.LocalName.Equals("Traslados", StringComparison.OrdinalIgnoreCase));
            if (traslados == null) return;

            decimal iva = 0m;
            decimal ieps = 0m;

            foreach (XElement traslado in traslados.Elements()
                .Where(e => e.Name.LocalName.Equals("Traslado", StringComparison.OrdinalIgnoreCase)))
            {
                string impuesto = (traslado.Attribute("Impuesto")?.Value ?? string.Empty).Trim();
                decimal importe;
                if (decimal.TryParse(traslado.Attribute("Importe")?.Value ?? "0",
                    NumberStyles.Any, CultureInfo.InvariantCulture, out importe))
                {
                    if (impuesto == "002") iva += importe;
                    else if (impuesto == "003") ieps += importe;
                }
            }

            data.IVA = iva;
            data.IEPS = ieps;
            data.ImpuestosTrasladados = iva + ieps;
        }

        /// <summary>
        /// The seal part is the last 8 characters of the CFDI seal, or the whole seal when it is
        /// shorter. The total has six decimals in the invariant culture, so 1160.5 becomes
        /// 1160.500000. The values are appended as query parameters without encoding.
        /// </summary>
        private static string BuildQrSat(string uuid, string rfcEmisor, string rfcReceptor, decimal total, string selloCfdi)
        {
            string sello = string.IsNullOrWhiteSpace(selloCfdi)
                ? string.Empty
                : selloCfdi.Length <= 8
                    ? selloCfdi
                    : selloCfdi.Substring(selloCfdi.Length - 8);
            string totalTexto = total.ToString("0.000000", CultureInfo.InvariantCulture);

            return $"https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id={uuid}&re={rfcEmisor}&rr={rfcReceptor}&tt={totalTexto}&fe={sello}";
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        /// read as false; each call opens its own connection.
        /// </summary>
        private static bool ColumnaExiste(string tablaCompleta, string columna)
        {
            using var conn = SqlConnectionFactory.OpenNew(nameof(ColumnaExiste));
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", conn);
            {
                cmd.Parameters.AddWithValue("@tabla", tablaCompleta);
                cmd.Parameters.AddWithValue("@columna", columna);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// The U type makes OBJECT_ID match only user tables, so a view with the same name counts
        /// as missing.
        /// </summary>
        private static bool TablaExiste(string tablaCompleta)
        {
            using var conn = SqlConnectionFactory.OpenNew(nameof(TablaExiste));
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@tabla, 'U') IS NULL THEN 0 ELSE 1 END", conn);
            {
                cmd.Parameters.AddWithValue("@tabla", tablaCompleta);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// Null and DBNull give zero; any other value goes through Convert.ToDecimal, which throws
        /// for text that is not a number.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            return Convert.ToDecimal(value);
        }

        /// <summary>
        /// The key is trimmed and upper-cased before lookup; RegimenFiscalSat supplies the
        /// description, and an unknown key prints as the key alone.
        /// </summary>
        private static string FormatearRegimenFiscal(string? clave)
        {
            string normalizada = (clave ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizada))
            {
                return string.Empty;
            }

            string descripcion = RegimenFiscalSat.Descripcion(normalizada);

            return FormatearClaveDescripcion(normalizada, descripcion);
        }

        private static string FormatearUsoCfdi(string? clave)
        {
            string normalizada = (clave ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizada))
            {
                return string.Empty;
            }

            // Example: " g03" becomes "G03 - Gastos en general"; a key not listed prints as the
            // normalized key with no description.
            string descripcion = normalizada switch
            {
                "G01" => "Adquisición de mercancías",
                "G02" => "Devoluciones, descuentos o bonificaciones",
                "G03" => "Gastos en general",
                "I01" => "Construcciones",
                "I02" => "Mobiliario y equipo de oficina por inversiones",
                "I03" => "Equipo de transporte",
                "I04" => "Equipo de cómputo y accesorios",
                "I05" => "Dados, troqueles, moldes, matrices y herramental",
                "I06" => "Comunicaciones telefónicas",
                "I07" => "Comunicaciones satelitales",
                "I08" => "Otra maquinaria y equipo",
                "D01" => "Honorarios médicos, dentales y gastos hospitalarios",
                "D02" => "Gastos médicos por incapacidad o discapacidad",
                "D03" => "Gastos funerales",
                "D04" => "Donativos",
                "D05" => "Intereses reales efectivamente pagados por créditos hipotecarios (casa habitación)",
                "D06" => "Aportaciones voluntarias al SAR",
                "D07" => "Primas por seguros de gastos médicos",
                "D08" => "Gastos de transportación escolar obligatoria",
                "D09" => "Depósitos en cuentas para el ahorro, primas que tengan como base planes de pensiones",
                "D10" => "Pagos por servicios educativos (colegiaturas)",
                "S01" => "Sin efectos fiscales",
                "CP01" => "Pagos",
                "CN01" => "Nómina",
                _ => string.Empty
            };

            return FormatearClaveDescripcion(normalizada, descripcion);
        }

        private static string FormatearTipoComprobante(string? clave)
        {
            string normalizada = (clave ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizada))
            {
                return string.Empty;
            }

            // Example: "e" becomes "E - Egreso"; a blank key gives an empty string.
            string descripcion = normalizada switch
            {
                "I" => "Ingreso",
                "E" => "Egreso",
                "T" => "Traslado",
                "N" => "Nómina",
                "P" => "Pago",
                _ => string.Empty
            };

            return FormatearClaveDescripcion(normalizada, descripcion);
        }

        /// <summary>
        /// Known codes are spelled out and unknown ones print as given. Example: periodicity 04 and
        /// months 13 give "Información Global — Periodicidad: Mensual, Bimestre: Enero-Febrero",
        /// with the year appended after a space when present. With everything blank only the
        /// heading remains.
        /// </summary>
        private static string FormatearInformacionGlobal(string? periodicidad, string? meses, string? anio)
        {
            string per = (periodicidad ?? string.Empty).Trim();
            string m = (meses ?? string.Empty).Trim();
            string a = (anio ?? string.Empty).Trim();

            string descPer = per switch
            {
                "01" => "Diario",
                "02" => "Semanal",
                "03" => "Quincenal",
                "04" => "Mensual",
                "05" => "Bimestral",
                _ => per
            };

            string descMes = m switch
            {
                "01" => "Enero",
                "02" => "Febrero",
                "03" => "Marzo",
                "04" => "Abril",
                "05" => "Mayo",
                "06" => "Junio",
                "07" => "Julio",
                "08" => "Agosto",
                "09" => "Septiembre",
                "10" => "Octubre",
                "11" => "Noviembre",
                "12" => "Diciembre",
                "13" => "Enero-Febrero",
                "14" => "Marzo-Abril",
                "15" => "Mayo-Junio",
                "16" => "Julio-Agosto",
                "17" => "Septiembre-Octubre",
                "18" => "Noviembre-Diciembre",
                _ => m
            };

            // Only a two-digit value of 13 or more is labelled Bimestre; values such as 05 or a
            // one-digit 5 use Mes.
            string etiquetaMes = (m.Length == 2 && int.TryParse(m, out int mq) && mq >= 13) ? "Bimestre" : "Mes";

            var sb = new System.Text.StringBuilder("Información Global");
            if (!string.IsNullOrWhiteSpace(descPer))
                sb.Append(" — Periodicidad: ").Append(descPer);
            if (!string.IsNullOrWhiteSpace(descMes))
                sb.Append(", ").Append(etiquetaMes).Append(": ").Append(descMes);
            if (!string.IsNullOrWhiteSpace(a))
                sb.Append(' ').Append(a);

            return sb.ToString();
        }

        private static string FormatearMetodoPago(string? clave)
        {
            string normalizada = (clave ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizada))
            {
                return string.Empty;
            }

            // Only PUE and PPD have descriptions; any other key is printed as given.
            string descripcion = normalizada switch
            {
                "PUE" => "Pago en una sola exhibición",
                "PPD" => "Pago en parcialidades o diferido",
                _ => string.Empty
            };

            return FormatearClaveDescripcion(normalizada, descripcion);
        }

        private static string FormatearFormaPago(string? clave)
        {
            string normalizada = (clave ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizada))
            {
                return string.Empty;
            }

            // Catálogo SAT c_FormaPago. Una clave desconocida se muestra tal cual.
            string descripcion = normalizada switch
            {
                "01" => "Efectivo",
                "02" => "Cheque nominativo",
                "03" => "Transferencia electrónica de fondos",
                "04" => "Tarjeta de crédito",
                "05" => "Monedero electrónico",
                "06" => "Dinero electrónico",
                "08" => "Vales de despensa",
                "12" => "Dación en pago",
                "13" => "Pago por subrogación",
                "14" => "Pago por consignación",
                "15" => "Condonación",
                "17" => "Compensación",
                "23" => "Novación",
                "24" => "Confusión",
                "25" => "Remisión de deuda",
                "26" => "Prescripción o caducidad",
                "27" => "A satisfacción del acreedor",
                "28" => "Tarjeta de débito",
                "29" => "Tarjeta de servicios",
                "30" => "Aplicación de anticipos",
                "31" => "Intermediario pagos",
                "99" => "Por definir",
                _ => string.Empty
            };

            return FormatearClaveDescripcion(normalizada, descripcion);
        }

        private static string FormatearMoneda(string? clave)
        {
            string normalizada = (clave ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizada))
            {
                return string.Empty;
            }

            // Only four currencies have descriptions; any other code, such as a less common one,
            // prints as the bare code.
            string descripcion = normalizada switch
            {
                "MXN" => "Peso Mexicano",
                "USD" => "Dólar Estadounidense",
                "EUR" => "Euro",
                "XXX" => "Sin moneda",
                _ => string.Empty
            };

            return FormatearClaveDescripcion(normalizada, descripcion);
        }

        /// <summary>
        /// Example: "PUE" with its description gives "PUE - Pago en una sola exhibición"; an empty
        /// description returns the key alone and a blank key returns empty.
        /// </summary>
        private static string FormatearClaveDescripcion(string clave, string descripcion)
        {
            if (string.IsNullOrWhiteSpace(clave))
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(descripcion) ? clave : $"{clave} - {descripcion}";
        }

        // Opciones de salida de la factura (OPCIONES > Documentos): logo,
        // domicilio del cliente y domicilio de entrega. Por omisión logo y
        // domicilio sí; entrega no (y nunca sin domicilio del cliente).
        private readonly record struct OpcionesImpresas(bool Logo, bool Cliente, bool Entrega)
        {
            /// <summary>
            /// Each flag is read from the FACTURA document options with its default; Entrega can be
            /// true only when Cliente is true.
            /// </summary>
            public static OpcionesImpresas Leer()
            {
                string doc = "FACTURA";
                bool cliente = OpcionesDocumento.Bandera(doc, "CLIENTE", true);
                return new OpcionesImpresas(
                    Logo: OpcionesDocumento.Bandera(doc, "LOGO", true),
                    Cliente: cliente,
                    Entrega: cliente && OpcionesDocumento.Bandera(doc, "ENTREGA", false));
            }
        }

        /// <summary>
        /// Mutable carrier filled in stages: first the database row, then either the stamped XML or
        /// the database concepts plus XML enrichment. Strings start empty, Moneda starts as MXN,
        /// and Conceptos starts as an empty table with no columns. Fecha and FechaTimbrado are kept
        /// as text, not as DateTime.
        /// </summary>
        internal sealed class FacturaPrintData
        {
            public decimal Subtotal { get; set; }
            public decimal ImpuestosTrasladados { get; set; }
            public decimal IVA { get; set; }
            public decimal IEPS { get; set; }
            public decimal Descuentos { get; set; }
            public decimal Total { get; set; }
            public EstadoFiscalFactura Estado { get; set; }
            public DateTime? FechaCancelacion { get; set; }

            public string EmisorRFC { get; set; } = string.Empty;
            public string EmisorNombre { get; set; } = string.Empty;
            public string EmisorRegimen { get; set; } = string.Empty;
            public string EmisorDomicilio { get; set; } = string.Empty;

            public string ReceptorRFC { get; set; } = string.Empty;
            public string ReceptorNombre { get; set; } = string.Empty;
            public string ReceptorRegimen { get; set; } = string.Empty;
            public string UsoCFDI { get; set; } = string.Empty;
            public string ReceptorDomicilio { get; set; } = string.Empty;
            public string ClienteClave { get; set; } = string.Empty;
            public string ClienteCodigoPostal { get; set; } = string.Empty;
            public string ClienteColonia { get; set; } = string.Empty;
            public string ClienteCiudad { get; set; } = string.Empty;
            public string ClienteEstado { get; set; } = string.Empty;
            public string ClientePais { get; set; } = string.Empty;

            public string Serie { get; set; } = string.Empty;
            public string Folio { get; set; } = string.Empty;
            public string Fecha { get; set; } = string.Empty;
            public string UUID { get; set; } = string.Empty;
            public string LugarExpedicion { get; set; } = string.Empty;
            public string TipoComprobante { get; set; } = string.Empty;
            public string MetodoPago { get; set; } = string.Empty;
            public string FormaPago { get; set; } = string.Empty;
            public string Moneda { get; set; } = "MXN";
            public string FechaTimbrado { get; set; } = string.Empty;
            public string RfcPac { get; set; } = string.Empty;
            public string SelloSAT { get; set; } = string.Empty;
            public string SelloCFDI { get; set; } = string.Empty;
            public string CadenaOriginal { get; set; } = string.Empty;
            public string QrSat { get; set; } = string.Empty;
            public string Observaciones { get; set; } = string.Empty;
            public string InformacionGlobal { get; set; } = string.Empty;
            public string NoCertificadoEmisor { get; set; } = string.Empty;
            public string NoCertificadoSat { get; set; } = string.Empty;
            public string Exportacion { get; set; } = string.Empty;
            public string TipoCambio { get; set; } = string.Empty;
            public string CondicionesPago { get; set; } = string.Empty;
            public string Relacionados { get; set; } = string.Empty;
            public string ReceptorExtranjero { get; set; } = string.Empty;
            public string MotivoCancelacion { get; set; } = string.Empty;

            public DataTable Conceptos { get; set; } = new DataTable();
        }

    }
}
