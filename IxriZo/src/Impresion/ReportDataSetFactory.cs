/*
 * Builds the DataSets that report layouts bind to: one builder for each document kind (sale note,
 * quote, invoice, stock movement, cash movement), plus a sample-data builder used while designing
 * layouts. Each document builder first passes a line table through CrearBase, which copies it into
 * Detalle, normalizes it and adds the empty Meta, Pagos, Impuestos, Relacionados, Empresa, Tienda
 * and Cliente tables. The builder then adds one Header row whose __hdr_id is HeaderIdDefault.
 * Child rows in Detalle, Pagos, Impuestos and Relacionados carry that same id, and
 * VincularHeaderDetalle, called last, links them to Header through unconstrained relations. The
 * three Poblar methods fill a master table only while it is empty and copy their non-blank values
 * into the Header row, so they need the header row to exist already. For invoices, the header can
 * also be overwritten from the stamped XML and enriched from the QR text, and parsing failures
 * there are swallowed.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace IxriZo.Impresion
{
    // ============================================================================
    // ReportDataSetFactory – construye DataSets para reportes
    // con soporte dinámico de campos maestros y relaciones.
    // ============================================================================
    internal static class ReportDataSetFactory
    {
        /// <summary>
        /// Every builder writes exactly one header row with this id. NormalizarDetalle stamps it on
        /// every detail row, and the Agregar helpers receive it as headerId, so the Header_*
        /// relations pair all child rows with that single header row.
        /// </summary>
        private const int HeaderIdDefault = 1; // Usado si sólo hay un header en el DS

        // =============================================================
        // DOCUMENTOS COMERCIALES
        // =============================================================

        public static DataSet CrearNotaVenta(
            string folio, string fecha, string caja, string cajero,
            decimal subtotal, decimal descuento, decimal impuesto, decimal total,
            decimal pagado, decimal cambio, string formaPago,
            string observaciones, DataTable detalle)
        {
            // CrearBase must run before CrearHeader: it creates Detalle and the optional tables,
            // and the payment and tax helpers below return silently if their table is missing. The
            // header row has to be added before any Poblar call, because those calls propagate
            // values by finding the row whose __hdr_id matches.
            var ds = CrearBase("NotaVenta", detalle);
            var header = CrearHeader(ds);
            var row = header.NewRow();
            row["__hdr_id"]          = HeaderIdDefault;
            row["doc_folio"]         = folio;
            row["doc_fecha"]         = fecha;
            row["doc_caja"]          = caja;
            row["doc_cajero"]        = cajero;
            row["doc_subtotal"]      = subtotal;
            row["doc_descuento"]     = descuento;
            row["doc_impuesto"]      = impuesto;
            row["doc_total"]         = total;
            row["doc_pagado"]        = pagado;
            row["doc_cambio"]        = cambio;
            row["doc_forma_pago"]    = formaPago;
            row["doc_observaciones"] = observaciones;
            // This is the number of rows in the caller's table, not the sum of quantities. For
            // example, three lines selling 2, 1 and 5 units give 3.
            row["doc_articulos"]     = detalle.Rows.Count;
            header.Rows.Add(row);

            // A payment row is added only for a non-blank payment form and a positive amount paid.
            // A zero or negative pagado leaves Pagos empty.
            if (!string.IsNullOrWhiteSpace(formaPago) && pagado > 0)
                AgregarPago(ds, HeaderIdDefault, formaPago, pagado);

            if (impuesto != 0)
            {
                // The rate is derived rather than passed in. For example, impuesto 32 and subtotal
                // 200 give 32 / 200 = 0.16, rounded to 6 decimals. A subtotal of zero or less
                // gives rate 0, so the division by zero is never reached.
                decimal tasa = subtotal > 0 ? Math.Round(impuesto / subtotal, 6) : 0m;
                AgregarImpuesto(ds, HeaderIdDefault, "TRASLADO", tasa, impuesto);
            }

            // Relations are added last, after all child rows exist. Because they carry no
            // constraints, their order relative to the rows does not matter for correctness, only
            // for completeness.
            VincularHeaderDetalle(ds);
            return ds;
        }

        public static DataSet CrearCotizacion(
            int idCotizacion, string folio, string fecha, string vigencia, string vendedor,
            string clienteNombre, string clienteDireccion, string clienteTelefono, string clienteCorreo,
            string empresaNombre, string empresaDireccion, string empresaTelefono, string empresaCorreo,
            decimal subtotal, decimal descuento, decimal impuestos, decimal total,
            string observaciones, DataTable detalle,
            string clienteRfc = "", string clienteRegimen = "", string clienteUsoCfdi = "",
            string clienteClave = "", string clienteCodigoPostal = "", string clienteColonia = "",
            string clienteCiudad = "", string clienteEstado = "", string clientePais = "")
        {
            // The quote shares CrearBase, CrearHeader and the tax logic with the sale note. It
            // also fills the issuing-company and customer columns directly in the header and fills
            // the Cliente master table.
            var ds = CrearBase("Cotizacion", detalle);
            var header = CrearHeader(ds);
            var row = header.NewRow();
            row["__hdr_id"]         = HeaderIdDefault;
            row["doc_id"]           = idCotizacion;
            row["doc_folio"]        = folio;
            row["doc_fecha"]        = fecha;
            row["doc_vigencia"]     = vigencia;
            row["doc_usuario"]      = vendedor;
            row["doc_subtotal"]     = subtotal;
            row["doc_descuento"]    = descuento;
            row["doc_impuesto"]     = impuestos;
            row["doc_total"]        = total;
            row["doc_observaciones"]= observaciones;
            // Empresa
            row["emp_nombre"]       = empresaNombre;
            row["emp_direccion"]    = empresaDireccion;
            row["emp_telefono"]     = empresaTelefono;
            row["emp_correo"]       = empresaCorreo;
            // Cliente
            row["cli_nombre"]       = clienteNombre;
            row["cli_direccion"]    = clienteDireccion;
            row["cli_telefono"]     = clienteTelefono;
            row["cli_correo"]       = clienteCorreo;
            row["cli_rfc"]          = clienteRfc;
            row["cli_regimen"]      = clienteRegimen;
            row["cli_uso_cfdi"]     = clienteUsoCfdi;
            row["cli_clave"]        = clienteClave;
            row["cli_codigo_postal"]= clienteCodigoPostal;
            row["cli_colonia"]      = clienteColonia;
            row["cli_ciudad"]       = clienteCiudad;
            row["cli_estado"]       = clienteEstado;
            row["cli_pais"]         = clientePais;
            // The header row must be in the table before PoblarTablaCliente runs further down.
            // Otherwise that method's propagation to Header would find no matching row and write
            // nothing.
            header.Rows.Add(row);

            // Poblar tablas opcionales
            if (impuestos != 0)
            {
                // Same rate derivation as the sale note, for example 32 / 200 = 0.16. Any non-zero
                // amount, including a negative one, produces a tax row.
                decimal tasa = subtotal > 0 ? Math.Round(impuestos / subtotal, 6) : 0m;
                AgregarImpuesto(ds, HeaderIdDefault, "TRASLADO", tasa, impuestos);
            }
            // A quote records its total as a payment with the fixed form NO_APLICA whenever the
            // total is positive. The Cliente table is filled next from the same customer
            // parameters, and its non-blank values are written back to the header columns set
            // above.
            if (total > 0)
                AgregarPago(ds, HeaderIdDefault, "NO_APLICA", total);

            // Poblar tablas maestras
            PoblarTablaCliente(ds, clienteRfc, clienteNombre, clienteRegimen, clienteUsoCfdi, clienteDireccion, clienteTelefono, clienteCorreo, clienteClave, clienteCodigoPostal, clienteColonia, clienteCiudad, clienteEstado, clientePais);

            // Linking is the final step, so every child row added above is covered.
            VincularHeaderDetalle(ds);
            return ds;
        }

        public static DataSet CrearFactura(
            string emisorRfc, string emisorNombre, string emisorRegimen, string emisorDomicilio,
            string receptorRfc, string receptorNombre, string receptorRegimen, string usoCfdi, string receptorDomicilio,
            string serie, string folio, string fecha,
            string uuid, string lugarExpedicion, string tipoComprobante, string metodoPago, string formaPago, string moneda,
            decimal subtotal, decimal impuestosTrasladados, decimal iva, decimal descuentos, decimal total,
            string fechaTimbrado, string rfcPac, string selloSat, string selloCfdi,
            string cadenaOriginal, string qrSat, string xmlTimbrado, string observaciones,
            DataTable conceptos,
            string clienteClave = "", string clienteCodigoPostal = "", string clienteColonia = "",
            string clienteCiudad = "", string clienteEstado = "", string clientePais = "")
        {
            // A null concepts table is replaced by an empty Detalle table, because CrearBase
            // copies its argument and would fail on null. The invoice then prints with no lines.
            var ds = CrearBase("Factura", conceptos ?? new DataTable("Detalle"));
            var header = CrearHeader(ds);
            var row = header.NewRow();
            row["__hdr_id"]                 = HeaderIdDefault;
            row["doc_folio"]                = folio;
            row["doc_serie"]                = serie;
            row["doc_fecha"]                = fecha;
            row["doc_total"]                = total;
            row["doc_subtotal"]             = subtotal;
            row["doc_descuento"]            = descuentos;
            row["doc_impuesto"]             = iva;
            row["doc_moneda"]               = moneda;
            row["doc_observaciones"]        = observaciones;
            row["fac_uuid"]                 = uuid;
            row["fac_lugar_expedicion"]     = lugarExpedicion;
            row["fac_tipo_comprobante"]     = tipoComprobante;
            row["fac_metodo_pago"]          = metodoPago;
            row["fac_forma_pago"]           = formaPago;
            row["fac_impuestos_trasladados"]= impuestosTrasladados;
            // Emisor
            row["emp_rfc"]       = emisorRfc;
            row["emp_nombre"]    = emisorNombre;
            row["emp_regimen"]   = emisorRegimen;
            row["emp_direccion"] = emisorDomicilio;
            // Receptor
            row["cli_rfc"]             = receptorRfc;
            row["cli_nombre"]          = receptorNombre;
            row["cli_regimen"]         = receptorRegimen;
            row["cli_uso_cfdi"]        = usoCfdi;
            row["cli_direccion"]       = receptorDomicilio;
            row["cli_clave"]           = clienteClave;
            row["cli_codigo_postal"]   = clienteCodigoPostal;
            row["cli_colonia"]         = clienteColonia;
            row["cli_ciudad"]          = clienteCiudad;
            row["cli_estado"]          = clienteEstado;
            row["cli_pais"]            = clientePais;
            // SAT
            row["sat_fecha_timbrado"]  = fechaTimbrado;
            row["sat_rfc_pac"]         = rfcPac;
            row["sat_sello_sat"]       = selloSat;
            row["sat_sello_cfdi"]      = selloCfdi;
            row["sat_cadena_original"] = cadenaOriginal;
            row["sat_qr"]              = qrSat;
            // Everything written so far comes from the parameters.
            // EnriquecerFacturaDesdeXmlTimbrado, further down, can overwrite totals, issuer,
            // receiver and stamp columns with non-blank values read from the XML.
            header.Rows.Add(row);

            // Tablas relacionadas
            if (!string.IsNullOrWhiteSpace(formaPago) && total > 0)
                AgregarPago(ds, HeaderIdDefault, formaPago, total);

            // The tax row added here has type TRASLADO. Rows added later from the XML use compound
            // types such as TRASLADO:002:Tasa, so the duplicate check there compares against a
            // different type and does not match this row.
            if (iva != 0)
            {
                decimal tasa = subtotal > 0 ? Math.Round(iva / subtotal, 6) : 0m;
                AgregarImpuesto(ds, HeaderIdDefault, "TRASLADO", tasa, iva);
            }

            // The parameter UUID is recorded under type UUID. The QR and XML steps add their own
            // copies under other type names, so the same value can appear several times with
            // different rel_tipo.
            if (!string.IsNullOrWhiteSpace(uuid))
                AgregarRelacionado(ds, HeaderIdDefault, "UUID", uuid);

            // Poblar tablas maestras
            PoblarTablaCliente(ds, receptorRfc, receptorNombre, receptorRegimen, usoCfdi, receptorDomicilio, string.Empty, string.Empty, clienteClave, clienteCodigoPostal, clienteColonia, clienteCiudad, clienteEstado, clientePais);

            // Enriquecer relacionados con datos del QR SAT
            EnriquecerRelacionadosFacturaDesdeQrSat(ds, HeaderIdDefault, qrSat);
            // Order matters here. The QR step only appends Relacionados rows, while the XML step
            // overwrites header fields and appends taxes and a UUID relation. Running the XML step
            // after the Cliente table has been filled means XML values win in Header, while the
            // Cliente table keeps the parameter values.
            EnriquecerFacturaDesdeXmlTimbrado(ds, HeaderIdDefault, xmlTimbrado);
            // Relations are added after all enrichment, so rows appended by the QR and XML steps
            // are included.
            VincularHeaderDetalle(ds);
            return ds;
        }

        // =============================================================
        // INVENTARIO
        // =============================================================

        public static DataSet CrearMovimientoInventario(
            string folio, string tipoMovimiento, DateTime fecha,
            string almacenOrigen, string almacenDestino, string usuario,
            string proveedor, string observaciones, DataTable detalle)
        {
            // The stock movement has no payment, tax or master-table data. Its optional tables
            // stay empty apart from Meta, which CrearBase always fills with one row.
            var ds = CrearBase("MovimientoInventario", detalle);
            var header = CrearHeader(ds);
            var row = header.NewRow();
            row["__hdr_id"]             = HeaderIdDefault;
            row["doc_folio"]            = folio;
            // The date is formatted to text here, because doc_fecha is a string column shared by
            // all document kinds.
            row["doc_fecha"]            = IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(fecha);
            row["doc_tipo"]             = tipoMovimiento;
            row["doc_almacen_origen"]   = almacenOrigen;
            // Nulls become empty strings for the optional warehouse, supplier and notes. Origin
            // and user are written as given, so a null there is stored as DBNull.
            row["doc_almacen_destino"]  = almacenDestino ?? string.Empty;
            row["doc_usuario"]          = usuario;
            row["doc_proveedor"]        = proveedor ?? string.Empty;
            row["doc_observaciones"]    = observaciones ?? string.Empty;
            header.Rows.Add(row);
            VincularHeaderDetalle(ds);
            return ds;
        }
        // =============================================================
        // MOVIMIENTO DE CAJA (retiro / incremento / apertura / cierre)
        // =============================================================
        public static DataSet CrearMovimientoCaja(
            int idMovimiento, string tipoMovimiento, decimal monto,
            string motivo, decimal totalRetirosDia, decimal totalIncrementosDia,
            decimal saldoEsperado, string usuario, string tienda, string caja,
            DateTime fecha)
        {
            // The cash movement builds its own two-column detail table of label and value pairs
            // instead of taking one from the caller. None of these column names match
            // NormalizarDetalle's lookup aliases, so the det_* columns it adds keep their
            // defaults.
            var table = new DataTable("Detalle");
            table.Columns.Add("det_concepto", typeof(string));
            table.Columns.Add("det_valor",    typeof(string));
            table.Rows.Add("Tipo de movimiento", tipoMovimiento);
            // N2 uses the current culture, so the text depends on regional settings. For example,
            // 1500.5 becomes "$1,500.50" with a comma group separator, and other cultures may swap
            // the separators.
            table.Rows.Add("Monto",              "$" + monto.ToString("N2"));
            table.Rows.Add("Motivo",             motivo);
            table.Rows.Add("Retiros del día",    "$" + totalRetirosDia.ToString("N2"));
            table.Rows.Add("Incrementos del día","$" + totalIncrementosDia.ToString("N2"));
            table.Rows.Add("Saldo esperado",     "$" + saldoEsperado.ToString("N2"));

            // CrearBase copies this table, so the local instance is not the one that ends up in
            // the DataSet.
            var ds = CrearBase("MovimientoCaja", table);
            var header = CrearHeader(ds);
            var row = header.NewRow();
            row["__hdr_id"]              = HeaderIdDefault;
            // The format pads the id to seven digits, so 42 becomes "MC-0000042". Ids longer than
            // seven digits are printed in full.
            row["doc_folio"]             = $"MC-{idMovimiento:0000000}";
            row["doc_fecha"]             = IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(fecha);
            row["doc_tipo"]              = tipoMovimiento;
            row["doc_total"]             = monto;
            row["doc_observaciones"]     = motivo;
            row["doc_usuario"]           = usuario;
            row["doc_tienda"]            = tienda;
            row["doc_caja"]              = caja;
            row["doc_retiros_dia"]       = totalRetirosDia;
            row["doc_incrementos_dia"]   = totalIncrementosDia;
            row["doc_saldo_esperado"]    = saldoEsperado;
            header.Rows.Add(row);
            // The movement type is stored twice, as doc_tipo in the header and as a Relacionados
            // row, so layouts can read it from either place.
            AgregarRelacionado(ds, HeaderIdDefault, "TIPO_MOVIMIENTO", tipoMovimiento);
            VincularHeaderDetalle(ds);
            return ds;
        }
        // =============================================================
        // DISEÑO DE DOCUMENTOS (datos de prueba por tipo)
        // =============================================================

        public static DataSet CrearDisenoPorTipo(string tipoDocumento)
        {
            // The type is trimmed and upper-cased, and null becomes empty, so " factura " selects
            // the FACTURA case. The same normalized value is passed later to
            // EnriquecerDataSetDiseno.
            string t = (tipoDocumento ?? string.Empty).Trim().ToUpperInvariant();
            DataSet ds;

            // The warehouse-movement sample returns early with a DataSet that holds only this
            // Detalle table. It skips CrearBase, so there is no Header, no normalization, no
            // optional tables and no enrichment.
            if (t == "MOVIMIENTO_ALMACEN")
            {
                var dt = new DataTable("Detalle");
                dt.Columns.Add("Nombre", typeof(string));
                dt.Columns.Add("Cantidad", typeof(decimal));
                dt.Columns.Add("Unidad", typeof(string));
                dt.Columns.Add("CantidadAuxiliar", typeof(decimal));
                dt.Columns.Add("UnidadAuxiliar", typeof(string));
                dt.Columns.Add("CostoUnitario", typeof(decimal));
                dt.Columns.Add("Descuento", typeof(decimal));
                dt.Columns.Add("Total", typeof(decimal));
                dt.Rows.Add("Producto demo", 24m, "Pieza", 1m, "Caja", 10m, 0m, 240m);
                dt.Rows.Add("Otro producto", 5m, "Kg", 0m, "", 35.50m, 0m, 177.50m);
                ds = new DataSet("MovimientoAlmacen") { Tables = { dt } };
                return ds;
            }

            // All other types share one sample line. NormalizarDetalle later maps it through its
            // aliases: Clave, Descripcion, Cantidad, PrecioUnitario and Total are all recognized.
            var detalle = new DataTable("Detalle");
            detalle.Columns.Add("Clave", typeof(string));
            detalle.Columns.Add("Descripcion", typeof(string));
            detalle.Columns.Add("Cantidad", typeof(decimal));
            detalle.Columns.Add("PrecioUnitario", typeof(decimal));
            detalle.Columns.Add("Total", typeof(decimal));
            detalle.Columns.Add("UnidadSalida", typeof(string));
            detalle.Columns.Add("UnidadSalidaDescripcion", typeof(string));
            detalle.Columns.Add("UnidadAuxiliar", typeof(string));
            detalle.Columns.Add("UnidadAuxiliarDescripcion", typeof(string));
            detalle.Columns.Add("CantidadAuxiliar", typeof(decimal));
            detalle.Columns.Add("DescripcionUnidades", typeof(string));
            // Rows.Add with five values fills only the first five columns, so the unit columns
            // start as DBNull and are set one by one below.
            var rowProd = detalle.Rows.Add("P001", "Producto demo", 2m, 100m, 200m);
            rowProd["UnidadSalida"] = "KG";
            rowProd["UnidadSalidaDescripcion"] = "Kilogramo";
            rowProd["UnidadAuxiliar"] = "CJ";
            rowProd["UnidadAuxiliarDescripcion"] = "Caja";
            rowProd["CantidadAuxiliar"] = 2m;
            rowProd["DescripcionUnidades"] = "KG Producto demo; 2 Caja ; P/U : $ 100.00";

            // Every case except the quote and the invoice reuses CrearNotaVenta with different
            // folios, payment forms and amounts. The sample figures are consistent: subtotal 200
            // plus tax 32 gives total 232.
            switch (t)
            {
                case "NOTA_VENTA":
                    ds = CrearNotaVenta("NV-0001", IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()), "CAJA 1", "USUARIO DEMO",
                        200m, 0m, 32m, 232m, 232m, 0m, "01", "Observación demo", detalle);
                    break;
                case "PEDIDO":
                    ds = CrearNotaVenta("PD-0001", IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()), "CAJA 1", "USUARIO DEMO",
                        200m, 0m, 32m, 232m, 232m, 0m, "99", "Pedido demo", detalle);
                    break;
                case "COTIZACION":
                    ds = CrearCotizacion(1, "CT-0001", IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()), IxriZo.Core.Impresion.FormatoFechaDocumento.SoloFecha(IxriZo.Configuracion.HorarioSistema.Ahora().AddDays(15)), "USUARIO DEMO",
                        "CLIENTE DEMO", "Dirección cliente", "555-111-1111", "cliente@demo.com",
                        "EMPRESA DEMO", "Dirección demo", "555-000-0000", "empresa@demo.com",
                        200m, 0m, 32m, 232m, "Cotización demo", detalle);
                    break;
                case "FACTURA":
                    // A new GUID is passed as the UUID on each call. The embedded XML carries its
                    // own stamp UUID, which then overwrites fac_uuid in the header, while the GUID
                    // stays in Relacionados under type UUID.
                    ds = CrearFactura(
                        "AAA010101AAA", "EMPRESA DEMO", "601", "Dirección emisor",
                        "XAXX010101000", "CLIENTE DEMO", "616", "G03", "Dirección receptor",
                        "FA", "0001", IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()),
                        Guid.NewGuid().ToString(), "64000", "I", "PUE", "03",
                        "MXN", 200m, 32m, 32m, 0m, 232m,
                        IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()), "AAA010101AAA", "SELLO_SAT_DEMO", "SELLO_CFDI_DEMO",
                        "CADENA_ORIGINAL_DEMO", "https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id=demo", "<cfdi:Comprobante xmlns:cfdi='http://www.sat.gob.mx/cfd/4' Total='232.00' SubTotal='200.00'><cfdi:Emisor Rfc='AAA010101AAA' Nombre='EMPRESA DEMO' RegimenFiscal='601'/><cfdi:Receptor Rfc='XAXX010101000' Nombre='CLIENTE DEMO' RegimenFiscalReceptor='616' UsoCFDI='G03'/><cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado Impuesto='002' TipoFactor='Tasa' TasaOCuota='0.160000' Importe='32.00'/></cfdi:Traslados></cfdi:Impuestos><cfdi:Complemento><tfd:TimbreFiscalDigital xmlns:tfd='http://www.sat.gob.mx/TimbreFiscalDigital' UUID='00000000-0000-0000-0000-000000000001' FechaTimbrado='2026-01-01T12:00:00' RfcProvCertif='AAA010101AAA' SelloCFD='SELLO_CFDI_DEMO' SelloSAT='SELLO_SAT_DEMO'/></cfdi:Complemento></cfdi:Comprobante>", "Factura demo", detalle);
                    break;
                case "COMPLEMENTO_PAGO":
                    // Tax is zero here, so CrearNotaVenta adds no tax row, and
                    // EnriquecerDataSetDiseno then inserts the sample 32 tax row into the empty
                    // Impuestos table.
                    ds = CrearNotaVenta("CP-0001", IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()), "CAJA 1", "USUARIO DEMO",
                        100m, 0m, 0m, 100m, 100m, 0m, "03", "Complemento de pago demo", detalle);
                    break;
                // Unknown or empty types fall back to a sale note with folio DOC-0001.
                default:
                    ds = CrearNotaVenta("DOC-0001", IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()), "CAJA 1", "USUARIO DEMO",
                        200m, 0m, 32m, 232m, 232m, 0m, "01", "Documento demo", detalle);
                    break;
            }

            // Enrichment fills only the tables that the chosen builder left empty. The result is
            // that every optional table has sample data when a layout is previewed.
            EnriquecerDataSetDiseno(ds, t);

            return ds;
        }

        private static void EnriquecerDataSetDiseno(DataSet ds, string tipoDocumento)
        {
            // The switch always assigns ds, so the null guard only matters for other callers of
            // this private method.
            if (ds == null) return;

            // Only CrearNotaVenta can leave Pagos empty, and only when its payment form is blank
            // or its amount paid is not positive. The quote always gets a NO_APLICA row for a
            // positive total, and the invoice gets a row when it has a form and a positive total.
            if (ds.Tables.Contains("Pagos") && ds.Tables["Pagos"].Rows.Count == 0)
            {
                string forma = tipoDocumento == "FACTURA" ? "03" : "01";
                decimal monto = tipoDocumento == "COMPLEMENTO_PAGO" ? 100m : 232m;
                AgregarPago(ds, HeaderIdDefault, forma, monto);
            }

            // The compound type matches the format the XML step produces for a transferred tax, so
            // sample rows look like real invoice rows.
            if (ds.Tables.Contains("Impuestos") && ds.Tables["Impuestos"].Rows.Count == 0)
                AgregarImpuesto(ds, HeaderIdDefault, "TRASLADO:002:Tasa", 0.160000m, 32m);

            // Sale notes reach this point with an empty Relacionados table, so they get
            // REFERENCIA. Quotes get a VIGENCIA date 15 days after the current system time, using
            // the same offset as the sample quote's validity.
            if (ds.Tables.Contains("Relacionados") && ds.Tables["Relacionados"].Rows.Count == 0)
            {
                if (tipoDocumento == "FACTURA")
                    AgregarRelacionado(ds, HeaderIdDefault, "UUID", "00000000-0000-0000-0000-000000000001");
                else if (tipoDocumento == "COTIZACION")
                    AgregarRelacionado(ds, HeaderIdDefault, "VIGENCIA", IxriZo.Core.Impresion.FormatoFechaDocumento.SoloFecha(IxriZo.Configuracion.HorarioSistema.Ahora().AddDays(15)));
                else
                    AgregarRelacionado(ds, HeaderIdDefault, "REFERENCIA", "REF-DEMO");
            }

            // No builder fills Empresa, so this always runs for the document samples. Through
            // PoblarTablaEmpresa it also overwrites the header emp_* columns, replacing, for
            // example, the issuer name that the quote or invoice wrote earlier.
            if (ds.Tables.Contains("Empresa") && ds.Tables["Empresa"].Rows.Count == 0)
                PoblarTablaEmpresa(ds, "AAA010101AAA", "EMPRESA DEMO S.A. DE C.V.", "601", "64000", "Calle Demo #123, Col. Centro, CDMX", "555-000-0000", "empresa@demo.com");

            // The Tienda row also sets doc_tienda in the header, which the sale-note builder never
            // fills.
            if (ds.Tables.Contains("Tienda") && ds.Tables["Tienda"].Rows.Count == 0)
                PoblarTablaTienda(ds, 1, "T01", "SUCURSAL CENTRO");

            // Quotes and invoices already filled Cliente, so only sale-note-based samples get this
            // generic customer.
            if (ds.Tables.Contains("Cliente") && ds.Tables["Cliente"].Rows.Count == 0)
                PoblarTablaCliente(ds, "XAXX010101000", "PÚBLICO EN GENERAL", "616", "G01", string.Empty, string.Empty, string.Empty, "", "", "", "", "", "");
        }

        // =============================================================
        // INPLEMENTACIÓN DE CONSTRUCTORES (INTERNOS)
        // =============================================================

        private static DataSet CrearBase(string nombre, DataTable detalle)
        {
            // The DataSet name becomes the document kind, and AgregarTablasOpcionales records it
            // in Meta.meta_documento.
            var ds = new DataSet(nombre);
            // Copy duplicates schema and rows, so renaming the table and the columns and values
            // NormalizarDetalle adds never touch the caller's table. A null detalle fails here.
            var det = detalle.Copy();
            det.TableName = "Detalle";
            NormalizarDetalle(det);
            ds.Tables.Add(det);
            // The optional tables are created before Header exists. Meta is filled here, so its
            // timestamp is the build time, not the document date.
            AgregarTablasOpcionales(ds);
            return ds;
        }

        private static DataTable CrearHeader(DataSet ds)
        {
            // Header is a superset of every document kind's fields. Columns a builder never sets
            // stay DBNull, so layouts for any kind can bind to the same schema.
            var table = new DataTable("Header");
            table.Columns.Add("__hdr_id",             typeof(int));
            table.Columns.Add("doc_id",               typeof(int));
            table.Columns.Add("doc_folio",            typeof(string));
            table.Columns.Add("doc_serie",            typeof(string));
            table.Columns.Add("doc_fecha",            typeof(string));
            table.Columns.Add("doc_vigencia",         typeof(string));
            table.Columns.Add("doc_caja",             typeof(string));
            table.Columns.Add("doc_cajero",           typeof(string));
            table.Columns.Add("doc_tienda",           typeof(string));
            table.Columns.Add("doc_usuario",          typeof(string));
            table.Columns.Add("doc_tipo",             typeof(string));
            table.Columns.Add("doc_moneda",           typeof(string));
            table.Columns.Add("doc_almacen_origen",   typeof(string));
            table.Columns.Add("doc_almacen_destino",  typeof(string));
            table.Columns.Add("doc_proveedor",        typeof(string));
            table.Columns.Add("doc_subtotal",         typeof(decimal));
            table.Columns.Add("doc_descuento",        typeof(decimal));
            table.Columns.Add("doc_impuesto",         typeof(decimal));
            table.Columns.Add("doc_total",            typeof(decimal));
            table.Columns.Add("doc_pagado",           typeof(decimal));
            table.Columns.Add("doc_cambio",           typeof(decimal));
            table.Columns.Add("doc_forma_pago",       typeof(string));
            table.Columns.Add("doc_observaciones",    typeof(string));
            table.Columns.Add("doc_articulos",        typeof(int));
            table.Columns.Add("doc_retiros_dia",      typeof(decimal));
            table.Columns.Add("doc_incrementos_dia",  typeof(decimal));
            table.Columns.Add("doc_saldo_esperado",   typeof(decimal));
            // Empresa
            table.Columns.Add("emp_rfc",        typeof(string));
            table.Columns.Add("emp_nombre",     typeof(string));
            table.Columns.Add("emp_regimen",    typeof(string));
            table.Columns.Add("emp_direccion",  typeof(string));
            table.Columns.Add("emp_telefono",   typeof(string));
            table.Columns.Add("emp_correo",     typeof(string));
            // Cliente
            table.Columns.Add("cli_rfc",        typeof(string));
            table.Columns.Add("cli_nombre",     typeof(string));
            table.Columns.Add("cli_regimen",    typeof(string));
            table.Columns.Add("cli_uso_cfdi",   typeof(string));
            table.Columns.Add("cli_direccion",  typeof(string));
            table.Columns.Add("cli_telefono",   typeof(string));
            table.Columns.Add("cli_correo",     typeof(string));
            // Campos nuevos cliente
            table.Columns.Add("cli_clave",      typeof(string));
            table.Columns.Add("cli_codigo_postal", typeof(string));
            table.Columns.Add("cli_colonia",    typeof(string));
            table.Columns.Add("cli_ciudad",     typeof(string));
            table.Columns.Add("cli_estado",     typeof(string));
            table.Columns.Add("cli_pais",       typeof(string));
            // Factura campos
            table.Columns.Add("fac_uuid",                   typeof(string));
            table.Columns.Add("fac_lugar_expedicion",       typeof(string));
            table.Columns.Add("fac_tipo_comprobante",       typeof(string));
            table.Columns.Add("fac_metodo_pago",            typeof(string));
            table.Columns.Add("fac_forma_pago",             typeof(string));
            table.Columns.Add("fac_impuestos_trasladados",  typeof(decimal));
            // SAT
            table.Columns.Add("sat_fecha_timbrado",  typeof(string));
            table.Columns.Add("sat_rfc_pac",         typeof(string));
            table.Columns.Add("sat_sello_sat",       typeof(string));
            table.Columns.Add("sat_sello_cfdi",      typeof(string));
            table.Columns.Add("sat_cadena_original", typeof(string));
            table.Columns.Add("sat_qr",              typeof(string));

            // Adding a second table named Header to the same DataSet throws, so each DataSet must
            // get exactly one CrearHeader call.
            ds.Tables.Add(table);
            return table;
        }

        private static void AgregarTablasOpcionales(DataSet ds)
        {
            // Meta
            if (!ds.Tables.Contains("Meta"))
            {
                // Each block runs only when the table is missing, which in CrearBase is always the
                // case. The Contains checks only matter if this method runs on a DataSet that
                // already holds some of these tables.
                var meta = new DataTable("Meta");
                meta.Columns.Add("meta_version",    typeof(string));
                meta.Columns.Add("meta_documento",  typeof(string));
                meta.Columns.Add("meta_generado",   typeof(string));
                // Meta gets exactly one row: a fixed schema version, the DataSet name, and the
                // generation time formatted like document dates.
                meta.Rows.Add("1.0", ds.DataSetName, IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora()));
                ds.Tables.Add(meta);
            }

            // Pagos
            if (!ds.Tables.Contains("Pagos"))
            {
                // Pagos, Impuestos and Relacionados each start with __hdr_id, because
                // VincularRelacion links only tables that have that column.
                var pagos = new DataTable("Pagos");
                pagos.Columns.Add("__hdr_id",   typeof(int));
                pagos.Columns.Add("pag_forma",  typeof(string));
                pagos.Columns.Add("pag_monto",  typeof(decimal));
                ds.Tables.Add(pagos);
            }

            // Impuestos
            if (!ds.Tables.Contains("Impuestos"))
            {
                var imp = new DataTable("Impuestos");
                imp.Columns.Add("__hdr_id",    typeof(int));
                imp.Columns.Add("imp_tipo",    typeof(string));
                imp.Columns.Add("imp_tasa",    typeof(decimal));
                imp.Columns.Add("imp_importe", typeof(decimal));
                ds.Tables.Add(imp);
            }

            // Relacionados
            if (!ds.Tables.Contains("Relacionados"))
            {
                var rel = new DataTable("Relacionados");
                rel.Columns.Add("__hdr_id",        typeof(int));
                rel.Columns.Add("rel_tipo",         typeof(string));
                rel.Columns.Add("rel_referencia",   typeof(string));
                ds.Tables.Add(rel);
            }

            // Empresa (tabla maestra)
            if (!ds.Tables.Contains("Empresa"))
            {
                // Empresa, Tienda and Cliente have no __hdr_id, so they are never related to
                // Header. They are single-row lookup tables whose values are also copied into
                // Header.
                var empresa = new DataTable("Empresa");
                empresa.Columns.Add("emp_rfc",               typeof(string));
                empresa.Columns.Add("emp_nombre",            typeof(string));
                empresa.Columns.Add("emp_regimen",           typeof(string));
                empresa.Columns.Add("emp_lugar_expedicion",  typeof(string));
                empresa.Columns.Add("emp_direccion",         typeof(string));
                empresa.Columns.Add("emp_telefono",          typeof(string));
                empresa.Columns.Add("emp_correo",            typeof(string));
                empresa.Columns.Add("emp_logo",              typeof(string));
                ds.Tables.Add(empresa);
            }

            // Tienda (tabla maestra)
            if (!ds.Tables.Contains("Tienda"))
            {
                var tienda = new DataTable("Tienda");
                tienda.Columns.Add("tda_id",        typeof(int));
                tienda.Columns.Add("tda_clave",     typeof(string));
                tienda.Columns.Add("tda_nombre",    typeof(string));
                ds.Tables.Add(tienda);
            }

            // Cliente (tabla maestra extendida)
            if (!ds.Tables.Contains("Cliente"))
            {
                var cliente = new DataTable("Cliente");
                cliente.Columns.Add("cli_rfc",          typeof(string));
                cliente.Columns.Add("cli_nombre",       typeof(string));
                cliente.Columns.Add("cli_regimen",      typeof(string));
                cliente.Columns.Add("cli_uso_cfdi",     typeof(string));
                cliente.Columns.Add("cli_direccion",    typeof(string));
                cliente.Columns.Add("cli_telefono",     typeof(string));
                cliente.Columns.Add("cli_correo",       typeof(string));
                cliente.Columns.Add("cli_clave",        typeof(string));
                cliente.Columns.Add("cli_codigo_postal",typeof(string));
                cliente.Columns.Add("cli_colonia",      typeof(string));
                cliente.Columns.Add("cli_ciudad",       typeof(string));
                cliente.Columns.Add("cli_estado",       typeof(string));
                cliente.Columns.Add("cli_pais",         typeof(string));
                ds.Tables.Add(cliente);
            }
        }

        private static void EnriquecerFacturaDesdeXmlTimbrado(DataSet ds, int headerId, string xmlTimbrado)
        {
            // Text that is blank or contains no '<' is treated as absent and leaves the dataset
            // untouched. This avoids a parse exception for placeholder values.
            string xml = (xmlTimbrado ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(xml) || !xml.Contains("<")) return;

            try
            {
                // Malformed XML throws here, before any update, so the catch below leaves the
                // header exactly as the builder wrote it.
                var doc = XDocument.Parse(xml);
                // Elements are matched by local name, ignoring namespace and case, so both
                // prefixed and unprefixed documents are found.
                var comprobante = doc.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "Comprobante", StringComparison.OrdinalIgnoreCase));
                // Without a Comprobante element, the root's attributes (or its descendants') are
                // used for the totals.
                if (comprobante == null) comprobante = doc.Root;

                if (comprobante != null)
                {
                    string xmlTotal = ObtenerAttrIgnoreCase(comprobante, "Total");
                    string xmlSubTotal = ObtenerAttrIgnoreCase(comprobante, "SubTotal");
                    // A total that is missing or unparseable leaves the builder's value in place.
                    // A parseable one replaces it, even when it differs from the total passed in.
                    if (!string.IsNullOrWhiteSpace(xmlTotal) && TryParseDecimalFlexible(xmlTotal, out decimal xmlTotalDec)) ActualizarHeaderDecimal(ds, headerId, "doc_total", xmlTotalDec);
                    if (!string.IsNullOrWhiteSpace(xmlSubTotal) && TryParseDecimalFlexible(xmlSubTotal, out decimal xmlSubTotalDec)) ActualizarHeaderDecimal(ds, headerId, "doc_subtotal", xmlSubTotalDec);
                }

                var emisor = doc.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "Emisor", StringComparison.OrdinalIgnoreCase));
                if (emisor != null)
                {
                    // ActualizarHeaderTexto ignores blank values, so a missing attribute never
                    // erases a header field set from the parameters.
                    ActualizarHeaderTexto(ds, headerId, "emp_rfc", ObtenerAttrIgnoreCase(emisor, "Rfc"));
                    ActualizarHeaderTexto(ds, headerId, "emp_nombre", ObtenerAttrIgnoreCase(emisor, "Nombre"));
                    ActualizarHeaderTexto(ds, headerId, "emp_regimen", ObtenerAttrIgnoreCase(emisor, "RegimenFiscal"));
                }

                var receptor = doc.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "Receptor", StringComparison.OrdinalIgnoreCase));
                if (receptor != null)
                {
                    ActualizarHeaderTexto(ds, headerId, "cli_rfc", ObtenerAttrIgnoreCase(receptor, "Rfc"));
                    ActualizarHeaderTexto(ds, headerId, "cli_nombre", ObtenerAttrIgnoreCase(receptor, "Nombre"));
                    ActualizarHeaderTexto(ds, headerId, "cli_uso_cfdi", ObtenerAttrIgnoreCase(receptor, "UsoCFDI"));
                    ActualizarHeaderTexto(ds, headerId, "cli_regimen", ObtenerAttrIgnoreCase(receptor, "RegimenFiscalReceptor"));
                }

                var timbre = doc.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "TimbreFiscalDigital", StringComparison.OrdinalIgnoreCase));
                if (timbre != null)
                {
                    // The stamp UUID replaces fac_uuid in the header. It is also recorded as a
                    // relation only when non-blank and not already present with the same type and
                    // value.
                    string xmlUuid = ObtenerAttrIgnoreCase(timbre, "UUID");
                    ActualizarHeaderTexto(ds, headerId, "fac_uuid", xmlUuid);
                    ActualizarHeaderTexto(ds, headerId, "sat_fecha_timbrado", ObtenerAttrIgnoreCase(timbre, "FechaTimbrado"));
                    ActualizarHeaderTexto(ds, headerId, "sat_rfc_pac", ObtenerAttrIgnoreCase(timbre, "RfcProvCertif"));
                    ActualizarHeaderTexto(ds, headerId, "sat_sello_sat", ObtenerAttrIgnoreCase(timbre, "SelloSAT"));
                    ActualizarHeaderTexto(ds, headerId, "sat_sello_cfdi", ObtenerAttrIgnoreCase(timbre, "SelloCFD"));
                    if (!string.IsNullOrWhiteSpace(xmlUuid)) AgregarRelacionadoSiNoExiste(ds, headerId, "UUID_XML_TIMBRE", xmlUuid);
                }

                // Every Traslado element anywhere in the document is read, including ones nested
                // under individual concepts if the XML has them. For example, Impuesto 002,
                // TipoFactor Tasa, TasaOCuota 0.160000 and Importe 32.00 give type
                // TRASLADO:002:Tasa, rate 0.16 and amount 32.
                foreach (var trasladoEl in doc.Descendants().Where(e => string.Equals(e.Name.LocalName, "Traslado", StringComparison.OrdinalIgnoreCase)))
                {
                    string tipo    = "TRASLADO";
                    string impuesto = ObtenerAttrIgnoreCase(trasladoEl, "Impuesto")  ?? string.Empty;
                    string tipoFactor = ObtenerAttrIgnoreCase(trasladoEl, "TipoFactor") ?? string.Empty;
                    string tasaStr  = ObtenerAttrIgnoreCase(trasladoEl, "TasaOCuota") ?? string.Empty;
                    string impStr   = ObtenerAttrIgnoreCase(trasladoEl, "Importe")    ?? string.Empty;
                    // An unparseable or missing rate or amount becomes 0 instead of skipping the
                    // element, so the tax row is still written.
                    decimal tasa    = TryParseDecimalFlexible(tasaStr, out decimal t) ? t : 0m;
                    decimal importe = TryParseDecimalFlexible(impStr, out decimal i)  ? i : 0m;
                    // Identical type, rate and amount for the same header are stored once. The
                    // same tax repeated at concept level and at document level therefore collapses
                    // into one row when the figures match.
                    AgregarImpuestoSiNoExiste(ds, headerId, $"{tipo}:{impuesto}:{tipoFactor}", tasa, importe);
                }

                // Withholdings are keyed without TipoFactor, so their type has only two parts,
                // such as RETENCION:001.
                foreach (var retEl in doc.Descendants().Where(e => string.Equals(e.Name.LocalName, "Retencion", StringComparison.OrdinalIgnoreCase)))
                {
                    string tipo     = "RETENCION";
                    string impuesto = ObtenerAttrIgnoreCase(retEl, "Impuesto")   ?? string.Empty;
                    string tasaStr  = ObtenerAttrIgnoreCase(retEl, "TasaOCuota") ?? string.Empty;
                    string impStr   = ObtenerAttrIgnoreCase(retEl, "Importe")    ?? string.Empty;
                    decimal tasa    = TryParseDecimalFlexible(tasaStr, out decimal t) ? t : 0m;
                    decimal importe = TryParseDecimalFlexible(impStr, out decimal i)  ? i : 0m;
                    // The same duplicate rule applies as for transferred taxes. Any exception from
                    // here back to the parse keeps the updates already made and drops the rest.
                    AgregarImpuestoSiNoExiste(ds, headerId, $"{tipo}:{impuesto}", tasa, importe);
                }
            }
            catch
            {
                // Si el XML está malformado o trae namespaces no esperados, se mantiene información base.
            }
        }

        /// <summary>
        /// Normaliza columnas del detalle para impresoras de ticket (alias + fallbacks).
        /// </summary>
        internal static void NormalizarDetalleParaTicket(DataTable detalle)
            => NormalizarDetalle(detalle);

        /// <summary>
        /// Gives every detail table one canonical set of det_* columns plus the ticket helper
        /// columns. First it ensures the columns exist, with defaults in null cells. Then it finds
        /// the caller's source columns by alias, and finally it rewrites each row from those
        /// sources.
        /// </summary>
        private static void NormalizarDetalle(DataTable detalle)
        {
            // The default 1 fills nulls here, but the loop below overwrites every row with
            // HeaderIdDefault anyway, so all lines belong to the single header.
            AsegurarColumna(detalle, "__hdr_id",            typeof(int),     1);
            AsegurarColumna(detalle, "det_linea",           typeof(int),     0);
            AsegurarColumna(detalle, "det_clave",           typeof(string),  string.Empty);
            AsegurarColumna(detalle, "det_descripcion",     typeof(string),  string.Empty);
            AsegurarColumna(detalle, "det_cantidad",        typeof(decimal), 0m);
            AsegurarColumna(detalle, "det_precio_unitario", typeof(decimal), 0m);
            AsegurarColumna(detalle, "det_descuento",       typeof(decimal), 0m);
            AsegurarColumna(detalle, "det_impuesto",        typeof(decimal), 0m);
            AsegurarColumna(detalle, "det_total",           typeof(decimal), 0m);
            AsegurarColumna(detalle, "det_unidad",          typeof(string),  string.Empty);
            AsegurarColumna(detalle, "det_tasa_iva",        typeof(decimal), 0m);
            AsegurarColumna(detalle, "det_objeto_impuesto", typeof(string),  string.Empty);
            // Because Descuento is created here when missing, the Descuento lookup below always
            // finds a column. Rows without a discount read 0.
            AsegurarColumna(detalle, "Descuento",           typeof(decimal), 0m);
            AsegurarColumna(detalle, "PrecioUnitarioNeto",  typeof(decimal), 0m);
            AsegurarColumna(detalle, "TotalVentaNeta",      typeof(decimal), 0m);
            AsegurarColumna(detalle, "CalcLineaTicket",     typeof(string),  string.Empty);
            AsegurarColumna(detalle, "CalcLineaTicketPU",   typeof(string),  string.Empty);
            AsegurarColumna(detalle, "ExtrasRenglonTicket", typeof(string),  string.Empty);
            // The number of decimals is read once per table, not once per row.
            int decTicket = DecimalesTicketRDF();

            // Each lookup returns the first alias, in the order listed, that exists in any letter
            // case, or null if none does. With a null column name, the Leer helpers return their
            // fallback.
            string colLinea       = BuscarColumna(detalle, "Linea", "linea", "NumeroLinea", "num_linea");
            string colClave       = BuscarColumna(detalle, "Clave", "ArticuloClave", "articulo_clave", "SKU", "sku");
            string colDescripcion = BuscarColumna(detalle, "Descripcion", "Artículo", "ArticuloNombre", "Nombre", "nombre");
            string colCantidad    = BuscarColumna(detalle, "Cantidad", "cantidad", "Cant", "cant");
            string colPrecio      = BuscarColumna(detalle, "PrecioUnitario", "ValorUnitario", "precio", "precio_unitario", "Costo", "costo");
            string colDescuento   = BuscarColumna(detalle, "Descuento", "descuento");
            string colIva         = BuscarColumna(detalle, "IVA", "Impuesto", "impuesto");
            string colTotal       = BuscarColumna(detalle, "Total", "Importe", "importe");
            string colUnidad      = BuscarColumna(detalle, "Unidad", "unidad", "UdM", "udm");
            string colTasaIva     = BuscarColumna(detalle, "TasaIvaLinea", "TasaIva", "tasa_iva");
            string colObjImpto    = BuscarColumna(detalle, "ObjetoImpuesto", "objeto_impuesto");
            // Kit text has a single accepted name. When that column is absent, each row's kit text
            // is empty.
            string colKitTxt      = BuscarColumna(detalle, "KitComponentesTexto");

            // Alias compatible con reportes existentes.
            if (!detalle.Columns.Contains("Clave"))
                detalle.Columns.Add("Clave", typeof(string));

            int lineaAuto = 1;
            foreach (DataRow row in detalle.Rows)
            {
                // Any header id the caller put on the line is replaced, so the relation always
                // pairs lines with the one header row.
                row["__hdr_id"]            = HeaderIdDefault;
                row["det_linea"]           = LeerEntero(row, colLinea, lineaAuto);
                row["det_clave"]           = LeerTexto(row, colClave, string.Empty);
                // The Clave alias gets the same value as det_clave, because existing reports bind
                // to Clave.
                row["Clave"]               = LeerTexto(row, colClave, string.Empty);
                row["det_descripcion"]     = LeerTexto(row, colDescripcion, string.Empty);
                row["det_cantidad"]        = LeerDecimal(row, colCantidad);
                row["det_precio_unitario"] = LeerDecimal(row, colPrecio);
                row["det_descuento"]       = LeerDecimal(row, colDescuento);
                row["det_impuesto"]        = LeerDecimal(row, colIva);
                row["det_total"]           = LeerDecimal(row, colTotal);
                row["det_unidad"]          = LeerTexto(row, colUnidad, string.Empty);
                row["det_tasa_iva"]        = LeerDecimal(row, colTasaIva);
                row["det_objeto_impuesto"] = LeerTexto(row, colObjImpto, string.Empty);

                // The same three values are read again for the price and ticket calculations. They
                // come from the source columns, not from the det_* copies just written.
                decimal cantidad       = LeerDecimal(row, colCantidad);
                decimal totalLinea     = LeerDecimal(row, colTotal);
                decimal descuentoLinea = LeerDecimal(row, colDescuento);

                // The net unit price adds back the line discount before dividing. Total 180,
                // discount 20 and quantity 2 give (180 + 20) / 2 = 100.00. With zero or negative
                // quantity the line total itself is used, which avoids the division.
                decimal precioUnitarioNeto = cantidad > 0
                    ? Math.Round((totalLinea + descuentoLinea) / cantidad, 2)
                    : totalLinea;

                row["TotalVentaNeta"]     = totalLinea;
                row["PrecioUnitarioNeto"] = precioUnitarioNeto;

                string unidadNorm = LeerTexto(row, colUnidad, string.Empty);
                // Both ticket renderings receive the same inputs and the configured decimals. One
                // includes the line total and the other leaves it out.
                row["CalcLineaTicket"] = TicketLineaFormato.Renglon(
                    cantidad, totalLinea, descuentoLinea, unidadNorm, decTicket);
                row["CalcLineaTicketPU"] = TicketLineaFormato.RenglonSinTotal(
                    cantidad, totalLinea, descuentoLinea, unidadNorm, decTicket);

                // Extras already supplied by the caller are kept. Only empty cells are rebuilt
                // from the kit component text.
                if (row["ExtrasRenglonTicket"] == DBNull.Value
                    || string.IsNullOrEmpty(row["ExtrasRenglonTicket"] as string))
                {
                    row["ExtrasRenglonTicket"] =
                        IxriZo.Core.Impresion.RenglonTicket.TextoDeKitParaReporte(
                            LeerTexto(row, colKitTxt, string.Empty));
                }

                lineaAuto++;
            }
        }

        /// <summary>
        /// Returns the configured decimal count for ticket quantities, or 2 when the setting is
        /// missing, not an integer, outside 0 to 8, or when reading it throws. For example, "3"
        /// gives 3, while "10" or "abc" give 2.
        /// </summary>
        private static int DecimalesTicketRDF()
        {
            try
            {
                // A new configuration service instance is created on every call, and
                // NormalizarDetalle calls this method once per table.
                string raw = (new IxriZo.Configuracion.ConfigService().Get("ART_DECIMALES")
                    ?? string.Empty).Trim();
                if (int.TryParse(raw, out int d) && d >= 0 && d <= 8) return d;
            }
            catch
            {
                // Sin config usa 2.
            }

            return 2;
        }

        /// <summary>
        /// Only the first call fills Empresa. Once the table has a row, later calls return before
        /// writing anything, including to the header.
        /// </summary>
        public static void PoblarTablaEmpresa(DataSet ds, string rfc, string nombre, string regimen,
            string lugarExpedicion, string direccion, string telefono, string correo, string logoBase64 = "")
        {
            if (!ds.Tables.Contains("Empresa")) return;
            var table = ds.Tables["Empresa"];
            // The empty-table check guarantees one row at most, which layouts can then read as row
            // 0.
            if (table.Rows.Count > 0) return;

            var row = table.NewRow();
            row["emp_rfc"]              = rfc             ?? string.Empty;
            row["emp_nombre"]           = nombre          ?? string.Empty;
            row["emp_regimen"]          = regimen         ?? string.Empty;
            row["emp_lugar_expedicion"] = lugarExpedicion ?? string.Empty;
            row["emp_direccion"]        = direccion       ?? string.Empty;
            row["emp_telefono"]         = telefono        ?? string.Empty;
            row["emp_correo"]           = correo          ?? string.Empty;
            row["emp_logo"]             = logoBase64      ?? string.Empty;
            table.Rows.Add(row);

            // Propagar al Header
            ActualizarHeaderTexto(ds, HeaderIdDefault, "emp_rfc",       rfc);
            // Only the fields that exist in Header are propagated. Lugar de expedición and logo
            // stay in the Empresa table alone, and blank arguments leave the existing header
            // values untouched.
            ActualizarHeaderTexto(ds, HeaderIdDefault, "emp_nombre",    nombre);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "emp_regimen",   regimen);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "emp_direccion", direccion);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "emp_telefono",  telefono);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "emp_correo",    correo);
        }

        public static void PoblarTablaTienda(DataSet ds, int id, string clave, string nombre)
        {
            if (!ds.Tables.Contains("Tienda")) return;
            var table = ds.Tables["Tienda"];
            // Like the other master tables, Tienda keeps the first row it receives and ignores
            // later calls.
            if (table.Rows.Count > 0) return;

            var row = table.NewRow();
            row["tda_id"]     = id;
            row["tda_clave"]  = clave  ?? string.Empty;
            row["tda_nombre"] = nombre ?? string.Empty;
            table.Rows.Add(row);

            // Only the store name reaches the header, as doc_tienda. The id and clave are
            // available only in the Tienda table.
            ActualizarHeaderTexto(ds, HeaderIdDefault, "doc_tienda", nombre);
        }

        public static void PoblarTablaCliente(DataSet ds, string rfc, string nombre, string regimen,
            string usoCfdi, string direccion, string telefono, string correo,
            string clave = "", string codigoPostal = "", string colonia = "",
            string ciudad = "", string estado = "", string pais = "")
        {
            // The quote and invoice builders call this themselves, so any later call for those
            // DataSets is a no-op.
            if (!ds.Tables.Contains("Cliente")) return;
            var table = ds.Tables["Cliente"];
            // Returning early skips the header propagation too. A second call cannot update header
            // client fields, so those must be changed through the first call.
            if (table.Rows.Count > 0) return;

            var row = table.NewRow();
            row["cli_rfc"]          = rfc       ?? string.Empty;
            row["cli_nombre"]       = nombre    ?? string.Empty;
            row["cli_regimen"]      = regimen   ?? string.Empty;
            row["cli_uso_cfdi"]     = usoCfdi   ?? string.Empty;
            row["cli_direccion"]    = direccion ?? string.Empty;
            row["cli_telefono"]     = telefono  ?? string.Empty;
            row["cli_correo"]       = correo    ?? string.Empty;
            row["cli_clave"]        = clave     ?? string.Empty;
            row["cli_codigo_postal"]= codigoPostal ?? string.Empty;
            row["cli_colonia"]      = colonia   ?? string.Empty;
            row["cli_ciudad"]       = ciudad    ?? string.Empty;
            row["cli_estado"]       = estado    ?? string.Empty;
            row["cli_pais"]         = pais      ?? string.Empty;
            table.Rows.Add(row);

            // Propagar al Header para acceso directo
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_rfc",        rfc);
            // Every client field has a matching Header column. Each non-blank value overwrites the
            // header, and each blank one keeps what the builder wrote directly.
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_nombre",     nombre);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_regimen",    regimen);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_uso_cfdi",   usoCfdi);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_direccion",  direccion);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_telefono",   telefono);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_correo",     correo);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_clave",      clave);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_codigo_postal", codigoPostal);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_colonia",    colonia);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_ciudad",     ciudad);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_estado",     estado);
            ActualizarHeaderTexto(ds, HeaderIdDefault, "cli_pais",       pais);
        }

        private static void VincularHeaderDetalle(DataSet ds)
        {
            // Without Header or Detalle nothing is linked at all. Pagos, Impuestos and
            // Relacionados are then left unlinked even if they exist.
            if (!ds.Tables.Contains("Header") || !ds.Tables.Contains("Detalle")) return;
            var header = ds.Tables["Header"];
            // CrearHeader always adds __hdr_id, so this guard only matters for DataSets built
            // elsewhere.
            if (!header.Columns.Contains("__hdr_id")) return;

            // Relaciones: Header → tablas hijas
            VincularRelacion(ds, header, "Detalle",      "Header_Detalle");
            VincularRelacion(ds, header, "Pagos",        "Header_Pagos");
            VincularRelacion(ds, header, "Impuestos",    "Header_Impuestos");
            VincularRelacion(ds, header, "Relacionados", "Header_Relacionados");
        }

        /// <summary>
        /// Links one child table to Header by __hdr_id. Missing tables or columns are skipped, and
        /// an existing relation with the same name is never added twice, so calling this again is
        /// harmless.
        /// </summary>
        private static void VincularRelacion(DataSet ds, DataTable header, string detailTableName, string relationName)
        {
            if (!ds.Tables.Contains(detailTableName)) return;
            var detail = ds.Tables[detailTableName];
            if (!detail.Columns.Contains("__hdr_id")) return;

            // The false argument creates no constraints: Header.__hdr_id gets no unique constraint
            // and child ids need no matching header row.
            if (!ds.Relations.Contains(relationName))
                ds.Relations.Add(relationName, header.Columns["__hdr_id"], detail.Columns["__hdr_id"], false);
        }

        /// <summary>
        /// Appends one payment row with no duplicate check. Callers decide whether a payment
        /// applies, and a missing Pagos table is silently ignored.
        /// </summary>
        private static void AgregarPago(DataSet ds, int headerId, string forma, decimal monto)
        {
            if (!ds.Tables.Contains("Pagos")) return;
            var table = ds.Tables["Pagos"];
            var row = table.NewRow();
            row["__hdr_id"]  = headerId;
            row["pag_forma"] = forma;
            row["pag_monto"] = monto;
            table.Rows.Add(row);
        }

        /// <summary>
        /// Appends one tax row unconditionally. AgregarImpuestoSiNoExiste is the variant that skips
        /// exact repeats.
        /// </summary>
        private static void AgregarImpuesto(DataSet ds, int headerId, string tipo, decimal tasa, decimal importe)
        {
            if (!ds.Tables.Contains("Impuestos")) return;
            var table = ds.Tables["Impuestos"];
            var row = table.NewRow();
            row["__hdr_id"]    = headerId;
            row["imp_tipo"]    = tipo;
            row["imp_tasa"]    = tasa;
            row["imp_importe"] = importe;
            table.Rows.Add(row);
        }

        /// <summary>
        /// Appends one relation row unconditionally. AgregarRelacionadoSiNoExiste is the variant
        /// that skips repeats.
        /// </summary>
        private static void AgregarRelacionado(DataSet ds, int headerId, string tipo, string referencia)
        {
            if (!ds.Tables.Contains("Relacionados")) return;
            var table = ds.Tables["Relacionados"];
            var row = table.NewRow();
            row["__hdr_id"]        = headerId;
            row["rel_tipo"]        = tipo;
            row["rel_referencia"]  = referencia;
            table.Rows.Add(row);
        }

        /// <summary>
        /// Reads verification data from the QR content, which is either a URL with query parameters
        /// or an XML fragment. Each non-blank value becomes a Relacionados row. Other text is
        /// ignored, and any exception is swallowed.
        /// </summary>
        private static void EnriquecerRelacionadosFacturaDesdeQrSat(DataSet ds, int headerId, string qrSat)
        {
            string raw = (qrSat ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return;

            try
            {
                // URL estilo https://.../ConsultaCFDIService?id=...&re=...&rr=...&tt=...
                if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // Text that starts with http is never tried as XML. Even when it is not a
                    // valid absolute URI, the method returns without adding anything.
                    if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
                    {
                        string query = uri.Query ?? string.Empty;
                        string uuid = LeerParametroQuery(query, "id");
                        string rfcEmisor = LeerParametroQuery(query, "re");
                        string rfcReceptor = LeerParametroQuery(query, "rr");
                        string total = LeerParametroQuery(query, "tt");

                        if (!string.IsNullOrWhiteSpace(uuid)) AgregarRelacionado(ds, headerId, "UUID_QR", uuid);
                        if (!string.IsNullOrWhiteSpace(rfcEmisor)) AgregarRelacionado(ds, headerId, "RFC_EMISOR", rfcEmisor);
                        if (!string.IsNullOrWhiteSpace(rfcReceptor)) AgregarRelacionado(ds, headerId, "RFC_RECEPTOR", rfcReceptor);
                        if (!string.IsNullOrWhiteSpace(total)) AgregarRelacionado(ds, headerId, "TOTAL_QR", total);
                    }
                    // The keys id, re, rr and tt become the relation types UUID_QR, RFC_EMISOR,
                    // RFC_RECEPTOR and TOTAL_QR. The values are added without a duplicate check.
                    return;
                }

                // QR con XML embebido
                if (raw.Contains("<") && raw.Contains(">"))
                {
                    // Only the root element is inspected. A matching attribute deeper in the tree
                    // is still found through ObtenerAttrIgnoreCase's fallback to descendants.
                    var xml = XDocument.Parse(raw);
                    var el = xml.Root;
                    if (el == null) return;

                    string uuid = ObtenerAttrIgnoreCase(el, "UUID");
                    string rfcEmisor = ObtenerAttrIgnoreCase(el, "RfcEmisor");
                    string rfcReceptor = ObtenerAttrIgnoreCase(el, "RfcReceptor");
                    string total = ObtenerAttrIgnoreCase(el, "Total");

                    // XML-sourced values get types with an _XML suffix, so they stay distinct from
                    // the URL-sourced rows.
                    if (!string.IsNullOrWhiteSpace(uuid)) AgregarRelacionado(ds, headerId, "UUID_XML", uuid);
                    if (!string.IsNullOrWhiteSpace(rfcEmisor)) AgregarRelacionado(ds, headerId, "RFC_EMISOR_XML", rfcEmisor);
                    if (!string.IsNullOrWhiteSpace(rfcReceptor)) AgregarRelacionado(ds, headerId, "RFC_RECEPTOR_XML", rfcReceptor);
                    if (!string.IsNullOrWhiteSpace(total)) AgregarRelacionado(ds, headerId, "TOTAL_XML", total);
                }
            }
            catch
            {
                // No interrumpir la construccion del reporte por parsing de QR.
            }
        }

        /// <summary>
        /// Returns the decoded value of the first query parameter whose name matches
        /// case-insensitively, or an empty string. For example, "?id=a%20b&amp;re=X" with key "id"
        /// gives "a b".
        /// </summary>
        private static string LeerParametroQuery(string query, string key)
        {
            if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(key)) return string.Empty;
            // The leading '?' that Uri.Query includes is removed, so the first key compares
            // cleanly.
            string q = query.StartsWith("?") ? query.Substring(1) : query;
            var parts = q.Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // Splitting at the first '=' only keeps any '=' that appears inside the value. A
                // part with no '=' has no value and is skipped.
                var kv = part.Split('=', 2);
                if (kv.Length != 2) continue;
                if (!string.Equals(kv[0], key, StringComparison.OrdinalIgnoreCase)) continue;
                // If unescaping throws, the raw value is returned instead of failing the lookup.
                try { return Uri.UnescapeDataString(kv[1]); } catch { return kv[1]; }
            }
            return string.Empty;
        }

        private static string? ObtenerAttrIgnoreCase(XElement element, string attrName)
        {
            // Attributes are matched by local name and case-insensitively, so namespace prefixes
            // and letter case are ignored.
            var attr = element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, attrName, StringComparison.OrdinalIgnoreCase));
            if (attr != null) return attr.Value;

            // Fallback para namespaces: buscar a profundidad del elemento.
            var anyAttr = element
                .Descendants()
                .SelectMany(x => x.Attributes())
                .FirstOrDefault(a => string.Equals(a.Name.LocalName, attrName, StringComparison.OrdinalIgnoreCase));

            // Returns the first matching attribute found on any descendant, in document order, or
            // null when there is none. Callers either coalesce null to empty text or rely on
            // ActualizarHeaderTexto skipping blanks.
            return anyAttr?.Value;
        }

        /// <summary>
        /// Writes text into the matching header row only when the value is non-blank, so a blank
        /// argument means "keep the current value". Only the first row whose __hdr_id parses to
        /// headerId is changed.
        /// </summary>
        private static void ActualizarHeaderTexto(DataSet ds, int headerId, string columnName, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (!ds.Tables.Contains("Header")) return;
            var header = ds.Tables["Header"];
            if (!header.Columns.Contains(columnName)) return;

            foreach (DataRow row in header.Rows)
            {
                // The id is compared after converting it to text and parsing that text back. A
                // DBNull id yields empty text, which fails to parse, so that row is skipped.
                if (int.TryParse(row["__hdr_id"]?.ToString(), out int id) && id == headerId)
                {
                    row[columnName] = value;
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike the text variant, there is no blank check, because a decimal always has a value.
        /// Callers only call it after a successful parse.
        /// </summary>
        private static void ActualizarHeaderDecimal(DataSet ds, int headerId, string columnName, decimal value)
        {
            if (!ds.Tables.Contains("Header")) return;
            var header = ds.Tables["Header"];
            if (!header.Columns.Contains(columnName)) return;

            foreach (DataRow row in header.Rows)
            {
                if (int.TryParse(row["__hdr_id"]?.ToString(), out int id) && id == headerId)
                {
                    row[columnName] = value;
                    return;
                }
            }
        }

        /// <summary>
        /// The duplicate check counts only rows for the same header. Type and reference are both
        /// compared case-insensitively, so "uuid"/"ABC" matches "UUID"/"abc".
        /// </summary>
        private static void AgregarRelacionadoSiNoExiste(DataSet ds, int headerId, string tipo, string referencia)
        {
            if (!ds.Tables.Contains("Relacionados")) return;
            var table = ds.Tables["Relacionados"];

            foreach (DataRow row in table.Rows)
            {
                // Rows belonging to other headers are skipped, so the same pair can still exist
                // under different ids.
                if (!int.TryParse(row["__hdr_id"]?.ToString(), out int id) || id != headerId) continue;
                string rowTipo = row["rel_tipo"]?.ToString() ?? string.Empty;
                string rowRef = row["rel_referencia"]?.ToString() ?? string.Empty;
                if (string.Equals(rowTipo, tipo, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(rowRef, referencia, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            AgregarRelacionado(ds, headerId, tipo, referencia);
        }

        /// <summary>
        /// Counts a tax as already present when the type (compared case-insensitively), the rate
        /// and the amount all match an existing row of the same header.
        /// </summary>
        private static void AgregarImpuestoSiNoExiste(DataSet ds, int headerId, string tipo, decimal tasa, decimal importe)
        {
            if (!ds.Tables.Contains("Impuestos")) return;
            var table = ds.Tables["Impuestos"];

            foreach (DataRow row in table.Rows)
            {
                if (!int.TryParse(row["__hdr_id"]?.ToString(), out int id) || id != headerId) continue;
                string rowTipo = row["imp_tipo"]?.ToString() ?? string.Empty;
                // The stored decimals are turned into text and parsed back. An unparseable or null
                // cell counts as 0, so it can match an incoming zero rate or amount.
                decimal rowTasa = TryParseDecimalFlexible(row["imp_tasa"]?.ToString(), out decimal paraTasa) ? paraTasa : 0m;
                decimal rowImporte = TryParseDecimalFlexible(row["imp_importe"]?.ToString(), out decimal paraImporte) ? paraImporte : 0m;

                // Decimal equality ignores trailing zeros, so 0.16 and 0.160000 count as the same
                // rate.
                if (string.Equals(rowTipo, tipo, StringComparison.OrdinalIgnoreCase) && rowTasa == tasa && rowImporte == importe)
                    return;
            }

            AgregarImpuesto(ds, headerId, tipo, tasa, importe);
        }

        /// <summary>
        /// Adds the column when it is missing, then puts the default into every null cell. Cells
        /// that already hold a value keep it, and an existing column keeps its original type.
        /// </summary>
        private static void AsegurarColumna(DataTable table, string name, Type type, object defaultValue)
        {
            if (!table.Columns.Contains(name))
                table.Columns.Add(name, type);

            foreach (DataRow row in table.Rows)
            {
                // DBNull.Value is a single shared instance, so the reference comparison works for
                // empty cells.
                if (row[name] == DBNull.Value || row[name] == null)
                    row[name] = defaultValue;
            }
        }

        /// <summary>
        /// Candidate order takes priority over column order. A table with both "Costo" and "precio"
        /// resolves to "precio", because that alias comes first. The result uses the column's
        /// actual spelling, so later indexing succeeds.
        /// </summary>
        private static string? BuscarColumna(DataTable table, params string[] candidatos)
        {
            foreach (var candidato in candidatos)
            {
                foreach (DataColumn col in table.Columns)
                {
                    if (string.Equals(col.ColumnName, candidato, StringComparison.OrdinalIgnoreCase))
                        return col.ColumnName;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the fallback for a missing column name, an absent column or a null cell. Any
        /// other value is returned as its ToString text.
        /// </summary>
        private static string LeerTexto(DataRow row, string? columnName, string fallback)
        {
            if (string.IsNullOrWhiteSpace(columnName) || !row.Table.Columns.Contains(columnName))
                return fallback;

            object? value = row[columnName];
            return value == null || value == DBNull.Value ? fallback : (value.ToString() ?? fallback);
        }

        /// <summary>
        /// Only text that parses as an integer is accepted. "3" gives 3, while "3.0", blanks or
        /// words return the fallback.
        /// </summary>
        private static int LeerEntero(DataRow row, string? columnName, int fallback)
        {
            if (string.IsNullOrWhiteSpace(columnName) || !row.Table.Columns.Contains(columnName))
                return fallback;

            object? value = row[columnName];
            if (value == null || value == DBNull.Value)
                return fallback;

            return int.TryParse(value.ToString(), out int parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Every failure case, whether no column, a null cell or unparseable text, yields 0, so
        /// missing amounts never throw during normalization.
        /// </summary>
        private static decimal LeerDecimal(DataRow row, string? columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName) || !row.Table.Columns.Contains(columnName))
                return 0m;

            object? value = row[columnName];
            if (value == null || value == DBNull.Value)
                return 0m;

            return TryParseDecimalFlexible(value.ToString(), out decimal parsed) ? parsed : 0m;
        }

        /// <summary>
        /// Tries three parses in a fixed order, and the first one that accepts the text wins. The
        /// current culture goes first, so the same text can give different values on machines with
        /// different regional settings. Thousands separators are not accepted by the first two
        /// parses, so a comma is never taken as grouping there. Empty or whitespace text
        /// returns false with 0.
        /// </summary>
        private static bool TryParseDecimalFlexible(string? value, out decimal parsed)
        {
            // The text is trimmed before any parse. A null value and whitespace-only text are
            // treated the same, both returning false with 0.
            string raw = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                parsed = 0m;
                return false;
            }

            // Intento cultura actual.
            if (decimal.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed))
                return true;

            // Intento invariante (punto decimal).
            if (decimal.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsed))
                return true;

            // Fallback explícito para XML timbrado que a veces usa coma decimal.
            string invariant = raw.Replace(',', '.');
            // The last attempt turns every comma into a dot and allows thousands separators. "1,5"
            // becomes 1.5 when the earlier attempts reject it, but "1.234,56" becomes "1.234.56",
            // which fails, so the method returns false.
            return decimal.TryParse(invariant, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed);
        }

    }
}
