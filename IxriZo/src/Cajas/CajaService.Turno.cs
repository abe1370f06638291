/*
 * Finds the first and last document numbers produced during a cash-register shift, builds the SQL
 * fragments that stamp payments and sales with the open shift, and composes the WHERE conditions
 * that decide whether a payment or sale belongs to a shift. Most methods first check whether a
 * table or column exists, and fall back to empty strings or nulls so that the calling queries
 * adapt to the schema. FoliosDelTurnoPorFrontera reads per-document id bounds stored on the
 * CorteCaja row through TopesPorFrontera and hands them to RangoDocumento. CondicionCobroEnTurno
 * combines RelojDelCobro and CondicionVentaEnTurno into text that names parameters the caller must
 * add to its command. Read failures are logged at debug or warn level and turned into empty or
 * null results instead of exceptions.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using IxriZo.Helpers;


namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        #region ==================== NOMBRES DEL ÚLTIMO Y EL PRIMER FOLIO COBRADOS EN UN TURNO ====================

        /// <summary>
        /// Returns the folio of the first and the last row whose id is strictly greater than desde
        /// and, when hasta is given, at most hasta. For example, desde 100 and hasta 120 cover ids
        /// 101 to 120: Ini comes from id 101 and Fin from id 120. tabla, colId, exprFolio and
        /// filtro are pasted into the SQL text, and parametros must add every parameter that filtro
        /// names.
        /// </summary>
        private static (string folioIni, string folioFin) RangoDocumento(
            SqlConnection cnn, SqlTransaction trx, string tabla, string colId,
            string exprFolio, string filtro, long? desde, long? hasta,
            Action<SqlCommand> parametros)
        {
            // A null lower bound means no bound was stored for this shift, so there is no range to
            // read.
            if (desde == null) return ("", "");

            try
            {
                // A missing table yields an empty pair instead of an error from the main query.
                using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0) return ("", "");
                }

                // Without hasta the range stays open and includes every later id.
                string tope = hasta.HasValue ? " AND d." + colId + " <= @IdHasta" : string.Empty;
                string rango = "d." + colId + " > @IdDesde" + tope
                             + (string.IsNullOrWhiteSpace(filtro) ? "" : " AND " + filtro);

                // Two TOP 1 subqueries, one ordered each way, return the first and last folio in a
                // single round trip. If no row matches, both values are NULL.
                using (SqlCommand cmd = new SqlCommand($@"
SELECT (SELECT TOP 1 {exprFolio} FROM dbo.{tabla} d WHERE {rango} ORDER BY d.{colId} ASC)  AS Ini,
       (SELECT TOP 1 {exprFolio} FROM dbo.{tabla} d WHERE {rango} ORDER BY d.{colId} DESC) AS Fin", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@IdDesde", desde.Value);
                    if (hasta.HasValue) cmd.Parameters.AddWithValue("@IdHasta", hasta.Value);
                    // The callback runs after the id parameters are added. It must supply any
                    // parameter used in filtro, such as @t and @c for sales.
                    parametros(cmd);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (!dr.Read()) return ("", "");
                        // NULL here means the range holds no documents, which is reported as an
                        // empty string.
                        string ini = dr["Ini"] != DBNull.Value ? dr["Ini"].ToString() : "";
                        string fin = dr["Fin"] != DBNull.Value ? dr["Fin"].ToString() : "";
                        return (ini, fin);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged at debug level, and the document type shows no
                // folios.
                AppLogger.Debug("[CajaService.RangoDocumento] " + tabla + ": " + ex.Message);
                return ("", "");
            }
        }
        /// <summary>
        /// Reads the sale-id bounds stored on the CorteCaja row of the given shift. Both values are
        /// null when aperturaId is null, when the IdVentaAlAbrir column is absent, when no row
        /// matches, or when the read fails. GetInt32 expects int columns, so any other type ends up
        /// in the catch and also returns nulls.
        /// </summary>
        internal static (int? venta, int? facturaVenta) FronteraDelTurno(SqlConnection cnn, SqlTransaction trx, int? aperturaId)
        {
            if (aperturaId == null) return (null, null);
            try
            {
                using (SqlCommand cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.CorteCaja','IdVentaAlAbrir') IS NOT NULL
    SELECT IdVentaAlAbrir, IdVentaAlCerrar FROM dbo.CorteCaja WHERE IdCorteCaja = @id
ELSE
    SELECT CAST(NULL AS INT), CAST(NULL AS INT)", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", aperturaId.Value);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (!dr.Read()) return (null, null);
                        return (dr.IsDBNull(0) ? (int?)null : dr.GetInt32(0),
                                dr.IsDBNull(1) ? (int?)null : dr.GetInt32(1));
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService.FronteraDelTurno] " + ex.Message);
                return (null, null);
            }
        }

        // Topes de un tipo de documento guardados en la apertura: el último id al abrir y al
        // cerrar. Sin las columnas, o si no se pueden leer, los dos quedan en null (sin rango).
        private static (long? ini, long? fin) TopesPorFrontera(SqlConnection cnn, SqlTransaction trx,
            int aperturaId, string colAlAbrir, string colAlCerrar)
        {
            try
            {
                // The column names are interpolated into the text, and both columns must exist or
                // the query returns two NULLs. Convert.ToInt64 accepts either int or bigint
                // storage.
                using (SqlCommand cmd = new SqlCommand($@"
IF COL_LENGTH('dbo.CorteCaja','{colAlAbrir}') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','{colAlCerrar}') IS NOT NULL
    SELECT {colAlAbrir}, {colAlCerrar} FROM dbo.CorteCaja WHERE IdCorteCaja = @id
ELSE
    SELECT CAST(NULL AS BIGINT), CAST(NULL AS BIGINT)", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", aperturaId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // An id with no CorteCaja row gives no bounds.
                        if (!dr.Read()) return (null, null);
                        return (dr.IsDBNull(0) ? (long?)null : Convert.ToInt64(dr.GetValue(0)),
                                dr.IsDBNull(1) ? (long?)null : Convert.ToInt64(dr.GetValue(1)));
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService.TopesPorFrontera] " + ex.Message);
                return (null, null);
            }
        }

        /// <summary>
        /// Fills the folio pairs for sales, invoices, warehouse movements, orders and quotations,
        /// each from its own stored id bounds, then fills cash movements by apertura_id. Each
        /// document type is read independently, so one that fails or has no bounds stays empty
        /// without affecting the others. A null aperturaId returns a new FoliosDelTurno with
        /// nothing assigned.
        /// </summary>
        public static FoliosDelTurno FoliosDelTurnoPorFrontera(
            SqlConnection cnn, SqlTransaction trx, int idTienda, int? idCaja, int? aperturaId)
        {
            var r = new FoliosDelTurno();
            if (aperturaId == null) return r;

            // Register filtering for sales is decided once here, and the same flag drives both the
            // filter text and the @c parameter, so the two always match.
            bool ventasIdCaja = ColumnaExiste("Ventas", "IdCaja");

            // The sales filter keeps rows from this store that are not cancelled, where a NULL
            // Cancelada counts as not cancelled. The register condition is added only when the
            // column exists and idCaja is given.
            string W(string filtro)
                => "d.IdTienda = @t AND ISNULL(d.Cancelada, 0) = 0"
                   + filtro
                   + (ventasIdCaja && idCaja != null ? " AND d.IdCaja = @c" : "");

            (long? ini, long? fin) aftr(string alAbrir, string alCerrar)
                => TopesPorFrontera(cnn, trx, aperturaId.Value, alAbrir, alCerrar);

            { var fr = aftr("IdVentaAlAbrir", "IdVentaAlCerrar");
              (r.VentaIni, r.VentaFin) = RangoDocumento(cnn, trx, "Ventas", "IdVenta",
                  "CAST(d.Folio AS NVARCHAR(50))", W(""), fr.ini, fr.fin,
                  cmd =>
                  {
                      cmd.Parameters.AddWithValue("@t", idTienda);
                      if (ventasIdCaja && idCaja != null) cmd.Parameters.AddWithValue("@c", idCaja.Value);
                  }); }

            { var fr = aftr("IdFacturaAlAbrir", "IdFacturaAlCerrar");
              // When Facturas has a Serie column, the folio carries the series. For example, Serie
              // A with Folio 15 gives "A-15", and a NULL series gives "-15".
              string exprFactura = ColumnaExiste("Facturas", "Serie")
                  ? "ISNULL(d.Serie,'') + '-' + CAST(d.Folio AS NVARCHAR(20))"
                  : "CAST(d.Folio AS NVARCHAR(50))";
              (r.FactIni, r.FactFin) = RangoDocumento(cnn, trx, "Facturas", "IdFactura",
                  exprFactura, "", fr.ini, fr.fin, _ => { }); }

            // Warehouse movements are read only when one of the two known tables exists, and their
            // folio is the movement id itself.
            var esq = EsquemaMovimientoAlmacen(cnn, trx);
            if (esq.tabla.Length > 0)
            {
                var fr = aftr("IdMovInvAlAbrir", "IdMovInvAlCerrar");
                (r.AlmIni, r.AlmFin) = RangoDocumento(cnn, trx, esq.tabla, esq.colIdInventario,
                    "CAST(d.[" + esq.colIdInventario + "] AS NVARCHAR(50))", "", fr.ini, fr.fin, _ => { });
            }

            { var fr = aftr("IdPedidoAlAbrir", "IdPedidoAlCerrar");
              (r.PedIni, r.PedFin) = RangoDocumento(cnn, trx, "Pedidos", "IdPedido",
                  "CAST(d.Folio AS NVARCHAR(50))", "", fr.ini, fr.fin, _ => { }); }

            { var fr = aftr("IdCotizacionAlAbrir", "IdCotizacionAlCerrar");
              (r.CotIni, r.CotFin) = RangoDocumento(cnn, trx, "Cotizaciones", "IdCotizacion",
                  "CAST(d.Folio AS NVARCHAR(50))", "", fr.ini, fr.fin, _ => { }); }

            // Cash movements use no id bounds. They are filtered directly by apertura_id and
            // limited to Retiro, Incremento and Devuelto, with MIN and MAX of id as the range. The
            // aggregate returns one row with NULLs when nothing matches.
            try
            {
                using (SqlCommand cmd = new SqlCommand(@"
SELECT CAST(MIN(id) AS NVARCHAR(50)) AS Ini, CAST(MAX(id) AS NVARCHAR(50)) AS Fin
FROM dbo.movimientos_caja
WHERE apertura_id = @ap AND tipo_movimiento IN ('Retiro','Incremento','Devuelto')", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@ap", aperturaId.Value);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            r.MovIni = dr["Ini"] != DBNull.Value ? dr["Ini"].ToString() : "";
                            r.MovFin = dr["Fin"] != DBNull.Value ? dr["Fin"].ToString() : "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure MovIni and MovFin are left unassigned and the folios already gathered
                // are still returned.
                AppLogger.Debug("[CajaService.Folios] movs: " + ex.Message);
            }

            return r;
        }
        /// <summary>
        /// Narrows MaxIdActual's long result to int for the Ventas table.
        /// </summary>
        internal static int MaxIdVentaActual(SqlConnection cnn, SqlTransaction trx)
            => (int)MaxIdActual(cnn, trx, "Ventas", "IdVenta");

        /// <summary>
        /// Returns the current highest value of the column. It returns 0 when the table does not
        /// exist, when it has no rows (through ISNULL), or when any error occurs.
        /// </summary>
        internal static long MaxIdActual(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0) return 0L;
                }
                using (SqlCommand cmd = new SqlCommand($"SELECT ISNULL(MAX([{columna}]), 0) FROM dbo.[{tabla}]", cnn, trx))
                    return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            catch { return 0L; }
        }
        /// <summary>
        /// Chooses the warehouse-movement table, preferring movimientos_inventario over
        /// MovimientosAlmacen, and returns its id, store and warehouse column names. When neither
        /// table exists it returns four empty strings, and callers test tabla.Length.
        /// </summary>
        internal static (string tabla, string colIdInventario, string colTienda, string colAlmacen) EsquemaMovimientoAlmacen(SqlConnection cnn, SqlTransaction trx)
        {
            // Probes whether a table exists, treating any error as absent.
            bool Tab(string t)
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@t", "dbo." + t);
                        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                    }
                }
                catch { return false; }
            }
            if (Tab("movimientos_inventario"))
                return ("movimientos_inventario", "id", "id_tienda", "id_almacen");
            if (Tab("MovimientosAlmacen"))
                return ("MovimientosAlmacen", "IdMovimiento", "IdTienda", "IdAlmacen");
            return ("", "", "", "");
        }
        #endregion
        #region ==================== CAJA A LA QUE LE ENTRA CADA COBRO ====================

        public static (string colSql, string colParam, string parametroNombre, int? aperturaId) FragmentoTurnoPago(
            SqlConnection cnn, SqlTransaction trx, int idTienda, int? idCaja)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Pagos','AperturaId') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0)
                        return ("", "", "", null);
                }

                int? aperturaId = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
                if (aperturaId == null) return ("", "", "", null);

                return (", AperturaId", ", @AperturaIdPago", "@AperturaIdPago", aperturaId.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService.FragmentoTurnoPago] " + ex.Message);
                return ("", "", "", null);
            }
        }
        public static (string colSql, string colParam, string parametroNombre, int? aperturaId) FragmentoTurnoVenta(
            SqlConnection cnn, SqlTransaction trx, int idTienda, int? idCaja)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdCorteCaja') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0)
                        return ("", "", "", null);
                }

                int? aperturaId = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
                if (aperturaId == null) return ("", "", "", null);

                return (", IdCorteCaja", ", @IdCorteCajaVta", "@IdCorteCajaVta", aperturaId.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService.FragmentoTurnoVenta] " + ex.Message);
                return ("", "", "", null);
            }
        }

        /// <summary>
        /// Returns true only when the column's SQL type is datetime, datetime2, smalldatetime or
        /// datetimeoffset. A missing column gives an empty type name and so false, as does any
        /// error.
        /// </summary>
        public static bool ColumnaEsInstante(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            try
            {
                string negativa = LlaveSonda(cnn, "instante:" + tabla + "." + columna);
                // Only positive answers are cached in _sondasConSi, under a key that includes the
                // connection. A false result is queried again on every call.
                if (_sondasConSi.ContainsKey(negativa)) return true;
                using (SqlCommand cmd = new SqlCommand(@"
SELECT t.name FROM sys.columns c
JOIN sys.types t ON t.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID(@t) AND c.name = @c", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    string tipo = (cmd.ExecuteScalar()?.ToString() ?? string.Empty).ToLowerInvariant();
                    bool esInstante = tipo == "datetime" || tipo == "datetime2" || tipo == "smalldatetime" || tipo == "datetimeoffset";
                    if (esInstante) _sondasConSi.TryAdd(negativa, true);
                    return esInstante;
                }
            }
            catch { return false; }
        }

        internal static string CondicionCobroEnTurno(
            bool pagosTieneFecha, bool ventasTieneHora, bool hayInicio, bool hayTope,
            string aliasPago = "p", string aliasVenta = "v",
            bool ventasFechaEsInstante = false, bool ventasTieneCorte = false,
            bool hayFrontera = false, bool hayFronteraFin = false,
            bool pagosTieneCorte = false, string parAperturaPago = "@AperturaTurno")
        {
            string p = aliasPago, v = aliasVenta;

            if (pagosTieneCorte)
            {
                string conCaja = p + ".AperturaId = " + parAperturaPago;
                string sinCaja = p + ".AperturaId IS NULL";
                string reloj = RelojDelCobro(p, v, pagosTieneFecha, hayInicio, hayTope,
                                             ventasTieneHora, ventasFechaEsInstante, ventasTieneCorte,
                                             hayFrontera, hayFronteraFin);
                // With no start and no cutoff, only stamped payments count. Otherwise reloj
                // already begins with " AND ", so pagosTieneFecha with hayInicio gives " AND
                // (p.AperturaId = @AperturaTurno OR (p.AperturaId IS NULL AND (p.Fecha >=
                // @FechaHoraInicioOperacion OR ...)))".
                if (reloj.Length == 0) return " AND (" + conCaja + ")";
                return $" AND ({conCaja} OR ({sinCaja}{reloj}))";
            }

            return RelojDelCobro(p, v, pagosTieneFecha, hayInicio, hayTope,
                                 ventasTieneHora, ventasFechaEsInstante, ventasTieneCorte,
                                 hayFrontera, hayFronteraFin);
        }

        /// <summary>
        /// A dated payment is judged by its own Fecha against the start and the cutoff. A payment
        /// whose Fecha is NULL, or every payment when Pagos has no date column, is judged by
        /// whether its sale belongs to the shift.
        /// </summary>
        private static string RelojDelCobro(
            string p, string v, bool pagosTieneFecha, bool hayInicio, bool hayTope,
            bool ventasTieneHora, bool ventasFechaEsInstante, bool ventasTieneCorte,
            bool hayFrontera, bool hayFronteraFin)
        {
            // The start test uses the lower sale-id bound with ">", while the cutoff test uses the
            // upper bound with "<=" and its own flag, hayFronteraFin.
            string EnTurno() => CondicionVentaEnTurno(ventasTieneHora, ventasFechaEsInstante, v, "@FechaHoraInicioOperacion", false,
                                                      ventasTieneCorte, "@AperturaTurno", hayFrontera, "@IdVentaFrontera");
            string HastaTope() => CondicionVentaEnTurno(ventasTieneHora, ventasFechaEsInstante, v, "@FechaHoraTope", true,
                                                        ventasTieneCorte, "@AperturaTurno", hayFronteraFin, "@IdVentaFronteraFin");

            string cond = string.Empty;
            if (hayInicio)
                cond += pagosTieneFecha
                    ? $" AND ({p}.Fecha >= @FechaHoraInicioOperacion OR ({p}.Fecha IS NULL AND {EnTurno()}))"
                    : " AND " + EnTurno();
            if (hayTope)
                cond += pagosTieneFecha
                    ? $" AND ({p}.Fecha <= @FechaHoraTope OR ({p}.Fecha IS NULL AND {HastaTope()}))"
                    : " AND " + HastaTope();
            return cond;
        }
        #endregion
        #region ==================== HORA REAL DEL TURNO ====================

        /// <summary>
        /// Builds the SQL for the opening instant by adding the seconds of HoraInicio to midnight
        /// of Fecha. For example, 08:30:00 adds 30600 seconds. A NULL HoraInicio counts as
        /// midnight, and without the column only the day is used.
        /// </summary>
        private static string DerivadaApertura(string a)
        {
            if (!ColumnaExiste("CorteCaja", "HoraInicio"))
                return "CAST(" + a + ".Fecha AS DATETIME)";
            return $@"DATEADD(SECOND,
                        DATEDIFF(SECOND, CAST('00:00:00' AS TIME), ISNULL({a}.HoraInicio, CAST('00:00:00' AS TIME))),
                        CAST({a}.Fecha AS DATETIME))";
        }

        /// <summary>
        /// When HoraFin is not earlier than HoraInicio, the close falls on the same day. Otherwise
        /// the shift crossed midnight, so a start of 22:00 and an end of 02:00 give 02:00 on the
        /// following day. In the comparison, a NULL HoraFin is read as 23:59:59 and a NULL
        /// HoraInicio as 00:00:00.
        /// </summary>
        private static string DerivadaCierre(string a)
        {
            if (!ColumnaExiste("CorteCaja", "HoraFin"))
                return "CAST(" + a + ".Fecha AS DATETIME)";
            return $@"CASE WHEN ISNULL({a}.HoraFin, CAST('23:59:59' AS TIME)) >= ISNULL({a}.HoraInicio, CAST('00:00:00' AS TIME))
                          THEN DATEADD(SECOND,
                                 DATEDIFF(SECOND, CAST('00:00:00' AS TIME), ISNULL({a}.HoraFin, CAST('23:59:59' AS TIME))),
                                 CAST({a}.Fecha AS DATETIME))
                          ELSE DATEADD(SECOND,
                                 DATEDIFF(SECOND, CAST('00:00:00' AS TIME), {a}.HoraFin),
                                 CAST(DATEADD(DAY, 1, {a}.Fecha) AS DATETIME))
                     END";
        }

        /// <summary>
        /// A stored real opening timestamp takes precedence, and the value derived from Fecha and
        /// HoraInicio is used only when it is NULL or the column is absent.
        /// </summary>
        internal static string ExprAperturaTurno(string alias = "cc")
        {
            if (!ColumnaExiste("CorteCaja", "FechaAperturaReal"))
                return DerivadaApertura(alias);
            return $"ISNULL({alias}.FechaAperturaReal, {DerivadaApertura(alias)})";
        }

        /// <summary>
        /// Same precedence for the close, with FechaCierreReal first and the derived close second.
        /// </summary>
        internal static string ExprCierreTurno(string alias = "cc")
        {
            if (!ColumnaExiste("CorteCaja", "FechaCierreReal"))
                return DerivadaCierre(alias);
            return $"ISNULL({alias}.FechaCierreReal, {DerivadaCierre(alias)})";
        }
        /// <summary>
        /// A sale belongs to the shift when it is stamped with the shift's IdCorteCaja, or when it
        /// is unstamped and its id lies past the bound. With a bound of 500, the start test matches
        /// sale 501, while the cutoff test (esTope) matches ids up to 500. Without a bound, "1 = 0"
        /// ensures unstamped sales never match.
        /// </summary>
        internal static string CondicionVentaEnTurno(bool ventasTieneHora, bool ventasFechaEsInstante,
                                                     string aliasVenta = "v",
                                                     string parInstante = "@FechaHoraInicioOperacion",
                                                     bool esTope = false,
                                                     bool ventasTieneCorte = false,
                                                     string parApertura = "@AperturaTurno",
                                                     bool hayFrontera = false,
                                                     string parFrontera = "@IdVentaFrontera")
        {
            string a = aliasVenta;

            string limite = esTope
                ? a + ".IdVenta <= " + parFrontera
                : a + ".IdVenta > " + parFrontera;
            string porFrontera = hayFrontera ? limite : "1 = 0";

            if (ventasTieneCorte)
                return $"({a}.IdCorteCaja = {parApertura} OR ({a}.IdCorteCaja IS NULL AND {porFrontera}))";
            return porFrontera;
        }
        #endregion
        #region ==================== DESGLOSE POR FORMA DE PAGO ====================

        /// <summary>
        /// Creates a row with zero, false or empty values for decimal, int, long, double, bool and
        /// string columns, so that later arithmetic does not meet DBNull. Columns of other types
        /// keep their defaults. The row is not added to dt, and the table must have a FormaPago
        /// column.
        /// </summary>
        private static DataRow NuevaFilaDesglose(DataTable dt, string formaPago)
        {
            DataRow row = dt.NewRow();
            foreach (DataColumn c in dt.Columns)
            {
                if (c.DataType == typeof(decimal)) row[c] = 0m;
                else if (c.DataType == typeof(int)) row[c] = 0;
                else if (c.DataType == typeof(long)) row[c] = 0L;
                else if (c.DataType == typeof(double)) row[c] = 0d;
                else if (c.DataType == typeof(bool)) row[c] = false;
                else if (c.DataType == typeof(string)) row[c] = string.Empty;
            }
            row["FormaPago"] = formaPago;
            return row;
        }

        /// <summary>
        /// Returns 0 for a null row, a missing column or DBNull. Any other value goes through
        /// Convert.ToDecimal.
        /// </summary>
        private static decimal DecSeguro(DataRow row, string columna)
        {
            if (row == null || !row.Table.Columns.Contains(columna) || row[columna] == DBNull.Value)
                return 0m;
            return Convert.ToDecimal(row[columna]);
        }

        /// <summary>
        /// Asks every schema question in a single SELECT. A null columna asks whether the table
        /// exists, and a non-null one asks whether that column exists. Returns the names that
        /// exist, as "tabla" or "tabla.columna", compared case-insensitively. On failure it returns
        /// null and sets error, which tells "could not ask" apart from "does not exist".
        /// </summary>
        private static HashSet<string> SondasEnTrx(
            SqlConnection cnn, SqlTransaction trx, out Exception error,
            params (string tabla, string columna)[] preguntas)
        {
            error = null;
            var conSi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (preguntas.Length == 0) return conSi;

            try
            {
                // When this delegate is set and returns an exception, the probe fails through the
                // normal catch path.
                var falla = FallaSondasEnTrxParaPrueba?.Invoke();
                if (falla != null) throw falla;
                var partes = new List<string>(preguntas.Length);
                using (var cmd = new SqlCommand { Connection = cnn, Transaction = trx })
                {
                    for (int i = 0; i < preguntas.Length; i++)
                    {
                        // Numbered parameters such as @t0 and @c0 keep each question separate
                        // within the shared command.
                        cmd.Parameters.Add("@t" + i, SqlDbType.NVarChar, 260).Value = "dbo." + preguntas[i].tabla;
                        string col = preguntas[i].columna;
                        if (col != null)
                        {
                            cmd.Parameters.Add("@c" + i, SqlDbType.NVarChar, 128).Value = col;
                            partes.Add($"CASE WHEN COL_LENGTH(@t{i}, @c{i}) IS NULL THEN 0 ELSE 1 END");
                        }
                        else
                        {
                            partes.Add($"CASE WHEN OBJECT_ID(@t{i}, N'U') IS NULL THEN 0 ELSE 1 END");
                        }
                    }
                    // For example, (Ventas, IdCaja) followed by (Facturas, null) produces a
                    // COL_LENGTH test on @t0 and @c0 and an OBJECT_ID test on @t1. A result row of
                    // 1, 0 yields the set {"Ventas.IdCaja"}.
                    cmd.CommandText = "SELECT " + string.Join(", ", partes);
                    using (var dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                            for (int i = 0; i < preguntas.Length; i++)
                                if (Convert.ToInt32(dr.GetValue(i), CultureInfo.InvariantCulture) == 1)
                                    conSi.Add(preguntas[i].columna != null
                                        ? preguntas[i].tabla + "." + preguntas[i].columna
                                        : preguntas[i].tabla);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CajaService.SondasEnTrx] no se pudo preguntar por el esquema (" + ex.Message + ")");
                error = ex;
                return null;
            }
            return conSi;
        }
        /// <summary>
        /// Lowercases only the first character, so "Efectivo" becomes "efectivo". An empty string
        /// is returned unchanged.
        /// </summary>
        private static string MinusculaInicial(string s)
            => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
        #endregion
    }
}
