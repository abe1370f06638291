/*
 * Builds the fiscal data for a payment complement (Complemento de Pago 2.0) from a PagosCFDI row,
 * its invoice and the invoice's client. The SQL is assembled at run time from whichever optional
 * tables and columns exist, so it still runs against older schemas. LeerDatosComplementoPago reads
 * the header. It then gets the related documents from LeerDocumentosRelacionadosComplemento, which
 * calls CalcularDocumentoRelacionado once per document to cap the paid amount and prorate taxes.
 * It sums those documents into the payment Monto and finally asks LeerPagosComplemento whether the
 * documents split into several payment blocks. Each database helper opens its own connection
 * through SqlConnectionFactory rather than sharing one.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Fiscal
{
    internal sealed partial class CFDIService
    {
        #region Complemento de Pago 2.0

        /// <summary>
        /// Returns the complete data set for one payment complement. It throws
        /// InvalidOperationException when the payment row is missing, when the source invoice has
        /// no stamped UUID, or when no related documents are found. The same related-document
        /// objects are placed both in DocumentosRelacionados and in the per-payment lists inside
        /// Pagos.
        /// </summary>
        private ComplementoPagoFiscalData LeerDatosComplementoPago(int idPagoCfdi)
        {
            // Every optional column gets a SQL expression with a literal fallback, so the SELECT
            // below never names a column that does not exist. Here the folio falls back to
            // IdPagoCFDI rendered as text.
            string folioExpr = ColumnaExiste("dbo.PagosCFDI", "Folio") ? "ISNULL(p.Folio, CONVERT(NVARCHAR(30), p.IdPagoCFDI))" : "CONVERT(NVARCHAR(30), p.IdPagoCFDI)";
            // NULLIF over the trimmed value turns a blank or whitespace-only serie into NULL, so
            // it also falls back to 'P'.
            string serieExpr = ColumnaExiste("dbo.PagosCFDI", "Serie") ? "ISNULL(NULLIF(LTRIM(RTRIM(p.Serie)),''), 'P')" : "'P'";
            // Both branches refer to @AhoraLocal, which is why that parameter is always bound
            // further down.
            string fechaExpr = ColumnaExiste("dbo.PagosCFDI", "FechaComprobante") ? "ISNULL(p.FechaComprobante, @AhoraLocal)" : "@AhoraLocal";
            string monedaPExpr = ColumnaExiste("dbo.PagosCFDI", "Moneda") ? "ISNULL(p.Moneda, 'MXN')" : "'MXN'";
            string monedaFExpr = ColumnaExiste("dbo.Facturas", "Moneda") ? "ISNULL(f.Moneda,'MXN')" : "'MXN'";
            string lugarExpr = ColumnaExiste("dbo.Facturas", "LugarExpedicion") ? "ISNULL(f.LugarExpedicion,'')" : "''";
            // The client postal-code expression comes from the schema resolver and is written
            // against the client alias "c" used in the query.
            string cpExpr = CfdiSchemaResolver.ObtenerExpresionCodigoPostalCliente("c", null);
            // Prefers RegimenFiscalReceptor, then RegimenFiscal, and otherwise returns an empty
            // string.
            string regimenExpr = ColumnaExiste("dbo.Clientes", "RegimenFiscalReceptor") ? "ISNULL(c.RegimenFiscalReceptor,'')" : (ColumnaExiste("dbo.Clientes", "RegimenFiscal") ? "ISNULL(c.RegimenFiscal,'')" : "''");
            // An empty RazonSocial is turned into NULL by NULLIF, so the client's Nombre is used
            // in its place.
            string razonExpr = ColumnaExiste("dbo.Clientes", "RazonSocial") ? "ISNULL(NULLIF(c.RazonSocial,''), ISNULL(c.Nombre,''))" : "ISNULL(c.Nombre,'')";
            // Checks the column spelled "RFC" first and then "rfc", and returns an empty string
            // when neither exists.
            string rfcExpr = ColumnaExiste("dbo.Clientes", "RFC") ? "ISNULL(c.RFC,'')" : (ColumnaExiste("dbo.Clientes", "rfc") ? "ISNULL(c.rfc,'')" : "''");
            string numOperacionExpr = ColumnaExiste("dbo.PagosCFDI", "NumOperacion") ? "ISNULL(p.NumOperacion,'')" : "''";
            // Tipo de cambio de la moneda del pago vs MXN (1 si el pago es MXN).
            string tipoCambioPExpr = ColumnaExiste("dbo.PagosCFDI", "TipoCambioP") ? "ISNULL(p.TipoCambioP,1)" : "CAST(1 AS DECIMAL(18,6))";
            // The bank-account fields below all come out as empty strings when their columns are
            // absent.
            string rfcEmisorCtaOrdExpr = ColumnaExiste("dbo.PagosCFDI", "RfcEmisorCtaOrd") ? "ISNULL(p.RfcEmisorCtaOrd,'')" : "''";
            string nomBancoOrdExtExpr = ColumnaExiste("dbo.PagosCFDI", "NomBancoOrdExt") ? "ISNULL(p.NomBancoOrdExt,'')" : "''";
            string ctaOrdenanteExpr = ColumnaExiste("dbo.PagosCFDI", "CtaOrdenante") ? "ISNULL(p.CtaOrdenante,'')" : "''";
            string rfcEmisorCtaBenExpr = ColumnaExiste("dbo.PagosCFDI", "RfcEmisorCtaBen") ? "ISNULL(p.RfcEmisorCtaBen,'')" : "''";
            string ctaBeneficiarioExpr = ColumnaExiste("dbo.PagosCFDI", "CtaBeneficiario") ? "ISNULL(p.CtaBeneficiario,'')" : "''";

            // Columnas de cuenta bancaria ordenante/beneficiaria.
            string sql = @"
SELECT TOP 1
    p.IdPagoCFDI,
    p.IdFactura,
    " + folioExpr + @" AS FolioPago,
    " + serieExpr + @" AS SeriePago,
    ISNULL(p.UUIDFactura, ISNULL(f.UUID,'')) AS UUIDFactura,
    " + fechaExpr + @" AS FechaComprobante,
    ISNULL(p.FechaPago, " + HorarioSistema.SqlAhora() + @") AS FechaPago,
    ISNULL(p.Monto, 0) AS Monto,
    ISNULL(p.FormaPago, '03') AS FormaPago,
    " + monedaPExpr + @" AS MonedaP,
    ISNULL(f.Total, 0) AS TotalFactura,
    " + monedaFExpr + @" AS MonedaFactura,
    " + lugarExpr + @" AS LugarExpedicion,
    " + rfcExpr + @" AS ReceptorRFC,
    " + razonExpr + @" AS ReceptorNombre,
    " + cpExpr + @" AS ReceptorCP,
    " + regimenExpr + @" AS ReceptorRegimen,
    " + numOperacionExpr + @" AS NumOperacion,
    " + tipoCambioPExpr + @" AS TipoCambioP,
    " + rfcEmisorCtaOrdExpr + @" AS RfcEmisorCtaOrd,
    " + nomBancoOrdExtExpr + @" AS NomBancoOrdExt,
    " + ctaOrdenanteExpr + @" AS CtaOrdenante,
    " + rfcEmisorCtaBenExpr + @" AS RfcEmisorCtaBen,
    " + ctaBeneficiarioExpr + @" AS CtaBeneficiario
FROM dbo.PagosCFDI p
INNER JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE p.IdPagoCFDI = @id";

            using SqlConnection cn = SqlConnectionFactory.OpenNew("LeerDatosComplementoPago");
            using SqlCommand cmd = new(sql, cn);
            // Supplies the local current time that fechaExpr uses as the FechaComprobante
            // fallback.
            cmd.Parameters.AddWithValue("@AhoraLocal", HorarioSistema.Ahora());
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            using SqlDataReader rd = cmd.ExecuteReader();
            // The INNER JOIN also removes payments whose invoice row is missing, so that case
            // raises the same "does not exist" exception.
            if (!rd.Read())
                throw new InvalidOperationException($"No existe el complemento de pago {idPagoCfdi}.");

            // The INNER JOIN equality excludes a NULL IdFactura, so this conversion always
            // receives a value.
            int idFactura = Convert.ToInt32(rd["IdFactura"]);
            string uuid = rd["UUIDFactura"]?.ToString() ?? string.Empty;
            string folio = rd["FolioPago"]?.ToString() ?? idPagoCfdi.ToString();
            string serie = rd["SeriePago"]?.ToString() ?? "P";
            // A second guard in C# that forces "P" when the serie still comes back blank.
            if (string.IsNullOrWhiteSpace(serie))
                serie = "P";
            string lugarExpedicion = rd["LugarExpedicion"]?.ToString() ?? string.Empty;
            string receptorRfc = rd["ReceptorRFC"]?.ToString() ?? string.Empty;
            string receptorNombre = rd["ReceptorNombre"]?.ToString() ?? string.Empty;
            string receptorCp = rd["ReceptorCP"]?.ToString() ?? string.Empty;
            string receptorRegimen = rd["ReceptorRegimen"]?.ToString() ?? string.Empty;
            string formaPagoP = rd["FormaPago"]?.ToString() ?? "03";
            string monedaP = rd["MonedaP"]?.ToString() ?? "MXN";
            // FechaComprobante cannot be NULL at this point, because the query falls back to
            // @AhoraLocal.
            DateTime fechaComprobante = Convert.ToDateTime(rd["FechaComprobante"]);

            // A complement can only point to a stamped invoice. This check uses the payment's
            // UUIDFactura, or the invoice UUID when the payment has none.
            if (string.IsNullOrWhiteSpace(uuid))
                throw new InvalidOperationException("La factura origen del complemento no tiene UUID timbrado.");

            // FechaPago falls back in SQL to the server-side current-time expression from
            // HorarioSistema.
            DateTime fechaPago = Convert.ToDateTime(rd["FechaPago"]);
            string numOperacion = rd["NumOperacion"]?.ToString() ?? string.Empty;
            // TipoCambioP is later used as EquivalenciaDR and as a divisor. Forcing NULL, zero or
            // negative values to 1 prevents a DivideByZeroException there.
            decimal tipoCambioP = rd["TipoCambioP"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["TipoCambioP"]);
            if (tipoCambioP <= 0m) tipoCambioP = 1m;
            string rfcEmisorCtaOrd = rd["RfcEmisorCtaOrd"]?.ToString() ?? string.Empty;
            string nomBancoOrdExt = rd["NomBancoOrdExt"]?.ToString() ?? string.Empty;
            string ctaOrdenante = rd["CtaOrdenante"]?.ToString() ?? string.Empty;
            string rfcEmisorCtaBen = rd["RfcEmisorCtaBen"]?.ToString() ?? string.Empty;
            string ctaBeneficiario = rd["CtaBeneficiario"]?.ToString() ?? string.Empty;
            // Closes the reader before the helpers below run their own queries.
            rd.Close();

            // Leer documentos relacionados del detalle multi-factura.
            // Si no existe la tabla PagosCFDIDetalle (BD vieja), caer al cálculo de 1 sola factura.
            List<ComplementoPagoDocumentoRelacionado> docs = LeerDocumentosRelacionadosComplemento(idPagoCfdi, idFactura, uuid);
            if (docs.Count == 0)
                throw new InvalidOperationException("No se encontraron documentos relacionados para el complemento de pago.");

            // Resolves the place of issue in order: the invoice's LugarExpedicion, then
            // _config.LugarExpedicion, then ObtenerLugarExpedicionDesdeConfiguracion.
            string lugar = lugarExpedicion.Trim();
            if (string.IsNullOrWhiteSpace(lugar))
                lugar = _config.LugarExpedicion;
            if (string.IsNullOrWhiteSpace(lugar))
                lugar = ObtenerLugarExpedicionDesdeConfiguracion();

            // Compatibilidad con el builder actual: usa los campos del primer documento.
            var docPrincipal = docs[0];
            // Monto is the sum of the per-document ImpPagado values after capping, each divided by
            // its EquivalenciaDR, not the stored p.Monto. For example, 1000 recorded against a
            // prior balance of 800 contributes 800 (at an EquivalenciaDR of 1).
            decimal montoTotalPago = 0m;
            // Sets EquivalenciaDR on each document object in place, so the values are visible
            // through both DocumentosRelacionados and Pagos.
            foreach (var dr in docs)
            {
                // EquivalenciaDR = tipo de cambio de la moneda del docto a la moneda del pago (1 si coinciden)
                var monDr = string.IsNullOrWhiteSpace(dr.MonedaDR) ? "MXN" : dr.MonedaDR;
                // A matching currency gives 1. An MXN document paid in a non-MXN currency gives
                // TipoCambioP. Any other mismatch, such as a USD document paid in MXN, gets 1.
                dr.EquivalenciaDR = string.Equals(monDr, monedaP, StringComparison.OrdinalIgnoreCase)
                                        ? 1m
                                        : (string.Equals(monDr, "MXN", StringComparison.OrdinalIgnoreCase) && !string.Equals(monedaP, "MXN", StringComparison.OrdinalIgnoreCase)
                                              ? tipoCambioP
                                              : 1m);
                // Converts the document's paid amount into the payment currency. For example, an
                // MXN document with ImpPagado 1750, paid in USD with TipoCambioP 17.5, adds 100 to
                // the total.
                montoTotalPago += dr.ImpPagado / dr.EquivalenciaDR;
            }
            // Bloque de pagos (solo si el pago tiene detalle multi-factura leido).
            List<PagoComplementoPago> pagos = LeerPagosComplemento(idPagoCfdi, docs, monedaP);

            // The single-document fields are copied from docs[0]. Monto is the computed sum rather
            // than the stored p.Monto.
            var data = new ComplementoPagoFiscalData
            {
                IdPagoCfdi = idPagoCfdi,
                IdFactura = idFactura,
                Pagos = pagos,
                Serie = serie,
                Folio = folio,
                FechaComprobante = fechaComprobante,
                LugarExpedicion = lugar,
                ReceptorRFC = receptorRfc,
                ReceptorNombre = receptorNombre,
                ReceptorCP = receptorCp,
                ReceptorRegimen = receptorRegimen,
                UuidFacturaRelacionada = docPrincipal.UuidFacturaRelacionada,
                MonedaDR = docPrincipal.MonedaDR,
                ImpSaldoAnt = docPrincipal.ImpSaldoAnt,
                ImpPagado = docPrincipal.ImpPagado,
                ImpSaldoInsoluto = docPrincipal.ImpSaldoInsoluto,
                NumParcialidad = docPrincipal.NumParcialidad,
                FechaPago = fechaPago,
                FormaPagoP = formaPagoP,
                MonedaP = monedaP,
                TipoCambioP = tipoCambioP,
                Monto = montoTotalPago,
                DocumentosRelacionados = docs,
                NumOperacion = numOperacion,
                RfcEmisorCtaOrd = rfcEmisorCtaOrd,
                NomBancoOrdExt = nomBancoOrdExt,
                CtaOrdenante = ctaOrdenante,
                RfcEmisorCtaBen = rfcEmisorCtaBen,
                CtaBeneficiario = ctaBeneficiario
            };

            return data;
        }

        /// <summary>
        /// Groups the related documents into separate payment blocks when the schema supports it.
        /// An empty list is returned when the tables or columns are missing, when fewer than two
        /// payments end up with documents, or when any exception occurs. Documents are matched by
        /// position: documentos[i] must correspond to the i-th PagosCFDIDetalle row ordered by
        /// IdPagoCFDIDetalle. LeerDocumentosRelacionadosComplemento preserves that ordering.
        /// </summary>
        private static List<PagoComplementoPago> LeerPagosComplemento(
            int idPagoCfdi, List<ComplementoPagoDocumentoRelacionado> documentos, string monedaEncabezado)
        {
            var resultado = new List<PagoComplementoPago>();
            // Both the PagosCFDIPago table and the IdPagoCFDIPago link column on the detail table
            // are required to map documents to payments.
            if (!TablaExiste("dbo.PagosCFDIPago") || !ColumnaExiste("dbo.PagosCFDIDetalle", "IdPagoCFDIPago"))
                return resultado;

            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew("LeerPagosComplemento");

                // 1) Por cada detalle (en orden) recuperar el IdPagoCFDIPago al que pertenece.
                const string sqlPart = @"
SELECT ISNULL(d.IdPagoCFDIPago, 0) AS IdPagoCFDIPago
FROM dbo.PagosCFDIDetalle d
WHERE d.IdPagoCFDI = @IdPagoCFDI
ORDER BY d.IdPagoCFDIDetalle";
                // Holds one entry per detail row, in detail order. A detail row with a NULL link
                // is read as 0, and IndexOf then places it only if some payment row has that id.
                List<int> idsPago = new();
                using (SqlCommand partCmd = new(sqlPart, cn))
                {
                    partCmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                    using SqlDataReader rdp = partCmd.ExecuteReader();
                    while (rdp.Read())
                        idsPago.Add(Convert.ToInt32(rdp["IdPagoCFDIPago"]));
                }

                // 2) Leer la cabecera de cada pago y asociarle sus documentos por posición.
                const string sqlPago = @"
SELECT IdPagoCFDIPago, Orden, FechaPago, FormaPago, Moneda, TipoCambio, Monto,
       ISNULL(NumOperacion,'')    AS NumOperacion,
       ISNULL(RfcEmisorCtaOrd,'') AS RfcEmisorCtaOrd,
       ISNULL(NomBancoOrdExt,'')  AS NomBancoOrdExt,
       ISNULL(CtaOrdenante,'')    AS CtaOrdenante,
       ISNULL(RfcEmisorCtaBen,'') AS RfcEmisorCtaBen,
       ISNULL(CtaBeneficiario,'') AS CtaBeneficiario
FROM dbo.PagosCFDIPago
WHERE IdPagoCFDI = @IdPagoCFDI
ORDER BY Orden, IdPagoCFDIPago";

                using (SqlCommand pagoCmd = new(sqlPago, cn))
                {
                    pagoCmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                    using SqlDataReader rdPago = pagoCmd.ExecuteReader();
                    while (rdPago.Read())
                    {
                        // A NULL payment currency inherits the header currency. A blank one
                        // becomes MXN.
                        string monPago = rdPago["Moneda"] == DBNull.Value ? monedaEncabezado : rdPago["Moneda"].ToString();
                        if (string.IsNullOrWhiteSpace(monPago)) monPago = "MXN";
                        resultado.Add(new PagoComplementoPago
                        {
                            Orden = Convert.ToInt32(rdPago["Orden"]),
                            FechaPago = Convert.ToDateTime(rdPago["FechaPago"]),
                            FormaPagoP = rdPago["FormaPago"]?.ToString() ?? "03",
                            MonedaP = monPago,
                            TipoCambioP = rdPago["TipoCambio"] == DBNull.Value ? 1m : Convert.ToDecimal(rdPago["TipoCambio"]),
                            Monto = rdPago["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdPago["Monto"]),
                            NumOperacion = rdPago["NumOperacion"]?.ToString() ?? string.Empty,
                            RfcEmisorCtaOrd = rdPago["RfcEmisorCtaOrd"]?.ToString() ?? string.Empty,
                            NomBancoOrdExt = rdPago["NomBancoOrdExt"]?.ToString() ?? string.Empty,
                            CtaOrdenante = rdPago["CtaOrdenante"]?.ToString() ?? string.Empty,
                            RfcEmisorCtaBen = rdPago["RfcEmisorCtaBen"]?.ToString() ?? string.Empty,
                            CtaBeneficiario = rdPago["CtaBeneficiario"]?.ToString() ?? string.Empty
                        });
                        // Gives each new payment an empty list so the association loop can Add to
                        // it. [^1] refers to the item just appended.
                        resultado[^1].DocumentosRelacionados = new List<ComplementoPagoDocumentoRelacionado>();
                    }
                }

                // Obtener el IdPagoCFDIPago de cada pago (misma consulta, solo IDs) para mapear.
                List<int> idsPagoOrden = new();
                // Re-reads the payment ids with the same ORDER BY as sqlPago, so idsPagoOrden[k]
                // is the id of resultado[k] before any filtering.
                using (SqlCommand idCmd = new(
                    "SELECT IdPagoCFDIPago FROM dbo.PagosCFDIPago WHERE IdPagoCFDI = @IdPagoCFDI ORDER BY Orden, IdPagoCFDIPago", cn))
                {
                    idCmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                    using SqlDataReader rdId = idCmd.ExecuteReader();
                    while (rdId.Read())
                        idsPagoOrden.Add(Convert.ToInt32(rdId[0]));
                }

                // Asociar cada documento al pago que le corresponde por IdPagoCFDIPago.
                for (int i = 0; i < documentos.Count && i < idsPago.Count; i++)
                {
                    int idx = idsPagoOrden.IndexOf(idsPago[i]);
                    // The upper bound protects against idsPagoOrden and resultado differing in
                    // length, for instance if a payment row appears between the two queries.
                    if (idx >= 0 && idx < resultado.Count)
                        resultado[idx].DocumentosRelacionados.Add(documentos[i]);
                }

                // No emitir un pago del bloque con cero documentos
                // (generaría un complemento inválido). Filtramos pagos vacíos antes de exponerlos.
                int antesFiltro = resultado.Count;
                // Filtering happens only after association, because the positional indexes into
                // resultado are no longer needed.
                resultado = resultado.Where(p => p.DocumentosRelacionados.Count > 0).ToList();
                if (resultado.Count != antesFiltro)
                    IxriZo.Helpers.AppLogger.Warn(
                        $"[CFDIService.LeerPagosComplemento] Complemento {idPagoCfdi}: " +
                        $"{antesFiltro - resultado.Count} pago(s) sin documentos relacionados; no se incluyen en el CFDI.");

                // Solo es "multi-pago" si quedan al menos 2 pagos con documentos.
                return resultado.Count <= 1 ? new List<PagoComplementoPago>() : resultado;
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and swallowed, for example a connection error
                // or a NULL Orden or FechaPago that cannot be converted. The caller then emits the
                // header's single payment.
                IxriZo.Helpers.AppLogger.Warn(
                    $"[CFDIService.LeerPagosComplemento] Complemento {idPagoCfdi}: no se pudieron leer los pagos múltiples ({ex.Message}); se usa el pago del encabezado.");
                return new List<PagoComplementoPago>();
            }
        }

        /// <summary>
        /// Lee los documentos relacionados del complemento de pago.
        /// Si la tabla <c>dbo.PagosCFDIDetalle</c> existe (BD migrada) y tiene filas, retorna
        /// los documentos en orden de inserción. Si no, retorna un único doc derivado del
        /// encabezado (compatibilidad con BDs viejas y pagos legacy de 1 factura).
        /// </summary>
        private static List<ComplementoPagoDocumentoRelacionado> LeerDocumentosRelacionadosComplemento(
            int idPagoCfdi, int idFacturaFallback, string uuidFacturaFallback)
        {
            // The table check only decides whether a detail query is attempted. The single-invoice
            // fallback further down also runs when the table exists but has no rows for this
            // payment.
            bool tieneDetalle = TablaExiste("dbo.PagosCFDIDetalle");
            List<ComplementoPagoDocumentoRelacionado> docs = new();

            if (tieneDetalle)
            {
                // Document currency is taken from the detail row, then the invoice, then MXN, as
                // combined in the ISNULL chain below.
                string monedaExpr = ColumnaExiste("dbo.Facturas", "Moneda") ? "ISNULL(f.Moneda, 'MXN')" : "'MXN'";
                // ImpSaldoAnt and NumParcialidad are probed as a pair. If either is missing, both
                // are read as NULL, which sends CalcularDocumentoRelacionado to its recalculation
                // path.
                bool tieneImpSaldoAnt = ColumnaExiste("dbo.PagosCFDIDetalle", "ImpSaldoAnt")
                                        && ColumnaExiste("dbo.PagosCFDIDetalle", "NumParcialidad");
                string numParcExpr = tieneImpSaldoAnt ? "d.NumParcialidad" : "CAST(NULL AS INT)";
                string saldoAntExpr = tieneImpSaldoAnt ? "d.ImpSaldoAnt" : "CAST(NULL AS DECIMAL(18,2))";
                // ImpSaldoInsoluto is probed on its own. Its absence only makes the unpaid balance
                // be computed as the prior balance minus the amount paid.
                string saldoInsolutoExpr = ColumnaExiste("dbo.PagosCFDIDetalle", "ImpSaldoInsoluto") ? "d.ImpSaldoInsoluto" : "CAST(NULL AS DECIMAL(18,2))";
                string sqlDetalle = @"
SELECT d.IdFactura,
       ISNULL(d.UUIDFactura, ISNULL(f.UUID,'')) AS UUIDFactura,
       ISNULL(d.MonedaDR, " + monedaExpr + @") AS MonedaDR,
       ISNULL(d.Monto,0) AS Monto,
       " + numParcExpr + @" AS NumParcialidad,
       " + saldoAntExpr + @" AS ImpSaldoAnt,
       " + saldoInsolutoExpr + @" AS ImpSaldoInsoluto
FROM dbo.PagosCFDIDetalle d
INNER JOIN dbo.Facturas f ON f.IdFactura = d.IdFactura
WHERE d.IdPagoCFDI = @IdPagoCFDI
ORDER BY d.IdPagoCFDIDetalle";

                // All rows are buffered into tuples and the reader and connection are disposed
                // first. Only then does CalcularDocumentoRelacionado run, and it issues further
                // queries for each document.
                List<(int IdFactura, string UUID, string MonedaDR, decimal Monto, int? NumParcialidad, decimal? ImpSaldoAnt, decimal? ImpSaldoInsoluto)>
                    filas = [];
                using (SqlConnection cn = SqlConnectionFactory.OpenNew("LeerDocumentosRelacionadosComplemento"))
                using (SqlCommand cmd = new(sqlDetalle, cn))
                {
                    cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
                    using SqlDataReader rd = cmd.ExecuteReader();
                    while (rd.Read())
                        filas.Add((Convert.ToInt32(rd["IdFactura"]),
                                   rd["UUIDFactura"]?.ToString() ?? string.Empty,
                                   rd["MonedaDR"]?.ToString() ?? "MXN",
                                   Convert.ToDecimal(rd["Monto"]),
                                   rd["NumParcialidad"] != DBNull.Value ? Convert.ToInt32(rd["NumParcialidad"]) : (int?)null,
                                   rd["ImpSaldoAnt"] != DBNull.Value ? Convert.ToDecimal(rd["ImpSaldoAnt"]) : (decimal?)null,
                                   rd["ImpSaldoInsoluto"] != DBNull.Value ? Convert.ToDecimal(rd["ImpSaldoInsoluto"]) : (decimal?)null));
                }
                // Builds one document per detail row in the same order, which LeerPagosComplemento
                // relies on for positional matching.
                foreach (var r in filas)
                {
                    var doc = CalcularDocumentoRelacionado(
                        idPagoCfdi, r.IdFactura, r.UUID, r.MonedaDR, r.Monto,
                        // Pasar los valores de parcialidad y saldo persistidos en el detalle.
                        r.NumParcialidad, r.ImpSaldoAnt, r.ImpSaldoInsoluto);
                    docs.Add(doc);
                }
            }

            // Fallback: pago sin detalle multi-factura (BD vieja o pago legacy de 1 factura).
            if (docs.Count == 0)
            {
                // The fallback document uses the header PagosCFDI.Monto, so no stored installment
                // number or balances are available. The recalculation path in
                // CalcularDocumentoRelacionado is taken.
                decimal montoPago = ObtenerMontoPrincipalPagoCfdi(idPagoCfdi);
                // This path reports the document in the invoice currency (MXN when unavailable) and
                // uses the header PagosCFDI.Monto as the amount paid.
                docs.Add(CalcularDocumentoRelacionado(idPagoCfdi, idFacturaFallback, uuidFacturaFallback, ObtenerMonedaFactura(idFacturaFallback), montoPago));
            }

            return docs;
        }

        private static decimal ObtenerMontoPrincipalPagoCfdi(int idPagoCfdi)
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew("ObtenerMontoPrincipalPagoCfdi");
            using SqlCommand cmd = new("SELECT ISNULL(Monto,0) FROM dbo.PagosCFDI WHERE IdPagoCFDI = @IdPagoCFDI", cn);
            cmd.Parameters.AddWithValue("@IdPagoCFDI", idPagoCfdi);
            // ExecuteScalar returns null when no row matches, so a missing payment yields 0.
            // ISNULL covers a NULL Monto.
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
        }

        private static string ObtenerMonedaFactura(int idFactura)
        {
            // Returns MXN when the column does not exist. When no invoice row matches,
            // ExecuteScalar returns null and the result is also MXN.
            if (!ColumnaExiste("dbo.Facturas", "Moneda"))
                return "MXN";
            using SqlConnection cn = SqlConnectionFactory.OpenNew("ObtenerMonedaFactura");
            using SqlCommand cmd = new("SELECT ISNULL(Moneda,'MXN') FROM dbo.Facturas WHERE IdFactura = @IdFactura", cn);
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            return cmd.ExecuteScalar()?.ToString() ?? "MXN";
        }

        /// <summary>
        /// Calcula los impuestos a reportar por documento relacionado.
        /// Los impuestos se prorratean proporcionalmente al monto pagado vs total de la factura.
        ///
        /// Si <paramref name="parcialidadFija"/> y <paramref name="saldoAntFijo"/> vienen
        /// poblados (BD migrada), se usan directamente sin recalcular; lo mismo aplica a
        /// <paramref name="saldoInsolutoFijo"/>. Si vienen null, se calcula contra los pagos
        /// previos (path legacy de BD vieja).
        /// </summary>
        private static ComplementoPagoDocumentoRelacionado CalcularDocumentoRelacionado(
            int idPagoCfdi, int idFactura, string uuid, string monedaDr, decimal monto,
            int? parcialidadFija = null, decimal? saldoAntFijo = null, decimal? saldoInsolutoFijo = null)
        {
            // ObtenerImportesFactura returns 0 when the invoice is missing or the query fails, so
            // totalFactura can be 0 here.
            decimal totalFactura = ObtenerImportesFactura(idFactura).Total;

            int parcialidad;
            decimal saldoAnterior;
            // Stored values are used only when both the installment number and the prior balance
            // are present. The stored unpaid balance is handled independently further down.
            if (parcialidadFija.HasValue && saldoAntFijo.HasValue)
            {
                // Clamps the stored values: an installment of 0 or less becomes 1, and a negative
                // prior balance becomes 0.
                parcialidad = parcialidadFija.Value > 0 ? parcialidadFija.Value : 1;
                saldoAnterior = Math.Max(0m, saldoAntFijo.Value);
            }
            else
            {
                // Delega a ComplementoPagoPlan el cálculo del saldo anterior.
                var (parcial, total) = ObtenerPagosPreviosFactura(idPagoCfdi, idFactura);
                // The first item from ObtenerPagosPreviosFactura becomes the installment number.
                // The second item is passed to SaldoVigente together with the invoice total and
                // the credited amount from ObtenerAcreditadoPorNotas.
                parcialidad = parcial;
                saldoAnterior = Core.Fiscal.ComplementoPagoPlan.SaldoVigente(
                    totalFactura, total, ObtenerAcreditadoPorNotas(idFactura));
            }

            decimal impPagado = monto;
            // Caps the paid amount at the prior balance. For example, 1000 against 800 gives
            // ImpPagado 800 and an unpaid balance of 0. With a prior balance of 0 there is no cap:
            // 1000 stays 1000 and the unpaid balance is clamped to 0.
            if (saldoAnterior > 0m && impPagado > saldoAnterior)
                impPagado = saldoAnterior;
            // A stored ImpSaldoInsoluto is used (floored at 0) even when it differs from the prior
            // balance minus the amount paid.
            decimal saldoInsoluto = saldoInsolutoFijo.HasValue
                ? Math.Max(0m, saldoInsolutoFijo.Value)
                : Math.Max(0m, saldoAnterior - impPagado);
            // Usar el XML timbrado original como fuente de los impuestos
            // si existe. Solo cae a la reconstrucción desde la BD si el XML no tiene
            // impuestos parseables.
            var impuestos = ProrratearImpuestosFactura(LeerXmlTimbradoFactura(idFactura), impPagado, totalFactura);
            if (impuestos.Count == 0)
                impuestos = ReconstruirImpuestosFacturaSeparados(idFactura, impPagado, totalFactura, monedaDr);

            // Mismo criterio que la factura — un IVA trasladado 0% (Tasa=0.000000)
            // es válido y debe llegar al builder de pagos para la rama Tasa/IVA 0.
            foreach (ImpuestoComplementoDR imp in impuestos)
            {
                // Only transferred IVA with factor Tasa is passed to CfdiTasaIva.Validar, and a
                // rate of 0 is included. The context string names the invoice UUID.
                if (imp.Impuesto == "002"
                    && string.Equals(imp.TipoFactor, "Tasa", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(imp.Tipo, "Retencion", StringComparison.OrdinalIgnoreCase))
                {
                    CfdiTasaIva.Validar(imp.TasaOCuota, $"el complemento de pago (factura UUID {uuid})");
                }
            }

            // TasaIva is the rate of the first transferred IVA entry, or 0 if there is none. When
            // several rates are present, only the first is reported here.
            decimal tasaIva = impuestos
                .Where(i => i.Impuesto == "002"
                            && string.Equals(i.TipoFactor, "Tasa", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(i.Tipo, "Retencion", StringComparison.OrdinalIgnoreCase))
                .Select(i => i.TasaOCuota)
                .DefaultIfEmpty(0m)
                .First();

            // A blank document currency is stored as MXN. TotalDocumento keeps the invoice total
            // used as the proration base.
            return new ComplementoPagoDocumentoRelacionado
            {
                IdFactura = idFactura,
                UuidFacturaRelacionada = uuid,
                MonedaDR = string.IsNullOrWhiteSpace(monedaDr) ? "MXN" : monedaDr,
                ImpSaldoAnt = saldoAnterior,
                ImpPagado = impPagado,
                ImpSaldoInsoluto = saldoInsoluto,
                NumParcialidad = parcialidad,
                TasaIva = tasaIva,
                TotalDocumento = totalFactura,
                Impuestos = impuestos
            };
        }

        /// <summary>
        /// Shorthand that returns only the Total from ObtenerImportesFactura.
        /// </summary>
        private static decimal ObtenerTotalFactura(int idFactura) => ObtenerImportesFactura(idFactura).Total;

        /// <summary>
        /// Returns (0, 0, 0) when the invoice row is missing or the query throws. The exception
        /// message is logged only at debug level.
        /// </summary>
        private static (decimal Total, decimal Subtotal, decimal Iva) ObtenerImportesFactura(int idFactura)
        {
            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew("ObtenerImportesFactura");
                using SqlCommand cmd = new(
                    "SELECT ISNULL(Total,0) AS Total, ISNULL(Subtotal,0) AS Subtotal, ISNULL(IVA,0) AS Iva FROM dbo.Facturas WHERE IdFactura = @IdFactura", cn);
                cmd.Parameters.AddWithValue("@IdFactura", idFactura);
                using SqlDataReader rd = cmd.ExecuteReader();
                if (rd.Read())
                    return (
                        rd["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Total"]),
                        rd["Subtotal"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Subtotal"]),
                        rd["Iva"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Iva"]));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[CFDIService.ObtenerImportesFactura] {ex.Message}");
            }

            return (0m, 0m, 0m);
        }

        // La lógica de prorrateo vive en CfdiAgregacion.
        // Se conserva el nombre para los llamadores existentes.
        internal static List<ImpuestoComplementoDR> ProrratearImpuestosFactura(string xmlFactura, decimal impPagado, decimal totalFactura)
            => CfdiAgregacion.ProrratearImpuestosFactura(xmlFactura, impPagado, totalFactura);

        #endregion
    }
}
