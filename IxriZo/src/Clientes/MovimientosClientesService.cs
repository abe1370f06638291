/*
 * Keeps each client's account ledger in the MovimientosClientes table and the cached balance
 * column in Clientes consistent with it. Recording an entry normalizes the concept, maps it to
 * 'Cargo' or 'Abono', takes the previous balance either from the stored balance (neutral concepts)
 * or from the ledger sum after locking the client row, inserts the row with whichever optional
 * columns the schema has, then updates the stored balance and may reduce the linked sale's pending
 * balance, all in one transaction that it opens itself or borrows from the caller. The read and
 * repair paths (breakdown, verification, recalculation) sum the ledger by concept. Schema probes
 * are cached in two shared dictionaries until InvalidarCacheEsquema clears them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using ConceptoMovimiento = IxriZo.Core.Cobranza.CobranzaSaldoCalculo;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Static class whose only shared state is the two schema caches; every database call either
    /// opens its own connection or runs on the connection of the transaction it is given.
    /// </summary>
    internal static class MovimientosClientesService
    {
        /// <summary>
        /// Spliced into the dynamic SQL of the insert, the listing, the deactivation and the column
        /// probes, while CalcularDesgloseDelLibro and LigarMovimientoAVenta name
        /// dbo.MovimientosClientes literally, so a rename has to touch both.
        /// </summary>
        private const string Tabla = "MovimientosClientes";

        /// <summary>
        /// Concepto canónico → TipoMovimiento ('Cargo'|'Abono'), en el sentido del CLIENTE:
        ///   Cargo  → le sube la cuenta (la empresa le vendió en crédito / ajuste al alza).
        ///   Abono  → liquidó deuda (pagó, le aplicaron nota de crédito o devolvió mercancía).
        /// El signo de cada concepto ya no vive aquí: vive en CobranzaSaldoCalculo.
        /// </summary>
        public static string TipoDeConcepto(string concepto) =>
            concepto switch
            {
                ConceptoMovimiento.Pago => "Abono",
                ConceptoMovimiento.Bonificacion => "Abono",
                ConceptoMovimiento.OtrosAbonos => "Abono",
                ConceptoMovimiento.ComplementoPago => "Abono",
                ConceptoMovimiento.NotaCredito => "Abono",
                ConceptoMovimiento.Descuento => "Abono",
                ConceptoMovimiento.PagoContado => "Abono",
                ConceptoMovimiento.Devolucion => "Abono",
                _ => "Cargo",
            };

        /// <summary>
        /// Guarda contra conceptos fuera de catálogo: se asientan como concepto canónico
        /// (OtrosAbonos u OtrosCargos, según el signo de la operación) y el texto original
        /// va en Observaciones. Queda un aviso en AppLogger.
        /// </summary>
        internal static (string Concepto, string Observaciones) NormalizarConcepto(
            string concepto, string observaciones)
        {
            // A null concept is treated as empty, and it is the trimmed text that gets stored when
            // it is canonical, so " Pago " is saved as "Pago".
            string limpio = (concepto ?? string.Empty).Trim();
            // A canonical concept passes through with its observations untouched, and nothing is
            // logged.
            if (IxriZo.Core.Cobranza.CobranzaSaldoCalculo.EsCanonico(limpio))
                return (limpio, observaciones);

            // Rubro para el concepto desconocido, por el SENTIDO de la operación.
            string canonico = IxriZo.Core.Cobranza.CobranzaSaldoCalculo.Clasificar(limpio)
                              == IxriZo.Core.Cobranza.CobranzaSaldoCalculo.Naturaleza.Abono
                    ? ConceptoMovimiento.OtrosAbonos
                    : ConceptoMovimiento.OtrosCargos;

            // Logged on every call that reaches this point, so a caller that keeps passing free
            // text leaves one warning per entry.
            IxriZo.Helpers.AppLogger.Warn(
                $"[MovimientosClientesService] Concepto fuera de catálogo: '{limpio}'. Se asienta como " +
                $"'{canonico}' y el texto queda en Observaciones. Corregir el llamador para que use " +
                "una constante de ConceptoMovimiento.");

            // Worked cases: concept "Ajuste" with observations "por error" gives "Ajuste — por
            // error"; "Ajuste" with blank observations gives "Ajuste"; a blank concept keeps the
            // observations as they are, or an empty string when they are null.
            string detalle = string.IsNullOrWhiteSpace(limpio)
                ? observaciones ?? string.Empty
                : string.IsNullOrWhiteSpace(observaciones) ? limpio : limpio + " — " + observaciones;
            string obs = detalle;

            // A blank result becomes null, which the insert later stores as DBNull instead of an
            // empty string.
            return (canonico, string.IsNullOrWhiteSpace(obs) ? null : obs);
        }


        /// <summary>
        /// Inserta un movimiento en el estado de cuenta del cliente y actualiza su saldo.
        /// Crea su propia transacción si no se pasa una. Devuelve el saldo resultante.
        /// </summary>
        /// <param name="idCliente">Cliente al que se le aplica.</param>
        /// <param name="concepto">Una constante de ConceptoMovimiento.</param>
        /// <param name="monto">Siempre POSITIVO (la magnitud del asiento).</param>
        public static decimal RegistrarMovimiento(
            int idCliente,
            string concepto,
            decimal monto,
            int? idVenta = null,
            int? idPago = null,
            int? idFormaPago = null,
            string referencia = null,
            string observaciones = null,
            int? idUsuario = null,
            SqlTransaction trx = null,
            DateTime? fecha = null,
            bool reducirSaldoPendiente = true,
            long? idDevolucion = null)
            => RegistrarMovimiento(idCliente, concepto, monto, out _, idVenta, idPago, idFormaPago,
                referencia, observaciones, idUsuario, trx, fecha, reducirSaldoPendiente, idDevolucion);

        /// <summary>
        /// Sobrecarga que devuelve el Id autonumérico del movimiento insertado, para
        /// que el llamador pueda anexarle un detalle por-producto (MovimientoClienteDetalleService).
        /// </summary>
        public static decimal RegistrarMovimiento(
            int idCliente,
            string concepto,
            decimal monto,
            out long idMovimiento,
            int? idVenta = null,
            int? idPago = null,
            int? idFormaPago = null,
            string referencia = null,
            string observaciones = null,
            int? idUsuario = null,
            SqlTransaction trx = null,
            DateTime? fecha = null,
            bool reducirSaldoPendiente = true,
            long? idDevolucion = null)
            => RegistrarAsiento(idCliente, concepto, monto, out idMovimiento, idVenta, idPago, idFormaPago,
                referencia, observaciones, idUsuario, trx, materializarSaldoInicial: true, fecha,
                reducirSaldoPendiente, idDevolucion);

        /// <summary>
        /// Registra el asiento SIN materializar antes el saldo inicial del libro, para quien
        /// ya lo materializó por su cuenta.
        /// </summary>
        internal static decimal RegistrarAsientoSinMaterializar(
            int idCliente, string concepto, decimal monto,
            int? idVenta = null, int? idPago = null, int? idFormaPago = null,
            string referencia = null, string observaciones = null,
            int? idUsuario = null, SqlTransaction trx = null)
            => RegistrarAsiento(idCliente, concepto, monto, out _, idVenta, idPago, idFormaPago,
                                referencia, observaciones, idUsuario, trx, materializarSaldoInicial: false);

        /// <summary>El asiento real; las sobrecargas de arriba lo comparten.</summary>
        private static decimal RegistrarAsiento(
            int idCliente,
            string concepto,
            decimal monto,
            out long idMovimiento,
            int? idVenta,
            int? idPago,
            int? idFormaPago,
            string referencia,
            string observaciones,
            int? idUsuario,
            SqlTransaction trx,
            bool materializarSaldoInicial,
            DateTime? fecha = null,
            bool reducirSaldoPendiente = true,
            long? idDevolucion = null)
        {
            // Assigned before validation because an out parameter must be set on every path; it
            // stays 0 when SCOPE_IDENTITY returns no value.
            idMovimiento = 0;
            // Both checks run before any connection or transaction exists, so invalid input never
            // touches the database.
            if (idCliente <= 0)
                throw new ArgumentException("IdCliente inválido.", nameof(idCliente));
            // The amount is only a magnitude; the direction comes from the concept, so a payment
            // of 100 is passed as 100 with the Pago concept, never as -100.
            if (monto <= 0)
                throw new ArgumentException("El monto debe ser mayor a cero.", nameof(monto));

            // Un concepto fuera de catálogo se normaliza a uno canónico; no bloquea la operación.
            (concepto, observaciones) = NormalizarConcepto(concepto, observaciones);

            // Computed after normalization, so an unknown concept rewritten as OtrosAbonos is
            // stored as 'Abono' and can then reduce the sale's pending balance below.
            string tipo = TipoDeConcepto(concepto);
            // Ownership decides everything that follows: only an owned transaction is committed,
            // rolled back and disposed here.
            bool ownTrx = trx == null;
            // A borrowed transaction lends its connection, so the reads and the insert all run
            // inside it and see its uncommitted writes.
            SqlConnection cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew();
            if (ownTrx) trx = cnn.BeginTransaction();

            try
            {
                // Una valuación parte del saldo almacenado; el resto bloquea al cliente y parte
                // de la suma del libro.
                bool valuacion = IxriZo.Core.Cobranza.CobranzaSaldoCalculo.Clasificar(concepto)
                    == IxriZo.Core.Cobranza.CobranzaSaldoCalculo.Naturaleza.Neutro;

                // Assigned on both branches before use; it becomes the SaldoAnterior of the new
                // row.
                decimal saldoAnterior;
                if (valuacion)
                {
                    // Neutral entries take no lock and do not materialize the initial balance;
                    // they start from the stored balance, which they will not overwrite.
                    saldoAnterior = ObtenerSaldoActual(idCliente, trx);
                }
                else
                {
                    // Serializa por cliente los asientos concurrentes.
                    BloquearCliente(idCliente, trx);
                    // Materializa el saldo inicial antes de sumar el libro.
                    if (materializarSaldoInicial)
                        SaldoInicialLibro.Materializar(idCliente, idUsuario, trx);
                    // Read after the lock and after materializing, so the previous balance
                    // includes every row already committed for this client plus the initial
                    // balance, and a concurrent entry for the same client waits until this
                    // transaction ends.
                    saldoAnterior = CalcularDesglose(idCliente, cnn, trx).SaldoCalculado;
                }
                // The sign of the concept is applied by CobranzaSaldoCalculo, not by the
                // 'Cargo'/'Abono' text computed above.
                decimal nuevoSaldo = IxriZo.Core.Cobranza.CobranzaSaldoCalculo.NuevoSaldo(
                    saldoAnterior, concepto, monto);

                // Optional columns are probed through the cache, so after the first call these
                // checks cost no round trip.
                bool hasConcepto    = ColumnaExiste(Tabla, "Concepto", trx);
                bool hasUsuario     = ColumnaExiste(Tabla, "IdUsuario", trx);
                bool hasCaja        = ColumnaExiste(Tabla, "IdCaja", trx);
                bool hasTienda      = ColumnaExiste(Tabla, "IdTienda", trx);
                // IdDevolucion is probed only when a positive id is given; a null, zero or
                // negative id leaves the column out of the insert entirely.
                bool hasDevolucion  = idDevolucion.HasValue && idDevolucion.Value > 0
                                      && ColumnaExiste(Tabla, "IdDevolucion", trx);

                // An explicit user id wins over the operation context; cash register and store
                // always come from the context.
                var idEmp = idUsuario ?? ContextoOperacion.IdUsuario;
                var idCj  = ContextoOperacion.IdCaja;
                var idTd  = ContextoOperacion.IdTienda;

                // Fecha: cuando el llamador la da, se usa tal cual; si no, la hora del sistema
                // (HorarioSistema.SqlAhora).
                bool conFecha = fecha.HasValue;

                // Fixed columns; Estatus is written as 'Aplicado' and Activo as 1 for every new
                // row.
                var cols = new System.Text.StringBuilder(
                    "IdCliente, Fecha, TipoMovimiento, Monto, SaldoAnterior, SaldoNuevo, " +
                    "IdVenta, IdPago, IdFormaPago, Referencia, Observaciones, Estatus, Activo");
                // Without a date, the text returned by HorarioSistema.SqlAhora is spliced into the
                // VALUES list as SQL, so the server evaluates it; with a date, it goes as the
                // @Fecha parameter.
                var vals = new System.Text.StringBuilder(
                    "@IdCliente, " + (conFecha ? "@Fecha" : (HorarioSistema.SqlAhora() ?? "")) + ", @Tipo, @Monto, @SaldoAnterior, @SaldoNuevo, " +
                    "@IdVenta, @IdPago, @IdFormaPago, @Referencia, @Observaciones, 'Aplicado', 1");

                // Each optional column and its parameter are appended together, so both lists keep
                // the same order and length.
                if (hasConcepto) { cols.Append(", Concepto"); vals.Append(", @Concepto"); }
                if (hasUsuario) { cols.Append(", IdUsuario"); vals.Append(", @IdUsuario"); }
                if (hasCaja) { cols.Append(", IdCaja"); vals.Append(", @IdCaja"); }
                if (hasTienda) { cols.Append(", IdTienda"); vals.Append(", @IdTienda"); }
                if (hasDevolucion) { cols.Append(", IdDevolucion"); vals.Append(", @IdDevolucion"); }

                // The identity is selected in the same batch with SCOPE_IDENTITY, so it belongs to
                // this insert and not to rows written by triggers.
                using var cmd = new SqlCommand(
                    $"INSERT INTO dbo.[{Tabla}] ({cols}) VALUES ({vals}); " +
                    "SELECT CAST(SCOPE_IDENTITY() AS BIGINT);",
                    cnn, trx);
                cmd.Parameters.AddWithValue("@IdCliente", idCliente);
                if (conFecha) cmd.Parameters.AddWithValue("@Fecha", fecha.Value);
                cmd.Parameters.AddWithValue("@Tipo", tipo);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@SaldoAnterior", saldoAnterior);
                cmd.Parameters.AddWithValue("@SaldoNuevo", nuevoSaldo);
                // Null nullable ids are sent as DBNull, because AddWithValue with a null value
                // does not produce a SQL NULL.
                cmd.Parameters.AddWithValue("@IdVenta", (object)idVenta ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdPago", (object)idPago ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdFormaPago", (object)idFormaPago ?? DBNull.Value);
                // Blank or whitespace-only text is stored as NULL rather than as an empty string.
                cmd.Parameters.AddWithValue("@Referencia",
                    string.IsNullOrWhiteSpace(referencia) ? (object)DBNull.Value : referencia);
                cmd.Parameters.AddWithValue("@Observaciones",
                    string.IsNullOrWhiteSpace(observaciones) ? (object)DBNull.Value : observaciones);
                if (hasConcepto) cmd.Parameters.AddWithValue("@Concepto", concepto);
                if (hasUsuario) cmd.Parameters.AddWithValue("@IdUsuario", (object)idEmp ?? DBNull.Value);
                if (hasCaja) cmd.Parameters.AddWithValue("@IdCaja", (object)idCj ?? DBNull.Value);
                if (hasTienda) cmd.Parameters.AddWithValue("@IdTienda", (object)idTd ?? DBNull.Value);
                // hasDevolucion is true only when idDevolucion has a positive value, so the value
                // is present here.
                if (hasDevolucion) cmd.Parameters.AddWithValue("@IdDevolucion", idDevolucion!.Value);

                // ExecuteScalar returns the SELECT's single value, the new row's identity.
                object scope = cmd.ExecuteScalar();
                if (scope != null && scope != DBNull.Value)
                    idMovimiento = Convert.ToInt64(scope);

                // Una valuación no modifica el saldo almacenado del cliente.
                if (!valuacion)
                    ActualizarSaldoCliente(idCliente, nuevoSaldo, trx);

                // Un abono ligado a una venta reduce su saldo pendiente, salvo que el llamador
                // lo haga por su cuenta (reducirSaldoPendiente = false).
                if (reducirSaldoPendiente && tipo == "Abono" && idVenta.HasValue && idVenta.Value > 0)
                    ReducirSaldoPendienteVenta(idVenta.Value, monto, trx);

                // A borrowed transaction is left open; the caller decides whether the entry and
                // the balance updates persist.
                if (ownTrx) trx.Commit();
                return nuevoSaldo;
            }
            catch
            {
                // Rollback errors are swallowed so that the rethrow carries the original
                // exception, not the rollback failure.
                if (ownTrx && trx != null)
                {
                    try { trx.Rollback(); } catch { }
                }
                // A bare throw keeps the original stack trace.
                throw;
            }
            finally
            {
                // Only owned resources are disposed; the caller's transaction and connection stay
                // usable after return.
                if (ownTrx)
                {
                    trx?.Dispose();
                    cnn.Dispose();
                }
            }
        }

        /// <summary>Saldo actual del cliente: lee el campo cacheado (SaldoActual en Clientes).</summary>
        public static decimal ObtenerSaldoActual(int idCliente, SqlTransaction trx = null)
        {
            // Non-positive ids return 0 without touching the database.
            if (idCliente <= 0) return 0m;

            // Campo cacheado. Con transacción se lee sobre la misma conexión/TX; sin ella, con
            // una conexión propia. Si la columna no existe, se calcula del libro.
            string col = ColumnaExiste("Clientes", "SaldoActual", trx)
                ? "SaldoActual"
                : (ColumnaExiste("Clientes", "saldo_actual", trx) ? "saldo_actual" : null);
            // When neither spelling of the balance column exists, the balance is computed from the
            // ledger, on the transaction's connection when one is given.
            if (col == null)
                return (trx != null
                        ? CalcularDesglose(idCliente, trx.Connection, trx)
                        : CalcularDesglose(idCliente)).SaldoCalculado;

            // Reading on the caller's transaction lets an entry see balances its own transaction
            // just wrote.
            if (trx != null)
            {
                using var c2 = new SqlCommand(
                    "SELECT ISNULL([" + col + "], 0) FROM Clientes WHERE IdCliente = @id",
                    trx.Connection, trx);
                c2.Parameters.AddWithValue("@id", idCliente);
                // ISNULL covers a NULL column value and the null check covers a client id with no
                // row; both yield 0.
                return Convert.ToDecimal(c2.ExecuteScalar() ?? 0m);
            }

            // Without a transaction a separate connection is opened, so uncommitted writes of
            // another transaction are not read here.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT ISNULL([" + col + "], 0) FROM Clientes WHERE IdCliente = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idCliente);
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
        }

        /// <summary>
        /// Lo que debe el cliente: la suma del libro de movimientos más el saldo inicial
        /// pendiente de asentar (SaldoInicialLibro.PendienteDeLibro). INFORMATIVO: el
        /// cobro/abono usa <see cref="ObtenerSaldoActual"/>.
        /// </summary>
        public static decimal LoQueDebe(int idCliente)
        {
            // Non-positive ids return 0 without a query.
            if (idCliente <= 0) return 0m;
            // Example: a ledger balance of 1,000 and an initial balance of 250 still pending give
            // 1,250.
            return CalcularDesglose(idCliente).SaldoCalculado
                   + SaldoInicialLibro.PendienteDeLibro(idCliente);
        }

        /// <summary>Devuelve los movimientos (más recientes primero) de un cliente.</summary>
        public static DataTable ObtenerMovimientos(int idCliente)
        {
            // The empty table has no columns, so binding code must not expect the usual schema.
            if (idCliente <= 0) return new DataTable();

            // Los movimientos de contado (VentaContado / PagoContado) no se muestran.
            bool hasConcepto = ColumnaExiste(Tabla, "Concepto");
            // The user name column is the first found among NombreCompleto, Nombre and Usuario; it
            // is null, and no join is made, when MovimientosClientes lacks IdUsuario or Usuarios
            // has none of the three.
            string colUsuario = ColumnaExiste(Tabla, "IdUsuario")
                ? (ColumnaExiste("Usuarios", "NombreCompleto") ? "NombreCompleto"
                  : (ColumnaExiste("Usuarios", "Nombre") ? "Nombre"
                    : (ColumnaExiste("Usuarios", "Usuario") ? "Usuario" : null)))
                : null;
            bool hasUsuario = colUsuario != null;

            // Only fixed fragments and probed column names are interpolated; the client id goes as
            // a parameter. Rows with NULL Activo count as active, the cash-sale filter applies
            // only when Concepto exists, and identity order stands in for newest first.
            string sql = $@"
                SELECT
                    m.IdMovimientoCliente,
                    m.Fecha,
                    {(hasConcepto ? "m.Concepto," : "")}
                    m.TipoMovimiento,
                    m.Monto,
                    ISNULL(m.SaldoAnterior, 0) AS SaldoAnterior,
                    ISNULL(m.SaldoNuevo,    0) AS SaldoNuevo,
                    ISNULL(m.Referencia,   '') AS Referencia,
                    ISNULL(m.Observaciones,'') AS Observaciones,
                    m.Estatus
                    {(hasUsuario ? ", ISNULL(u.[" + colUsuario + "], '') AS Usuario" : "")}
                FROM dbo.[{Tabla}] m
                {(hasUsuario ? "LEFT JOIN Usuarios u ON u.IdUsuario = m.IdUsuario" : "")}
                WHERE m.IdCliente = @id
                  AND ISNULL(m.Activo, 1) = 1
                  {(hasConcepto ? "AND ISNULL(m.Concepto, '') NOT IN ('VentaContado', 'PagoContado')" : "")}
                ORDER BY m.IdMovimientoCliente DESC";

            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@id", idCliente);
            var dt = new DataTable();
            // Fill opens nothing here because the connection is already open.
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>Desglose de ventas vs pagos por concepto, leyendo el estado de cuenta.</summary>
        public static DesgloseSaldo CalcularDesglose(int idCliente)
        {
            // Uses its own connection without a transaction, so it reads only committed rows.
            using var cnn = SqlConnectionFactory.OpenNew();
            return CalcularDesglose(idCliente, cnn, trx: null);
        }

        /// <summary>
        /// El desglose del libro más, cuando el saldo inicial no se asienta en el libro,
        /// el saldo inicial pendiente capturado en la ficha del cliente.
        /// </summary>
        private static DesgloseSaldo CalcularDesglose(
            int idCliente,
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction trx)
        {
            // The ledger part is computed first, then the initial balance captured in the client
            // record is added to SaldoInicial only when SaldoInicialLibro.SeAsientaAqui is false.
            var desglose = CalcularDesgloseDelLibro(idCliente, cnn, trx);
            if (idCliente > 0 && !SaldoInicialLibro.SeAsientaAqui)
                desglose.SaldoInicial += SaldoInicialLibro.PendienteEnFicha(idCliente, cnn, trx);
            return desglose;
        }

        /// <summary>El cálculo puro del libro, sin el arranque de la ficha (ver CalcularDesglose).</summary>
        private static DesgloseSaldo CalcularDesgloseDelLibro(
            int idCliente,
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction trx)
        {
            // Non-positive ids yield a default breakdown with no query.
            if (idCliente <= 0) return new DesgloseSaldo();

            // Used only for schemas without Concepto: everything is split just into charges and
            // credits by TipoMovimiento.
            const string sqlBuscarDesglose =
                @"
                SELECT
                    ISNULL(SUM(CASE WHEN TipoMovimiento='Cargo'  THEN Monto ELSE 0 END),0) AS VentasCredito,
                    ISNULL(SUM(CASE WHEN TipoMovimiento='Abono'  THEN Monto ELSE 0 END),0) AS Pagos
                FROM dbo.MovimientosClientes
                WHERE IdCliente=@id AND ISNULL(Activo,1)=1";

            // Esquema antiguo sin Concepto: solo cargos contra abonos.
            if (!ColumnaExiste(Tabla, "Concepto", trx))
            {
                using var cmdLegacy = new SqlCommand(sqlBuscarDesglose, cnn, trx);
                cmdLegacy.Parameters.AddWithValue("@id", idCliente);
                using var rdrLegacy = cmdLegacy.ExecuteReader();
                // An aggregate with no GROUP BY returns one row even for a client with no entries,
                // and ISNULL turns its empty sums into 0.
                if (rdrLegacy.Read())
                    return new DesgloseSaldo
                    {
                        VentasCredito = rdrLegacy.IsDBNull(0) ? 0m : rdrLegacy.GetDecimal(0),
                        Pagos = rdrLegacy.IsDBNull(1) ? 0m : rdrLegacy.GetDecimal(1)
                    };
                return new DesgloseSaldo();
            }

            {
                // The returned text is a SQL expression spliced into the query and compared with 1
                // for charges and -1 for credits; the concept names listed below must match the
                // canonical constants. VentaContado and PagoContado are in both NOT IN lists and
                // in no named bucket, so cash rows add to no column. NOT IN is unknown for a NULL
                // concept, which is why NULL concepts have their own branches.
                string b = IxriZo.Core.Cobranza.CobranzaSaldoCalculo.ExpresionSignoSql("m.Concepto", "m.TipoMovimiento");
                using (var cmd = new SqlCommand($@"
                SELECT
                    ISNULL(SUM(CASE WHEN m.Concepto = 'SaldoInicial'                        THEN m.Monto ELSE 0 END),0) AS SaldoInicial,
                    ISNULL(SUM(CASE WHEN m.Concepto = 'Venta'                               THEN m.Monto ELSE 0 END),0) AS VentasCredito,
                    ISNULL(SUM(CASE WHEN m.Concepto IN ('Pago','ComplementoPago')           THEN m.Monto ELSE 0 END),0) AS Pagos,
                    ISNULL(SUM(CASE WHEN m.Concepto IN ('OtrosAbonos','Devolucion')         THEN m.Monto ELSE 0 END),0) AS OtrosAbonos,
                    ISNULL(SUM(CASE WHEN m.Concepto IN ('Bonificacion','NotaCredito')       THEN m.Monto ELSE 0 END),0) AS Bonificaciones,
                    ISNULL(SUM(CASE WHEN m.Concepto = 'Descuento'                           THEN m.Monto ELSE 0 END),0) AS Descuentos,
                    -- Cargos no clasificados en un rubro propio: 'OtrosCargos' y CUALQUIER concepto
                    -- desconocido que el signo haya resuelto como cargo (+1).
                    ISNULL(SUM(CASE WHEN m.Concepto = 'OtrosCargos'                         THEN m.Monto
                                    WHEN m.Concepto NOT IN ('SaldoInicial','Venta','Pago','ComplementoPago',
                                                            'OtrosAbonos','Devolucion','Bonificacion',
                                                            'NotaCredito','Descuento','VentaContado','PagoContado')
                                         AND ({b}) = 1                                  THEN m.Monto
                                    WHEN m.Concepto IS NULL AND ({b}) = 1               THEN m.Monto
                                    ELSE 0 END),0) AS OtrosCargos,
                    -- Abonos no clasificados: los desconocidos que el signo resolvió como abono (−1).
                    -- Van a OtrosAbonos, que ya es el rubro de 'abono sin categoría propia'.
                    ISNULL(SUM(CASE WHEN m.Concepto NOT IN ('SaldoInicial','Venta','Pago','ComplementoPago',
                                                            'OtrosAbonos','Devolucion','Bonificacion',
                                                            'NotaCredito','Descuento','VentaContado','PagoContado')
                                         AND ({b}) = -1                                 THEN m.Monto
                                    WHEN m.Concepto IS NULL AND ({b}) = -1              THEN m.Monto
                                    ELSE 0 END),0) AS AbonosSinRubro
                FROM dbo.MovimientosClientes m
                WHERE m.IdCliente = @id
                  AND ISNULL(m.Activo, 1) = 1", cnn, trx))
                {
                    // Only the id is a parameter; everything else in the query is fixed or
                    // produced by ExpresionSignoSql.
                    cmd.Parameters.AddWithValue("@id", idCliente);

                    using var dr = cmd.ExecuteReader();
                    // Reads by column name, so the order of the SELECT list can change without
                    // touching this mapping.
                    decimal Col(string nombre)
                    {
                        int ord = dr.GetOrdinal(nombre);
                        return dr.IsDBNull(ord) ? 0m : dr.GetDecimal(ord);
                    }

                    // Kept as a guard, although the aggregate returns one row.
                    if (!dr.Read())
                        return new DesgloseSaldo();
                    // Credits with no bucket of their own are folded into OtrosAbonos, so the
                    // breakdown has no separate field for them.
                    return new DesgloseSaldo
                    {
                        SaldoInicial = Col("SaldoInicial"),
                        VentasCredito = Col("VentasCredito"),
                        OtrosCargos = Col("OtrosCargos"),
                        Pagos = Col("Pagos"),
                        OtrosAbonos = Col("OtrosAbonos") + Col("AbonosSinRubro"),
                        Bonificaciones = Col("Bonificaciones"),
                        Descuentos = Col("Descuentos")
                    };
                }
            }
        }

        /// <summary>
        /// Compara el saldo almacenado (<c>Clientes.SaldoActual</c>) con el saldo calculado
        /// del libro (<see cref="CalcularDesglose(int)"/>). No escribe nada.
        /// </summary>
        public static ResultadoVerificacion VerificarSaldo(int idCliente)
        {
            // Non-positive ids return a default result without querying.
            if (idCliente <= 0) return new ResultadoVerificacion();
            // The breakdown and the stored balance are read on separate connections, so an entry
            // committed between the two reads can show up as a difference.
            var desglose = CalcularDesglose(idCliente);
            return new ResultadoVerificacion
            {
                SaldoAlmacenado = ObtenerSaldoActual(idCliente),
                SaldoCalculado = desglose.SaldoCalculado,
                Desglose = desglose
            };
        }

        // ────────────────────────────────────────────────────────────
        //  RECALCULO de saldo — leyendo SOLO la tabla MovimientosClientes
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// Recalcula <c>Clientes.SaldoActual</c> a partir de la tabla
        /// <c>MovimientosClientes</c>, en su propia transacción. Devuelve el nuevo saldo.
        /// </summary>
        public static decimal RecalcularSaldo(int idCliente)
        {
            // Validated before opening a connection, so an invalid id costs no round trip.
            if (idCliente <= 0)
                throw new ArgumentException("IdCliente inválido.", nameof(idCliente));

            // Both usings dispose the transaction and the connection on every exit, including
            // after a failed commit.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // The overload below does all the work; this one only owns the transaction.
                decimal nuevoSaldo = RecalcularSaldo(idCliente, trx);

                trx.Commit();
                return nuevoSaldo;
            }
            catch
            {
                // Rollback errors are swallowed so the original exception is what propagates.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>Variante sobre una transacción ya abierta. Devuelve el nuevo saldo.</summary>
        public static decimal RecalcularSaldo(int idCliente, SqlTransaction trx)
        {
            // Both checks run before any write, so a bad call changes nothing.
            if (idCliente <= 0)
                throw new ArgumentException("IdCliente inválido.", nameof(idCliente));
            if (trx?.Connection == null)
                throw new ArgumentException("Transacción inválida.", nameof(trx));

            // Materializes first so the ledger sum that follows already includes the initial
            // balance row; with no current user a null user id is passed.
            SaldoInicialLibro.Materializar(
                idCliente, Program.UsuarioActual?.IdUsuario, trx);
            // Recomputes from the ledger and overwrites the stored balance even when both already
            // agree.
            decimal nuevoSaldo = CalcularDesglose(idCliente, trx.Connection, trx).SaldoCalculado;
            ActualizarSaldoCliente(idCliente, nuevoSaldo, trx);
            return nuevoSaldo;
        }

        /// <summary>
        /// Recalcula el saldo de TODOS los clientes activos. Informa progreso
        /// (procesados / total) por <paramref name="progreso"/>. Devuelve cuántos clientes
        /// se corrigieron.
        /// </summary>
        public static int RecalcularTodosLosSaldos(Action<int, int> progreso = null)
        {
            // All ids are read and this reader closed before the per-client work, which opens its
            // own connections.
            var ids = new List<int>();
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand("SELECT IdCliente FROM dbo.Clientes WHERE ISNULL(Activo,1)=1 ORDER BY IdCliente", cnn))
            using (var rdr = cmd.ExecuteReader())
                while (rdr.Read()) ids.Add(rdr.GetInt32(0));

            // total is fixed before the loop, so progress always reports against the starting
            // count.
            int total = ids.Count, corregidos = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                int idCliente = ids[i];
                // Each client is processed outside any transaction and independently; a failure is
                // logged at Debug level and the loop moves on to the next client.
                try
                {
                    SaldoInicialLibro.Materializar(idCliente, Program.UsuarioActual?.IdUsuario);
                    decimal calculado = CalcularDesglose(idCliente).SaldoCalculado;
                    decimal almacenado = ObtenerSaldoActual(idCliente);
                    // Example: computed 100.004 against stored 100.00 differs by 0.004 and is left
                    // alone; computed 100.01 against 100.00 differs by 0.01 and is rewritten.
                    if (Math.Abs(calculado - almacenado) >= 0.01m)
                    {
                        // A null transaction makes the update open its own connection.
                        ActualizarSaldoCliente(idCliente, calculado, null);
                        corregidos++;
                    }
                }
                catch (Exception ex) { AppLogger.Debug("[MovimientosClientesService] " + ex.Message); }

                // Called after every client, failed ones included, so the last call is (total,
                // total); with no active clients it is never called.
                progreso?.Invoke(i + 1, total);
            }
            return corregidos;
        }

        /// <summary>Ventas de un cliente que tienen saldo pendiente.</summary>
        public static DataTable ObtenerVentasPendientesCliente(int idCliente)
        {
            // Non-positive ids return an empty table without querying.
            if (idCliente <= 0) return new DataTable();
            try
            {
                // With the column present, a NULL pending balance counts as the full total: Total
                // 800 with SaldoPendiente NULL shows 800 pending, while SaldoPendiente 0 drops the
                // sale.
                string expPend = ColumnaExiste("Ventas", "SaldoPendiente")
                    ? "ISNULL(v.SaldoPendiente, v.Total)"
                    : "v.Total";   // Legacy retail sin SaldoPendiente: pendiente = Total entero.
                // expPend appears in both the SELECT list and the WHERE clause, so the displayed
                // pending amount and the filter always agree.
                string sql = $@"
                    SELECT v.IdVenta,
                           ISNULL(v.Folio, CAST(v.IdVenta AS NVARCHAR)) AS Folio,
                           CONVERT(DATE, v.Fecha) AS Fecha,
                           v.Total,
                           {expPend} AS Pendiente
                    FROM Ventas v
                    WHERE v.IdCliente  = @id
                      AND v.Cancelada  = 0
                      AND {expPend}  > 0
                    ORDER BY v.Fecha DESC, v.IdVenta DESC";
                // Any failure in this block yields an empty table with no columns, so callers
                // cannot tell an error from a client with nothing pending.
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
            catch { return new DataTable(); }
        }

        /// <summary>Catálogo de formas de pago activas (id + nombre).</summary>
        public static DataTable ObtenerFormasPago()
        {
            try
            {
                // Rows with NULL Activo count as active; any error yields an empty table.
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT IdFormaPago, Nombre FROM FormasPago WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn);
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
            catch { return new DataTable(); }
        }

        /// <summary>¿La venta quedó facturada?</summary>
        public static bool VentaEsFactura(int idVenta)
        {
            // Non-positive ids return false without calling the invoicing service.
            if (idVenta <= 0) return false;
            try
            {
                // Errors from the invoicing check are logged at Debug level and reported as not
                // invoiced.
                return IxriZo.CFDI.VentaFacturadaService.Evaluar(idVenta).Facturado;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[MovimientosClientesService] " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Serializa por cliente los asientos: bloquea la fila del cliente dentro de la
        /// transacción dada.
        /// </summary>
        private static void BloquearCliente(int idCliente, SqlTransaction trx)
        {
            // UPDLOCK/ROWLOCK sobre la propia fila de Clientes.
            using var cmd = new SqlCommand(
                "SELECT TOP 1 1 FROM Clientes WITH (UPDLOCK, ROWLOCK) WHERE IdCliente = @id",
                trx.Connection, trx);
            // The UPDLOCK on the client row is held until the transaction ends, so a second entry
            // for the same client waits here instead of summing the ledger at the same time. A
            // missing client row locks nothing.
            cmd.Parameters.AddWithValue("@id", idCliente);
            cmd.ExecuteScalar();
        }

        /// <summary>
        /// Example: pending 300 with a credit of 500 leaves 0, never -200; a NULL pending counts as
        /// 0, and cancelled sales are not touched.
        /// </summary>
        private static void ReducirSaldoPendienteVenta(int idVenta, decimal monto, SqlTransaction trx)
        {
            // Without the SaldoPendiente column this does nothing, which leaves sales on older
            // schemas unchanged.
            if (!ColumnaExiste("Ventas", "SaldoPendiente", trx))
                return;

            const string sql = @"
                UPDATE Ventas
                SET SaldoPendiente = CASE
                    WHEN ISNULL(SaldoPendiente, 0) - @Monto < 0 THEN 0
                    ELSE ISNULL(SaldoPendiente, 0) - @Monto
                END
                WHERE IdVenta = @IdVenta
                  AND ISNULL(Cancelada, 0) = 0";

            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            cmd.Parameters.AddWithValue("@Monto", monto);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Restituye el monto al saldo pendiente de la venta, sin pasar de su Total.
        /// </summary>
        internal static void RestituirSaldoPendienteVenta(int idVenta, decimal monto, SqlTransaction trx)
        {
            // Zero or negative amounts and ids return before any query.
            if (idVenta <= 0 || monto <= 0) return;
            if (!ColumnaExiste("Ventas", "SaldoPendiente", trx)) return;
            // Example: pending 200, Total 500 and an amount of 400 would give 600, so it is capped
            // at 500; cancelled sales are not touched.
            const string sql = @"
UPDATE Ventas
SET SaldoPendiente = CASE
    WHEN ISNULL(SaldoPendiente, 0) + @Monto > ISNULL(Total, 0) THEN ISNULL(Total, 0)
    ELSE ISNULL(SaldoPendiente, 0) + @Monto
END
WHERE IdVenta = @IdVenta
  AND ISNULL(Cancelada, 0) = 0";
            using var cmd = new SqlCommand(sql, trx.Connection, trx);
            cmd.Parameters.AddWithValue("@Monto", monto);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Pone el IdVenta que le falta a un asiento, SOLO si aún no lo lleva.</summary>
        internal static bool LigarMovimientoAVenta(long idMovimientoCliente, int idVenta, SqlTransaction trx)
        {
            // The IdVenta IS NULL condition keeps an existing link from being overwritten.
            using var cmd = new SqlCommand(
                "UPDATE dbo.MovimientosClientes SET IdVenta = @v " +
                "WHERE IdMovimientoCliente = @m AND IdVenta IS NULL",
                trx.Connection, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            cmd.Parameters.AddWithValue("@m", idMovimientoCliente);
            // True only when exactly one row changed; an unknown movement id or one already linked
            // gives false.
            return cmd.ExecuteNonQuery() == 1;
        }
        /// <summary>
        /// Desactiva asientos del estado de cuenta dentro de la transacción dada; si la tabla
        /// tiene Estatus, además los marca como cancelados.
        /// </summary>
        /// <returns>Los <c>IdMovimientoCliente</c> que estaban activos (los que de veras se desactivaron).</returns>
        internal static HashSet<long> DesactivarMovimientosEnTx(
            IEnumerable<long> ids,
            SqlTransaction trx)
        {
            var hechos = new HashSet<long>();
            // Non-positive ids are dropped and duplicates removed; a null sequence counts as
            // empty.
            var lista = ids?.Where(i => i > 0).Distinct().ToList()
                        ?? [];
            // Returns before checking the transaction, so empty input is accepted even with no
            // transaction.
            if (lista.Count == 0) return hechos;
            if (trx?.Connection == null) throw new ArgumentException("Transacción inválida.", nameof(trx));

            // Without an Estatus column only Activo is cleared.
            bool conEstatus = ColumnaExiste(Tabla, "Estatus", trx);
            // Example: 1,200 ids run as three statements of 500, 500 and 200.
            foreach (long[] lote in lista.Chunk(500))
            {
                // The ids are longs, so the joined list is only digits and commas when spliced
                // into IN.
                string listaIds = string.Join(",", lote);
                // OUTPUT returns only rows that matched ISNULL(Activo, 1) = 1, so ids that were
                // already inactive are not reported as done.
                using var cmd = new SqlCommand(
                    $"UPDATE dbo.{Tabla} SET Activo = 0" +
                    (conEstatus ? ", Estatus = N'Cancelado'" : "") +
                    $" OUTPUT inserted.IdMovimientoCliente WHERE IdMovimientoCliente IN ({listaIds}) " +
                    "AND ISNULL(Activo, 1) = 1",
                    trx.Connection, trx);
                // Each reader is disposed at the end of its loop iteration, before the next batch
                // runs on the same connection.
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read()) hechos.Add(Convert.ToInt64(rdr.GetValue(0)));
            }
            return hechos;
        }

        /// <summary>
        /// Writes the cached balance only; callers compute the value first.
        /// </summary>
        private static void ActualizarSaldoCliente(int idCliente, decimal saldo, SqlTransaction trx)
        {
            string col = ColumnaExiste("Clientes", "SaldoActual", trx)
                ? "SaldoActual"
                : (ColumnaExiste("Clientes", "saldo_actual", trx) ? "saldo_actual" : null);
            // When neither spelling of the balance column exists, nothing is written and no error
            // is raised.
            if (col == null) return;

            // With a transaction the write joins it and persists only if the caller commits.
            if (trx != null)
            {
                using var cmd = new SqlCommand(
                    "UPDATE Clientes SET [" + col + "]=@s WHERE IdCliente=@id",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@s", saldo);
                cmd.Parameters.AddWithValue("@id", idCliente);
                cmd.ExecuteNonQuery();
                return;
            }

            // Without a transaction the write is committed on its own connection as soon as it
            // executes.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd2 = new SqlCommand(
                "UPDATE Clientes SET [" + col + "]=@s WHERE IdCliente=@id", cnn);
            cmd2.Parameters.AddWithValue("@s", saldo);
            cmd2.Parameters.AddWithValue("@id", idCliente);
            cmd2.ExecuteNonQuery();
        }

        /// <summary>
        /// Lets other classes use the shared table cache without exposing TablaExiste.
        /// </summary>
        internal static bool TablaExisteEnLibro(string tabla, SqlTransaction trx = null)
            => TablaExiste(tabla, trx);

        // ---------- Helpers internos de esquema ----------

        // Caches de esquema compartidas: TablaExiste/ColumnaExiste se llaman en cada operación
        // de venta y cobro. Se invalidan explícitamente con InvalidarCacheEsquema.
        private static readonly ConcurrentDictionary<string, bool> _tablaCache =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys compare case-insensitively; table keys are "dbo." plus the name and column keys are
        /// "table.column" exactly as passed, so "Clientes" and "dbo.Clientes" are separate entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _columnaCache =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static bool TablaExiste(string tabla, SqlTransaction trx = null)
        {
            // Negative results are cached too, so a table created after the first probe reads as
            // missing until InvalidarCacheEsquema runs.
            string k = "dbo." + tabla;
            if (_tablaCache.TryGetValue(k, out bool hit)) return hit;
            try
            {
                if (trx != null)
                {
                    using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@t", k);
                    bool v = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                    // When two threads probe at once both query, and TryAdd keeps whichever answer
                    // arrives first.
                    _tablaCache.TryAdd(k, v);
                    return v;
                }
                using var cnn = SqlConnectionFactory.OpenNew();
                using var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
                c.Parameters.AddWithValue("@t", k);
                bool exists = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
                _tablaCache.TryAdd(k, exists);
                return exists;
            }
            catch
            {
                // A failed probe returns false without caching it, so the next call queries again.
                return false;
            }
        }

        internal static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx = null)
        {
            // The key is built from the names as given, with no schema prefix added.
            string k = tabla + "." + columna;
            if (_columnaCache.TryGetValue(k, out bool hit)) return hit;
            try
            {
                if (trx != null)
                {
                    using var cmd = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@t", tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    bool v = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                    // Cached even when false, so a column added at runtime stays invisible to
                    // every branch that checks it until the caches are cleared.
                    _columnaCache.TryAdd(k, v);
                    return v;
                }
                using var cnn = SqlConnectionFactory.OpenNew();
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                c.Parameters.AddWithValue("@t", tabla);
                c.Parameters.AddWithValue("@c", columna);
                bool exists = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
                _columnaCache.TryAdd(k, exists);
                return exists;
            }
            catch
            {
                // Errors are reported as a missing column and are not cached, so the probe retries
                // on the next call.
                return false;
            }
        }

        /// <summary>
        /// Clears both caches so that every following probe queries the database again.
        /// </summary>
        internal static void InvalidarCacheEsquema()
        {
            _tablaCache.Clear();
            _columnaCache.Clear();
        }
    }
}
