using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Bancario
{
    /// <summary>
    /// Que cada cobro, devolución y cancelación de tarjeta quede registrado, venga de
    /// donde venga.
    ///
    /// La fuente de la verdad es lo que reporta la propia terminal, que es la que
    /// registró el dinero. Registrar es un asunto secundario: una falla acá no deshace
    /// el cobro, pero queda en el log.
    /// </summary>
    public static class TransaccionTerminalRepo
    {
        /// <summary>
        /// Guarda la respuesta de la terminal. Devuelve el id generado, o 0 si no se
        /// pudo guardar — el llamador no debe depender de que esto sea exitoso, pues la
        /// venta igual se completa.
        /// </summary>
        public static int Registrar(ResultadoPago r, TipoOperacionTerminal tipo,
            int? idVenta, int? idPago, int idTienda, int? idCaja, int? idUsuario,
            string terminalId)
        {
            // Any failure from here on is logged and turns into a return of 0, so callers must
            // treat 0 as "not recorded" and never as a valid id.
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();

                // Fecha is taken from the SQL expression that HorarioSistema supplies, not from a
                // parameter. All period filters below compare against this column.
                string sql = @"
                    INSERT INTO dbo.TransaccionesTerminal
                        (IdVenta, IdPago, IdTienda, IdCaja, IdUsuario, Tipo, Monto, Aprobado,
                         CodigoRespuesta, MensajeRespuesta, Autorizacion, Ultimos4, Marca, TipoTarjeta,
                         ReferenciaTerminal, IdTransaccionSpin, TerminalId, RespuestaRaw, VoucherTexto, Fecha)
                    VALUES (@v, @p, @t, @c, @u, @tipo, @m, @ap, @cr, @mr, @au, @u4, @ma, @tt,
                            @rt, @ids, @ti, @raw, @vou, " + HorarioSistema.SqlAhora() + @");
                    SELECT CAST(SCOPE_IDENTITY() AS INT);";

                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@v", (object?)idVenta   ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@p", (object?)idPago    ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@t", idTienda);
                cmd.Parameters.AddWithValue("@c", (object?)idCaja    ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
                // Stored upper-case because every query matches Tipo against the literals 'VENTA',
                // 'DEVOLUCION' and 'CANCELACION'. An enum member whose name differs from those
                // would never be counted.
                cmd.Parameters.AddWithValue("@tipo", tipo.ToString().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@m",  r.Monto);
                cmd.Parameters.AddWithValue("@ap", r.Aprobado);
                // Nz cuts text to the column width and stores an empty string as NULL. For
                // example, a 25-character code keeps its first 20 characters.
                cmd.Parameters.AddWithValue("@cr", Nz(r.CodigoRespuesta, 20));
                cmd.Parameters.AddWithValue("@mr", Nz(r.Mensaje, 200));
                cmd.Parameters.AddWithValue("@au", Nz(r.Autorizacion, 20));
                cmd.Parameters.AddWithValue("@u4", Nz(r.Ultimos4, 4));
                cmd.Parameters.AddWithValue("@ma", Nz(r.Marca, 20));
                cmd.Parameters.AddWithValue("@tt", Nz(r.TipoTarjeta, 20));
                cmd.Parameters.AddWithValue("@rt", Nz(r.OrderId, 60));
                cmd.Parameters.AddWithValue("@ids", Nz(r.IdTransaccion, 80));
                cmd.Parameters.AddWithValue("@ti", Nz(terminalId, 40));
                // No width is given for the raw response or the voucher, so they are stored whole.
                cmd.Parameters.AddWithValue("@raw", Nz(r.RespuestaRaw));
                cmd.Parameters.AddWithValue("@vou", Nz(r.Voucher));

                // The batch's last statement returns the new identity. The ?? guards only against
                // a null reference.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex)
            {
                // No debe tumbar el cobro: la venta igual se completa.
                AppLogger.Debug("[TransaccionTerminalRepo] " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Liga una transacción ya registrada con la venta y el pago que la generaron,
        /// una vez que éstos existen. Se liga por el id de la transacción y no por el
        /// <c>OrderId</c>, que puede repetirse entre ventas.
        /// </summary>
        public static void VincularVenta(int idTransaccionTerminal, int idVenta, int? idPago)
        {
            // Ids of 0 or less are what Registrar returns on failure, so there is no row to link.
            if (idTransaccionTerminal <= 0) return;
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                using var cmd = new SqlCommand(
                    "UPDATE dbo.TransaccionesTerminal SET IdVenta=@v, IdPago=ISNULL(@p,IdPago) WHERE IdTransaccionTerminal=@id", cnn);
                cmd.Parameters.AddWithValue("@v",  idVenta);
                cmd.Parameters.AddWithValue("@p",  (object?)idPago ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", idTransaccionTerminal);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TransaccionTerminalRepo] vincular: " + ex.Message);
            }
        }

        /// <summary>
        /// Liga a la venta las transacciones que llevan su referencia (de la caja o del
        /// fabricante) y que todavía no tienen venta.
        /// </summary>
        public static void VincularVentaPorReferencia(int idVenta, string orderId)
        {
            // Without this check, an empty reference could match every row whose reference is also
            // empty.
            if (idVenta <= 0 || string.IsNullOrWhiteSpace(orderId)) return;
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                using var cmd = new SqlCommand(
                    "UPDATE dbo.TransaccionesTerminal SET IdVenta=@v WHERE (ReferenciaTerminal=@o OR IdTransaccionSpin=@o) AND IdVenta IS NULL", cnn);
                cmd.Parameters.AddWithValue("@v", idVenta);
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TransaccionTerminalRepo] vincular ref: " + ex.Message);
            }
        }

        /// <summary>
        /// Total de tarjeta del período según la terminal: ventas menos devoluciones
        /// aprobadas, sin contar las operaciones que tienen una cancelación aprobada.
        /// </summary>
        public static decimal TotalAprobado(int? idCaja, DateTime desde, DateTime hasta)
        {
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            // A database without the table reports 0 instead of failing.
            if (!HayTabla(cnn)) return 0m;

            // Una transacción con cancelación aprobada ya no cuenta, aunque el pago y el
            // movimiento sigan en pie.
            const string sql = @"
                SELECT ISNULL(SUM(CASE WHEN t.Tipo='DEVOLUCION' THEN -t.Monto ELSE t.Monto END),0)
                FROM dbo.TransaccionesTerminal t
                WHERE t.Aprobado=1 AND t.Tipo IN ('VENTA','DEVOLUCION')
                  AND (@c IS NULL OR t.IdCaja=@c) AND t.Fecha >= @d AND t.Fecha < @h
                  AND NOT EXISTS (
                      SELECT 1 FROM dbo.TransaccionesTerminal c
                      WHERE c.Aprobado=1 AND c.Tipo='CANCELACION'
                        AND {1})";

            // The {1} placeholder takes the matching condition, with c as the cancellation row and
            // t as the counted row.
            using var cmd = new SqlCommand(sql.Replace("{1}", SqlMismaOperacion("c", "t")), cnn);
            cmd.Parameters.AddWithValue("@c", (object?)idCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@d", desde);
            cmd.Parameters.AddWithValue("@h", hasta);
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
        }

        /// <summary>
        /// Condición SQL para reconocer la misma operación en dos filas de
        /// <c>TransaccionesTerminal</c>: misma <c>ReferenciaTerminal</c>, o mismo
        /// <c>IdTransaccionSpin</c> (el identificador del fabricante) dentro de la misma
        /// <c>TerminalId</c>.
        /// </summary>
        internal static string SqlMismaOperacion(string c, string t)
            => $@"(
                            (NULLIF({c}.ReferenciaTerminal,'') IS NOT NULL AND {c}.ReferenciaTerminal = {t}.ReferenciaTerminal)
                         OR (NULLIF({c}.IdTransaccionSpin,'') IS NOT NULL AND {c}.IdTransaccionSpin = {t}.IdTransaccionSpin
                             AND ISNULL({c}.TerminalId,'') = ISNULL({t}.TerminalId,'')))";

        /// <summary>
        /// Si una transacción ya tiene su cancelación aprobada, buscada por la
        /// referencia de la caja o por la orden del proveedor.
        /// </summary>
        public static bool YaCancelada(string referencia, string ordenProveedor)
        {
            // With both keys blank, nothing can match, so the database is not queried.
            if (string.IsNullOrWhiteSpace(referencia) && string.IsNullOrWhiteSpace(ordenProveedor)) return false;
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            if (!HayTabla(cnn)) return false;
            using var cmd = new SqlCommand(@"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM dbo.TransaccionesTerminal c
                    WHERE c.Aprobado=1 AND c.Tipo='CANCELACION'
                      AND ((@r <> '' AND c.ReferenciaTerminal = @r) OR (@o <> '' AND c.IdTransaccionSpin = @o))) THEN 1 ELSE 0 END", cnn);
            cmd.Parameters.AddWithValue("@r", (referencia ?? "").Trim());
            cmd.Parameters.AddWithValue("@o", (ordenProveedor ?? "").Trim());
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Total de tarjeta del período según los pagos POS de la caja, para
        /// contrastarlo contra el registro de la terminal.
        /// </summary>
        public static decimal TotalPosTarjeta(int? idCaja, DateTime desde, DateTime hasta)
        {
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            bool hayMarca, restarDevolNP, movConCaja;
            using (var chk = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Pagos','Propina') IS NOT NULL AND COL_LENGTH('dbo.Pagos','PropinaPorForma') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN OBJECT_ID(N'dbo.NetPayDevoluciones','U') IS NOT NULL AND COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_caja') IS NOT NULL THEN 1 ELSE 0 END", cnn))
            using (var rd = chk.ExecuteReader())
            {
                // A SELECT without FROM always yields exactly one row, so Read needs no check.
                rd.Read();
                hayMarca      = rd.GetInt32(0) == 1;
                restarDevolNP = rd.GetInt32(1) == 1;
                movConCaja    = rd.GetInt32(2) == 1;
            }

            // Varía según lo que tenga la base: la propina por forma y la resta de
            // devoluciones sólo entran si existen sus columnas y tablas; si la base no
            // ha migrado, se omiten y la consulta corre igual.
            string sql = SqlTotalPosTarjeta(hayMarca, restarDevolNP, movConCaja);

            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@c", (object?)idCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@d", desde);
            cmd.Parameters.AddWithValue("@h", hasta);
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
        }

        internal static string SqlTotalPosTarjeta(bool hayMarca, bool restaDevolucionesNetPay = false, bool movConCaja = true)
        {
            // A tip is added only when the payment marks it as charged to that payment method.
            string propina = hayMarca
                ? "CASE WHEN ISNULL(p.PropinaPorForma,0)=1 THEN ISNULL(p.Propina,0) ELSE 0 END" : "0";
            // Resta las devoluciones liquidadas con la misma forma de pago de terminal.
            string restaNP = !restaDevolucionesNetPay ? "" : @"
                    - ISNULL((SELECT SUM(mc.monto)
                              FROM dbo.NetPayDevoluciones d
                              INNER JOIN dbo.movimientos_caja mc ON mc.id = d.IdMovimientoCaja
                              INNER JOIN dbo.FormasPago fpd ON fpd.IdFormaPago = mc.id_forma_pago
                              WHERE d.IdFormaPagoLiquida = d.IdFormaPago AND mc.tipo_movimiento = 'Devuelto'
                                AND ISNULL(fpd.UsaTerminal,0)=1
                                AND (@c IS NULL OR " + (movConCaja ? "mc.id_caja" : "d.IdCaja") + @"=@c)
                                AND mc.fecha >= @d AND mc.fecha < @h), 0)";
            // Only positive amounts of type 'Pago' (or no type) on methods that use the terminal
            // are counted. For example, Monto 100 with a charged tip of 10 adds 110.
            return @"
                    SELECT ISNULL((SELECT SUM(ISNULL(p.Monto,0) + " + propina + @")
                    FROM dbo.Pagos p
                    INNER JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
                    WHERE ISNULL(fp.UsaTerminal,0)=1 AND ISNULL(p.Tipo,'Pago')='Pago'
                      AND ISNULL(p.Monto,0) + " + propina + @" > 0
                      AND (@c IS NULL OR p.IdCaja=@c) AND p.Fecha >= @d AND p.Fecha < @h),0)" + restaNP;
        }

        /// <summary>
        /// Cuántas ventas aprobadas en la terminal no quedaron ligadas a ninguna venta
        /// del sistema: el dinero se cobró pero no hay venta que lo respalde.
        /// </summary>
        public static int ContarHuerfanas(int? idCaja, DateTime desde, DateTime hasta)
        {
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            // A database without the table reports 0 instead of failing.
            if (!HayTabla(cnn)) return 0;

            // Una venta devuelta por completo ya no cuenta.
            const string sql = @"
                SELECT COUNT(*) FROM dbo.TransaccionesTerminal t
                WHERE t.Aprobado=1 AND t.Tipo='VENTA' AND t.IdVenta IS NULL
                  AND (@c IS NULL OR t.IdCaja=@c) AND t.Fecha >= @d AND t.Fecha < @h
                  AND t.Monto > ISNULL((SELECT SUM(d.Monto) FROM dbo.TransaccionesTerminal d
                                        WHERE d.Aprobado=1 AND d.Tipo='DEVOLUCION' AND {2}), 0)";

            // The {2} placeholder takes the matching condition, with d as the refund row and t as
            // the sale.
            using var cmd = new SqlCommand(sql.Replace("{2}", SqlMismaOperacion("d", "t")), cnn);
            cmd.Parameters.AddWithValue("@c", (object?)idCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@d", desde);
            cmd.Parameters.AddWithValue("@h", hasta);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        /// <summary>Todas las transacciones de la caja, en cualquier estado.</summary>
        public static DataTable ListarRecientes(int? idCaja, DateTime desde, DateTime hasta)
        {
            var dt = new DataTable();
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            // A missing table gives an empty table with no columns.
            if (!HayTabla(cnn)) return dt;

            const string sql = @"
                SELECT t.IdTransaccionTerminal, t.Fecha, t.Tipo, t.Monto, t.Aprobado,
                       ISNULL(t.Autorizacion,'') AS Autorizacion, ISNULL(t.Ultimos4,'') AS Ultimos4,
                       ISNULL(t.Marca,'') AS Marca, ISNULL(t.ReferenciaTerminal,'') AS OrderId,
                       ISNULL(t.MensajeRespuesta,'') AS Mensaje, ISNULL(t.CodigoRespuesta,'') AS Codigo,
                       ISNULL(t.TerminalId,'') AS Proveedor, ISNULL(t.IdTransaccionSpin,'') AS OrdenProveedor,
                       CAST(CASE WHEN t.Tipo='VENTA' AND EXISTS (
                                SELECT 1 FROM dbo.TransaccionesTerminal c
                                WHERE c.Aprobado=1 AND c.Tipo='CANCELACION' AND {1}) THEN 1 ELSE 0 END AS BIT) AS Cancelada
                FROM   dbo.TransaccionesTerminal t
                WHERE  (@c IS NULL OR t.IdCaja=@c) AND t.Fecha >= @d AND t.Fecha < @h
                ORDER  BY t.Fecha DESC";
            using var cmd = new SqlCommand(sql.Replace("{1}", SqlMismaOperacion("c", "t")), cnn);
            cmd.Parameters.AddWithValue("@c", (object?)idCaja ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@d", desde);
            cmd.Parameters.AddWithValue("@h", hasta);
            // The connection is already open, so the adapter uses it as is.
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        private static bool HayTabla(SqlConnection cnn)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.TransaccionesTerminal', N'U') IS NULL THEN 0 ELSE 1 END",
                cnn);
            // 1 only when the table exists as a user table.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// El identificador del fabricante y la respuesta cruda de la venta original
        /// con la misma referencia en la misma terminal.
        /// </summary>
        public static (string Spin, string Raw)? BuscarVentaPorReferencia(string orderId, string proveedor)
        {
            if (string.IsNullOrWhiteSpace(orderId)) return null;
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            if (!HayTabla(cnn)) return null;
            using var cmd = new SqlCommand(@"
                SELECT TOP 1 ISNULL(IdTransaccionSpin,''), ISNULL(RespuestaRaw,'')
                FROM   dbo.TransaccionesTerminal
                WHERE  ReferenciaTerminal=@o AND Tipo='VENTA' AND TerminalId=@t
                ORDER  BY IdTransaccionTerminal DESC", cnn);
            cmd.Parameters.AddWithValue("@o", orderId);
            cmd.Parameters.AddWithValue("@t", proveedor);
            using var r = cmd.ExecuteReader();
            // Both columns come back non-null because of ISNULL, so GetString cannot meet DBNull.
            return r.Read() ? (r.GetString(0), r.GetString(1)) : null;
        }

        /// <summary>
        /// Both overloads store null or empty text as SQL NULL.
        /// </summary>
        private static object Nz(string s) => string.IsNullOrEmpty(s) ? DBNull.Value : s;

        private static object Nz(string s, int ancho)
            => string.IsNullOrEmpty(s) ? DBNull.Value : (s.Length > ancho ? s.Substring(0, ancho) : s);
    }
}
