/*
 * Builds the per-payment-method breakdown used at a cash register shift's close and reconciles
 * customer-collection installments against the register's cash movements.
 * ObtenerDesgloseCobrosPorForma sums payments from Pagos joined to non-cancelled Ventas.
 * ObtenerMovimientosPorForma reads the shift's register movements, groups them through
 * CorteCajaCalculo.AgruparPorForma and also returns the raw rows. Those raw rows feed
 * CobranzaSinMovimientoDelTurno, which pairs them with the shift's collection installments through
 * CobranzaConciliacion.GemelosDePagos and returns the installments left unmatched.
 * AgregarCobranzaSinMovimiento, CobranzaRescatadaEfectivo and CobranzaSinMovimientoPorForma fold
 * those orphans into a breakdown, a cash total or a list. Every query checks first which tables
 * and columns exist and adds only the clauses and parameters that fit.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        /// <summary>
        /// Returns the newest CorteCaja row with Estatus 'Abierta' for the store, using the
        /// caller's connection and transaction. Any exception gives null, the same result as having
        /// no open shift.
        /// </summary>
        private static int? ObtenerIdCorteCajaActualEnTrx(SqlConnection cnn, SqlTransaction trx, int idTienda, int? idCaja)
        {
            try
            {
                // The register filter needs both the IdCaja column and a register id; otherwise
                // any open shift of the store can match, and ORDER BY DESC picks the highest id.
                bool usarCaja = ColumnaExiste("CorteCaja", "IdCaja");
                string sql = usarCaja && idCaja.HasValue
                    ? "SELECT TOP 1 IdCorteCaja FROM CorteCaja WHERE IdTienda=@t AND IdCaja=@c AND Estatus='Abierta' ORDER BY IdCorteCaja DESC"
                    : "SELECT TOP 1 IdCorteCaja FROM CorteCaja WHERE IdTienda=@t AND Estatus='Abierta' ORDER BY IdCorteCaja DESC";

                using var cmd = new SqlCommand(sql, cnn, trx);
                cmd.Parameters.AddWithValue("@t", idTienda);
                // @c is added under the same test that put it into the SQL, so the parameter list
                // always matches the statement.
                if (usarCaja && idCaja.HasValue) cmd.Parameters.AddWithValue("@c", idCaja.Value);
                var obj = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the column is null;
                // both become a null result.
                return (obj != null && obj != DBNull.Value) ? Convert.ToInt32(obj) : (int?)null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns one row per payment method name with FormaPago, NumPagos, Total and EsEfectivo,
        /// plus optional card, transfer and commission columns, covering the payments that
        /// CondicionCobroEnTurno places inside the shift. soloCobranza picks either collection
        /// installments or ordinary sale payments, never both.
        /// </summary>
        private static DataTable ObtenerDesgloseCobrosPorForma(
            SqlConnection cnn, int tienda, int? caja, DateTime? fechaHoraInicioOperacion,
            bool ventasTieneHora, bool pagosTieneFecha, SqlTransaction trx = null,
            DateTime? topeInstante = null, int? aperturaId = null,
            // true = solo abonos de cobranza_cliente (pagos de deudas viejas);
            // false = solo ventas normales. Nunca se mezclan.
            bool soloCobranza = false)
        {
            bool tieneEsTarjeta = ColumnaExiste("FormasPago", "EsTarjeta");
            bool pagosTieneCaja = ColumnaExiste("Pagos", "IdCaja");
            // Both the card flag and the transfer flag are emitted only when FormasPago has
            // EsTarjeta; without it the result has neither column.
            string tarjetaSelect = tieneEsTarjeta ? ", MAX(CASE WHEN ISNULL(fp.EsTarjeta,0) = 1 THEN 1 ELSE 0 END) AS EsTarjeta" : "";
            string tarjetaTransferSelect = tieneEsTarjeta
                ? ", MAX(CASE WHEN ISNULL(fp.EsTransferencia,0) = 1 THEN 1 ELSE 0 END) AS EsTransferencia" : "";
            // Without Pagos.IdCaja, or without a register id, payments from every register of the
            // store are summed.
            string cajaCondPagos = pagosTieneCaja && caja.HasValue ? " AND p.IdCaja = @IdCaja" : "";
            // When Pagos has EsCobranza, a null flag counts as an ordinary payment. When the
            // column is missing, no filter is added at all.
            string soloCobranzaCond = ColumnaExiste("Pagos", "EsCobranza") ? soloCobranza ? " AND ISNULL(p.EsCobranza, 0) = 1" : " AND ISNULL(p.EsCobranza, 0) = 0" : "";
            // Without EsCobranza no payment can be told apart as a collection installment.
            // Collection mode therefore returns an empty table with no columns instead of falling
            // through to the unfiltered query, which would count every payment as collection.
            if (soloCobranza && soloCobranzaCond.Length == 0) return new DataTable("DesglosePagos");

            // {{0}} survives interpolation as {0}, which string.Format fills with the shift
            // condition. A null Tipo counts as 'Pago'. A payment whose method is missing from
            // FormasPago lands under 'SIN FORMA'. Grouping by name merges methods that share a
            // name.
            string sqlBase = $@"
                SELECT
                    ISNULL(fp.Nombre, N'SIN FORMA') AS FormaPago,
                    COUNT(*)        AS NumPagos,
                    ISNULL(SUM(p.Monto), 0) AS Total,
                    -- MAX y no la expresión suelta: el GROUP BY es por NOMBRE, así que la casilla no
                    -- está agrupada. Además decide bien el caso de dos formas homónimas —que el
                    -- desglose ya fusiona en un renglón—: si una de ellas es efectivo, el grupo lo es.
                    MAX(CASE WHEN {FormasPagoFlags.ExprEsEfectivo("fp")} THEN 1 ELSE 0 END) AS EsEfectivo
                    {tarjetaSelect}{tarjetaTransferSelect}{ComisionBancariaService.ColumnasSnapshot("p", ColumnaExiste("Pagos", "TasaComisionBancaria"))}
                FROM Pagos p
                INNER JOIN Ventas v     ON p.IdVenta     = v.IdVenta
                LEFT  JOIN FormasPago fp ON p.IdFormaPago = fp.IdFormaPago
                WHERE ISNULL(v.Cancelada, 0) = 0
                  AND v.IdTienda  = @IdTienda
                  AND ISNULL(p.Tipo, 'Pago') = 'Pago'
                  {cajaCondPagos}{soloCobranzaCond}
                  {{0}}
                GROUP BY ISNULL(fp.Nombre, N'SIN FORMA')
                ORDER BY ISNULL(fp.Nombre, N'SIN FORMA')";

            // The two optional values returned here become @IdVentaFrontera and
            // @IdVentaFronteraFin below. Whether each one exists also tells the condition builder
            // which clauses to emit.
            var frontera = FronteraDelTurno(cnn, trx, aperturaId);
            bool ventasTieneCorte = aperturaId.HasValue && ColumnaExiste("Ventas", "IdCorteCaja");
            bool pagosTieneApertura = aperturaId.HasValue && ColumnaExiste("Pagos", "AperturaId");
            bool ventaEsInstante = ColumnaEsInstante(cnn, trx, "Ventas", "Fecha");
            // The condition builder receives only presence flags. Each parameter it may reference
            // must be added below under the same HasValue test, or SQL Server rejects the query
            // for an undeclared variable.
            string condicion = CondicionCobroEnTurno(
                pagosTieneFecha, ventasTieneHora, fechaHoraInicioOperacion.HasValue,
                topeInstante.HasValue, "p", "v",
                ventaEsInstante, ventasTieneCorte, frontera.Item1.HasValue, frontera.Item2.HasValue,
                pagosTieneApertura, "@AperturaTurno");

            using var cmd = new SqlCommand(string.Format(sqlBase, condicion), cnn, trx);
            // The cutoff is passed three ways: as a full instant, as a date at midnight and as a
            // time of day. This lets the condition fit a single datetime column or separate date
            // and hour columns. A cutoff at 18:30 gives @FechaTope on that day at 00:00 and
            // @HoraTope 18:30:00.
            if (topeInstante.HasValue)
            {
                // La caja a cierre no trae sus cobros del día que AÚN no suceden.
                cmd.Parameters.AddWithValue("@FechaHoraTope", topeInstante.Value);
                cmd.Parameters.AddWithValue("@FechaTope", topeInstante.Value.Date);
                cmd.Parameters.AddWithValue("@HoraTope", topeInstante.Value.TimeOfDay);
            }
            cmd.Parameters.AddWithValue("@IdTienda", tienda);
            if (pagosTieneCaja && caja.HasValue) cmd.Parameters.AddWithValue("@IdCaja", caja.Value);
            // The shift start is split the same way into instant, date and time of day.
            if (fechaHoraInicioOperacion.HasValue)
            {
                cmd.Parameters.AddWithValue("@FechaHoraInicioOperacion", fechaHoraInicioOperacion.Value);
                cmd.Parameters.AddWithValue("@FechaInicioOperacion", fechaHoraInicioOperacion.Value.Date);
                cmd.Parameters.AddWithValue("@HoraInicioOperacion", fechaHoraInicioOperacion.Value.TimeOfDay);
            }
            // ventasTieneCorte and pagosTieneApertura are true only when aperturaId has a value,
            // so this is the only case where the condition can name @AperturaTurno.
            if (aperturaId.HasValue) cmd.Parameters.AddWithValue("@AperturaTurno", aperturaId.Value);
            if (frontera.Item1.HasValue) cmd.Parameters.AddWithValue("@IdVentaFrontera", frontera.Item1.Value);
            if (frontera.Item2.HasValue) cmd.Parameters.AddWithValue("@IdVentaFronteraFin", frontera.Item2.Value);

            // The timer is disposed when the method returns, so its measurement covers the Fill
            // below.
            using var _perfDesglose = IxriZo.Helpers.PerfTimer.Medir("Caja.DesgloseCobrosPorForma");
            var dt = new DataTable("DesglosePagos");
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// A collection installment with no matching register movement: its method name, its amount
        /// and whether a catalog method of that name is cash.
        /// </summary>
        private sealed record CobranzaHuerfana(string Forma, decimal Monto, bool EsEfectivo);

        /// <summary>
        /// Qué cobranza del turno NO entró al arqueo.
        /// </summary>
        /// <remarks>
        /// La regla es DEL <see cref="IxriZo.Core.Cajas.CobranzaConciliacion"/> y no
        /// la repito: cada abono de <c>cobranza_cliente</c> se cuenta UNA vez, y si el
        /// turno no trajo su movimiento de caja, aquí se revela para que el preparar lo
        /// espere y lo sume.
        /// </remarks>
        private static System.Collections.Generic.List<CobranzaHuerfana>
            CobranzaSinMovimientoDelTurno(
                Microsoft.Data.SqlClient.SqlConnection cnn, DataTable movimientosCrudos,
                int tienda, int? idCaja, DateTime? fechaHoraInicioOperacion,
                bool ventasTieneHora, bool pagosTieneFecha,
                Microsoft.Data.SqlClient.SqlTransaction trx, int? aperturaId)
        {
            // Without Pagos.EsCobranza no installment can be identified, so there is nothing to
            // reconcile and the list stays empty.
            var resultado = new List<CobranzaHuerfana>();
            if (!ColumnaExiste("Pagos", "EsCobranza")) return resultado;

            // The installments use the same store, register and time window as the payment
            // breakdown, so only this shift's installments are compared.
            var abonos = ObtenerAbonosCobranzaDelTurno(
                cnn, tienda, idCaja, fechaHoraInicioOperacion, ventasTieneHora, pagosTieneFecha, trx, aperturaId);
            if (abonos.Count == 0) return resultado;

            // Movements flagged as the complement of a payment are left out; only the remaining
            // collection movements can act as the twin of an installment.
            var movimientos = new System.Collections.Generic.List<IxriZo.Core.Cajas.CobranzaConciliacion.Cobro>();
            foreach (var m in MovimientosDeCobranza(cnn, movimientosCrudos, trx))
                if (!m.EsComplementoDePago) movimientos.Add(new IxriZo.Core.Cajas.CobranzaConciliacion.Cobro(m.Forma, m.Monto));

            // The result is indexed in parallel with abonos: a true entry at position i means a
            // movement was matched to installment i.
            var reservado = IxriZo.Core.Cajas.CobranzaConciliacion.GemelosDePagos(abonos, movimientos);

            for (int i = 0; i < abonos.Count; i++)
            {
                if (reservado[i]) continue;
                // A zero-amount installment would add nothing to the breakdown, so it is neither
                // returned nor logged.
                if (abonos[i].Monto == 0m) continue;   // no hay nada que fantasmear

                // The cash flag comes from a case-insensitive lookup in the catalog by name. A
                // name that is missing from the catalog, such as 'SIN FORMA', counts as non-cash.
                bool efectivo = EsFormaEfectivoPorNombre(cnn, abonos[i].Forma, trx);
                resultado.Add(new CobranzaHuerfana(abonos[i].Forma, abonos[i].Monto, efectivo));
                // One warning is logged for each orphan, with its amount and method.
                AppLogger.Warn(
                    $"[CajaService] abono de cobranza de {abonos[i].Monto:C2} en '{abonos[i].Forma}' " +
                    "sin su movimiento de caja: se suma al corte para que el arqueo lo espere. " +
                    "Revisar por qué no se asentó el 'Incremento'.",
                    null);
            }

            return resultado;
        }

        /// <summary>
        /// Los huérfanos de cobranza de un turno, forma por forma, para quien tienen que verlos.
        /// Reconstruye las fechas del turno igual que el camino de Preparar. Nunca revienta.
        /// </summary>
        public static System.Collections.Generic.List<(string Forma, decimal Monto, bool EsEfectivo)>
            CobranzaSinMovimientoPorForma(int idTienda, int? idCaja, int? aperturaId)
        {
            // Uses its own connection and no transaction. The orphan list is complete before any
            // item is copied, so an exception leaves this result either full or empty, and the
            // exception is only logged.
            var resultado = new System.Collections.Generic.List<(string Forma, decimal Monto, bool EsEfectivo)>();
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CobranzaSinMovimientoPorForma");
                bool ventasTieneHora = ColumnaExiste("Ventas", "Hora");
                bool pagosTieneFecha = ColumnaExiste("Pagos", "Fecha");
                DateTime? fhInicio = ObtenerFechaHoraInicioOperacion(idTienda, idCaja);
                // Only the raw movement rows are needed here, so the grouped table is discarded. A
                // null aperturaId makes the callee look up the current open shift itself.
                ObtenerMovimientosPorForma(cnn, idTienda, idCaja, out var movsCrudos, aperturaConocida: aperturaId);
                foreach (var x in CobranzaSinMovimientoDelTurno(
                    cnn, movsCrudos, idTienda, idCaja, fhInicio, ventasTieneHora, pagosTieneFecha, null, aperturaId))
                    resultado.Add((x.Forma, x.Monto, x.EsEfectivo));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[CajaService.CobranzaSinMovimientoPorForma] " + ex.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Lo mismo, filtrado a efectivo.
        /// </summary>
        private static decimal CobranzaRescatadaEfectivo(SqlConnection cnn, int tienda, int? idCaja,
            DateTime? fechaHoraInicioOperacion, bool ventasTieneHora, bool pagosTieneFecha,
            SqlTransaction trx, int? aperturaId)
        {
            // Re-reads the shift's movements and adds up only the cash orphans. Orphans of 100 in
            // cash and 50 on card return 100. Any exception is logged and gives 0.
            try
            {
                // Without Pagos.EsCobranza there can be no orphans, so the movement read is
                // skipped.
                if (!ColumnaExiste("Pagos", "EsCobranza")) return 0m;
                ObtenerMovimientosPorForma(cnn, tienda, idCaja, out var movsCrudos, trx, aperturaId);
                decimal total = 0m;
                foreach (var ef in CobranzaSinMovimientoDelTurno(
                    cnn, movsCrudos, tienda, idCaja, fechaHoraInicioOperacion, ventasTieneHora, pagosTieneFecha, trx, aperturaId))
                    if (ef.EsEfectivo) total += ef.Monto;
                return total;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[CajaService.CobranzaRescatadaEfectivo] " + ex.Message);
                return 0m;
            }
        }

        /// <summary>
        /// Mete las cobranzas huérfanas AL DESGLOSE REAL, no solo a su total.
        /// Devuelve el efectivo agregado. Sin huérfanos no toca nada.
        /// </summary>
        private static decimal AgregarCobranzaSinMovimiento(
            SqlConnection cnn, DataTable desglose, DataTable movimientosCrudos,
            int tienda, int? idCaja, DateTime? fechaHoraInicioOperacion,
            bool ventasTieneHora, bool pagosTieneFecha, SqlTransaction trx = null,
            int? aperturaId = null)
        {
            // Changes the desglose table in place. It needs a Cobranza column, as in the table
            // built by ObtenerMovimientosPorForma. An exception partway through leaves earlier
            // rows already changed and returns the cash added up to that point.
            decimal efectivoCobranzaHuerfana = 0m;
            try
            {
                // A null breakdown returns 0 before any orphan lookup runs.
                if (desglose == null) return 0m;

                foreach (var huerfano in CobranzaSinMovimientoDelTurno(
                    cnn, movimientosCrudos, tienda, idCaja, fechaHoraInicioOperacion,
                    ventasTieneHora, pagosTieneFecha, trx, aperturaId))
                {
                    DataRow fila = null;
                    foreach (DataRow r in desglose.Rows)
                    {
                        // Method names match case-insensitively, so "Efectivo" and "EFECTIVO"
                        // share one row.
                        if (string.Equals(r["FormaPago"]?.ToString(), huerfano.Forma, StringComparison.OrdinalIgnoreCase))
                        {
                            fila = r;
                            break;
                        }
                    }
                    // When the orphan's method has no row yet, a new row is created and added.
                    // EsEfectivo is filled in only when the table has that column.
                    if (fila == null)
                    {
                        fila = NuevaFilaDesglose(desglose, huerfano.Forma);
                        if (desglose.Columns.Contains("EsEfectivo")) fila["EsEfectivo"] = huerfano.EsEfectivo;
                        desglose.Rows.Add(fila);
                    }
                    // The orphan adds to whatever collection amount the row already holds: a row
                    // at 200 with a 50 orphan ends at 250.
                    fila["Cobranza"] = DecSeguro(fila, "Cobranza") + huerfano.Monto;
                    if (huerfano.EsEfectivo) efectivoCobranzaHuerfana += huerfano.Monto;
                }
            }
            catch (Exception exCob)
            {
                IxriZo.Helpers.AppLogger.Warn("[CajaService.CobranzaSinMovimiento] " + exCob.Message);
            }
            return efectivoCobranzaHuerfana;
        }

        #region Vaciado sobre la partida doble

        /// <summary>Lo que de un movimiento con cobranza lleva <b>el cobro</b>: su forma, su monto y si es el complemento de un pago.</summary>
        private sealed record MovimientoCobranza(string Forma, decimal Monto, bool EsComplementoDePago);

        /// <summary>
        /// Los movimientos de caja que son cobranza, con su forma y su lado.
        /// </summary>
        /// <remarks>
        /// Solo cuentan los <c>Incremento</c> que son cobranza. El par cobranza/pago lo sabe
        /// <see cref="IxriZo.Core.Cajas.CobranzaCaja.EsComplementoDePago"/>.
        /// </remarks>
        private static System.Collections.Generic.List<MovimientoCobranza>
            MovimientosDeCobranza(SqlConnection cnn, DataTable crudo, SqlTransaction trx)
        {
            // A null or empty raw table returns no movements without reading the catalog.
            var res = new System.Collections.Generic.List<MovimientoCobranza>();
            if (crudo == null || crudo.Rows.Count == 0) return res;

            var formas = ObtenerCatalogoFormasPago(cnn, trx);
            // Without the Origen column no movement can be a payment complement, so every
            // collection increment counts.
            bool tieneOrigen = crudo.Columns.Contains("Origen");
            var movtos = MovimientosDesdeFilas(crudo);
            for (int i = 0; i < movtos.Count; i++)
            {
                var m = movtos[i];
                // Solo lo que libera dinero. Un "Devuelto" de cobranza es una reversa y
                // siempre llega en su par de partida doble, que sí se cuenta.
                if (!(m.Tipo ?? string.Empty).Trim().Equals("Incremento", StringComparison.OrdinalIgnoreCase)) continue;
                // Whether a movement is collection is decided from its declared flag, its origin
                // and its reason together, not from the flag alone.
                if (!IxriZo.Core.Cajas.CobranzaCaja.EsCobranza(m.EsCobranzaDeclarado, m.Origen, m.Motivo)) continue;

                // Se resuelve igual que en el corte, por ID O por el nombre embebido en
                // el motivo.
                string forma = CorteCajaCalculo.AtribuirForma(m.IdFormaPago, CorteCajaCalculo.NombreEmbebidoEnMotivo(m.Motivo), formas).Item1;
                res.Add(new MovimientoCobranza(forma, m.Monto,
                    tieneOrigen && IxriZo.Core.Cajas.CobranzaCaja.EsComplementoDePago(m.Origen)));
            }
            return res;
        }

        /// <summary>Si una forma de este nombre es en efectivo, para que el huérfano no se confunda con una tarjeta.</summary>
        private static bool EsFormaEfectivoPorNombre(SqlConnection cnn, string nombre, SqlTransaction trx)
        {
            // The first catalog entry whose name matches case-insensitively decides; when no entry
            // matches, the answer is false.
            foreach (var f in ObtenerCatalogoFormasPago(cnn, trx))
                if (string.Equals(f.Nombre, nombre, StringComparison.OrdinalIgnoreCase)) return f.EsEfectivo;
            return false;
        }

        /// <summary>
        /// La lista de ABONOS de <c>cobranza_cliente</c> del turno, forma por forma.
        /// </summary>
        /// <remarks>
        /// La misma ventana de tiempo y de caja que usa <see cref="ObtenerDesgloseCobrosPorForma"/>:
        /// no se reconcilia contra toda la historia de la caja, sino contra este turno.
        /// </remarks>
        private static System.Collections.Generic.List<IxriZo.Core.Cajas.CobranzaConciliacion.Cobro>
            ObtenerAbonosCobranzaDelTurno(
                SqlConnection cnn, int tienda, int? caja, DateTime? fechaHoraInicioOperacion,
                bool ventasTieneHora, bool pagosTieneFecha, SqlTransaction trx, int? aperturaId)
        {
            // Returns one entry per payment rather than per method, so each installment can be
            // paired with its own movement. With no EsCobranza column the list is empty.
            var res = new System.Collections.Generic.List<IxriZo.Core.Cajas.CobranzaConciliacion.Cobro>();
            if (!ColumnaExiste("Pagos", "EsCobranza")) return res;

            bool pagosTieneCaja = ColumnaExiste("Pagos", "IdCaja");
            string cajaCondPagos = pagosTieneCaja && caja.HasValue ? " AND p.IdCaja = @IdCaja" : "";
            string sqlBase = $@"
                SELECT ISNULL(fp.Nombre, N'SIN FORMA') AS FormaPago, p.Monto AS Total
                FROM Pagos p
                INNER JOIN Ventas v      ON p.IdVenta     = v.IdVenta
                LEFT  JOIN FormasPago fp ON p.IdFormaPago = fp.IdFormaPago
                WHERE ISNULL(v.Cancelada, 0) = 0
                  AND v.IdTienda  = @IdTienda
                  AND ISNULL(p.Tipo, 'Pago') = 'Pago'
                  AND ISNULL(p.EsCobranza, 0) = 1
                  {cajaCondPagos}
                  {{0}}";

            var frontera = FronteraDelTurno(cnn, trx, aperturaId);
            bool ventasTieneCorte = aperturaId.HasValue && ColumnaExiste("Ventas", "IdCorteCaja");
            bool pagosTieneApertura = aperturaId.HasValue && ColumnaExiste("Pagos", "AperturaId");
            bool ventaEsInstante = ColumnaEsInstante(cnn, trx, "Ventas", "Fecha");
            // The cutoff flag is false here, so the installment list has no upper time limit and
            // the tope parameters are not needed.
            string condicion = CondicionCobroEnTurno(
                pagosTieneFecha, ventasTieneHora, fechaHoraInicioOperacion.HasValue,
                false, "p", "v",
                ventaEsInstante, ventasTieneCorte, frontera.Item1.HasValue, frontera.Item2.HasValue,
                pagosTieneApertura, "@AperturaTurno");

            using var cmd = new SqlCommand(string.Format(sqlBase, condicion), cnn, trx);
            cmd.Parameters.AddWithValue("@IdTienda", tienda);
            if (pagosTieneCaja && caja.HasValue) cmd.Parameters.AddWithValue("@IdCaja", caja.Value);
            if (fechaHoraInicioOperacion.HasValue)
            {
                cmd.Parameters.AddWithValue("@FechaHoraInicioOperacion", fechaHoraInicioOperacion.Value);
                cmd.Parameters.AddWithValue("@FechaInicioOperacion", fechaHoraInicioOperacion.Value.Date);
                cmd.Parameters.AddWithValue("@HoraInicioOperacion", fechaHoraInicioOperacion.Value.TimeOfDay);
            }
            if (aperturaId.HasValue) cmd.Parameters.AddWithValue("@AperturaTurno", aperturaId.Value);
            if (frontera.Item1.HasValue) cmd.Parameters.AddWithValue("@IdVentaFrontera", frontera.Item1.Value);
            if (frontera.Item2.HasValue) cmd.Parameters.AddWithValue("@IdVentaFronteraFin", frontera.Item2.Value);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            // A null method name becomes an empty string, and the amount is read through
            // DecSeguro.
            foreach (DataRow r in dt.Rows)
                res.Add(new IxriZo.Core.Cajas.CobranzaConciliacion.Cobro(
                    r["FormaPago"]?.ToString() ?? string.Empty, DecSeguro(r, "Total")));
            return res;
        }
        #endregion

        /// <summary>
        /// For callers that need only the grouped table, not the raw rows.
        /// </summary>
        private static DataTable ObtenerMovimientosPorForma(SqlConnection cnn, int tienda, int? idCaja,
            SqlTransaction trx = null, int? aperturaConocida = null)
        {
            return ObtenerMovimientosPorForma(cnn, tienda, idCaja, out _, trx, aperturaConocida);
        }

        /// <summary>
        /// Retiros, incrementos, cobranza, anticipos, monedero, traspasos y devoluciones
        /// del turno, agrupados por forma de pago. En <paramref name="crudoLeido"/> quedan
        /// los movimientos tal como se leyeron.
        /// </summary>
        private static DataTable ObtenerMovimientosPorForma(SqlConnection cnn, int tienda, int? idCaja,
            out DataTable crudoLeido, SqlTransaction trx = null, int? aperturaConocida = null)
        {
            // crudoLeido stays null when movimientos_caja does not exist. MovimientosDeCobranza
            // treats a null table as having no movements.
            crudoLeido = null;
            // These columns are always present, even when the table ends up with no rows.
            var tabla = new DataTable();
            tabla.Columns.Add("FormaPago", typeof(string));
            tabla.Columns.Add("Retiros", typeof(decimal));
            tabla.Columns.Add("Incrementos", typeof(decimal));
            tabla.Columns.Add("Cobranza", typeof(decimal));
            tabla.Columns.Add("Anticipos", typeof(decimal));
            tabla.Columns.Add("Monedero", typeof(decimal));
            tabla.Columns.Add("TraspasosEnviados", typeof(decimal));
            tabla.Columns.Add("TraspasosRecibidos", typeof(decimal));
            tabla.Columns.Add("Devuelto", typeof(decimal));
            tabla.Columns.Add("EsEfectivo", typeof(bool));
            if (!TablaExiste("movimientos_caja")) return tabla;

            bool corteTieneCaja = ColumnaExiste("CorteCaja", "IdCaja");
            // An opening supplied by the caller wins. Otherwise it is looked up inside the
            // transaction when there is one, or through the transaction-free lookup when there is
            // not. The lookup runs before the try, so the error log below can report the value.
            int? apertura = aperturaConocida ?? (trx != null
                ? ObtenerAperturaEnTrx(cnn, trx, tienda, idCaja)
                : ObtenerIdCorteCajaActual(tienda, idCaja));
            try
            {
                bool tieneOrigen = ColumnaExiste("movimientos_caja", "origen_documento");
                bool tieneCobranza = ColumnaExiste("movimientos_caja", "es_cobranza");
                bool tieneAnticipo = ColumnaExiste("movimientos_caja", "es_anticipo");
                bool tieneMonedero = ColumnaExiste("movimientos_caja", "es_monedero");
                bool tieneCaja = ColumnaExiste("movimientos_caja", "id_caja");
                bool tieneTienda = ColumnaExiste("movimientos_caja", "id_tienda");
                bool libroDisponible = FuenteLibroCaja.Disponible(cnn, trx);
                string fuente = FuenteLibroCaja.Subconsulta("m", libroDisponible, tieneOrigen, tieneCobranza,
                    tieneCaja, tieneTienda, tieneAnticipo, tieneMonedero);
                // When no opening is known, movements from every open CorteCaja of the store are
                // taken, narrowed to the register only when both the id and the column exist.
                string filtroApertura = apertura.HasValue
                    ? "m.AperturaId = @AperturaId"
                    : @"m.AperturaId IN (
                            SELECT cc.IdCorteCaja FROM CorteCaja cc
                            WHERE cc.IdTienda = @IdTienda AND cc.Estatus = 'Abierta'
                              " + (idCaja.HasValue && corteTieneCaja ? " AND cc.IdCaja = @IdCaja" : string.Empty) + ")";

                using var cmd = new SqlCommand($@"
                    SELECT m.IdFormaPago, m.Motivo, m.Origen, m.EsCobranza, m.EsAnticipo, m.EsMonedero, m.Tipo, m.Monto
                    FROM {fuente}
                    WHERE {filtroApertura}
                      AND m.Tipo IN ('Retiro', 'Incremento', 'Devuelto')", cnn, trx);
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                if (apertura.HasValue) cmd.Parameters.AddWithValue("@AperturaId", apertura.Value);
                // This uses the same test that adds the register clause to the subquery. When the
                // opening is known, the statement does not name @IdCaja and the parameter goes
                // unused.
                if (idCaja.HasValue && corteTieneCaja) cmd.Parameters.AddWithValue("@IdCaja", idCaja.Value);

                var crudo = new DataTable();
                new SqlDataAdapter(cmd).Fill(crudo);
                // The raw rows are kept so CobranzaSinMovimientoDelTurno can reconcile collection
                // against them without a second query.
                crudoLeido = crudo;

                var formas = ObtenerCatalogoFormasPago(cnn, trx);
                foreach (var grupo in CorteCajaCalculo.AgruparPorForma(MovimientosDesdeFilas(crudo), formas))
                {
                    DataRow fila = NuevaFilaDesglose(tabla, grupo.Forma);
                    fila["Retiros"] = grupo.Retiros;
                    fila["Incrementos"] = grupo.Incrementos;
                    fila["Cobranza"] = grupo.Cobranza;
                    fila["Anticipos"] = grupo.Anticipos;
                    fila["Monedero"] = grupo.Monedero;
                    fila["TraspasosEnviados"] = grupo.TraspasosEnviados;
                    fila["TraspasosRecibidos"] = grupo.TraspasosRecibidos;
                    fila["Devuelto"] = grupo.Devuelto;
                    fila["EsEfectivo"] = grupo.EsEfectivo;
                    tabla.Rows.Add(fila);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other readers in this class, this method does not swallow a failure.
                // It logs the failure and rethrows it as CorteDatosIncompletosException, so a
                // close is not computed with missing withdrawals and increments.
                IxriZo.Helpers.AppLogger.Error(
                    "[CajaService.MovimientosPorForma] no se pudieron leer los movimientos del turno " +
                    $"(tienda {tienda}, caja {idCaja?.ToString() ?? "-"}, apertura {apertura?.ToString() ?? "-"})", ex);
                throw new CorteDatosIncompletosException("los retiros e incrementos", ex);
            }
            return tabla;
        }

        /// <summary>
        /// Converts raw rows into movement records and tolerates missing columns. A missing column
        /// or DBNull becomes a null id, reason or flag, an empty Tipo or a Monto of 0.
        /// </summary>
        internal static System.Collections.Generic.List<CorteCajaCalculo.MovtoCaja> MovimientosDesdeFilas(DataTable crudo)
        {
            var res = new System.Collections.Generic.List<CorteCajaCalculo.MovtoCaja>();
            if (crudo == null) return res;

            bool tieneForma = crudo.Columns.Contains("IdFormaPago");
            bool tieneMotivo = crudo.Columns.Contains("Motivo");
            bool tieneOrigen = crudo.Columns.Contains("Origen");
            bool tieneTipo = crudo.Columns.Contains("Tipo");
            bool tieneMonto = crudo.Columns.Contains("Monto");
            bool tieneCobranza = crudo.Columns.Contains("EsCobranza");
            bool tieneAnticipo = crudo.Columns.Contains("EsAnticipo");
            bool tieneMonedero = crudo.Columns.Contains("EsMonedero");
            foreach (DataRow r in crudo.Rows)
            {
                res.Add(new CorteCajaCalculo.MovtoCaja
                {
                    IdFormaPago = tieneForma && r["IdFormaPago"] != DBNull.Value ? Convert.ToInt32(r["IdFormaPago"]) : (int?)null,
                    Motivo = tieneMotivo && r["Motivo"] != DBNull.Value ? r["Motivo"].ToString() : null,
                    Origen = tieneOrigen && r["Origen"] != DBNull.Value ? r["Origen"].ToString() : null,
                    EsCobranzaDeclarado = tieneCobranza && r["EsCobranza"] != DBNull.Value ? Convert.ToBoolean(r["EsCobranza"]) : (bool?)null,
                    EsAnticipoDeclarado = tieneAnticipo && r["EsAnticipo"] != DBNull.Value ? Convert.ToBoolean(r["EsAnticipo"]) : (bool?)null,
                    EsMonederoDeclarado = tieneMonedero && r["EsMonedero"] != DBNull.Value ? Convert.ToBoolean(r["EsMonedero"]) : (bool?)null,
                    Tipo = tieneTipo && r["Tipo"] != DBNull.Value ? (r["Tipo"].ToString() ?? "") : "",
                    Monto = tieneMonto && r["Monto"] != DBNull.Value ? Convert.ToDecimal(r["Monto"]) : 0m
                });
            }
            return res;
        }
    }
}
