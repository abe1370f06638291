using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DevExpress.XtraPrinting.BarCode;

namespace IxriZo.Fiscal
{
    internal sealed partial class CFDIService
    {
        /// <summary>
        /// Parses with NumberStyles.Any under the invariant culture, so "1,234.50" reads as 1234.50
        /// (comma as group separator). Null, blank or unparsable text yields 0 instead of throwing.
        /// </summary>
        private static decimal ParseDecInv(string? s)
            => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

        /// <summary>
        /// Tries three sources in a fixed order and returns the first non-blank XML. Any exception
        /// is logged at debug level, so the caller gets an empty string both when nothing exists
        /// and when a query fails.
        /// </summary>
        internal static string LeerXmlTimbradoFactura(int idFactura)
        {
            try
            {
                // This one connection serves all three lookups below.
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

                // 1) Columna dedicada Facturas.XMLTimbrado.
                if (ColumnaExiste("dbo.Facturas", "XMLTimbrado"))
                {
                    using var cmd = new SqlCommand("SELECT XMLTimbrado FROM Facturas WHERE IdFactura=@id", cn);
                    cmd.Parameters.AddWithValue("@id", idFactura);
                    // ExecuteScalar gives null when there is no row and DBNull when the column is
                    // NULL. DBNull.ToString() is empty, so both cases become "" and fall through
                    // to the next source.
                    var v = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }

                // 2) Fallback desde FacturasXML.
                if (TablaExiste("dbo.FacturasXML"))
                {
                    // An invoice may have several rows here. Ordering by FechaCreacion descending
                    // with TOP 1 picks the most recent one.
                    using var cmd = new SqlCommand("SELECT TOP 1 XMLTimbrado FROM FacturasXML WHERE IdFactura=@id ORDER BY FechaCreacion DESC", cn);
                    cmd.Parameters.AddWithValue("@id", idFactura);
                    var v = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }

                // 3) Fallback desde archivo físico (RutaXML).
                if (ColumnaExiste("dbo.Facturas", "RutaXML"))
                {
                    using var cmd = new SqlCommand("SELECT RutaXML FROM Facturas WHERE IdFactura=@id", cn);
                    cmd.Parameters.AddWithValue("@id", idFactura);
                    var ruta = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                    // The path is read only if it is non-blank and the file exists; otherwise the
                    // method ends with the empty string below.
                    if (!string.IsNullOrWhiteSpace(ruta) && File.Exists(ruta)) return File.ReadAllText(ruta);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Control then falls to the shared empty-string
                // return, the same result as "not found".
                IxriZo.Helpers.AppLogger.Debug("[CFDIService.LeerXmlTimbradoFactura] " + ex.Message);
            }
            return string.Empty;
        }


        /// <summary>
        /// Lee de los complementos de una factura: número de la siguiente parcialidad y monto
        /// ya pagado acumulado. Para calcular los datos de la siguiente parcialidad.
        /// </summary>
        private static (int parcialidades, decimal pagado) ObtenerPagosPreviosFactura(int idPagoCfdi, int idFactura)
        {
            // The SQL text comes from ComplementoAmparoSql, built for whatever schema Detectar
            // finds on this connection. The query must expose the columns Parcialidades and Pagado
            // and accept @IdFactura and @IdPagoCFDI.
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(IxriZo.CFDI.ComplementoAmparoSql.AmparadoDeUnaFactura(
                IxriZo.CFDI.ComplementoAmparoSql.Detectar(cn), true), cn);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
            using var dr = cmd.ExecuteReader();
            // No row means no prior complement, so this is installment 1 with nothing paid yet.
            if (!dr.Read()) return (1, 0);
            // The next installment is the count so far plus one. For example, 2 earlier
            // installments make this payment number 3, and Pagado carries their accumulated
            // amount.
            int p  = Convert.ToInt32(dr["Parcialidades"]) + 1;
            decimal acc = Convert.ToDecimal(dr["Pagado"]);
            return (p, acc);
        }
        /// <summary>Suma de notas de crédito aplicadas a una factura. 0 si no hay.</summary>
        private static decimal ObtenerAcreditadoPorNotas(int idFactura)
        {
            // Like the payments lookup, the query text depends on the schema that
            // NotaCreditoAmparoSql.Detectar finds.
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(IxriZo.CFDI.NotaCreditoAmparoSql.AcreditadoDeUnaFactura(
                IxriZo.CFDI.NotaCreditoAmparoSql.Detectar(cn)), cn);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            var v = cmd.ExecuteScalar();
            // A missing row (null) or a SUM over no rows (DBNull) both count as 0 credited.
            return v == null || v is DBNull ? 0m : Convert.ToDecimal(v);
        }
        /// <summary>
        /// Reconstruye la distribución de impuestos de la FACTURA ORIGEN (en su moneda original)
        /// en proporción al monto pagado de un PPD. Devuelve vacío si no se puede
        /// reconstruir (sin conceptos o si falla el cálculo de impuestos).
        /// </summary>
        private static List<ImpuestoComplementoDR> ReconstruirImpuestosFacturaSeparados(
            int idFactura, decimal impPagado, decimal totalFactura, string monedaDr)
        {
            var resultado = new List<ImpuestoComplementoDR>();
            // A non-positive total or paid amount returns an empty list. This also prevents the
            // factor division further down from dividing by zero.
            if (totalFactura <= 0m || impPagado <= 0m) return resultado;

            // Ruteo y topología de la FACTURA que se está timbrando.
            var (idVenta, esGlobal) = LeerRuteoFactura(idFactura);
            // Con venta ligada se leen sus conceptos; si no, los renglones que se timbraron (FacturasDetalle)
            // o, a falta de ellos, los tickets del lote (FacturasVentas).
            var conceptos = idVenta > 0
                ? LeerConceptosDesdeVenta(idVenta, true)
                : TimbraConSuDetalle(idFactura) ? LeerConceptosDesdeFactura(idFactura) : LeerConceptosDesdeFacturasVentas(idFactura, esGlobal, true);
            // Sin conceptos por ese camino, el detalle guardado en FacturasDetalle sigue siendo la misma partida.
            if (conceptos.Count == 0) conceptos = LeerConceptosDesdeFactura(idFactura);
            // With no concepts from either path there is nothing to distribute, so the result
            // stays empty.
            if (conceptos.Count == 0) return resultado;

            // A blank document currency defaults to MXN. That currency also sets the decimal
            // places the tax engine rounds to.
            var moneda = string.IsNullOrWhiteSpace(monedaDr) ? "MXN" : monedaDr;
            // Se aplica el esquema de impuestos REAL de la factura origen.
            var fiscalCfg = new FiscalConfig();
            // This model exists only to resolve the origin invoice's tax scheme. It uses the
            // payment type "P", the real receiver RFC, and the issuer data from a fresh
            // FiscalConfig.
            var fmEsq = new FacturaFiscalData
            {
                Conceptos         = conceptos,
                Moneda            = moneda,
                TipoDeComprobante = "P",
                EsFacturaGlobal   = esGlobal,
                ReceptorRFC       = LeerReceptorRfcFactura(idFactura),
                EmisorRFC         = fiscalCfg.RFC,
                EmisorRegimen     = fiscalCfg.RegimenFiscal,
            };
            // This fills fmEsq.EsquemaImpuestos, which is read back right after. It has to run
            // before the engine call.
            AplicarEsquemaImpuestos(fmEsq);

            // When no scheme was resolved, a default CfdiImpuestosConfig is used so the mapping
            // below still has a config.
            var cfgP = fmEsq.EsquemaImpuestos ?? new CfdiImpuestosConfig();
            IxriZo.Fiscal.Motor.ResultadoImpuestos ir;
            try
            {
                // Each concept is mapped to an engine input under the resolved scheme. An engine
                // failure is logged and returns an empty list, the same result as having no
                // concepts.
                var motorInputsP = fmEsq.Conceptos.Select(c => CfdiMotorMapper.ToInput(c, cfgP)).ToList();
                ir = IxriZo.Fiscal.Motor.MotorImpuestos.Calcular(
                    motorInputsP, CfdiMotorMapper.Config(DecimalesMoneda(moneda)));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CFDIService.ReconstruirImpuestosFacturaSeparados] motor: " + ex.Message);
                return resultado;
            }
            // Share of the invoice covered by this payment. For example, paying 580 of a 1160
            // total gives a factor of 0.5, which AgregarImp then applies to each tax summary line.
            decimal factor  = impPagado / totalFactura;
            if (factor <= 0m) return resultado;

            // Traslados
            foreach (var r in ir.ResumenTraslados)
                AgregarImp(resultado, r, factor, cfgP, "Traslado");
            foreach (var r in ir.ResumenRetenciones)
                AgregarImp(resultado, r, factor, cfgP, "Retencion");
            return resultado;
        }

