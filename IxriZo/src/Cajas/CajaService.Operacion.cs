/*
 * Computes and records cash-register money for a store and register, adapting each SQL statement
 * to whichever optional tables and columns the database has. A form of payment's expected balance
 * is reduced by what the open shift has set aside in pending transfers. A gate offers to open a
 * closed register before money moves, and supplier payments are withdrawn from the drawer and
 * later returned inside the caller's transaction, linked by document id and origin text.
 * Reprintable movements are searched, and the balance a movement left is rebuilt from its shift's
 * movements up to that point. Transactional methods use the caller's connection and transaction;
 * read-only ones open their own.
 */
using System.Data;
using System.Globalization;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        #region Apartado del turno

        /// <summary>
        /// Runs on the caller's connection and transaction, so the gross balance and the set-aside
        /// sum read the same state. Example: gross Esperado 1000 and 250 pending in transfers gives
        /// Esperado 750 with Apartado 250.
        /// </summary>
        internal static SaldoCajaForma ObtenerSaldoPorForma(SqlConnection cnn, SqlTransaction trx,
            int idFormaPago, int idTienda, int idCaja)
        {
            var saldo = ObtenerSaldoBrutoPorForma(cnn, trx, idFormaPago, idTienda, idCaja);
            // The idCaja here is passed straight on; a register with no open shift or no transfers
            // table contributes 0.
            var apartado = ApartadoDelTurno(cnn, trx, idTienda, idCaja, idFormaPago);
            return DescontarApartado(saldo, apartado);
        }

        /// <summary>
        /// Sets Apartado and lowers Esperado on the object it receives, then returns it; callers
        /// use the returned value.
        /// </summary>
        private static SaldoCajaForma DescontarApartado(SaldoCajaForma saldo, decimal apartado)
        {
            saldo.Apartado = apartado;
            saldo.Esperado -= apartado;
            return saldo;
        }

        /// <summary>Lo que el turno abierto de la caja ya apartó de la forma en traspasos pendientes.</summary>
        private static decimal ApartadoDelTurno(SqlConnection cnn, SqlTransaction trx,
            int idTienda, int? idCaja, int idFormaPago)
        {
            // With no transfers table there is nothing pending, so the balance is left whole.
            if (!HayTablaTraspasos(cnn, trx)) return 0m;

            // Only the currently open shift of this store and register counts; with no open shift
            // the amount set aside is 0.
            int? turno = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            return turno.HasValue ? SumaApartada(cnn, trx, turno.Value, idFormaPago) : 0m;
        }

        /// <summary>
        /// Sums pending transfers that leave the given shift in the given form of payment.
        /// </summary>
        private static decimal SumaApartada(SqlConnection cnn, SqlTransaction trx,
            int idTurno, int idFormaPago)
        {
            // ISNULL turns the empty-set SUM into 0 so the scalar is never NULL when no row
            // matches.
            const string sql = @"
SELECT ISNULL(SUM(Monto), 0)
  FROM dbo.TraspasosCaja
 WHERE IdTurnoOrigen = @IdTurnoOrigen AND IdFormaPago = @IdFormaPago AND Estatus = N'Pendiente'
   AND (@ExcluirId IS NULL OR IdTraspasoCaja <> @ExcluirId)";

            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.Add("@IdTurnoOrigen", SqlDbType.Int).Value  = idTurno;
            cmd.Parameters.Add("@IdFormaPago",   SqlDbType.Int).Value  = idFormaPago;
            cmd.Parameters.Add("@ExcluirId",     SqlDbType.Int).Value  = (object)DBNull.Value;
            // The ?? 0m covers a null scalar; the invariant culture keeps the conversion
            // independent of the machine's locale.
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Probes whether dbo.TraspasosCaja exists as a user table, caching only a positive answer
        /// per connection key.
        /// </summary>
        private static bool HayTablaTraspasos(SqlConnection cnn, SqlTransaction trx)
        {
            string llave = LlaveSonda(cnn, "tabla:TraspasosCaja");
            // A cached yes skips the round trip; a no is never stored, so a table created later is
            // found on the next call.
            if (_sondasConSi.ContainsKey(llave)) return true;

            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.TraspasosCaja', N'U') IS NULL THEN 0 ELSE 1 END",
                cnn, trx);
            bool existe = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            // TryAdd tolerates another caller having stored the same key first.
            if (existe) _sondasConSi.TryAdd(llave, true);
            return existe;
        }

        #endregion

        #region Caja abierta antes de mover dinero

        /// <summary>
        /// Returns true only when the register is verified open, either at entry or after the
        /// open-register form closes.
        /// </summary>
        public static bool RequiereCajaAbierta(
            System.Windows.Forms.IWin32Window? owner,
            int? idTienda = null,
            int? idCaja = null)
        {
            if (ValidarCajaAbierta(idTienda, idCaja)) return true;

            // The store and register default to the terminal's current ones only to build the
            // message text.
            int tienda = idTienda ?? TiendaActual;
            int? caja  = idCaja   ?? CajaActual;
            string donde = caja.HasValue
                ? $"La caja {caja.Value} de la tienda {tienda} (la de esta terminal) está CERRADA."
                : $"No hay caja abierta en la tienda {tienda}.";

            // Any answer other than Yes stops the operation with false, before any form is shown.
            if (XtraMessageBox.Show(
                    owner,
                    donde + "\n\n" +
                    "Esta operación mueve dinero, y sin un corte abierto ese movimiento no pertenecería a ningún corte.\n\n" +
                    "¿Habilitar la caja ahora?",
                    "Caja cerrada",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                return false;

            try
            {
                // The form is disposed by the using block even if ShowDialog throws.
                using var frm = new IxriZo.Ventas.HabilitarCajaFrm();
                frm.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                // A failure showing the form is logged and treated as a closed register rather
                // than propagated.
                Diagnostico.ErroresUi.Registrar("CajaService.RequiereCajaAbierta", ex);
                return false;
            }

            // Re-checks the real state instead of trusting how the form closed, since the user may
            // cancel it.
            return ValidarCajaAbierta(idTienda, idCaja);
        }

        #endregion

        #region Permisos de caja

        /// <summary>Admin y Gerente operan contra cualquier tienda; el resto solo contra la suya.</summary>
        public static bool ValidarTiendaUsuario(int idTienda)
        {
            // Admin and manager bypass the store check entirely.
            if (EsAdminOGerente) return true;
            return TiendaActual == idTienda;
        }

        /// <summary>
        /// Answers whether a user is assigned to a register, treating the assignment table as
        /// optional.
        /// </summary>
        public static bool UsuarioTieneAccesoCaja(int idUsuario, int idCaja)
        {
            try
            {
                // Non-positive ids never match an assignment, so they are rejected before touching
                // the database.
                if (idUsuario <= 0 || idCaja <= 0) return false;
                // Without the UsuarioCajas table no restriction is configured and every user gets
                // access.
                if (!TablaExiste("UsuarioCajas")) return true;

                // The Activo filter is added only if the column exists; a NULL Activo counts as
                // active.
                string filtroActivo = ColumnaExiste("UsuarioCajas", "Activo")
                    ? @"
                      AND ISNULL(Activo, 1) = 1"
                    : string.Empty;

                // Opens its own connection, outside any caller transaction.
                using var cnn = Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
                    SELECT TOP 1 1
                    FROM UsuarioCajas
                    WHERE IdUsuario = @IdUsuario
                      AND IdCaja = @IdCaja" + filtroActivo, cnn);
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@IdCaja", idCaja);
                // TOP 1 1 returns a row only when a matching assignment exists; no row gives a
                // null scalar and false.
                return cmd.ExecuteScalar() != null;
            }
            catch (Exception ex)
            {
                // Any database error is logged and denies access.
                AppLogger.Error($"[CajaService] acceso del usuario {idUsuario} a la caja {idCaja}", ex);
                return false;
            }
        }

        #endregion

        #region Pago a proveedor y caja

        /// <summary>
        /// Records the cash withdrawal a supplier payment plan asks for, inside the caller's
        /// transaction so it commits or rolls back with the payment.
        /// </summary>
        public static void AplicarPagoProveedorEnCaja(
            int idTienda,
            int? idCaja,
            int idPagoProveedor,
            IxriZo.Core.Compras.PagoProveedorCajaPlan.Plan? plan,
            string motivo,
            SqlTransaction trx)
        {
            // A missing plan, or one that does not post to the register, writes nothing; so does a
            // transaction without a connection.
            if (plan == null || !plan.Asienta) return;
            if (trx?.Connection == null) return;

            // Sin documento al que atarse, el retiro no podría ligarse al pago ni revertirse al cancelarlo.
            if (idPagoProveedor <= 0)
                throw new IxriZo.Proveedores.PagoProveedorRechazadoException("El pago no generó su documento en " +
                    "PagosProveedores, así que el retiro de caja no se puede ligar. No se registró nada.");

            // Uses the transaction's own connection so the shift lookup and insert share its locks
            // and visibility.
            var cnn = trx.Connection;

            // Sin corte abierto el movimiento no pertenecería a ningún corte: no se registra y se dice qué pasó.
            int? idApertura = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            // The exception is thrown before any insert, so this method leaves nothing written
            // when the register is closed.
            if (!idApertura.HasValue)
                throw new IxriZo.Proveedores.PagoProveedorRechazadoException(
                    "La caja está CERRADA y esta caja descuenta del cajón lo que se paga a proveedores. Habilite la caja " +
                    "y vuelva a registrar el pago. No se registró nada.");

            // The movement carries the payment id and the origin text PagoAProveedor;
            // RevertirPagoProveedorEnCaja and TieneRetiroDelPago find it by exactly that pair. The
            // reason is cut to 300 characters, the user falls back to 1, the time comes from the
            // server, and a form id of 0 or less is stored as null.
            InsertarMovimientoCajaEnTrx(
                cnn,
                trx,
                tipoMovimiento: plan.TipoMovimiento,
                monto:          plan.Monto,
                motivo:         Recortar(motivo, 300),
                tienda:         idTienda,
                caja:           idCaja,
                aperturaId:     idApertura,
                idUsuario:      Program.UsuarioActual?.IdUsuario ?? 1,
                fechaMovimiento: HorarioSistema.AhoraServidor(cnn, trx),
                idFormaPago:    plan.IdFormaPago > 0 ? plan.IdFormaPago : (int?)null,
                idDocumento:    idPagoProveedor,
                origenDocumento: "PagoAProveedor");
        }

        #endregion

        /// <summary>Lo que un pago a proveedor ya sacó del cajón y todavía no se le regresó.</summary>
        /// <remarks>Los retiros y reingresos se leen del propio libro por el documento que los originó, sin
        /// repetirse al cancelar: una segunda cancelación encuentra los retiros en cero y el pago en cero.</remarks>
        public static ReversaPagoCaja RevertirPagoProveedorEnCaja(
            int idTienda,
            int? idCaja,
            int idPagoProveedor,
            SqlTransaction? trx)
        {
            // Without a transaction or a positive payment id there is nothing to reverse, and an
            // empty result with 0 is returned.
            if (trx?.Connection == null || idPagoProveedor <= 0) return new ReversaPagoCaja(0m, string.Empty);
            var cnn = trx.Connection;

            // If the ledger lacks the linking columns no movement can be traced to the payment, so
            // nothing is returned.
            if (!ColMovCaja(cnn, trx, "id_documento") || !ColMovCaja(cnn, trx, "origen_documento"))
                return new ReversaPagoCaja(0m, string.Empty);

            var movs = new System.Collections.Generic.List<(string Tipo, decimal Monto)>();
            // When id_forma_pago is absent a typed NULL keeps the reader's third column present.
            bool leeForma = ColMovCaja(cnn, trx, "id_forma_pago");
            int? formaDelRetiro = null;

            // UPDLOCK with HOLDLOCK keeps this payment's movements locked until the transaction
            // ends, so two concurrent cancellations cannot both read the same balance and both
            // return money.
            string sqlMovs = @"
                SELECT mc.tipo_movimiento, mc.monto, " + (leeForma ? "mc.id_forma_pago" : "CAST(NULL AS INT)") + @"
                FROM dbo.movimientos_caja mc WITH (UPDLOCK, HOLDLOCK)
                WHERE mc.id_documento = @doc AND mc.origen_documento = @origen";

            using (SqlCommand cmd = new SqlCommand(sqlMovs, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@doc", idPagoProveedor);
                cmd.Parameters.AddWithValue("@origen", "PagoAProveedor");

                using (SqlDataReader rd = cmd.ExecuteReader())
                while (rd.Read())
                {
                    // NULL type or amount become an empty string and 0 so they still enter the
                    // list passed to PorDevolver.
                    string tipo  = rd.IsDBNull(0) ? string.Empty : rd.GetString(0);
                    decimal monto = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd.GetValue(1));
                    movs.Add((tipo, monto));
                    // The return is recorded in the form of the withdrawal; with several
                    // withdrawals carrying a form, the last one read wins.
                    if (!rd.IsDBNull(2) && string.Equals(tipo, "Retiro", StringComparison.OrdinalIgnoreCase))
                        formaDelRetiro = Convert.ToInt32(rd.GetValue(2));
                }
            }

            // The amount to return is derived from every movement of this payment, including
            // earlier returns.
            decimal porDevolver = Core.Compras.PagoProveedorCajaPlan.PorDevolver(movs);
            // Nothing outstanding means nothing is inserted and no open shift is required.
            if (porDevolver <= 0m) return new ReversaPagoCaja(0m, string.Empty);

            // Un reingreso que cayera en una caja cerrada sin corte no tendría a dónde ir.
            int? idApertura = ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            // Throwing leaves the cancellation for the caller to roll back; the message shows the
            // amount, for example $500.00.
            if (!idApertura.HasValue)
                throw new IxriZo.Proveedores.PagoProveedorRechazadoException(
                    $"Este pago sacó ${porDevolver:N2} del cajón y esta caja está CERRADA, así que no hay a dónde " +
                    "regresarlo. Habilite la caja y vuelva a cancelar el pago. No se canceló nada.");

            // The return is an Incremento under the same document and origin, so a later call
            // reads it among this payment's movements.
            InsertarMovimientoCajaEnTrx(
                cnn, trx,
                tipoMovimiento: "Incremento",
                monto: porDevolver,
                motivo: Recortar($"Cancelación de pago a proveedor #{idPagoProveedor}", 300),
                tienda: idTienda,
                caja: idCaja,
                aperturaId: idApertura,
                idUsuario: Program.UsuarioActual?.IdUsuario ?? 1,
                fechaMovimiento: HorarioSistema.AhoraServidor(cnn, trx),
                idFormaPago: formaDelRetiro,
                idDocumento: idPagoProveedor,
                origenDocumento: "PagoAProveedor");

            // The result carries the returned amount and a message ready to show the user.
            return new ReversaPagoCaja(porDevolver,
                $"Se regresaron ${porDevolver:N2} al cajón: es lo que este pago había sacado.");
        }

        // Retiros ligados a una compra con el origen anterior "PagoProveedor"; con monto, solo el retiro de ese importe.
        public static bool TieneRetiroLegadoPorCompra(int idCompra, SqlTransaction? trx,
            decimal? monto = null)
        {
            // Without a transaction, a positive purchase id or the linking columns, the answer is
            // false.
            if (trx?.Connection == null || idCompra <= 0) return false;
            var cnn = trx.Connection;
            if (!ColMovCaja(cnn, trx, "id_documento") || !ColMovCaja(cnn, trx, "origen_documento")) return false;

            // Matches the older origin text PagoProveedor keyed by the purchase id, not
            // PagoAProveedor keyed by a payment id.
            using var cmd = new SqlCommand(
                "SELECT COUNT(1) FROM dbo.movimientos_caja WHERE id_documento = @doc AND origen_documento = @origen"
                + (monto.HasValue ? " AND tipo_movimiento = @tipo AND ROUND(monto,2) = ROUND(@monto,2)" : string.Empty),
                cnn, trx);
            cmd.Parameters.AddWithValue("@doc", idCompra);
            cmd.Parameters.AddWithValue("@origen", "PagoProveedor");
            if (monto.HasValue)
            {
                cmd.Parameters.AddWithValue("@tipo", "Retiro");
                // Both sides are rounded to two decimals, so a stored 100.004 matches a monto of
                // 100.00.
                cmd.Parameters.AddWithValue("@monto", monto.Value);
            }
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// True when any movement, withdrawal or return, is linked to this supplier payment under
        /// origin PagoAProveedor.
        /// </summary>
        public static bool TieneRetiroDelPago(int idPagoProveedor, SqlTransaction? trx)
        {
            if (trx?.Connection == null || idPagoProveedor <= 0) return false;
            var cnn = trx.Connection;
            if (!ColMovCaja(cnn, trx, "id_documento") || !ColMovCaja(cnn, trx, "origen_documento")) return false;

            using var cmd = new SqlCommand(
                "SELECT COUNT(1) FROM dbo.movimientos_caja WHERE id_documento = @doc AND origen_documento = @origen",
                cnn, trx);
            cmd.Parameters.AddWithValue("@doc", idPagoProveedor);
            cmd.Parameters.AddWithValue("@origen", "PagoAProveedor");
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// SQL fragment that takes the movement's own store when set and otherwise the shift's;
        /// queries using it must alias the ledger mc and CorteCaja cc. It is evaluated on each
        /// read.
        /// </summary>
        public static string ExprTiendaMovimiento => ColumnaExiste("movimientos_caja", "id_tienda")
            ? "ISNULL(mc.id_tienda, cc.IdTienda)" : "cc.IdTienda";

        /// <summary>
        /// Same fallback for the register number: the movement's own column if present and
        /// non-null, else the shift's.
        /// </summary>
        public static string ExprCajaMovimiento => ColumnaExiste("movimientos_caja", "id_caja")
            ? "ISNULL(mc.id_caja, cc.IdCaja)" : "cc.IdCaja";

        // El libro de gastos es posterior a esta pantalla: mientras no exista no hay nada que ocultar
        public static bool HayLibroDeGastos => TablaExiste("Gastos") && TablaExiste("CategoriasGastos");

        /// <summary>
        /// Lists movements for reprinting, newest first. The where text is appended verbatim after
        /// the type filter, so it must be empty or start with AND, and its values are bound through
        /// cmdParametros.
        /// </summary>
        public static List<MovimientoReimprimible> BuscarMovimientosReimprimibles(
            TipoBusquedaMovimiento tipo, string where, Action<SqlCommand>? cmdParametros, int tope = TopeBusquedaReimpresion)
        {
            var lista = new List<MovimientoReimprimible>();

            try
            {
                using var cnn = Helpers.SqlConnectionFactory.OpenNew();

                // Optional columns are probed once per search and replaced by typed NULLs when
                // absent.
                bool leeForma = ColumnaExiste("movimientos_caja", "id_forma_pago");
                bool leeFolio = ColumnaExiste("movimientos_caja", "folio_forma");
                bool libro    = HayLibroDeGastos;

                // Con libro de gastos, un retiro ligado a un gasto se busca como gasto y no como retiro.
                string tiendaMov = ExprTiendaMovimiento;
                string cajaMov   = ExprCajaMovimiento;
                // The expense joins exist only when both expense tables do; otherwise the expense
                // columns are empty strings.
                string cruceGastos = libro
                    ? "LEFT JOIN dbo.Gastos g ON g.IdMovimientoCaja = mc.id AND ISNULL(g.Activo, 1) = 1 " +
                      "LEFT JOIN dbo.CategoriasGastos cg ON cg.IdCategoriaGasto = g.IdCategoriaGasto"
                    : "";
                string colsGasto = libro
                    ? "ISNULL(g.Folio, '') AS FolioGasto, ISNULL(cg.Nombre, '') AS CategoriaGasto"
                    : "'' AS FolioGasto, '' AS CategoriaGasto";

                // A withdrawal search hides withdrawals that belong to an expense; any other type
                // searches expenses, and with no expense ledger 1 = 0 returns no rows.
                string filtroTipo = tipo switch
                {
                    TipoBusquedaMovimiento.Retiro     => libro ? "mc.tipo_movimiento = 'Retiro' AND g.IdGasto IS NULL" : "mc.tipo_movimiento = 'Retiro'",
                    TipoBusquedaMovimiento.Incremento => "mc.tipo_movimiento = 'Incremento'",
                    _                                  => libro ? "g.IdGasto IS NOT NULL" : "1 = 0",
                };

                // The limit is clamped to at least 1, so a tope of 0 or less still yields TOP 1.
                // Ties on date are broken by id.
                string sql = $@"
SELECT TOP {Math.Max(1, tope)}
    mc.id                        AS IdMovimiento,
    mc.tipo_movimiento           AS Tipo,
    mc.monto                     AS Monto,
    ISNULL(mc.motivo, '')        AS Motivo,
    mc.fecha                     AS Fecha,
    mc.apertura_id               AS AperturaId,
    {(leeForma ? "mc.id_forma_pago" : "CAST(NULL AS INT)")}      AS IdFormaPago,
    {(leeFolio ? "mc.folio_forma" : "CAST(NULL AS INT)")}     AS FolioForma,
    {tiendaMov}                 AS IdTienda,
    {cajaMov}                   AS IdCaja,
    ISNULL(fp.Nombre, '')        AS FormaPago,
    ISNULL(t.Nombre, '')         AS Tienda,
    ISNULL(cj.Descripcion, '')   AS Caja,
    ISNULL(u.Nombre, '')         AS Usuario,
    {colsGasto}
FROM dbo.movimientos_caja mc
LEFT JOIN dbo.CorteCaja  cc ON cc.IdCorteCaja     = mc.apertura_id
LEFT JOIN dbo.FormasPago fp ON {(leeForma ? "fp.IdFormaPago = mc.id_forma_pago" : "1 = 0")}
LEFT JOIN dbo.Usuarios   u  ON u.IdUsuario        = mc.usuario_id
LEFT JOIN dbo.Tiendas    t  ON t.IdTienda         = {tiendaMov}
LEFT JOIN dbo.Cajas      cj ON cj.IdTienda        = {tiendaMov} AND cj.NumeroCaja = {cajaMov}
{cruceGastos}
WHERE {filtroTipo}
{where}
ORDER BY mc.fecha DESC, mc.id DESC";

                using var cmd = new SqlCommand(sql, cnn);
                // Parameters named in the where text must be added here or the command fails.
                cmdParametros?.Invoke(cmd);

                // Nulls map to 0, DateTime.MinValue, empty strings or null ids so every row
                // produces an item.
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    lista.Add(new MovimientoReimprimible
                    {
                        IdMovimiento = Convert.ToInt32(rd["IdMovimiento"]),
                        Tipo         = rd["Tipo"]?.ToString() ?? "",
                        Monto        = rd["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Monto"]),
                        Motivo       = rd["Motivo"]?.ToString() ?? "",
                        Fecha        = rd["Fecha"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(rd["Fecha"]),
                        AperturaId   = Entero(rd["AperturaId"]),
                        IdFormaPago  = Entero(rd["IdFormaPago"]),
                        FolioForma   = Entero(rd["FolioForma"]),
                        IdTienda     = Entero(rd["IdTienda"]),
                        IdCaja       = Entero(rd["IdCaja"]),
                        FormaPago    = rd["FormaPago"]?.ToString() ?? "",
                        Tienda       = rd["Tienda"]?.ToString() ?? "",
                        Caja         = rd["Caja"]?.ToString() ?? "",
                        Usuario      = rd["Usuario"]?.ToString() ?? "",
                        FolioGasto     = rd["FolioGasto"]?.ToString() ?? "",
                        CategoriaGasto = rd["CategoriaGasto"]?.ToString() ?? "",
                    });
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so callers see the failure instead of an empty
                // list.
                AppLogger.Error("[CajaService] buscar movimientos reimprimibles", ex);
                throw;
            }

            return lista;
        }

        /// <summary>
        /// Maps null and DBNull to a null int; anything else goes through Convert.ToInt32.
        /// </summary>
        private static int? Entero(object? v)
            => v == null || v == DBNull.Value ? null : Convert.ToInt32(v);

        /// <summary>El saldo que ese movimiento dejó, leído del propio libro y de sus movimientos del turno.</summary>
        public static Core.Cajas.SaldoMomentoCaja.Resultado ReconstruirSaldoAlMomento(MovimientoReimprimible mov)
        {
            // A null movement is still handed to Calcular, which decides the result for missing
            // input.
            if (mov == null) return Core.Cajas.SaldoMomentoCaja.Calcular(null);

            // Type and amount are always known; the remaining inputs are filled only when the
            // shift can be read.
            var entrada = new Core.Cajas.SaldoMomentoCaja.Entrada
            {
                Tipo  = mov.Tipo,
                Monto = mov.Monto
            };

            try
            {
                // A movement with no shift cannot be placed in time, so only its own type and
                // amount are used.
                if (mov.AperturaId is not int aperturaId)
                    return Core.Cajas.SaldoMomentoCaja.Calcular(entrada);

                using var cnn = Helpers.SqlConnectionFactory.OpenNew();
                var apertura = LeerApertura(cnn, aperturaId);
                if (apertura == null) return Core.Cajas.SaldoMomentoCaja.Calcular(entrada);
                // Marked resolved before the remaining reads; a later failure resets it to false.
                entrada.TurnoResuelto = true;

                var catalogo = ObtenerCatalogoFormasPago(cnn, null);
                // The form is attributed from the movement's id or a name embedded in its reason,
                // using the catalog.
                var (nombreForma, _, _) = CorteCajaCalculo.AtribuirForma(mov.IdFormaPago,
                    CorteCajaCalculo.NombreEmbebidoEnMotivo(mov.Motivo), catalogo);
                // Grouped totals are matched to that form by name, ignoring case; no match leaves
                // every total at 0.
                var forma = MovimientosDelTurnoHasta(cnn, aperturaId, mov.Fecha, mov.IdMovimiento, catalogo)
                    .FirstOrDefault(f => string.Equals(f.Forma, nombreForma, StringComparison.OrdinalIgnoreCase));

                // Transfers sent count as withdrawals and transfers received as increments for the
                // balance.
                entrada.Retiros       = (forma?.Retiros ?? 0m) + (forma?.TraspasosEnviados ?? 0m);
                entrada.Incrementos   = (forma?.Incrementos ?? 0m) + (forma?.TraspasosRecibidos ?? 0m);
                entrada.Cobranza      = forma?.Cobranza ?? 0m;
                entrada.Anticipos     = forma?.Anticipos ?? 0m;
                entrada.Monedero      = forma?.Monedero ?? 0m;
                entrada.Devuelto      = forma?.Devuelto ?? 0m;
                entrada.FondoInicial  = apertura.FondoInicial;
                // El fondo se inyecta en su forma; si el corte no tiene forma apelamos a la forma del cajón.
                entrada.FondoEsDeEstaForma = apertura.IdFormaPagoFondo.HasValue
                    ? (mov.IdFormaPago.HasValue && apertura.IdFormaPagoFondo.Value == mov.IdFormaPago.Value)
                    : EsFormaDelCajon(catalogo, nombreForma);
                // Sales are those collected in this form from the shift's start up to the
                // movement's time.
                entrada.Ventas        = CobradoEnFormaHasta(cnn, apertura, nombreForma, mov.Fecha);
            }
            catch (Exception ex)
            {
                // On any error the partially filled input is still calculated, flagged as not
                // resolved.
                AppLogger.Error($"[CajaService] reconstruir saldo del movimiento {mov.IdMovimiento}", ex);
                entrada.TurnoResuelto = false;
            }

            return Core.Cajas.SaldoMomentoCaja.Calcular(entrada);
        }

        /// <summary>Datos del turno que necesita el desglose del saldo: fecha de apertura, fondo y forma del fondo.</summary>
        private static Apertura? LeerApertura(SqlConnection cnn, int aperturaId)
        {
            // Columns that may be missing from CorteCaja are replaced by typed NULLs so the same
            // query shape always runs.
            bool tieneCaja  = ColumnaExiste("CorteCaja", "IdCaja");
            ColumnaExiste("CorteCaja", "HoraInicio");
            bool tieneFondo = ColumnaExiste("CorteCaja", "IdFormaPagoFondo");
            // The shift start expression is built for alias cc, which the FROM clause below
            // provides.
            string exprInicio = ExprAperturaTurno("cc");

            const string sql = @"
SELECT TOP 1
    IdCorteCaja,
    IdTienda,
    {0}                                                       AS IdCaja,
    {1}                                                       AS Inicio,
    ISNULL(FondoInicial, 0)                                              AS FondoInicial,
    {2}         AS IdFormaPagoFondo
FROM dbo.CorteCaja cc
WHERE IdCorteCaja = @Id";

            // Placeholders are substituted by plain text replacement before the command is
            // created.
            string s = sql
                .Replace("{0}", tieneCaja  ? "IdCaja"            : "CAST(NULL AS INT)")
                .Replace("{1}", exprInicio)
                .Replace("{2}", tieneFondo ? "IdFormaPagoFondo"  : "CAST(NULL AS INT)");

            using var cmd = new SqlCommand(s, cnn);
            cmd.Parameters.AddWithValue("@Id", aperturaId);
            using var rd = cmd.ExecuteReader();
            // No row for that id returns null, which the caller treats as an unreadable shift.
            if (!rd.Read()) return null;

            // A NULL store falls back to the current store, a NULL start to DateTime.MinValue, a
            // NULL fund to 0.
            return new Apertura
            {
                IdCorteCaja    = Convert.ToInt32(rd["IdCorteCaja"]),
                IdTienda       = rd["IdTienda"] == DBNull.Value ? TiendaActual : Convert.ToInt32(rd["IdTienda"]),
                IdCaja         = Entero(rd["IdCaja"]),
                Inicio         = rd["Inicio"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(rd["Inicio"]),
                FondoInicial   = rd["FondoInicial"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["FondoInicial"]),
                IdFormaPagoFondo = Entero(rd["IdFormaPagoFondo"])
            };
        }

        /// <summary>
        /// Movimientos del turno hasta el movimiento a explicar (por fecha, y por id dentro del mismo instante),
        /// agrupados por forma de pago.
        /// </summary>
        private static List<CorteCajaCalculo.MovtoPorForma> MovimientosDelTurnoHasta(
            SqlConnection cnn, int aperturaId, DateTime instante, int idMovimientoTope,
            List<CorteCajaCalculo.FormaConfig> catalogo)
        {
            // Each optional ledger column is probed so the source subquery exposes the same
            // normalized columns either way.
            bool tieneOrigen = ColumnaExiste("movimientos_caja", "origen_documento");
            bool tieneBandera = ColumnaExiste("movimientos_caja", "es_cobranza");
            bool tieneCaja   = ColumnaExiste("movimientos_caja", "id_caja");
            bool tieneTienda = ColumnaExiste("movimientos_caja", "id_tienda");

            // El libro de caja sin ventas ni borrados lógicos.
            string origen = FuenteLibroCaja.Subconsulta("mc", FuenteLibroCaja.Disponible(cnn), tieneOrigen,
                tieneBandera, tieneCaja, tieneTienda);

            // Rows before the instant count, and at the same instant only ids up to the
            // movement's. Example: ids 40 and 41 both at 10:00; explaining 40 includes 40 and
            // excludes 41.
            string sql = @"
SELECT mc.IdFormaPago, mc.Motivo, mc.Origen, mc.EsCobranza, mc.Tipo, mc.Monto
FROM " + origen + @"
WHERE mc.AperturaId = @AperturaId
  AND mc.Tipo IN ('Retiro', 'Incremento', 'Devuelto')
  AND (mc.Fecha < @Instante OR (mc.Fecha = @Instante AND mc.IdMovimiento <= @IdTope))";

            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@AperturaId", aperturaId);
            cmd.Parameters.AddWithValue("@Instante", instante);
            cmd.Parameters.AddWithValue("@IdTope", idMovimientoTope);

            // The rows are buffered into a table, then turned into movements and totalled per form
            // against the catalog.
            var dt = new System.Data.DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return CorteCajaCalculo.AgruparPorForma(MovimientosDesdeFilas(dt), catalogo);
        }
    }
}
