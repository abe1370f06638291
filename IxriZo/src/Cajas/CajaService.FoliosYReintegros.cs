/*
 * Gathers the data a cash-register closing needs: the first and last sale, invoice and
 * cash-movement folios of the current shift, the active payment methods offered for withdrawals
 * and deposits, and per-payment-method refund totals tied to one document. The queries adapt to
 * the database at hand by probing for tables and columns before using them. The folio and
 * payment-method lookups log errors and return empty values. The refund lookup logs its error and
 * rethrows it. The last method clears the session's register state when the closed register is the
 * current one or is not specified.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Devoluciones;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Lógica común para apertura/cierre de caja: folios del periodo, formas de pago
    /// para movimientos y reintegros por documento.
    /// </summary>
    public static partial class CajaService
    {
        /// <summary>
        /// Obtiene los folios de venta y factura del periodo actual para el
        /// corte de caja. Los parámetros <c>inicio</c> y
        /// <c>aperturaId</c> permiten acotar el rango al periodo de la
        /// caja actual (desde la última apertura hasta ahora).
        /// </summary>
        public static (string VInicio, string VFin, string FInicio, string FFin, string MInicio, string MFin)
            ObtenerFoliosPeriodo(SqlConnection cnn, int idTienda, int? caja,
                DateTime? inicio, int? aperturaId, SqlTransaction? trx = null)
        {
            // Each folio starts as "", so a failed or skipped query leaves an empty pair instead
            // of null.
            string vIni = "", vFin = "", fIni = "", fFin = "", mIni = "", mFin = "";

            // The store filter always applies. The register filter is added only when Ventas has
            // IdCaja and a register was given; otherwise sales from every register of the store
            // count.
            bool ventasIdCaja = ColumnaExiste("Ventas", "IdCaja");

            string where = "v.IdTienda = @IdTienda AND ISNULL(v.Cancelada, 0) = 0";
            if (ventasIdCaja && caja.HasValue)
                where += " AND v.IdCaja = @IdCaja";

            // This is true only when an opening id is passed and Ventas has IdCorteCaja. It is
            // handed to CondicionVentaEnTurno together with the @AperturaTurno placeholder name.
            bool ventasTieneCorteF = aperturaId.HasValue && ColumnaExiste("Ventas", "IdCorteCaja");
            bool h = ColumnaExiste("Ventas", "Hora");
            bool instante = ColumnaEsInstante(cnn, trx, "Ventas", "Fecha");
            // When Item1 of this tuple has a value, it is bound as @IdVentaFrontera, and it makes
            // the shift clause apply even without inicio.
            var frFol = FronteraDelTurno(cnn, trx, aperturaId);

            // Los parámetros se añaden siempre que su cláusula se dé por aplicada.
            void AgregarParams(SqlCommand cmd)
            {
                // These additions must follow the same conditions that put placeholders into
                // where. An unused extra parameter is harmless, but a placeholder without its
                // parameter fails the command, and the catch then turns that failure into empty
                // folios.
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                if (ventasIdCaja && caja.HasValue)
                    cmd.Parameters.AddWithValue("@IdCaja", caja.Value);
                if (inicio.HasValue)
                    cmd.Parameters.AddWithValue("@FechaHoraIni", inicio.Value);
                if (ventasTieneCorteF)
                    cmd.Parameters.AddWithValue("@AperturaTurno", aperturaId!.Value);
                if (frFol.Item1.HasValue)
                    cmd.Parameters.AddWithValue("@IdVentaFrontera", frFol.Item1.Value);
            }

            // Cláusula de turno: acota los folios a las ventas de este turno.
            if (inicio.HasValue || frFol.Item1.HasValue)
                where += " AND " + CondicionVentaEnTurno(h, instante, "v",
                    "@FechaHoraIni", false, ventasTieneCorteF, "@AperturaTurno",
                    frFol.Item1.HasValue, "@IdVentaFrontera");

            // Folios de venta
            try
            {
                // Both subqueries share the same where and order by IdVenta. Ini is therefore the
                // folio of the lowest sale id and Fin the folio of the highest. For example, shift
                // sales 101, 102 and 105 give the folios of 101 and 105. With no matching sales,
                // each subquery yields NULL, which is read as "".
                using var cmd = new SqlCommand($@"
SELECT
   (SELECT TOP 1 CAST(v.Folio AS NVARCHAR(50)) FROM Ventas v WHERE {where} ORDER BY v.IdVenta ASC)  AS Ini,
   (SELECT TOP 1 CAST(v.Folio AS NVARCHAR(50)) FROM Ventas v WHERE {where} ORDER BY v.IdVenta DESC) AS Fin", cnn, trx);
                AgregarParams(cmd);

                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    vIni = r["Ini"] != DBNull.Value ? r["Ini"].ToString()! : "";
                    vFin = r["Fin"] != DBNull.Value ? r["Fin"].ToString()! : "";
                }
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService.Folios] ventas: " + ex.Message); }

            // Folios de factura
            try
            {
                if (TablaExiste("Facturas") && ColumnaExiste("Facturas", "IdVenta"))
                {
                    // Invoices are ordered by IdFactura when that column exists, otherwise by
                    // Fecha. With a Serie column, series "A" and folio 57 become "A-57", and a
                    // null series gives "-57".
                    string ordenF = ColumnaExiste("Facturas", "IdFactura") ? "f.IdFactura" : "f.Fecha";
                    string addrF = ColumnaExiste("Facturas", "Serie")
                        ? "ISNULL(f.Serie,'') + '-' + CAST(f.Folio AS NVARCHAR(20))"
                        : "CAST(f.Folio AS NVARCHAR(50))";

                    // Joining to Ventas lets the sales where clause (store, register, shift, not
                    // cancelled) filter the invoices as well.
                    using var cmd = new SqlCommand($@"
SELECT
   (SELECT TOP 1 {addrF} FROM Facturas f INNER JOIN Ventas v ON f.IdVenta = v.IdVenta WHERE {where} ORDER BY {ordenF} ASC)  AS Ini,
   (SELECT TOP 1 {addrF} FROM Facturas f INNER JOIN Ventas v ON f.IdVenta = v.IdVenta WHERE {where} ORDER BY {ordenF} DESC) AS Fin", cnn, trx);
                    AgregarParams(cmd);

                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        fIni = r["Ini"] != DBNull.Value ? r["Ini"].ToString()! : "";
                        fFin = r["Fin"] != DBNull.Value ? r["Fin"].ToString()! : "";
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService.Folios] facturas: " + ex.Message); }

            // Folios de movimiento
            try
            {
                // Movement folios are the MIN and MAX row ids of withdrawals, deposits and refunds
                // in this opening. For example, ids 40, 43 and 51 give "40" and "51". Without
                // aperturaId, these folios stay empty.
                if (aperturaId.HasValue && TablaExiste("movimientos_caja"))
                {
                    using var cmd = new SqlCommand(@"
SELECT CAST(MIN(id) AS NVARCHAR(50)) AS Ini, CAST(MAX(id) AS NVARCHAR(50)) AS Fin
FROM movimientos_caja
WHERE apertura_id = @AperturaId
  AND tipo_movimiento IN ('Retiro','Incremento','Devuelto')", cnn, trx);
                    cmd.Parameters.AddWithValue("@AperturaId", aperturaId!.Value);

                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        mIni = r["Ini"] != DBNull.Value ? r["Ini"].ToString()! : "";
                        mFin = r["Fin"] != DBNull.Value ? r["Fin"].ToString()! : "";
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService.Folios] movimientos: " + ex.Message); }

            return (vIni, vFin, fIni, fFin, mIni, mFin);
        }

        // Helper: "" → null para guardar correctamente en BD.
        private static string? NullSiVacio(string s) =>
            string.IsNullOrWhiteSpace(s) ? (string?)null : s;

        /// <summary>
        /// Obtiene todas las formas de pago activas para retiros e incrementos.
        /// </summary>
        public static DataTable ObtenerFormasParaMovimiento()
        {
            var dt = new DataTable();
            try
            {
                // The connection is opened for this call only and is disposed when the try block
                // ends.
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerFormasParaMovimiento");

                // Primero intenta con el flag AplicaRetirosIncrementos
                if (ColumnaExiste("FormasPago", "AplicaRetirosIncrementos"))
                {
                    // A null or blank name becomes "Forma " plus the id; for example, id 7 with
                    // name "  " becomes "Forma 7". A null Activo counts as active.
                    const string sqlFiltrado = @"
SELECT IdFormaPago,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre
FROM dbo.FormasPago
WHERE ISNULL(Activo, 1) = 1 AND ISNULL(AplicaRetirosIncrementos, 0) = 1 ORDER BY Nombre";

                    using (var daFiltrado = new SqlDataAdapter(sqlFiltrado, cnn))
                        daFiltrado.Fill(dt);
                }

                // Fallback: si la tabla está vacía, carga todas las activas
                if (dt.Rows.Count == 0)
                {
                    // The table is empty at this point for one of two reasons: the flag column is
                    // missing, or no active method is flagged. In either case, all active methods
                    // are loaded instead.
                    dt = new DataTable();
                    const string sqlTodos = @"
SELECT IdFormaPago,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre
FROM dbo.FormasPago
WHERE ISNULL(Activo, 1) = 1 ORDER BY Nombre";

                    using var daTodos = new SqlDataAdapter(sqlTodos, cnn);
                    daTodos.Fill(dt);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService.ObtenerFormasParaMovimiento] " + ex.Message);
            }
            // On an error, the caller gets whatever was filled so far, which may be a table with
            // no rows or columns.
            return dt;
        }

        /// <summary>
        /// Totales de reintegro a caja por forma de pago asociados a un documento
        /// específico (devolución o cancelación). Sólo cuenta movimientos con
        /// tipo_movimiento = 'Devuelto'.
        /// </summary>
        public static List<ReintegroForma> ObtenerReintegradoPorDocumento(
            int idDocumento, string origenDocumento,
            SqlConnection? cnnExistente = null, SqlTransaction? trx = null)
        {
            var resultado = new List<ReintegroForma>();
            // A non-positive id returns an empty list without opening or using any connection.
            if (idDocumento <= 0) return resultado;

            SqlConnection? cnnLocal = null;
            try
            {
                // Only a connection opened here is kept in cnnLocal, so the finally block disposes
                // it and never the caller's connection.
                var cnn = cnnExistente ?? (cnnLocal = SqlConnectionFactory.OpenNew("ObtenerReintegradoPorDocumento"));

                bool tieneTrazabilidad;
                using (var cmdCheck = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_documento') IS NULL
                          OR COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NULL
                          OR COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NULL
                         THEN 0 ELSE 1 END",
                    cnn, trx))
                {
                    // If any of the three traceability columns is missing, the query below cannot
                    // run, so an empty list is returned.
                    tieneTrazabilidad = Convert.ToInt32(cmdCheck.ExecuteScalar() ?? 0) == 1;
                }
                if (!tieneTrazabilidad) return resultado;

                // Rows are summed per payment method. HAVING drops any method whose sum is zero or
                // negative; for example, entries of +100 and -100 cancel out and the method
                // disappears. A null origen_documento compares as "", which matches a null
                // origenDocumento passed as "".
                using (var cmd = new SqlCommand(@"
SELECT mc.id_forma_pago,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(fp.Nombre)), ''), CONCAT('Forma ', mc.id_forma_pago)))) AS Nombre,
       ISNULL(SUM(mc.monto), 0) AS Monto
FROM dbo.movimientos_caja mc
LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago
WHERE mc.id_documento = @Doc
  AND ISNULL(mc.origen_documento, '') = @Origen
  AND mc.tipo_movimiento = 'Devuelto'
  AND mc.id_forma_pago IS NOT NULL
GROUP BY mc.id_forma_pago, fp.Nombre
HAVING ISNULL(SUM(mc.monto), 0) > 0", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@Doc", idDocumento);
                    cmd.Parameters.AddWithValue("@Origen", origenDocumento ?? string.Empty);

                    using var dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // The columns are read by position: payment method id, display name, then
                        // amount.
                        resultado.Add(new ReintegroForma(
                            Convert.ToInt32(dr[0]),
                            dr[1]?.ToString() ?? string.Empty,
                            Convert.ToDecimal(dr[2])));
                    }
                }

                // En devoluciones se ajusta lo reintegrado con las solicitudes de
                // devolución de NetPay de la venta.
                if (string.Equals(origenDocumento, "Devolucion", StringComparison.Ordinal))
                {
                    // This adjustment runs only for the exact, case-sensitive origin "Devolucion".
                    // A NetPay failure is logged as a warning and leaves the unadjusted totals in
                    // place.
                    try
                    {
                        var devueltas = IxriZo.Pagos.NetPay.NetPayDevolucionService
                            .SolicitudesDeVenta(cnn, trx, idDocumento);
                        if (devueltas.Count > 0)
                            resultado = IxriZo.Core.Bancario.NetPayDevolucion.AjustarReintegrado(
                                resultado, devueltas);
                    }
                    catch (Exception exNp)
                    {
                        AppLogger.Warn($"[CajaService.ObtenerReintegradoPorDocumento] devoluciones de NetPay del documento {idDocumento}: {exNp.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService.ObtenerReintegradoPorDocumento] " + ex.Message);
                // Unlike the other lookups in this class, this one rethrows after logging, so
                // callers must handle the failure.
                throw;
            }
            finally { cnnLocal?.Dispose(); }

            return resultado;
        }

        /// <summary>Limpia el estado de caja cerrada para que el siguiente login pida abrir caja.</summary>
        public static void MarcarCajaCerradaEnSesionSiEsLaActual(int? idCajaCerrada)
        {
            // The session register comes from the current user when there is one, otherwise from
            // Program.IdCaja.
            int? sesion = Program.UsuarioActual?.IdCaja ?? Program.IdCaja;
            // The state is kept only when both ids are known and differ. A null idCajaCerrada or
            // an unknown session register always clears it.
            if (idCajaCerrada.HasValue && sesion != null && idCajaCerrada.Value != sesion.Value)
                return;

            if (Program.UsuarioActual != null)
            {
                Program.UsuarioActual.IdCaja = null;
                Program.UsuarioActual.NombreCaja = "";
            }
            // CajaAbierta is set to false even when there is no current user to clear.
            Program.CajaAbierta = false;
        }
    }
}