        /// <summary>
        /// Rutea la factura: qué venta amparó y si es global.
        /// </summary>
        private static (int idVenta, bool esGlobal) LeerRuteoFactura(int idFactura)
        {
            // Probing first lets the query run on schemas without IdVenta or EsFacturaGlobal.
            // Missing columns read as 0 and false, and the ISNULL wrappers map NULL values the
            // same way.
            string idExpr = ColumnaExiste("dbo.Facturas", "IdVenta") ? "ISNULL(IdVenta, 0)" : "0";
            string glExpr = ColumnaExiste("dbo.Facturas", "EsFacturaGlobal")
                ? "ISNULL(EsFacturaGlobal, 0)" : "CAST(0 AS BIT)";
            string sql = $"SELECT {idExpr} AS IdVenta, {glExpr} AS EsGlobal FROM dbo.Facturas WHERE IdFactura = @idFactura";
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@idFactura", idFactura);
                using var rd = cmd.ExecuteReader();
                // No row, NULL columns or any exception (logged below) all give (0, false): no
                // linked sale and not global.
                if (!rd.Read()) return (0, false);
                int idv = rd["IdVenta"] != DBNull.Value ? Convert.ToInt32(rd["IdVenta"]) : 0;
                bool gl = rd["EsGlobal"] != DBNull.Value && Convert.ToBoolean(rd["EsGlobal"]);
                return (idv, gl);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CFDIService.LeerRuteoFactura] " + ex.Message);
                return (0, false);
            }
        }

        /// <summary>RFC del receptor de la factura.</summary>
        private static string LeerReceptorRfcFactura(int idFactura)
        {
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // Inner join: an invoice whose client row is missing returns no row, so the result
                // is an empty string. A NULL RFC also becomes empty through ISNULL.
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(c.RFC, '') FROM dbo.Facturas f JOIN dbo.Clientes c ON f.IdCliente = c.IdCliente WHERE f.IdFactura = @id", cn);
                cmd.Parameters.AddWithValue("@id", idFactura);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CFDIService.LeerReceptorRfcFactura] " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>Última factura ligada a una venta (Facturas y, si no, FacturasVentas).</summary>
        private int ObtenerIdFacturaDesdeVenta(int ventaId)
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // Facturas is checked first. If a sale has several invoices, the highest IdFactura is
            // taken as the latest.
            using (var cmd = new SqlCommand("SELECT TOP 1 IdFactura FROM Facturas WHERE IdVenta = @id ORDER BY IdFactura DESC", cn))
            {
                cmd.Parameters.AddWithValue("@id", ventaId);
                var v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value) return Convert.ToInt32(v);
            }
            // Used only when Facturas has no invoice for the sale, for sales billed through a
            // batch.
            using (var cmd = new SqlCommand("SELECT TOP 1 IdFactura FROM FacturasVentas WHERE IdVenta = @id ORDER BY IdFactura DESC", cn))
            {
                cmd.Parameters.AddWithValue("@id", ventaId);
                var v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value) return Convert.ToInt32(v);
            }
            // Unlike the readers above, this one throws when neither table links the sale to an
            // invoice.
            throw new InvalidOperationException($"No existe factura asociada a la venta {ventaId}.");
        }

        /// <summary>
        /// Carga los datos de la factura, su receptor, relaciones y conceptos para timbrarla.
        /// </summary>
        private FacturaFiscalData LeerDatosFactura(int idFactura)
        {
            // Each optional column is probed and replaced by a constant when absent: blank place
            // of issue, MXN, exchange rate 1, NULL sale, not global and blank global-period
            // fields.
            string lugarExpr        = ColumnaExiste("dbo.Facturas", "LugarExpedicion") ? "f.LugarExpedicion" : "''";
            string monedaExpr       = ColumnaExiste("dbo.Facturas", "Moneda") ? "f.Moneda" : "'MXN'";
            string tipoCambioExpr   = ColumnaExiste("dbo.Facturas", "TipoCambio") ? "f.TipoCambio" : "CAST(1 AS DECIMAL(18,6))";
            string idVentaExpr      = ColumnaExiste("dbo.Facturas", "IdVenta") ? "f.IdVenta" : "CAST(NULL AS INT)";
            string globalExpr       = ColumnaExiste("dbo.Facturas", "EsFacturaGlobal") ? "ISNULL(f.EsFacturaGlobal, 0)" : "CAST(0 AS BIT)";
            string periodicidadExpr = ColumnaExiste("dbo.Facturas", "GlobalPeriodicidad") ? "ISNULL(f.GlobalPeriodicidad, '')" : "''";
            string mesesExpr        = ColumnaExiste("dbo.Facturas", "GlobalMeses") ? "ISNULL(f.GlobalMeses, '')" : "''";
            string anioExpr         = ColumnaExiste("dbo.Facturas", "GlobalAnio") ? "ISNULL(f.GlobalAnio, '')" : "''";
            string tipoCompExpr     = ColumnaExiste("dbo.Facturas", "TipoComprobante") ? "ISNULL(f.TipoComprobante, '')" : "''";
            // The receiver's postal code expression comes from CfdiSchemaResolver for the alias
            // "c", with no transaction.
            string cpExpr           = IxriZo.CFDI.CfdiSchemaResolver.ObtenerExpresionCodigoPostalCliente("c", (SqlTransaction?)null);
            // For the receiver's regime, RegimenFiscalReceptor is preferred, then RegimenFiscal,
            // then blank.
            string regimenExpr      = ColumnaExiste("dbo.Clientes", "RegimenFiscalReceptor") ? "c.RegimenFiscalReceptor"
                                    : ColumnaExiste("dbo.Clientes", "RegimenFiscal") ? "c.RegimenFiscal" : "''";
            // The business name wins unless it is NULL or empty; NULLIF turns an empty name into
            // NULL so ISNULL falls back to Nombre.
            string nombreExpr       = ColumnaExiste("dbo.Clientes", "RazonSocial") ? "ISNULL(NULLIF(c.RazonSocial, ''), c.Nombre)" : "c.Nombre";
            string emailExpr        = ColumnaExiste("dbo.Clientes", "Email") ? "ISNULL(c.Email, '')"
                                    : ColumnaExiste("dbo.Clientes", "email") ? "ISNULL(c.email, '')" : "''";
            string residenciaExpr   = ColumnaExiste("dbo.Clientes", "ResidenciaFiscal") ? "ISNULL(c.ResidenciaFiscal, '')" : "''";
            string numRegExpr       = ColumnaExiste("dbo.Clientes", "NumRegIdTrib") ? "ISNULL(c.NumRegIdTrib, '')" : "''";
            // DesglosaIeps stays nullable here. The raw value, NULL included, goes to
            // DesgloseIepsCliente.Marca.
            string desglosaExpr     = ColumnaExiste("dbo.Clientes", "DesglosaIeps") ? "c.DesglosaIeps" : "CAST(NULL AS BIT)";

            string sql =
                $"SELECT f.IdFactura, f.Serie, f.Folio, f.Fecha, {tipoCompExpr} AS TipoComprobante," +
                "       f.Subtotal, f.IVA, f.Total," +
                "       f.FormaPago, f.MetodoPago, f.UsoCFDI," +
                $"       {lugarExpr} AS LugarExpedicion, {monedaExpr} AS Moneda, {tipoCambioExpr} AS TipoCambio," +
                "       c.RFC           AS ReceptorRFC," +
                $"       {nombreExpr} AS ReceptorNombre," +
                $"       {emailExpr} AS ReceptorEmail," +
                $"       {cpExpr} AS ReceptorCP," +
                $"       {regimenExpr} AS ReceptorRegimen," +
                $"       {residenciaExpr} AS ReceptorResidenciaFiscal," +
                $"       {numRegExpr} AS ReceptorNumRegIdTrib," +
                $"       {desglosaExpr} AS ReceptorDesglosaIeps," +
                $"       {idVentaExpr} AS IdVenta," +
                $"       {globalExpr} AS EsFacturaGlobal," +
                $"       {periodicidadExpr} AS GlobalPeriodicidad," +
                $"       {mesesExpr} AS GlobalMeses," +
                $"       {anioExpr} AS GlobalAnio" +
                " FROM Facturas f JOIN Clientes c ON f.IdCliente = c.IdCliente" +
                " WHERE f.IdFactura = @id";

            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@id", idFactura);
            using var rd = cmd.ExecuteReader();
            // The client join is inner, so a missing invoice and an invoice whose client row is
            // missing both raise this error.
            if (!rd.Read())
                throw new InvalidOperationException($"Factura {idFactura} no encontrada.");

            int? idVenta = rd["IdVenta"] == DBNull.Value ? null : Convert.ToInt32(rd["IdVenta"]);
            string serie = rd["Serie"]?.ToString() ?? string.Empty;
            // The stored type is trimmed and upper-cased before use. When it is blank, the series
            // decides. For example, a series of " nc-12" trims to "nc-12", starts with NC
            // regardless of case, and becomes "E".
            string tipo = (rd["TipoComprobante"]?.ToString() ?? string.Empty).Trim().ToUpperInvariant();
            // Sin tipo guardado: las series "NC" son notas de crédito (Egreso); lo demás, Ingreso.
            if (tipo.Length == 0)
                tipo = serie.TrimStart().StartsWith("NC", StringComparison.OrdinalIgnoreCase) ? "E" : "I";

            var data = new FacturaFiscalData
            {
                IdFactura                = idFactura,
                Serie                    = serie,
                Folio                    = rd["Folio"].ToString() ?? string.Empty,
                TipoDeComprobante        = tipo,
                Fecha                    = Convert.ToDateTime(rd["Fecha"]),
                Subtotal                 = Convert.ToDecimal(rd["Subtotal"]),
                IVA                      = Convert.ToDecimal(rd["IVA"]),
                Total                    = Convert.ToDecimal(rd["Total"]),
                FormaPago                = rd["FormaPago"].ToString() ?? string.Empty,
                MetodoPago               = rd["MetodoPago"].ToString() ?? string.Empty,
                UsoCFDI                  = rd["UsoCFDI"].ToString() ?? string.Empty,
                LugarExpedicion          = rd["LugarExpedicion"]?.ToString() ?? string.Empty,
                Moneda                   = rd["Moneda"].ToString() ?? "MXN",
                TipoCambio               = Convert.ToDecimal(rd["TipoCambio"]),
                ReceptorRFC              = rd["ReceptorRFC"].ToString() ?? string.Empty,
                ReceptorNombre           = rd["ReceptorNombre"].ToString() ?? string.Empty,
                ReceptorEmail            = rd["ReceptorEmail"].ToString() ?? string.Empty,
                ReceptorCP               = rd["ReceptorCP"].ToString() ?? string.Empty,
                ReceptorRegimen          = rd["ReceptorRegimen"].ToString() ?? string.Empty,
                ReceptorResidenciaFiscal = rd["ReceptorResidenciaFiscal"].ToString() ?? string.Empty,
                ReceptorNumRegIdTrib     = rd["ReceptorNumRegIdTrib"].ToString() ?? string.Empty,
                ReceptorDesglosaIeps     = IxriZo.Core.Fiscal.DesgloseIepsCliente.Marca(rd["ReceptorDesglosaIeps"]),
                IdVenta                  = idVenta.GetValueOrDefault(),
                EsFacturaGlobal          = Convert.ToBoolean(rd["EsFacturaGlobal"]),
                GlobalPeriodicidad       = rd["GlobalPeriodicidad"].ToString() ?? string.Empty,
                GlobalMeses              = rd["GlobalMeses"].ToString() ?? string.Empty,
                GlobalAnio               = rd["GlobalAnio"].ToString() ?? string.Empty,
                EsquemaImpuestos         = _config.ImpuestosFactura,
                EmisorRFC                = _config.RFC ?? string.Empty,
                EmisorRegimen            = _config.RegimenFiscal ?? string.Empty,
            };

            // Place of issue falls back in order: the invoice column, then
            // _config.LugarExpedicion, then ObtenerLugarExpedicionDesdeConfiguracion.
            if (string.IsNullOrWhiteSpace(data.LugarExpedicion))
                data.LugarExpedicion = _config.LugarExpedicion;
            if (string.IsNullOrWhiteSpace(data.LugarExpedicion))
                data.LugarExpedicion = ObtenerLugarExpedicionDesdeConfiguracion();

            // Every column has been copied into data by now, and nothing below reads from this
            // reader.
            rd.Close();

            // Related UUIDs are looked up by invoice and type. The two checks below fill relations
            // only when this returns none.
            data.UuidsRelacionados = LeerUuidsRelacionados(idFactura, tipo);

            // Ingreso sin relaciones: sustitución (04) de un UUID previo, si lo hay.
            if (tipo == "I" && data.UuidsRelacionados.Count == 0)
            {
                string uuidSustituye = LeerUuidSustituye(idFactura);
                if (!string.IsNullOrEmpty(uuidSustituye))
                {
                    data.UuidsRelacionados = [uuidSustituye];
                    data.TipoRelacion = "04";
                }
            }
            // If nothing is still related and the invoice has a sale, a cancelled UUID tied to
            // that sale is used as the type-04 substitution.
            if (tipo == "I" && idVenta.HasValue && idVenta.Value > 0 && data.UuidsRelacionados.Count == 0)
            {
                string uuidCancelado = BuscarUuidCanceladoParaSustitucion(idFactura, idVenta.Value);
                if (!string.IsNullOrEmpty(uuidCancelado))
                {
                    data.UuidsRelacionados = [uuidCancelado];
                    data.TipoRelacion = "04";
                }
            }

            // Concepts from a sale billed in parts take priority over every other source, whatever
            // the invoice type.
            var conceptosParciales = LeerConceptosDesdeVentaParcial(idFactura, true);
            // An income invoice that is partial but yields no billable partial concepts is
            // refused, with the reason in the message.
            if (conceptosParciales.Count == 0 && tipo == "I" && EsFacturaParcial(idFactura))
                throw new InvalidOperationException(
                    $"La factura {idFactura} solo ampara el monto de recargas o pagos de servicio, que es dinero del proveedor y no se " +
                    "factura. Cancélela; lo demás del ticket se factura desde «Facturar en partidas».");

            if (conceptosParciales.Count > 0)
            {
                data.Conceptos = conceptosParciales;
            }
            else if (tipo == "E")
            {
                // For a credit note, the origin invoice is read with its sale, global flag and
                // amounts. The lambda passes its flag to each reader: partial concepts of the
                // origin first, then its sale, or else its FacturasVentas batch.
                var (idOrigen, idVentaOrigen, esGlobalOrigen, subtotalOrigen, totalOrigen) = LeerFacturaOrigenDeNc(idFactura);
                Func<bool, List<ConceptoFiscalData>> leerOrigen = excluir =>
                {
                    var parcial = LeerConceptosDesdeVentaParcial(idOrigen, excluir);
                    if (parcial.Count > 0) return parcial;
                    return idVentaOrigen > 0
                        ? LeerConceptosDesdeVenta(idVentaOrigen, excluir)
                        : LeerConceptosDesdeFacturasVentas(idOrigen, esGlobalOrigen, excluir);
                };

                // The note counts as a full credit when both subtotal and total match the origin
                // within 0.01 in absolute value. For example, -1000.00/-1160.00 against
                // 1000.00/1160.00 gives differences of 0.
                if (idOrigen > 0
                    && Math.Abs(Math.Abs(data.Subtotal) - Math.Abs(subtotalOrigen)) < 0.01m
                    && Math.Abs(Math.Abs(data.Total) - Math.Abs(totalOrigen)) < 0.01m)
                {
                    // NC total: se timbra con los conceptos e impuestos del origen.
                    bool origenConDetalle = TimbraConSuDetalle(idOrigen);
                    // An origin stamped with its own detail is re-read from FacturasDetalle.
                    // Otherwise its concepts are rebuilt as the origin was stamped, against the
                    // origin's total.
                    data.Conceptos = origenConDetalle
                        ? LeerConceptosDesdeFactura(idOrigen)
                        : ConceptosComoSeTimbroElOrigen(leerOrigen, totalOrigen);
                    IxriZo.Helpers.AppLogger.Info(
                        $"[CFDIService] NC {idFactura}: impuestos leídos del origen {idOrigen} " +
                        $"({(idVentaOrigen > 0 ? "venta " + idVentaOrigen : "FacturasVentas")}), {data.Conceptos.Count} concepto(s).");
                }
                else if (idOrigen > 0)
                {
                    // NC parcial: renglones propios, con los impuestos separados del origen.
                    var propios = LeerConceptosDesdeFactura(idFactura);
                    if (propios.Count > 0)
                    {
                        var delOrigen = TimbraConSuDetalle(idOrigen)
                            ? LeerConceptosDesdeFactura(idOrigen)
                            : ConceptosComoSeTimbroElOrigen(leerOrigen, totalOrigen);
                        int enriquecidos = EnriquecerImpuestosNcDesdeOrigen(propios, delOrigen);
                        data.Conceptos = propios;
                        IxriZo.Helpers.AppLogger.Info(
                            $"[CFDIService] NC parcial {idFactura}: {enriquecidos}/{propios.Count} concepto(s) " +
                            $"con impuestos separados del origen {idOrigen}.");
                    }
                }

                // This covers a note with no origin, or one where nothing was found. It first
                // tries the note's own FacturasVentas batch, rebuilt against the note's total, and
                // finally its FacturasDetalle rows.
                if (data.Conceptos.Count == 0)
                {
                    data.Conceptos = ConceptosComoSeTimbroElOrigen(
                        excluir => LeerConceptosDesdeFacturasVentas(idFactura, data.EsFacturaGlobal, excluir), data.Total);
                    if (data.Conceptos.Count == 0)
                    {
                        data.Conceptos = LeerConceptosDesdeFactura(idFactura);
                        IxriZo.Helpers.AppLogger.Info(
                            $"[CFDIService] NC {idFactura}: sin redirección al origen; se usan los renglones propios (FacturasDetalle).");
                    }
                }
            }
            else if (idVenta.HasValue && idVenta.Value != 0)
            {
                // Factura de un ticket completo.
                if (TicketTieneRenglonesFacturadosEnPartidas(idVenta.Value))
                    throw new InvalidOperationException(
                        $"La factura {idFactura} ampara el ticket COMPLETO, pero ese ticket ya tiene " +
                        "renglones facturados en partidas. No se puede timbrar (duplicaría lo ya facturado). Cancele esta factura; el remanente se factura desde 'Facturar en partidas'.");

                data.Conceptos = LeerConceptosDesdeVenta(idVenta.Value, true);
                // If excluding lines leaves nothing but the unfiltered read has lines, the ticket
                // holds only excluded amounts. An income invoice is then refused with the message
                // from FacturaRecarga.
                if (data.Conceptos.Count == 0 && tipo == "I" && LeerConceptosDesdeVenta(idVenta.Value, false).Count > 0)
                    throw new InvalidOperationException(IxriZo.Core.Recargas.FacturaRecarga.MotivoSoloRecarga(null));
            }
            else
            {
                // Factura sin venta ligada (lote o global).
                bool conDetalle = TimbraConSuDetalle(idFactura);
                data.Conceptos = conDetalle
                    ? LeerConceptosDesdeFactura(idFactura)
                    : LeerConceptosDesdeFacturasVentas(idFactura, data.EsFacturaGlobal, true);
                // This check runs only on the batch path: a batch whose lines all disappear under
                // exclusion is refused.
                if (data.Conceptos.Count == 0 && !conDetalle
                    && LeerConceptosDesdeFacturasVentas(idFactura, data.EsFacturaGlobal, false).Count > 0)
                    throw new InvalidOperationException(
                        $"La factura {idFactura} solo ampara el monto de recargas o pagos de servicio, que es dinero del proveedor y no se " +
                        "factura. Cancélela y quite esos tickets del lote.");
                // As a last resort, the invoice's own FacturasDetalle rows are used.
                if (data.Conceptos.Count == 0)
                    data.Conceptos = LeerConceptosDesdeFactura(idFactura);
            }

            // The payment method is compared trimmed and case-insensitively, so " ppd " also
            // matches. A PPD income invoice that covers a provider amount is refused.
            if (tipo == "I"
                && string.Equals((data.MetodoPago ?? string.Empty).Trim(), "PPD", StringComparison.OrdinalIgnoreCase)
                && FacturaAmparaMontoDeProveedor(idFactura, idVenta))
                throw new InvalidOperationException(
                    $"La factura {idFactura} es PPD y su ticket trae el monto de recargas o pagos de servicio: se factura cuando el ticket " +
                    "se liquide, en PUE. La factura llevaría solo lo de la tienda y su complemento de pago no podría cubrir el pago de la recarga.");

            // The rule for tickets without taxes runs on the final concept list first, so the tax
            // scheme applied next sees concepts the rule has already adjusted.
            AplicarReglaTicketSinImpuestos(data, IxriZo.CFDI.TicketSinImpuestosConfig.EnLaGlobal);
            AplicarEsquemaImpuestos(data);
            return data;
        }
    }
}
