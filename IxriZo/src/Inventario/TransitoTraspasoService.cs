/*
 * Records the arrival of in-transit transfers in SQL Server. It reads the transfer header and
 * detail rows, asks TransitoTraspaso how each captured quantity splits between destination, origin
 * and merma, then posts inventory entries through InventarioService and adds the quantities to the
 * detail columns. Receiving and cancelling each run in one transaction that first locks the header
 * and detail rows, so all postings and column updates of a call commit or roll back together.
 * Optional columns such as CantidadDevuelta, the talla column and the movimientos_inventario folio
 * columns are probed with COL_LENGTH first, falling back to a narrower query, a default or a false
 * answer. The on/off switch is read from configuration once and cached until Refrescar clears it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Recepción de traspasos «En tránsito».
    ///
    /// Con la clave activa, lo que de verdad llegó se captura por renglón: lo recibido entra al
    /// destino, lo devuelto regresa al origen y la merma no entra. Lo que no llegó puede
    /// cancelarse y vuelve al origen.
    ///
    /// El interruptor va apagado por omisión.
    /// </summary>
    public static class TransitoTraspasoService
    {
        /// <summary>
        /// Configuration key whose value Activo parses into the on/off switch.
        /// </summary>
        public const string ClaveActiva = "INV_TRASPASO_EN_TRANSITO";

        /// <summary>
        /// Guards _activo so the first configuration read and Refrescar never interleave across
        /// threads.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Null means not read yet; once set, Activo returns it without touching configuration
        /// again.
        /// </summary>
        private static bool? _activo;

        /// <summary>Se lee una vez de la configuración y queda en caché.</summary>
        public static bool Activo
        {
            get
            {
                lock (_lock)
                {
                    if (_activo.HasValue) return _activo.Value;
                    bool v = false;
                    try
                    {
                        // A missing key yields an empty string, which matches none of the accepted
                        // values and leaves the switch off.
                        string raw = (new ConfigService().Get(ClaveActiva) ?? "").Trim();
                        // Accepted values after trimming are TRUE, SI and SÍ in any letter case,
                        // or exactly 1; for example " si " gives true, while "yes" or "01" give
                        // false.
                        v = raw.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                            || raw == "1"
                            || raw.Equals("SI", StringComparison.OrdinalIgnoreCase)
                            || raw.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        // A failing configuration read is only logged; v stays false and that
                        // false is cached below until Refrescar is called.
                        AppLogger.Debug("[TransitoTraspasoService] " + ex.Message);
                    }
                    _activo = v;
                    return v;
                }
            }
        }

        /// <summary>Olvida el valor para que la siguiente consulta vuelva a las Configuraciones.</summary>
        public static void Refrescar()
        {
            // Setting null rather than false makes the next Activo call read the configuration
            // again.
            lock (_lock) _activo = null;
        }

        // ── Esquema ─────────────────────────────────────────────────────────

        public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
        {
            // Pass trx when the connection already has a transaction open, since SqlClient rejects
            // commands on such a connection that are not enlisted in it; any exception answers
            // false, the same as a missing column.
            try
            {
                using var cmd = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','CantidadRecibida') IS NULL
                          OR COL_LENGTH('dbo.DetalleTransferencias','CantidadMerma') IS NULL
                         THEN 0 ELSE 1 END", cnn, trx);
                // Both CantidadRecibida and CantidadMerma must exist to get 1; if either is
                // missing the CASE gives 0.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Si el esquema tiene la columna CantidadDevuelta.</summary>
        public static bool HayDevolucionAlOrigen(SqlConnection cnn, SqlTransaction? trx = null)
        {
            try
            {
                // Only CantidadDevuelta is checked; callers use the answer to choose between that
                // column and a literal zero, and to decide whether returns to origin are written.
                using var cmd = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','CantidadDevuelta') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        // ── Lectura ─────────────────────────────────────────────────────────

        /// <summary>
        /// Renglones del traspaso y el estatus vigente. Sin esquema nuevo la lista va vacía.
        /// </summary>
        public static List<RenglonTransito> Renglones(int idTransferencia, out string estatus)
        {
            // Assigned up front because an out parameter must be set even when the try block fails
            // early; an unknown transfer also leaves it empty, since ExecuteScalar then returns
            // null.
            estatus = string.Empty;
            var list = new List<RenglonTransito>();
            try
            {
                // Opens its own connection with no transaction, so the rows read here are not
                // locked and may change before a later Recibir or Cancelar call.
                using var cnn = SqlConnectionFactory.OpenNew();

                using (var cm = new SqlCommand(
                    "SELECT ISNULL(Estatus,'') FROM dbo.Transferencias WHERE IdTransferencia = @id", cnn))
                {
                    cm.Parameters.AddWithValue("@id", idTransferencia);
                    estatus = (cm.ExecuteScalar()?.ToString() ?? string.Empty);
                }

                // The status is still returned when the new columns are missing; only the row list
                // stays empty.
                if (!EsquemaDisponible(cnn)) return list;

                bool hayDev = HayDevolucionAlOrigen(cnn);
                // Without CantidadDevuelta a literal decimal zero keeps ordinal 7 a decimal, so
                // GetDecimal(7) below still works.
                string cols = hayDev ? "ISNULL(d.CantidadDevuelta,0)" : "CAST(0 AS DECIMAL(18,4))";

                using var rd = new SqlCommand(
                    $@"
SELECT d.IdDetalleTransferencia, d.IdArticulo,
       ISNULL(a.Clave,'')  AS Clave,
       ISNULL(a.Nombre,'') AS Nombre,
       ISNULL(d.Cantidad,0)         AS Enviado,
       ISNULL(d.CantidadRecibida,0) AS Recibido,
       ISNULL(d.CantidadMerma,0)    AS Merma,
       {cols}                     AS Devuelto
FROM dbo.DetalleTransferencias d
LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
WHERE d.IdTransferencia = @id
ORDER BY d.IdDetalleTransferencia", cnn);
                rd.Parameters.AddWithValue("@id", idTransferencia);
                // Ordinals in the loop follow the SELECT list: detail id, article, Clave, Nombre,
                // then sent, received, merma and returned.
                using var r = rd.ExecuteReader();
                while (r.Read())
                {
                    // ISNULL on the text and quantity columns means GetString and GetDecimal meet
                    // no database null there; the article join is LEFT, so a missing article gives
                    // empty Clave and Nombre.
                    list.Add(new RenglonTransito
                    {
                        IdDetalle   = r.GetInt32(0),
                        IdArticulo  = r.GetInt32(1),
                        Clave       = r.GetString(2),
                        Descripcion = r.GetString(3),
                        Enviado     = r.GetDecimal(4),
                        Recibido    = r.GetDecimal(5),
                        Merma       = r.GetDecimal(6),
                        Devuelto    = r.GetDecimal(7),
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; rows already read before the failure stay in
                // the returned list.
                AppLogger.Warn("[TransitoTraspasoService.Renglones] " + ex.Message);
            }
            return list;
        }

        // ── Recibir con reconteo ────────────────────────────────────────────

        /// <summary>
        /// Al destino lo que de verdad se vio; lo devuelto regresa al origen y la merma no entra.
        /// La distribución la da TransitoTraspaso.Recibir; aquí se ejecuta y se escriben las tres
        /// columnas.
        /// </summary>
        public static (int renglones, decimal AlDestino, decimal Perdido, string Estatus) Recibir(
            int idTransferencia, IEnumerable<RenglonTransito> renglones, int idUsuario)
        {
            // Owns the connection and the transaction, so the locks taken in RecibirEnTrx last
            // until commit or rollback.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                var res = RecibirEnTrx(cnn, trx, idTransferencia, renglones, idUsuario);
                // Commit happens only after RecibirEnTrx has written the rows and the header
                // status.
                trx.Commit();
                return res;
            }
            catch
            {
                // A rollback failure is ignored so the original exception is the one that reaches
                // the caller.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Runs the whole receipt inside the caller's transaction and commits nothing itself. The
        /// tuple carries the number of rows that changed, the total sent to destination, the total
        /// merma in the third element, and the new header status.
        /// </summary>
        internal static (int renglones, decimal alDestino, decimal devuelto, string estatus) RecibirEnTrx(
            SqlConnection cnn, SqlTransaction trx, int idTransferencia,
            IEnumerable<RenglonTransito> renglones, int idUsuario)
        {
            // A non-positive idUsuario falls back to the logged-in user, and to user 1 when there
            // is none.
            int  usuario = idUsuario > 0 ? idUsuario : (Program.UsuarioActual?.IdUsuario ?? 1);

            // Reading the header takes the update lock on the transfer row, so a second receipt or
            // cancellation of the same transfer waits until this transaction ends.
            var (estatusActual, idOrigen, idDestino, folio) = LeerCabecera(cnn, trx, idTransferencia);
            bool hayDev = HayDevolucionAlOrigen(cnn, trx);
            // Ledger rows keyed by IdDetalleTransferencia and read under update lock; they hold
            // the stored quantities, while the caller's rows only carry what is captured now.
            var renglones_lib = LeerRenglones(cnn, trx, idTransferencia, hayDev);

            decimal enTransito = 0m;
            // The in-transit total over all ledger rows, not only the captured ones, is what
            // PuedeRecibir judges together with the status.
            foreach (RenglonLibro r in renglones_lib.Values) enTransito += r.EnTransito;

            PlanAccionTraspaso permiso = TransitoTraspaso.PuedeRecibir(estatusActual, enTransito);
            // A refused receipt throws before any write, and the wrapper rolls back.
            if (!permiso.SePuede) throw new InvalidOperationException(permiso.Motivo);

            // El sello, la nota y la referencia salen de la salida que registró el origen.
            SalidaDelTraspaso salida = LeerSalida(cnn, trx, folio, idOrigen);

            string? folioDestino = null;
            int recibidos = 0;
            decimal summAlDestino = 0m, summMerma = 0m;

            // A null list is treated as empty, which still runs the status recalculation below.
            foreach (RenglonTransito row in renglones ?? new List<RenglonTransito>())
            {
                // Captured rows whose IdDetalle is not in this transfer's ledger are skipped, so
                // they cannot touch another transfer's detail.
                if (!renglones_lib.TryGetValue(row.IdDetalle, out RenglonLibro r)) continue;

                // Without the CantidadDevuelta column any captured return is set to zero, since
                // there is nowhere to record it.
                decimal devueltoAhora = hayDev ? row.DevueltoAhora : 0m;

                decimal recibido, merma, devuelto;

                // Un renglón que ya entró al destino por talla no vuelve a mover inventario:
                // solo se marca lo recibido.
                if (!r.YaSalioAlgo
                    && r.IdTalla.HasValue
                    && r.EnTransito > 0
                    && YaEntroAlDestino(cnn, trx, folio, idDestino, r.IdArticulo, r.IdTalla.Value))
                {
                    // Here the destination already has an E movement for this folio, article and
                    // talla while nothing is recorded on the row yet; RecibirRenglonYaEnDestino
                    // decides how much to mark, and no inventory entry, merma or return is posted.
                    PlanRenglonYaEnDestino vuelta = TransitoTraspaso.RecibirRenglonYaEnDestino(
                        r.Clave, r.EnTransito, row.RecibeAhora, row.MermaAhora, devueltoAhora);

                    if (vuelta.Rechaza) throw new InvalidOperationException(vuelta.Motivo);
                    // A zero mark means nothing to record, so the row is left untouched and not
                    // counted.
                    if (vuelta.MarcarRecibido <= 0m) continue;

                    recibido = vuelta.MarcarRecibido;
                    merma    = 0m;
                    devuelto = 0m;
                }
                else
                {
                    // The second argument is what the row already accounts for: 4 received, 1
                    // merma and 0 returned pass 5, and the captured quantities are split into
                    // destination, merma and origin against it.
                    PlanRenglonRecepcion plan = TransitoTraspaso.Recibir(new RenglonRecepcion(
                        r.Enviado, r.Recibido + r.Merma + r.Devuelto, row.RecibeAhora, row.MermaAhora, devueltoAhora));

                    // A plan with nothing to move leaves the row untouched and out of the count.
                    if (plan.AlDestino <= 0m && plan.Merma <= 0m && plan.AlOrigen <= 0m) continue;

                    recibido = plan.AlDestino;
                    merma    = plan.Merma;
                    devuelto = plan.AlOrigen;

                    if (recibido > 0m)
                    {
                        // Cost is planned for the received quantity before the destination entry
                        // is posted and applied only after it, all inside the same transaction.
                        var plCosto = CostosService.PlanearCostoAlDestino(cnn, trx,
                            r.IdArticulo, idOrigen, idDestino, recibido);

                        // The destination folio is looked up or generated once, on the first row
                        // that sends stock to destination, and reused for every later row of this
                        // call.
                        folioDestino ??= FolioDestinoDelTraspaso(cnn, trx, folio, idDestino);
                        // The entry carries the origin's sello, note and reference, tying the
                        // destination movement to the same transfer folio.
                        InventarioService.RegistrarEntradaDeTraspasoEnTrx(
                            r.IdArticulo, r.IdTalla, idDestino, recibido,
                            salida.Sello, folio, folioDestino, salida.Nota, salida.Referencia, usuario, trx);
                        CostosService.AplicarCostoAlDestino(cnn, trx, plCosto);
                    }

                    // Returned quantity re-enters the origin warehouse with no destination folio
                    // and the return note; merma posts no movement at all.
                    if (devuelto > 0m)
                    {
                        // El sello y la referencia son los del traspaso.
                        InventarioService.RegistrarEntradaDeTraspasoEnTrx(
                            r.IdArticulo, r.IdTalla, idOrigen, devuelto,
                            salida.Sello, folio, null,
                            TransitoTraspaso.NotaRegresoAlOrigen(folio),
                            salida.Referencia, usuario, trx);
                    }
                }

                // Quantities are added to what is stored, not overwritten: a row holding 4
                // received that gets 3 now ends at 7. The returned column is only touched when it
                // exists.
                using (var up = new SqlCommand(
                    "UPDATE dbo.DetalleTransferencias SET CantidadRecibida = ISNULL(CantidadRecibida,0) + @rec, " +
                    "CantidadMerma    = ISNULL(CantidadMerma,0) + @mer" +
                    (hayDev ? ", CantidadDevuelta = ISNULL(CantidadDevuelta,0) + @dev" : "") +
                    " WHERE IdDetalleTransferencia = @id", cnn, trx))
                {
                    up.Parameters.AddWithValue("@rec", recibido);
                    up.Parameters.AddWithValue("@mer", merma);
                    if (hayDev) up.Parameters.AddWithValue("@dev", devuelto);
                    up.Parameters.AddWithValue("@id", row.IdDetalle);
                    up.ExecuteNonQuery();
                }

                // Only rows that reached the update are summed and counted.
                summAlDestino += recibido;
                summMerma     += merma;
                recibidos++;
            }

            decimal restante = 0m;
            // Remaining in transit is summed in SQL over every detail row of the transfer,
            // including rows not captured in this call, and sees the updates just made in this
            // transaction.
            using (var cm = new SqlCommand(
                "SELECT ISNULL(SUM(" + TransitoTraspaso.EnTransitoSqlPositivo(string.Empty, hayDev) + "),0) " +
                "FROM dbo.DetalleTransferencias WHERE IdTransferencia = @id", cnn, trx))
            {
                cm.Parameters.AddWithValue("@id", idTransferencia);
                restante = Convert.ToDecimal(cm.ExecuteScalar() ?? 0m);
            }

            // The new status comes from that remainder alone, not from what was captured in this
            // call.
            string nuevoEstatus = TransitoTraspaso.EstatusTrasRecibir(restante);
            // FechaRecepcion is stamped only when the status becomes Recibida; the timestamp is an
            // SQL expression from HorarioSistema placed into the statement, not a parameter.
            using (var upT = new SqlCommand(
                "UPDATE dbo.Transferencias SET Estatus = @e" +
                (nuevoEstatus == "Recibida" ? ", FechaRecepcion = " + HorarioSistema.SqlAhora() : "") +
                " WHERE IdTransferencia = @id", cnn, trx))
            {
                upT.Parameters.AddWithValue("@e", nuevoEstatus);
                upT.Parameters.AddWithValue("@id", idTransferencia);
                upT.ExecuteNonQuery();
            }

            return (recibidos, summAlDestino, summMerma, nuevoEstatus);
        }

        // ── Cancelar lo que no llegó ────────────────────────────────────────

        /// <summary>
        /// Lo que sigue en tránsito vuelve al origen y el traspaso queda cancelado.
        /// </summary>
        public static (int renglones, decimal devuelto) Cancelar(int idTransferencia, int idUsuario)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // As in Recibir, the transaction spans the whole call so the header and row locks hold
            // until commit or rollback.
            using var trx = cnn.BeginTransaction();
            try
            {
                var res = CancelarEnTrx(cnn, trx, idTransferencia, idUsuario);
                trx.Commit();
                return res;
            }
            catch
            {
                // Rollback errors are swallowed so the caller sees the original failure.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Sends every row still in transit back to the origin inside the caller's transaction and
        /// marks the transfer Cancelada; returns the number of rows returned and the summed
        /// quantity.
        /// </summary>
        internal static (int renglones, decimal devuelto) CancelarEnTrx(
            SqlConnection cnn, SqlTransaction trx, int idTransferencia, int idUsuario)
        {
            // Same user fallback as in receiving: the logged-in user, else 1.
            int usuario = idUsuario > 0 ? idUsuario : (Program.UsuarioActual?.IdUsuario ?? 1);

            var (estatusActual, idOrigen, idDestino, folio) = LeerCabecera(cnn, trx, idTransferencia);
            bool hayDev = HayDevolucionAlOrigen(cnn, trx);

            var cancelables = new List<(int IdDetalle, RenglonLibro Renglon)>();
            decimal total = 0m;
            // Only rows with something in transit are cancellable; two rows with 3 and 2 in
            // transit give two entries and a total of 5, while a fully received row is left out.
            foreach (var kv in LeerRenglones(cnn, trx, idTransferencia, hayDev))
                if (kv.Value.EnTransito > 0m) { cancelables.Add((kv.Key, kv.Value)); total += kv.Value.EnTransito; }

            // Status and in-transit total decide whether cancelling is allowed; a refusal throws
            // before anything is written.
            PlanAccionTraspaso permiso = TransitoTraspaso.PuedeCancelar(estatusActual, total);
            if (!permiso.SePuede) throw new InvalidOperationException(permiso.Motivo);

            // Every cancellable row is checked before any entry is posted, so one row already in
            // the destination aborts the whole cancellation with nothing written.
            foreach ((int IdDetalle, RenglonLibro Renglon) par in cancelables)
            {
                // Un renglón que ya entró al destino por talla no se puede cancelar: la entrada
                // al origen lo contaría dos veces.
                if (!par.Renglon.YaSalioAlgo && par.Renglon.IdTalla.HasValue
                    && YaEntroAlDestino(cnn, trx, folio, idDestino, par.Renglon.IdArticulo, par.Renglon.IdTalla.Value))
                {
                    throw new InvalidOperationException(
                        TransitoTraspaso.CancelarConRenglonYaEnDestino(par.Renglon.Clave).Motivo);
                }
            }

            // Read once and shared by all rows; the cancellation note replaces the origin's own
            // note.
            SalidaDelTraspaso salida = LeerSalida(cnn, trx, folio, idOrigen);
            string nota = TransitoTraspaso.NotaCancelacion(folio);

            foreach ((int IdDetalle, RenglonLibro Renglon) par in cancelables)
            {
                // Each row's full in-transit quantity re-enters the origin warehouse, with no
                // destination folio.
                InventarioService.RegistrarEntradaDeTraspasoEnTrx(
                    par.Renglon.IdArticulo, par.Renglon.IdTalla, idOrigen, par.Renglon.EnTransito,
                    salida.Sello, folio, null, nota, salida.Referencia, usuario, trx);

                // Without CantidadDevuelta the returned quantity is added to CantidadMerma
                // instead.
                using var up = new SqlCommand(
                    "UPDATE dbo.DetalleTransferencias SET " +
                    (hayDev ? "CantidadDevuelta = ISNULL(CantidadDevuelta,0) + @q " : "CantidadMerma = ISNULL(CantidadMerma,0) + @q ") +
                    "WHERE IdDetalleTransferencia = @id", cnn, trx);
                up.Parameters.AddWithValue("@q", par.Renglon.EnTransito);
                up.Parameters.AddWithValue("@id", par.IdDetalle);
                up.ExecuteNonQuery();
            }

            // The status becomes Cancelada once every cancellable row has been returned.
            using (var cm = new SqlCommand(
                "UPDATE dbo.Transferencias SET Estatus = @e WHERE IdTransferencia = @id", cnn, trx))
            {
                cm.Parameters.AddWithValue("@e", "Cancelada");
                cm.Parameters.AddWithValue("@id", idTransferencia);
                cm.ExecuteNonQuery();
            }

            // Reports the rows and total gathered before the writes, which are the quantities
            // posted.
            return (cancelables.Count, total);
        }

        // ── Lectura interna ─────────────────────────────────────────────────

        private static (string estatus, int idOrigen, int idDestino, string folio) LeerCabecera(
            SqlConnection cnn, SqlTransaction trx, int idTransferencia)
        {
            // UPDLOCK with ROWLOCK holds an update lock on this header row until the transaction
            // ends, serializing receipts and cancellations of the same transfer; a missing row
            // throws, and the folio is trimmed so a blank folio counts as empty in later checks.
            using var cm = new SqlCommand(
                "SELECT ISNULL(Estatus,''), IdAlmacenOrigen, IdAlmacenDestino, ISNULL(Folio,'') " +
                "FROM dbo.Transferencias WITH (UPDLOCK, ROWLOCK) WHERE IdTransferencia = @id", cnn, trx);
            cm.Parameters.AddWithValue("@id", idTransferencia);
            using var r = cm.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("El traspaso no existe.");
            return (r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetString(3).Trim());
        }

        /// <summary>
        /// Reads each detail row as stored, keyed by IdDetalleTransferencia, with update locks so
        /// their quantities cannot change before this transaction ends.
        /// </summary>
        private static Dictionary<int, RenglonLibro> LeerRenglones(
            SqlConnection cnn, SqlTransaction trx, int idTransferencia, bool hayDev)
        {
            // A literal decimal zero is selected when CantidadDevuelta is missing, keeping ordinal
            // 7 a decimal.
            string cols = hayDev ? "ISNULL(d.CantidadDevuelta,0)" : "CAST(0 AS DECIMAL(18,4))";

            // La talla solo se lee si la columna existe.
            string talla;
            using (var ccTalla = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','IdArticuloTalla') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            {
                // Without the talla column a typed null is selected, so IdTalla is null and the
                // by-talla destination checks are skipped for every row.
                talla = Convert.ToInt32(ccTalla.ExecuteScalar() ?? 0) == 1 ? "d.IdArticuloTalla" : "CAST(NULL AS INT)";
            }

            var lib = new Dictionary<int, RenglonLibro>();

            using var cm = new SqlCommand(
                $"SELECT d.IdDetalleTransferencia, d.IdArticulo, {talla}, ISNULL(a.Clave,''), ISNULL(d.Cantidad,0), " +
                $"ISNULL(d.CantidadRecibida,0), ISNULL(d.CantidadMerma,0), {cols} " +
                "FROM dbo.DetalleTransferencias d WITH (UPDLOCK) LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo WHERE d.IdTransferencia = @id", cnn, trx);
            cm.Parameters.AddWithValue("@id", idTransferencia);
            using var r = cm.ExecuteReader();
            // Ordinals follow the SELECT list, and only the talla is checked for null.
            while (r.Read())
                lib[r.GetInt32(0)] = new RenglonLibro(
                    IdArticulo: r.GetInt32(1),
                    IdTalla:    r.IsDBNull(2) ? (int?)null : r.GetInt32(2),
                    Clave:      r.GetString(3),
                    Enviado:    r.GetDecimal(4),
                    Recibido:   r.GetDecimal(5),
                    Merma:      r.GetDecimal(6),
                    Devuelto:   r.GetDecimal(7));
            return lib;
        }

        /// <summary>
        /// De dónde salió el traspaso: el sello, la nota y la referencia que toca a los
        /// movimientos de recepción, tomados de la primera salida del origen con ese folio.
        /// Sin folio o sin esa salida se usan los valores de transferencia.
        /// </summary>
        private static SalidaDelTraspaso LeerSalida(
            SqlConnection cnn, SqlTransaction trx, string folio, int idOrigen)
        {
            // Defaults used when there is no folio, no folio column or no matching outbound
            // movement: sello Transferencia, the reception note without origin observations, and
            // no reference.
            var resultado = new SalidaDelTraspaso(
                Sello: "Transferencia",
                Nota: TransitoTraspaso.NotaRecepcion(folio, null),
                Referencia: null);

            // A blank folio cannot be matched to the origin's movements.
            if (folio.Length == 0) return resultado;

            bool hayOrigen, hayRef;
            // One probe returns two flags: whether movimientos_inventario has folio, which the
            // lookup below filters on, and whether it has referencia.
            using (var cc = new SqlCommand(
                @"SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL THEN 0 ELSE 1 END,
                        CASE WHEN COL_LENGTH('dbo.movimientos_inventario','referencia') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
            using (var rr = cc.ExecuteReader())
            {
                // The CASE query returns exactly one row, so Read is not checked.
                rr.Read();
                hayOrigen = rr.GetInt32(0) == 1;
                hayRef    = rr.GetInt32(1) == 1;
            }

            // Without the folio column the origin's movement cannot be found.
            if (!hayOrigen) return resultado;

            // Picks the earliest T movement at the origin warehouse with this folio, by lowest id;
            // a missing referencia column is selected as a typed null.
            using var cm = new SqlCommand(
                "SELECT TOP 1 ISNULL(origen_documento, N''), ISNULL(observaciones, N''), " +
                (hayRef ? "referencia" : "CAST(NULL AS NVARCHAR(120))") +
                " FROM dbo.movimientos_inventario WHERE folio = @f AND tipo_movimiento = 'T' AND id_almacen = @o " +
                "ORDER BY id", cnn, trx);
            cm.Parameters.AddWithValue("@f", folio);
            cm.Parameters.AddWithValue("@o", idOrigen);

            using var r = cm.ExecuteReader();
            if (!r.Read()) return resultado;

            // The sello is derived from origen_documento, the note wraps the movement's
            // observaciones, and a non-null reference passes through ReferenciaCompra.ParaGuardar.
            return new SalidaDelTraspaso(
                Sello: OrigenTraspaso.Sello(r.GetString(0)),
                Nota: TransitoTraspaso.NotaRecepcion(folio, r.GetString(1)),
                Referencia: r.IsDBNull(2) ? null : ReferenciaCompra.ParaGuardar(r.GetString(2)));
        }

        // ── Candado del partido ─────────────────────────────────────────────

        /// <summary>
        /// ¿El renglón ya tiene entrada en el destino con este folio y esta talla?
        /// Sin las columnas folio e id_articulo_talla no se puede saber y se responde que no.
        /// </summary>
        private static bool YaEntroAlDestino(
            SqlConnection cnn, SqlTransaction trx, string folio, int idDestino, int idArticulo, int idTalla)
        {
            // Any E movement at the destination for this folio, article and talla counts; the
            // quantity is not compared.
            if (folio.Length == 0) return false;

            using (var cc = new SqlCommand(
                @"SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL
                           OR COL_LENGTH('dbo.movimientos_inventario','id_articulo_talla') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
            {
                // Both folio and id_articulo_talla are needed for the match; either one missing
                // answers no.
                if (Convert.ToInt32(cc.ExecuteScalar() ?? 0) != 1) return false;
            }
            using var cm = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.movimientos_inventario WHERE folio = @f AND tipo_movimiento = 'E' AND id_almacen = @d AND id_articulo = @a AND id_articulo_talla = @t",
                cnn, trx);
            cm.Parameters.AddWithValue("@f", folio);
            cm.Parameters.AddWithValue("@d", idDestino);
            cm.Parameters.AddWithValue("@a", idArticulo);
            cm.Parameters.AddWithValue("@t", idTalla);
            return Convert.ToInt32(cm.ExecuteScalar() ?? 0) > 0;
        }

        /// <summary>
        /// El folio con el que el destino conoce este traspaso.
        ///
        /// Si el destino ya registró una entrada con folio de destino para este traspaso, se
        /// reutiliza; si no, se genera uno nuevo. Sin las columnas folio y folio_destino queda vacío.
        /// </summary>
        private static string FolioDestinoDelTraspaso(
            SqlConnection cnn, SqlTransaction trx, string folio, int idDestino)
        {
            // Reuse applies only with a non-blank folio; a blank folio goes straight to generating
            // a new destination folio.
            if (folio.Length > 0)
            {
                using (var cc = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL
                           OR COL_LENGTH('dbo.movimientos_inventario','folio_destino') IS NULL THEN 0 ELSE 1 END",
                    cnn, trx))
                {
                    if (Convert.ToInt32(cc.ExecuteScalar() ?? 0) != 1) return string.Empty;
                }

                // The earliest E movement at the destination with this folio and a non-blank
                // folio_destino supplies the value, returned trimmed.
                using var cm = new SqlCommand(
                    "SELECT TOP 1 folio_destino FROM dbo.movimientos_inventario " +
                    "WHERE folio = @f AND tipo_movimiento = 'E' AND id_almacen = @d AND ISNULL(folio_destino, N'') <> N'' " +
                    "ORDER BY id", cnn, trx);
                cm.Parameters.AddWithValue("@f", folio);
                cm.Parameters.AddWithValue("@d", idDestino);
                if (cm.ExecuteScalar() is string s && s.Trim().Length > 0) return s.Trim();
            }

            // Reached when the folio is blank or no earlier entry has a destination folio;
            // generation is left to InventarioService for this destination within the transaction.
            return InventarioService.FolioDestino(trx, idDestino);
        }

        /// <summary>Un renglón del traspaso tal como está escrito en la base.</summary>
        private readonly record struct RenglonLibro(
            int IdArticulo, int? IdTalla, string Clave,
            decimal Enviado, decimal Recibido, decimal Merma, decimal Devuelto)
        {
            /// <summary>
            /// Computed by TransitoTraspaso from the four stored quantities; it is not a database
            /// column.
            /// </summary>
            public decimal EnTransito => TransitoTraspaso.EnTransito(Enviado, Recibido, Merma, Devuelto);
            /// <summary>
            /// True once anything is recorded on the row: 0 received, 0 merma and 0 returned gives
            /// false, any positive amount gives true. The by-talla destination checks run only
            /// while it is false.
            /// </summary>
            public bool YaSalioAlgo   => Recibido + Merma + Devuelto > 0m;
        }

        /// <summary>
        /// Origen del traspaso en los términos de los movimientos de recepción.
        /// </summary>
        private sealed record SalidaDelTraspaso(string Sello, string Nota, string? Referencia);
    }
}
