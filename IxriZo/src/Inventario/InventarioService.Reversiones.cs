/*
 * Reverses inventory that earlier documents applied and records stock transfers, all through SQL
 * Server transactions. AsentarReversa undoes one applied line inside the caller's transaction. It
 * sends size-aware lines to MovimientoTallaService; for other lines it writes a movement row,
 * adjusts stock and re-enters cost when pieces come back. RegistrarReversionEntradaPorDocumento
 * sums a document's movements per article and warehouse, splits what must leave through
 * CancelacionCompraInventario.Repartir, and posts one outgoing movement per positive pending
 * amount. ActualizarCostoArticulo writes a cost into whichever article columns exist, and
 * CrearTransferencia validates stock, takes a folio and falls back to movement-only recording when
 * transfer tables are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Servicios;

namespace IxriZo.Inventario
{
    public static partial class InventarioService
    {
        /// <summary>
        /// Reversa una línea ya aplicada (Cancelación: entrada o devolución): invierte el
        /// movimiento y ajusta la existencia DENTRO de la transacción del llamador.
        /// Si la línea es talla-aware delega a <see cref="MovimientoTallaService"/>
        /// asumiendo el signo del movimiento.
        /// <para>
        /// Adicionalmente, cuando la reversa suma existencia, <b>re-ingresa</b> las
        /// piezas al snapshot de costo del artículo.
        /// </para>
        /// </summary>
        internal static void AsentarReversa(ReversaLinea linea, int idDocumento,
                                             string origenDocumento, int idUsuario,
                                             string observaciones, SqlTransaction trx)
        {
            // The movement type follows the line's direction. The movement row stores the absolute
            // quantity, while the signed linea.Cantidad drives the stock change further down.
            char tipoMovimiento = linea.EsEntrada ? 'D' : 'S';
            decimal cantidadMov = linea.CantidadAbsoluta;
            // A zero auxiliary quantity becomes null, so no auxiliary figure is recorded; any
            // other value is stored as its absolute value.
            decimal? cantidadAuxMov = linea.CantidadAuxiliar != 0m ? linea.CantidadAuxiliarAbsoluta : (decimal?)null;
            // Size-aware lines end here after the size service call. The plain-stock, auxiliary
            // and cost-snapshot steps below never run for them.
            if (linea.IdArticuloTalla.HasValue)
            {
                MovimientoTallaService.RegistrarMovimientoTalla(
                    tipoMovimiento: tipoMovimiento,
                    idArticulo: linea.IdArticulo,
                    idAlmacen: linea.IdAlmacen,
                    idArticuloTalla: linea.IdArticuloTalla.Value,
                    cantidad: cantidadMov,
                    idDocumento: idDocumento,
                    origenDocumento: origenDocumento,
                    idUsuario: idUsuario,
                    observaciones: observaciones,
                    trx: trx);
                return;
            }

            // Both balances are read and computed under the same transaction, so the movement row
            // records the balance the update will produce. Example: existence 10 with Cantidad -3
            // gives 7; with Cantidad +3 it gives 13.
            decimal existenciaAnterior = ObtenerExistenciaEnTrx(linea.IdArticulo, linea.IdAlmacen, trx);
            decimal delta = linea.Cantidad;
            decimal existenciaNueva = existenciaAnterior + delta;

            decimal? auxAnterior = null;
            decimal? auxNueva = null;
            decimal? deltaAux = null;
            // Auxiliary balances are tracked only when the line has a non-zero auxiliary quantity
            // and the existences table has the auxiliary column. Otherwise all three stay null and
            // ActualizarExistencias receives no auxiliary delta.
            if (cantidadAuxMov.HasValue && ExistenciasTieneColumnaAux(trx))
            {
                auxAnterior = ObtenerExistenciaAuxiliarEnTrx(linea.IdArticulo, linea.IdAlmacen, trx);
                deltaAux = linea.CantidadAuxiliar;        // firmado: la reversa invierte el sentido auxiliar
                auxNueva = auxAnterior + deltaAux;
            }

            // The row stores the unsigned quantity together with the signed before/after balances
            // computed above, for both the main and the auxiliary units.
            InsertarMovimientoInventario(
                tipoMovimiento: tipoMovimiento,
                idArticulo: linea.IdArticulo,
                idAlmacen: linea.IdAlmacen,
                cantidad: cantidadMov,
                existenciaAnterior: existenciaAnterior,
                existenciaNueva: existenciaNueva,
                idDocumento: idDocumento,
                origenDocumento: origenDocumento,
                idUsuario: idUsuario,
                observaciones: observaciones,
                trx: trx,
                cantidadAuxiliar: cantidadAuxMov,
                existenciaAuxAnterior: auxAnterior,
                existenciaAuxNueva: auxNueva);

            // Applies the signed delta. This call passes permitirArticuloConTallas true, while the
            // per-document reversal below passes false.
            ActualizarExistencias(linea.IdArticulo, linea.IdAlmacen, delta, trx, deltaAux, permitirArticuloConTallas: true);

            // ── Re-ingreso al snapshot ────────────────────────────────────────────
            // Solo cuando la pieza VUELVE al almacén. El costo se pasa en 0 para que
            // el servicio resuelva uno real en vez de re-ingresar a $0.
            if (delta > 0m)
                CostoSnapshotService.ReingresarResolviendoCosto(
                    trx.Connection, trx, linea.IdArticulo, linea.IdAlmacen,
                    cantidadMov, 0m);
        }

        /// <summary>
        /// Reversa los movimientos de entrada generados por el documento indicado
        /// (ej: id_documento = id de la compra cancelada). Returns la cantidad de
        /// movimientos revertidos.
        /// </summary>
        public static int RegistrarReversionEntradaPorDocumento(
            int idDocumento,
            string origenDocumento,
            string? observaciones = null,
            SqlTransaction? trx = null)
        {
            // Both arguments are validated before any connection is opened, so bad input never
            // starts a transaction.
            if (idDocumento <= 0)
                throw new ArgumentException("El id_documento debe ser mayor a cero.", nameof(idDocumento));
            if (string.IsNullOrWhiteSpace(origenDocumento))
                throw new ArgumentException("El origen_documento es obligatorio.", nameof(origenDocumento));

            // With no transaction supplied, the method owns a new connection and transaction and
            // handles commit, rollback and disposal itself. With a supplied transaction it reuses
            // that connection and leaves all three to the caller.
            bool ownTrx = trx == null;
            SqlConnection con = trx?.Connection ?? SqlConnectionFactory.OpenNew("RegistrarReversionEntradaPorDocumento", "C:\\ixrizo-inst\\IxriZo\\Inventario\\InventarioService.cs")!;
            SqlTransaction tx = trx ?? con.BeginTransaction();
            try
            {
                // Agrupar por (artículo, almacén): cuánto entró, salió y se reingresó
                // con este documento, en total y en la parte auxiliar.
                bool tieneAux   = MovimientosTieneColumnasAux(tx);
                // Without the auxiliary columns in movimientos_inventario, the auxiliary sums are
                // taken over a literal 0, so the same query text runs on both schemas.
                string exprAux  = tieneAux ? "ISNULL(cantidad_auxiliar,0)" : "0";
                // Entradas sums 'C'/'E' rows, and Salidas sums rows whose type is outside
                // 'C','D','P','E','I', both under this document's origin. Reingresos sums the
                // listed incoming types stored under the cancellation origin. UPDLOCK, HOLDLOCK
                // keeps the matched rows locked until the transaction ends.
                string sql = $@"
                    SELECT id_articulo, id_almacen,
                           SUM(CASE WHEN origen_documento = @Origen AND tipo_movimiento IN ('C','E') THEN cantidad ELSE 0 END) AS Entradas,
                           SUM(CASE WHEN origen_documento = @Origen AND tipo_movimiento NOT IN ('C','D','P','E','I') THEN cantidad ELSE 0 END) AS Salidas,
                           SUM(CASE WHEN origen_documento = @OrigenCancel AND tipo_movimiento IN ('C','D','P','E','I') THEN cantidad ELSE 0 END) AS Reingresos,
                           SUM(CASE WHEN origen_documento = @Origen AND tipo_movimiento IN ('C','E') THEN {exprAux} ELSE 0 END) AS AuxEntradas,
                           SUM(CASE WHEN origen_documento = @Origen AND tipo_movimiento NOT IN ('C','D','P','E','I') THEN {exprAux} ELSE 0 END) AS AuxSalidas,
                           SUM(CASE WHEN origen_documento = @OrigenCancel AND tipo_movimiento IN ('C','D','P','E','I') THEN {exprAux} ELSE 0 END) AS AuxReingresos
                    FROM movimientos_inventario WITH (UPDLOCK, HOLDLOCK)
                    WHERE id_documento = @IdDoc AND origen_documento IN (@Origen, @OrigenCancel)
                    GROUP BY id_articulo, id_almacen";

                // Solo una compra tiene reingresos de cancelación que descontar.
                bool esCompra = string.Equals(origenDocumento, "Compra", StringComparison.OrdinalIgnoreCase);
                // renglones holds one aggregate per article and warehouse; pendientes collects the
                // computed withdrawals that are posted afterwards.
                var renglones = new List<(int art, int alm, decimal entradas, decimal salidas, decimal reingresos, decimal auxEntradas, decimal auxSalidas, decimal auxReingresos)>();
                var pendientes = new List<(int idArticulo, int idAlmacen, decimal cantidad, decimal? cantidadAux)>();
                using (SqlCommand cmd = new SqlCommand(sql, con, tx))
                {
                    cmd.Parameters.AddWithValue("@IdDoc", idDocumento);
                    cmd.Parameters.AddWithValue("@Origen", origenDocumento);
                    // When origenDocumento is not "Compra" (case-insensitive), @OrigenCancel gets
                    // a different literal, so Reingresos and AuxReingresos sum only rows stored
                    // under that literal.
                    cmd.Parameters.AddWithValue("@OrigenCancel", esCompra ? "CancelacionDevolucion" : "(sin reingreso)");
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Auxiliary sums are read only when the columns exist; otherwise zeros
                            // are stored so the split below treats both schemas alike.
                            renglones.Add((
                                Convert.ToInt32(rd["id_articulo"]),
                                Convert.ToInt32(rd["id_almacen"]),
                                Convert.ToDecimal(rd["Entradas"]),
                                Convert.ToDecimal(rd["Salidas"]),
                                Convert.ToDecimal(rd["Reingresos"]),
                                tieneAux ? Convert.ToDecimal(rd["AuxEntradas"])  : decimal.Zero,
                                tieneAux ? Convert.ToDecimal(rd["AuxSalidas"])   : decimal.Zero,
                                tieneAux ? Convert.ToDecimal(rd["AuxReingresos"]): decimal.Zero));
                        }
                    }
                }

                // Por artículo: reparte por almacén cuánto hay que sacar en total y,
                // si existen las columnas auxiliares, cuánto de la parte auxiliar.
                var grupos = from r in renglones
                             group r by r.art into g
                             orderby g.Key
                             select g;
                // Articles are processed in ascending id order. Repartir receives all warehouses
                // of one article at once and returns a per-warehouse amount to withdraw; the
                // auxiliary part is split separately from the same rows' auxiliary sums.
                foreach (var grupo in grupos)
                {
                    IReadOnlyList<(int idAlmacen, decimal cantidad)> retirar = IxriZo.Core.Compras.CancelacionCompraInventario.Repartir(
                        grupo.Select(r => new IxriZo.Core.Compras.CancelacionCompraInventario.RenglonAlmacen(
                            r.alm, r.entradas, r.salidas, r.reingresos)));
                    IReadOnlyList<(int idAlmacen, decimal cantidad)> retirarAux = tieneAux
                        ? IxriZo.Core.Compras.CancelacionCompraInventario.Repartir(
                            grupo.Select(r => new IxriZo.Core.Compras.CancelacionCompraInventario.RenglonAlmacen(
                                r.alm, r.auxEntradas, r.auxSalidas, r.auxReingresos)))
                        : System.Array.Empty<(int idAlmacen, decimal cantidad)>();
                    foreach (var e in retirar)
                    {
                        int idAlmacen = e.idAlmacen;
                        decimal stockRetirar = e.cantidad;
                        // Only warehouses returned by the main split are posted. Their auxiliary
                        // amount is summed from the auxiliary split and becomes null when not
                        // positive. Example: retirarAux [(3, 2)] gives 2 for warehouse 3, but 0
                        // and then null for warehouse 5.
                        decimal auxRetirar = retirarAux.Where(x => x.idAlmacen == idAlmacen).Sum(x => x.cantidad);
                        pendientes.Add((grupo.Key, idAlmacen, stockRetirar,
                            auxRetirar > 0m ? auxRetirar : (decimal?)null));
                    }
                }

                int cuenta = 0;
                // Falls back to user id 1 when no current user is set.
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                foreach (var pendiente in pendientes)
                {
                    // Zero or negative withdrawals are skipped and not counted, so the return
                    // value reports only movements actually inserted.
                    if (pendiente.cantidad <= 0m) continue;

                    // Example: existence 12 and a pending 5 give existenciaNueva 7. The row
                    // records the positive 5, and ActualizarExistencias receives -5.
                    decimal existenciaAnterior = ObtenerExistenciaEnTrx(pendiente.idArticulo, pendiente.idAlmacen, tx);
                    decimal existenciaNueva = existenciaAnterior - pendiente.cantidad;

                    decimal? auxAnterior = null;
                    decimal? auxNueva = null;
                    decimal? deltaAux = null;
                    // The auxiliary balance is adjusted only for a non-zero auxiliary amount when
                    // the existences table has that column. The subtraction mirrors the main stock
                    // change.
                    if (pendiente.cantidadAux.HasValue && pendiente.cantidadAux.Value != 0m && ExistenciasTieneColumnaAux(tx))
                    {
                        auxAnterior = ObtenerExistenciaAuxiliarEnTrx(pendiente.idArticulo, pendiente.idAlmacen, tx);
                        deltaAux = -pendiente.cantidadAux.Value;
                        auxNueva = auxAnterior + deltaAux;
                    }

                    // Movements are posted under the original document id and origin with type
                    // 'S'. A purchase-cancellation text is used when no observations are given.
                    InsertarMovimientoInventario(
                        tipoMovimiento: 'S',
                        idArticulo: pendiente.idArticulo,
                        idAlmacen: pendiente.idAlmacen,
                        cantidad: pendiente.cantidad,
                        existenciaAnterior: existenciaAnterior,
                        existenciaNueva: existenciaNueva,
                        idDocumento: idDocumento,
                        origenDocumento: origenDocumento,
                        idUsuario: idUsuario,
                        observaciones: observaciones ?? "Salida por cancelación de compra",
                        trx: tx,
                        cantidadAuxiliar: pendiente.cantidadAux,
                        existenciaAuxAnterior: auxAnterior,
                        existenciaAuxNueva: auxNueva);

                    // Stock is updated right after its movement row, so cuenta counts only pairs
                    // that both completed without an exception.
                    ActualizarExistencias(pendiente.idArticulo, pendiente.idAlmacen, -pendiente.cantidad, tx, deltaAux, permitirArticuloConTallas: false);
                    cuenta++;
                }

                // Commits only an owned transaction; a caller-supplied one stays open for the
                // caller to finish.
                if (ownTrx) tx.Commit();
                return cuenta;
            }
            catch
            {
                // A rollback failure is only logged at debug level, so the exception rethrown is
                // the original one.
                if (ownTrx)
                {
                    try { tx.Rollback(); }
                    catch (Exception ex) { AppLogger.Debug($"[InventarioService] {ex.Message}"); }
                }
                throw;
            }
            finally
            {
                // Disposes the transaction before its connection, and only when this method
                // created both.
                if (ownTrx)
                {
                    tx.Dispose();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// Actualiza <c>costo</c> y, si existe, <c>ultimo_costo</c> en la ficha del artículo.
        /// Best-effort: cualquier error se traga.
        /// Solo actualiza si <c>costoUnitario &gt; 0</c>.
        /// </summary>
        public static void ActualizarCostoArticulo(int idArticulo, decimal costoUnitario,
            SqlTransaction? trx = null)
        {
            // Non-positive ids or costs return before any connection is opened, so a zero cost
            // never overwrites a stored one.
            if (idArticulo <= 0 || costoUnitario <= 0m) return;

            bool ownTrx = trx == null;
            SqlConnection con = trx?.Connection ?? SqlConnectionFactory.OpenNew("ActualizarCostoArticulo", "C:\\ixrizo-inst\\IxriZo\\Inventario\\InventarioService.cs")!;
            SqlTransaction tx = trx ?? con.BeginTransaction();
            try
            {
                // Column names are resolved against the Articulos table's real columns by trying
                // several spellings. The updates below run only when the id column and their
                // target column resolve to non-blank names.
                var cols = ObtenerColumnasTabla("Articulos", tx);
                string colId   = BuscarColumna(cols, "IdArticulo", "id_articulo", "articulo_id", "id");
                string colEst  = BuscarColumna(cols, "Costo", "costo", "CostoCompra", "costo_compra");
                string colUlt  = BuscarColumna(cols, "UltimoCosto", "ultimo_costo", "CostoUltimo", "costo_ultimo");
                string colFec  = BuscarColumna(cols, "FechaUltimoCosto", "fecha_ultimo_costo",
                    "FechaCosto", "fecha_costo", "FechaActualizacionCosto", "fecha_actualizacion_costo");

                if (!string.IsNullOrWhiteSpace(colId) && !string.IsNullOrWhiteSpace(colEst))
                {
                    // When a date column resolves, the same statement stamps it with the SQL
                    // expression from HorarioSistema.SqlAhora(). Column names are bracketed, and
                    // the cost and id go in as parameters.
                    using var cmd = new SqlCommand(string.IsNullOrWhiteSpace(colFec)
                        ? $"UPDATE Articulos SET [{colEst}] = @Costo WHERE [{colId}] = @IdArticulo"
                        : $"UPDATE Articulos SET [{colEst}] = @Costo, [{colFec}] = {IxriZo.Configuracion.HorarioSistema.SqlAhora()} WHERE [{colId}] = @IdArticulo", con, tx);
                    cmd.Parameters.AddWithValue("@Costo", costoUnitario);
                    cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                    cmd.ExecuteNonQuery();
                }
                // The last-cost update runs only when that column differs from the cost column, so
                // a table where both resolve to the same name is written only once.
                if (!string.IsNullOrWhiteSpace(colId) && !string.IsNullOrWhiteSpace(colUlt)
                    && !string.Equals(colUlt, colEst, StringComparison.OrdinalIgnoreCase))
                {
                    using var cmd = new SqlCommand(string.IsNullOrWhiteSpace(colFec)
                        ? $"UPDATE Articulos SET [{colUlt}] = @Costo WHERE [{colId}] = @IdArticulo"
                        : $"UPDATE Articulos SET [{colUlt}] = @Costo, [{colFec}] = {IxriZo.Configuracion.HorarioSistema.SqlAhora()} WHERE [{colId}] = @IdArticulo", con, tx);
                    cmd.Parameters.AddWithValue("@Costo", costoUnitario);
                    cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                    cmd.ExecuteNonQuery();
                }

                if (ownTrx) tx.Commit();
            }
            catch
            {
                // Errors roll back an owned transaction and go no further. With a caller's
                // transaction nothing is rolled back here, and the caller proceeds without an
                // exception.
                if (ownTrx)
                {
                    try { tx.Rollback(); }
                    catch (Exception ex) { AppLogger.Debug($"[InventarioService] {ex.Message}"); }
                }
                // best-effort: no re-throw.
            }
            finally
            {
                if (ownTrx)
                {
                    tx.Dispose();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// Rejects identical warehouses and an empty line list, then checks origin stock before any
        /// connection opens. Shortages throw InvalidOperationException listing each missing
        /// article. The transfer itself runs on a connection this method opens and disposes.
        /// </summary>
        public static TransferenciaResultado CrearTransferencia(
            int idAlmacenOrigen,
            int idAlmacenDestino,
            List<LineaTransferencia> lineas,
            string observaciones,
            string? origenDocumento = null,
            Action<SqlConnection, SqlTransaction, string>? dentroDeTransaccion = null,
            string? referencia = null)
        {
            if (idAlmacenOrigen == idAlmacenDestino)
                throw new InvalidOperationException("El almacén origen y destino no pueden ser el mismo.");
            if (lineas.Count == 0)
                throw new InvalidOperationException("Debe agregar al menos un artículo a la transferencia.");

            var faltantes = ValidarStockDisponible(idAlmacenOrigen, lineas);
            if (faltantes.Count > 0)
            {
                throw new InvalidOperationException(
                    "No hay stock suficiente para los siguientes artículos:\n\n" +
                    string.Join("\n", faltantes) +
                    "\n\nPara seguir: capture primero la entrada de esa mercancía, o marque el artículo con «Permite venta sin existencia» (ficha del artículo → Configuración), o encienda «Permitir inventario negativo» (Configuración → Movimientos → Inventario).");
            }

            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // The folio is generated once, before the connection opens, so the table-based path
            // and the fallback path both record the same folio.
            string folio = GenerarFolioTransferencia();

            using SqlConnection con = SqlConnectionFactory.OpenNew("CrearTransferencia", "C:\\ixrizo-inst\\IxriZo\\Inventario\\InventarioService.cs");
            try
            {
                return CrearTransferenciaConTablas(origenDocumento, con, idAlmacenOrigen, idAlmacenDestino, lineas,
                    observaciones, idUsuario, folio, dentroDeTransaccion, referencia);
            }
            catch (SqlException ex) when (ex.Number == 207 || ex.Number == 208)
            {
                // Tablas o columnas de traspaso aún no existen: se registra la
                // transferencia solo con movimientos de inventario.
                AppLogger.Debug($"[InventarioService] Tablas de traspaso no disponibles ({ex.Number}): {ex.Message}");
                // The fallback reuses the same open connection. Only SQL errors 207 and 208 reach
                // it; every other exception propagates to the caller.
                return CrearTransferenciaSoloMovimientos(con, idAlmacenOrigen, idAlmacenDestino, lineas,
                    observaciones, idUsuario, folio, dentroDeTransaccion, referencia);
            }
        }

        /// <summary>
        /// Reads the cash-register and store ids from the cash context and asks FolioService for a
        /// series "X" folio. If folio generation throws, the method returns "TR-" followed by a
        /// 14-digit local timestamp. The ids are unwrapped before the try, so missing ids throw
        /// instead of falling back.
        /// </summary>
        private static string GenerarFolioTransferencia()
        {
            var resCaja = IxriZo.Configuracion.ContextoCaja.EfectivoRequerido();
            int idCaja = resCaja.IdCaja!.Value;
            int idTienda = resCaja.IdTienda!.Value;
            try { return new FolioService().GenerarFolio("X", idCaja, idTienda); }
            catch { return "TR-" + IxriZo.Configuracion.HorarioSistema.Ahora().ToString("yyyyMMddHHmmss"); }
        }
    }
}
