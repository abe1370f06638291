/*
 * Records cash-drawer movements for purchases, supplier returns and their cancellations, and
 * reports them grouped by payment form. The write paths run inside the caller's SqlTransaction.
 * They read the payment-form catalog and the current opening, let CompraCajaPlan decide what to
 * post, then insert one movimientos_caja row per planned movement, stamped with the document id
 * and an origin text. Reversals read those stamped rows back by document and origin, and the
 * report methods query the same rows. Each query first checks that the columns it needs exist, so
 * a missing column yields an empty result rather than an error.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System.Collections.Concurrent;
using IxriZo.Configuracion;
using IxriZo.Compras;
using IxriZo.Core.Compras;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        public const string MotivoRetiroCorteZ = "Retiro automático - Corte Z";
        public const string OrigenRetiroCorteZ = "RetiroCorteZ";
        /// <summary>
        /// Both column names carry the mc alias that the movimientos_caja queries in this class
        /// use, so they can be dropped straight into a WHERE fragment, as the closed-cut filter for
        /// purchases does with the date column.
        /// </summary>
        public const string ColCajeroMovimiento = "mc.usuario_id";
        public const string ColFechaMovimiento = "mc.fecha";
        public const int TopeBusquedaReimpresion = 500;

        internal static Func<Exception> FallaSondasEnTrxParaPrueba;

        // -------------------------------
        // HELPERS
        // -------------------------------
        public static int TiendaActual => Program.UsuarioActual?.IdTienda ?? Program.IdTienda;
        /// <summary>
        /// Nullable and passed through as is to the opening lookups. TiendaActual, just above,
        /// takes the logged-in user's store and falls back to Program.IdTienda only when no user is
        /// set.
        /// </summary>
        public static int? CajaActual => Program.IdCaja;

        // Resuelve el IdAlmacen de la caja indicada.
        // Devuelve null si la caja no existe, la columna no existe todavía
        // o el valor está nulo.
        public static int? ObtenerIdAlmacenPorCaja(int idCaja)
        {
            // Non-positive ids return null without opening a connection.
            if (idCaja <= 0) return null;
            try
            {
                // This probe runs before the query, so a database without the column also answers
                // null instead of failing on the SELECT.
                if (!ColumnaExiste("Cajas", "IdAlmacen")) return null;
                using var cnn = SqlConnectionFactory.OpenNew(quien: "ObtenerIdAlmacenPorCaja");
                using var cmd = new SqlCommand("SELECT TOP 1 IdAlmacen FROM dbo.Cajas WHERE IdCaja = @IdCaja", cnn);
                cmd.Parameters.AddWithValue("@IdCaja", idCaja);
                object valor = cmd.ExecuteScalar();
                if (valor == null || valor == DBNull.Value) return null;
                int id = Convert.ToInt32(valor);
                // A stored zero or negative warehouse id is reported as null, the same as a
                // missing one; any exception in the block also ends as null, so callers cannot
                // tell a failure from an absent value.
                return id > 0 ? id : (int?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Candidates are tried in the order given, so the first one that exists wins; the result
        /// is null when none exists.
        /// </summary>
        private static string PrimeraColumna(string tabla, params string[] candidatos)
        {
            foreach (var c in candidatos)
                if (ColumnaExiste(tabla, c)) return c;
            return null;
        }

        // -------------------------------
        // Sondas de esquema: la llave combina servidor, base de datos y pregunta.
        // -------------------------------
        private static string LlaveSonda(SqlConnection cnn, string pregunta) =>
            cnn.DataSource + "|" + cnn.Database + "|" + pregunta;

        // Olvida todas las sondas guardadas.
        internal static void OlvidarSondasParaPrueba()
        {
            _sondasConSi.Clear();
        }

        // -------------------------------
        // Pago de compra: planea los movimientos de caja según las formas de pago y,
        // si la configuración descuenta de caja, los asienta en la apertura actual.
        // -------------------------------
        public static CompraCajaResultado AplicarCompraEnCaja(int idTienda, int? idCaja, int idCompra,
            System.Collections.Generic.IEnumerable<PagoCompraCaja> pagos, SqlTransaction trx)
        {
            var resultado = new CompraCajaResultado();
            // Without a live transaction nothing is planned or written and an empty result comes
            // back.
            if (trx?.Connection == null) return resultado;
            var cnn = trx.Connection;

            // When the configuration does not draw purchases from the drawer, the plan is built
            // with no catalog and no open drawer and is returned without writing anything;
            // ConvertirPagos then marks every payment as not applying to withdrawals or
            // increments.
            if (!CompraCajaConfig.DescuentaCaja())
                return CompraCajaPlan.Planear(new CompraCajaEntrada
                {
                    DescuentaCaja = false,
                    HayCajaAbierta = false,
                    Pagos = ConvertirPagos(pagos, null)
                });

            // The catalog and the opening are read on the caller's connection and transaction, so
            // they see the same uncommitted state as the purchase being saved.
            var catalogo = FormasPagoFlags.LeerCatalogo(cnn, trx);
            int? apertura = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            var plan = CompraCajaPlan.Planear(new CompraCajaEntrada
            {
                DescuentaCaja = true,
                HayCajaAbierta = apertura != null,
                Pagos = ConvertirPagos(pagos, catalogo)
            });
            // HayCajaAbierta false is handed to the planner, and the plan is still passed here;
            // EscribirMovimientos returns at once when the plan has no movements.
            EscribirMovimientos(cnn, trx, plan, idTienda, idCaja, apertura, idCompra, $"Pago de compra #{idCompra}");
            return plan;
        }

        // Devolución a proveedor: el reembolso entra a caja por la forma indicada, descontando
        // lo que ya se haya asentado antes para el mismo movimiento de proveedor.
        public static CompraCajaResultado AplicarDevolucionProveedorEnCaja(int idTienda, int? idCaja,
            long idMovimientoProveedor, int idFormaPago, decimal monto, string folio, SqlTransaction trx)
        {
            var resultado = new CompraCajaResultado();
            // The id is carried as a long but stored as an int document id, so values outside
            // 1..int.MaxValue are refused before the cast just below.
            if (trx?.Connection == null || idMovimientoProveedor <= 0 || idMovimientoProveedor > int.MaxValue) return resultado;
            var cnn = trx.Connection;
            int idDocumento = (int)idMovimientoProveedor;
            // Rounds to cents half away from zero, e.g. 10.005 becomes 10.01, so the amount
            // matches what is stored.
            decimal importe = Math.Round(monto, 2, MidpointRounding.AwayFromZero);
            bool descuenta = CompraCajaConfig.DescuentaCaja();
            var catalogo = descuenta ? FormasPagoFlags.LeerCatalogo(cnn, trx) : null;
            int? apertura = descuenta ? ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja) : null;
            // Supplier-credit status comes only from the catalog; when the drawer is not affected
            // the catalog is not read and the payment counts as non-credit.
            bool esCredito = catalogo?.FirstOrDefault(f => f.Id == idFormaPago)?.CreditoProveedores ?? false;

            var plan = CompraCajaPlan.Planear(new CompraCajaEntrada
            {
                DescuentaCaja = descuenta,
                HayCajaAbierta = apertura != null,
                Pagos = ConvertirPagos(new[]
                {
                    new PagoCompraCaja { IdFormaPago = idFormaPago, Monto = importe, EsCredito = esCredito }
                }, catalogo)
            });
            // If the single-payment plan does not post to the drawer, that plan is the answer and
            // no earlier rows are consulted.
            if (!plan.AsientaCaja) return plan;

            // Net amount already posted for this return: increments minus withdrawals across its
            // earlier DevolucionProveedor rows, e.g. one earlier increment of 300 gives 300.
            decimal yaDevuelto = LeerAsientosCompraEnTrx(cnn, trx, idDocumento, "DevolucionProveedor")
                .Sum(a => a.Devuelto - a.Retirado);
            // The new refund is presented as the withdrawn side and what was already posted as the
            // returned side, so PlanearReversa works on that pair. The form name is taken from the
            // first movement of the plan above.
            var reversa = CompraCajaPlan.PlanearReversa(new[]
            {
                new AsientoCompraCaja
                {
                    IdFormaPago = idFormaPago,
                    NombreForma = plan.Movimientos[0].NombreForma,
                    Retirado = importe,
                    Devuelto = yaDevuelto
                }
            });
            // No movements left to post means the result goes back untouched and nothing is
            // written.
            if (reversa.Movimientos.Count == 0) return reversa;

            // Written with origin DevolucionProveedor so a later cancellation can find these rows
            // by the same document id and origin.
            EscribirMovimientos(cnn, trx, reversa, idTienda, idCaja, apertura, idDocumento,
                string.IsNullOrWhiteSpace(folio) ? "Devolución a proveedor" : "Devolución a proveedor " + folio.Trim(),
                "DevolucionProveedor");
            return reversa;
        }

        // -------------------------------
        // Reversa del asiento de compra: devuelve a la caja lo que salió por la compra
        // cancelada, replicando la forma de cada asiento original (CompraCajaPlan.PlanearReversa).
        // Sin caja abierta no se asienta nada y se explica el faltante.
        // -------------------------------
        public static CompraCajaResultado RevertirCompraEnCaja(int idTienda, int? idCaja, int idCompra,
            SqlTransaction trx, string motivo = null)
        {
            // A blank reason becomes "Cancelación de compra #N"; any given reason is trimmed. Rows
            // are looked up with origin Compra, the default used when purchase payments are
            // written.
            return RevertirPorSello(idTienda, idCaja, idCompra, "Compra",
                string.IsNullOrWhiteSpace(motivo) ? $"Cancelación de compra #{idCompra}" : motivo.Trim(),
                "No hay caja abierta a la que devolver el dinero de la compra cancelada; " +
                "regístrelo como incremento cuando se habilite la caja.",
                trx);
        }

        // Devolución a proveedor cancelada: se revierten los asientos de caja de la devolución
        // replicando su forma de pago y monto.
        public static CompraCajaResultado RevertirDevolucionProveedorEnCaja(int idTienda, int? idCaja,
            long idMovimientoProveedor, string folio, SqlTransaction trx)
        {
            // Same range guard as the posting side, so the int cast that follows cannot overflow.
            if (idMovimientoProveedor <= 0 || idMovimientoProveedor > int.MaxValue) return new CompraCajaResultado();
            string ref_ = (folio ?? string.Empty).Trim();
            return RevertirPorSello(idTienda, idCaja, (int)idMovimientoProveedor,
                "DevolucionProveedor",
                ref_.Length == 0 ? "Cancelación de devolución a proveedor" : "Cancelación de devolución a proveedor " + ref_,
                "No hay caja abierta de la que sacar el dinero que el proveedor había reembolsado; " +
                "habilite la caja de esta computadora y vuelva a intentarlo.",
                trx);
        }

        // Lee los asientos originales del documento y origen, planea su reversa y la escribe en la
        // apertura actual. Sin caja abierta, cada movimiento se devuelve como descarte con la
        // explicación indicada.
        private static CompraCajaResultado RevertirPorSello(int idTienda, int? idCaja, int idDocumento,
            string origen, string motivoBase, string sinCajaExplicacion, SqlTransaction trx)
        {
            var resultado = new CompraCajaResultado();
            if (trx?.Connection == null || idDocumento <= 0) return resultado;
            var cnn = trx.Connection;

            // The reversal is planned from the rows already stamped with this document and origin;
            // a document with no such rows plans nothing.
            var plan = CompraCajaPlan.PlanearReversa(LeerAsientosCompraEnTrx(cnn, trx, idDocumento, origen));
            if (plan.Movimientos.Count == 0) return plan; // nada que devolver

            // The opening is resolved only after there is something to return, so a document
            // without rows never needs an open drawer.
            int? apertura = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            // With no open drawer nothing is written. Each planned movement comes back as a
            // discard carrying its form, amount and the caller's explanation, and the planned
            // movements themselves are not returned.
            if (apertura == null)
            {
                var sinCaja = new CompraCajaResultado();
                foreach (var mv in plan.Movimientos)
                    sinCaja.Descartes.Add(new DescarteCompraCaja
                    {
                        IdFormaPago = mv.IdFormaPago,
                        NombreForma = mv.NombreForma,
                        Monto = mv.Monto,
                        Motivo = MotivoSinAsientoCompra.SinCajaAbierta,
                        Explicacion = sinCajaExplicacion
                    });
                return sinCaja;
            }

            // Posted to the current opening under the same origin, so the reversal rows use the
            // same stamping as the originals.
            EscribirMovimientos(cnn, trx, plan, idTienda, idCaja, apertura, idDocumento, motivoBase, origen);
            return plan;
        }

        // -------------------------------
        // Cancelaciones de complemento de pago agrupadas por forma de pago
        // (origen_documento = 'CancelacionComplementoPago') de la apertura actual.
        // -------------------------------
        public static System.Data.DataTable ObtenerCancelacionesPagoPorForma(
            int? idTienda = null, int? idCaja = null)
        {
            // The table always has the four breakdown columns, so callers get a usable empty table
            // on every early exit.
            var dt = TablaDesglosePorForma();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(quien: "ObtenerCancelacionesPagoPorForma");
                int tienda = idTienda ?? TiendaActual;
                int? caja = idCaja ?? CajaActual;
                // Null transaction: the lookup runs on this fresh connection alone.
                int? apertura = ObtenerAperturaEnTrx(cnn, null, tienda, caja);
                // No current opening yields the empty table rather than an error.
                if (apertura == null) return dt;
                LlenarDesglosePorOrigen(dt, cnn, null, "CancelacionComplementoPago",
                    "mc.apertura_id = @ap", cmd => cmd.Parameters.AddWithValue("@ap", apertura.Value));
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService] cancelaciones de pago: " + ex.Message); }
            // Exceptions are only logged at debug level; rows added before a failure stay in the
            // returned table.
            return dt;
        }

        // Mismas cancelaciones de pago, pero para la apertura o la ventana y (si se conoce) la caja
        // y tienda de un corte ya cerrado.
        public static System.Data.DataTable ObtenerCancelacionesPagoPorForma(DateTime desde, DateTime hasta,
            int? aperturaId, int? idCaja = null, int? idTienda = null)
        {
            var dt = TablaDesglosePorForma();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(quien: "ObtenerCancelacionesPagoPorForma");
                // A known opening id takes precedence over the date window and the caja and store
                // filters.
                if (aperturaId != null)
                {
                    LlenarDesglosePorOrigen(dt, cnn, null, "CancelacionComplementoPago",
                        "mc.apertura_id = @ap", cmd => cmd.Parameters.AddWithValue("@ap", aperturaId.Value));
                    return dt;
                }
                // The caja and store filters are applied only when both the value and its column
                // exist; otherwise the window alone selects the rows, possibly covering other
                // drawers.
                bool porCaja = idCaja.HasValue && ColMovCaja(cnn, null, "id_caja");
                bool porTienda = idTienda.HasValue && ColMovCaja(cnn, null, "id_tienda");
                // The window is inclusive at both ends. Only fixed text is joined into the filter,
                // and every value goes in as a parameter.
                string filtro = "mc.fecha >= @desde AND mc.fecha <= @hasta";
                if (porCaja) filtro += " AND mc.id_caja = @caja";
                if (porTienda) filtro += " AND mc.id_tienda = @tienda";
                LlenarDesglosePorOrigen(dt, cnn, null, "CancelacionComplementoPago", filtro, cmd =>
                {
                    cmd.Parameters.AddWithValue("@desde", desde);
                    cmd.Parameters.AddWithValue("@hasta", hasta);
                    if (porCaja) cmd.Parameters.AddWithValue("@caja", idCaja.Value);
                    if (porTienda) cmd.Parameters.AddWithValue("@tienda", idTienda.Value);
                });
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService] cancelaciones de pago (corte cerrado): " + ex.Message); }
            return dt;
        }

        // -------------------------------
        // Retiros e incrementos de caja por compras (origen 'Compra') agrupados por forma de pago
        // de la apertura actual. Ante un error devuelve la tabla vacía.
        // -------------------------------
        public static System.Data.DataTable ObtenerRetirosComprasPorForma(
            int? idTienda = null, int? idCaja = null)
        {
            // Same flow as the cancellation breakdown, but reads origin Compra through
            // LlenarRetirosCompras.
            var dt = TablaRetirosCompras();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(quien: "ObtenerRetirosComprasPorForma");
                int tienda = idTienda ?? TiendaActual;
                int? caja = idCaja ?? CajaActual;
                int? apertura = ObtenerAperturaEnTrx(cnn, null, tienda, caja);
                if (apertura == null) return dt;
                LlenarRetirosCompras(dt, cnn, null, "mc.apertura_id = @ap", cmd =>
                    cmd.Parameters.AddWithValue("@ap", apertura.Value));
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService] retiros por compras: " + ex.Message); }
            return dt;
        }

        // Lo mismo, pero para la apertura o la ventana y (si se conoce) la caja y tienda de un corte ya cerrado.
        public static System.Data.DataTable ObtenerRetirosComprasPorForma(DateTime desde, DateTime hasta,
            int? aperturaId, int? idCaja = null, int? idTienda = null)
        {
            var dt = TablaRetirosCompras();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(quien: "ObtenerRetirosComprasPorForma");
                // As in the cancellation overload, the opening id wins over the window filters
                // when it is given.
                if (aperturaId != null)
                {
                    LlenarRetirosCompras(dt, cnn, null, "mc.apertura_id = @ap", cmd =>
                        cmd.Parameters.AddWithValue("@ap", aperturaId.Value));
                    return dt;
                }
                bool porCaja = idCaja.HasValue && ColMovCaja(cnn, null, "id_caja");
                bool porTienda = idTienda.HasValue && ColMovCaja(cnn, null, "id_tienda");
                // Same inclusive window, built from the shared column constant, which expands to
                // mc.fecha.
                string filtro = $"{ColFechaMovimiento} >= @desde AND {ColFechaMovimiento} <= @hasta";
                if (porCaja) filtro += " AND mc.id_caja = @caja";
                if (porTienda) filtro += " AND mc.id_tienda = @tienda";
                LlenarRetirosCompras(dt, cnn, null, filtro, cmd =>
                {
                    cmd.Parameters.AddWithValue("@desde", desde);
                    cmd.Parameters.AddWithValue("@hasta", hasta);
                    if (porCaja) cmd.Parameters.AddWithValue("@caja", idCaja.Value);
                    if (porTienda) cmd.Parameters.AddWithValue("@tienda", idTienda.Value);
                });
            }
            catch (Exception ex) { AppLogger.Debug("[CajaService] retiros por compras (corte cerrado): " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// COL_LENGTH returns NULL for a missing column, giving 0 here. Any error also gives false,
        /// so callers treat the column as absent.
        /// </summary>
        private static bool ColMovCaja(SqlConnection cnn, SqlTransaction trx, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.movimientos_caja', @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
        /// <summary>
        /// Cancellation breakdowns reuse the purchase table shape: FormaPago, Retiros, Incrementos,
        /// Neto.
        /// </summary>
        internal static DataTable TablaDesglosePorForma() => TablaRetirosCompras();

        private static DataTable TablaRetirosCompras()
        {
            var dt = new DataTable();
            dt.Columns.Add("FormaPago", typeof(string));
            dt.Columns.Add("Retiros", typeof(decimal));
            dt.Columns.Add("Incrementos", typeof(decimal));
            dt.Columns.Add("Neto", typeof(decimal));
            return dt;
        }

        private static void LlenarRetirosCompras(DataTable dt, SqlConnection cnn, SqlTransaction trx,
            string filtro, Action<SqlCommand> parametros)
        {
            LlenarDesglosePorOrigen(dt, cnn, trx, "Compra", filtro, parametros);
        }

        // Mismo desglose de compras, pero para un origen de caja dado.
        internal static void LlenarDesglosePorOrigen(DataTable dt, SqlConnection cnn, SqlTransaction trx,
            string origen, string filtro, Action<SqlCommand> parametros)
        {
            // Without the origin column nothing can be matched to a document type, so the table is
            // left as it is.
            if (!ColMovCaja(cnn, trx, "origen_documento")) return;
            bool colFormaPago = ColMovCaja(cnn, trx, "id_forma_pago");
            // The label is the trimmed catalog name, or "Forma N" when the name is blank or the
            // form is missing from the catalog. Without the form column every row collapses into
            // one 'SIN FORMA' total.
            string nombre = colFormaPago
                ? "LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(fp.Nombre)), ''), CONCAT('Forma ', mc.id_forma_pago))))"
                : "'SIN FORMA'";
            string joinFp = colFormaPago
                ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago"
                : string.Empty;
            // The GROUP BY repeats the label expression, so two ids whose labels match are summed
            // into one row.
            string agrupar = colFormaPago ? "GROUP BY " + nombre : string.Empty;

            using var cmd = new SqlCommand($@"
SELECT {nombre} AS FormaPago,
       SUM(CASE WHEN mc.tipo_movimiento = 'Retiro'     THEN mc.monto ELSE 0 END) AS Retiros,
       SUM(CASE WHEN mc.tipo_movimiento = 'Incremento' THEN mc.monto ELSE 0 END) AS Incrementos
FROM dbo.movimientos_caja mc
{joinFp}
WHERE mc.origen_documento = @origen
  AND {filtro}
{agrupar}
ORDER BY 1", cnn, trx);
            cmd.Parameters.AddWithValue("@origen", origen);
            parametros(cmd);
            // Without grouping, an aggregate over no rows still returns one row of NULL sums;
            // those become 0 below and are skipped.
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                decimal retiros = rd["Retiros"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Retiros"]);
                decimal incrementos = rd["Incrementos"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Incrementos"]);
                // Forms with no withdrawals and no increments are left out of the table.
                if (retiros == 0 && incrementos == 0) continue;
                var row = dt.NewRow();
                row["FormaPago"] = rd["FormaPago"]?.ToString() ?? "SIN FORMA";
                row["Retiros"] = retiros;
                row["Incrementos"] = incrementos;
                // Net is withdrawals minus increments, e.g. 500 withdrawn and 120 returned gives
                // 380.
                row["Neto"] = retiros - incrementos;
                dt.Rows.Add(row);
            }
        }

        // Asientos de caja de un documento y origen, agrupados por forma de pago, leídos dentro
        // de la transacción en curso.
        private static System.Collections.Generic.List<AsientoCompraCaja> LeerAsientosCompraEnTrx(
            SqlConnection cnn, SqlTransaction trx, int idDocumento, string origen = null)
        {
            var asientos = new System.Collections.Generic.List<AsientoCompraCaja>();
            // Both the document id and origin columns are needed to find a document's rows;
            // without either, the list is empty and the reversal plans nothing.
            if (!ColMovCaja(cnn, trx, "id_documento")
                || !ColMovCaja(cnn, trx, "origen_documento"))
                return asientos;
            bool colFormaPago = ColMovCaja(cnn, trx, "id_forma_pago");
            string selIdForma = colFormaPago ? "mc.id_forma_pago" : "CAST(NULL AS INT)";
            string selNombre = colFormaPago
                ? "LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(fp.Nombre)), ''), '')))" : "''";
            string joinFp = colFormaPago ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago" : string.Empty;
            // Without the form column there is no GROUP BY. HAVING COUNT(*) > 0 stops the
            // aggregate from returning a row of NULLs when the document has no movements.
            string agrupar = colFormaPago ? "GROUP BY " + selIdForma + ", " + selNombre : "HAVING COUNT(*) > 0";
            using var cmd = new SqlCommand($@"
SELECT {selIdForma} AS IdFormaPago,
       {selNombre} AS Nombre,
       SUM(CASE WHEN mc.tipo_movimiento = 'Retiro'     THEN mc.monto ELSE 0 END) AS Retirado,
       SUM(CASE WHEN mc.tipo_movimiento = 'Incremento' THEN mc.monto ELSE 0 END) AS Devuelto
FROM dbo.movimientos_caja mc
{joinFp}
WHERE mc.id_documento = @doc AND mc.origen_documento = @origen
{agrupar}", cnn, trx);
            cmd.Parameters.AddWithValue("@doc", idDocumento);
            // A blank origin falls back to Compra, matching the default used when the movements
            // are written.
            cmd.Parameters.AddWithValue("@origen", string.IsNullOrWhiteSpace(origen) ? "Compra" : origen);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                asientos.Add(new AsientoCompraCaja
                {
                    IdFormaPago = rd["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdFormaPago"]),
                    NombreForma = rd["Nombre"]?.ToString() ?? string.Empty,
                    Retirado = rd["Retirado"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Retirado"]),
                    Devuelto = rd["Devuelto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Devuelto"])
                });
            }
            return asientos;
        }

        // Inserta en la transacción un movimiento de caja por cada movimiento del plan, con el
        // motivo base seguido del nombre de la forma de pago.
        private static void EscribirMovimientos(SqlConnection cnn, SqlTransaction trx,
            CompraCajaResultado plan, int idTienda, int? idCaja, int? apertura, int idDocumento, string motivoBase,
            string origen = null)
        {
            if (plan.Movimientos.Count == 0) return;
            // Without a logged-in user the movements are attributed to user id 1.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // One server timestamp is read once, so every movement of the same plan carries the
            // same date.
            DateTime fechaLocal = HorarioSistema.AhoraServidor(cnn, trx);
            foreach (var mv in plan.Movimientos)
            {
                // A blank form name leaves the base reason alone, e.g. "Pago de compra #42 —
                // Efectivo" versus "Pago de compra #42".
                string motivo = string.IsNullOrWhiteSpace(mv.NombreForma)
                    ? motivoBase
                    : motivoBase + " — " + mv.NombreForma;
                // The reason is trimmed and cut to 300 characters. A non-positive form id is
                // stored as NULL, and a blank origin is stored as Compra.
                InsertarMovimientoCajaEnTrx(cnn, trx, mv.Tipo, mv.Monto,
                    Recortar(motivo, 300), idTienda, idCaja,
                    apertura, idUsuario, fechaLocal, mv.IdFormaPago <= 0 ? (int?)null : mv.IdFormaPago,
                    idDocumento, string.IsNullOrWhiteSpace(origen) ? "Compra" : origen);
            }
        }

        // Pagos → filas de plan; el nombre y la marca de retiros/incrementos se completan
        // con el catálogo de formas de pago cuando se tiene.
        private static System.Collections.Generic.List<PagoCompra> ConvertirPagos(
            System.Collections.Generic.IEnumerable<PagoCompraCaja> pagos,
            System.Collections.Generic.List<FormasPagoFlags.Flags> catalogo)
        {
            var lista = new System.Collections.Generic.List<PagoCompra>();
            // A null sequence yields an empty list and null entries are skipped, so the planner
            // never receives a null payment.
            if (pagos == null) return lista;
            foreach (var p in pagos)
            {
                if (p == null) continue;
                var f = catalogo?.FirstOrDefault(x => x.Id == p.IdFormaPago);
                lista.Add(new PagoCompra
                {
                    IdFormaPago = p.IdFormaPago,
                    NombreForma = string.IsNullOrWhiteSpace(p.NombreForma) ? (f?.Nombre ?? string.Empty) : p.NombreForma,
                    Monto = p.Monto,
                    EsCredito = p.EsCredito,
                    EsCreditoDevolucion = p.EsCreditoDevolucion,
                    AplicaRetirosIncrementos = f?.AplicaRetirosIncrementos ?? false
                });
            }
            return lista;
        }

        /// <summary>
        /// Returns the declared character length of CorteCaja.Observaciones. A missing table or
        /// column gives NULL and so 0, and the -1 that COLUMNPROPERTY reports for max-length types
        /// is also clamped to 0.
        /// </summary>
        internal static int LargoObservacionesCorte(SqlConnection cnn, SqlTransaction trx, int esperaSeg = 30)
        {
            using var cmd = new SqlCommand(
                @"SELECT COLUMNPROPERTY(OBJECT_ID(N'dbo.CorteCaja'), N'Observaciones', 'CharMaxLen')",
                cnn, trx);
            // The caller can shorten or lengthen the timeout; the default is 30 seconds.
            cmd.CommandTimeout = esperaSeg;
            object r = cmd.ExecuteScalar();
            return r == null || r == DBNull.Value
                ? 0
                : Math.Max(0, Convert.ToInt32(r, System.Globalization.CultureInfo.InvariantCulture));
        }

        private static string Recortar(string texto, int max)
        {
            // Null becomes empty, and trimming happens before the cut, so surrounding spaces do
            // not use up the limit.
            string t = (texto ?? string.Empty).Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }
    }
}
