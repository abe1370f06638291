using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Existencia material del saldo inicial en el libro.
    ///
    /// <para>El saldo inicial que el usuario teclea en la <b>ficha del cliente</b>
    /// vive como un asiento "SaldoInicial" en <c>MovimientosClientes</c>. Esta clase garantiza
    /// que ese asiento exista y lo ajusta cuando el saldo inicial de la ficha se edita.</para>
    ///
    /// <para>No escribe nada cuando <c>SiempreLocalTienda.EstaBaseLoEs()</c> es verdadero.</para>
    ///
    /// <para><b>Idempotente</b>: si el asiento ya existe, no hace nada (y puede volver a
    /// intentarse cuantas veces se quiera).</para>
    /// </summary>
    internal static class SaldoInicialLibro
    {
        /// <summary>Garantiza el asiento del saldo inicial EN ESTA CONEXIÓN/TRANSACCIÓN.
        /// Devuelve el importe asentado (0 si el asiento ya existía o si aquí no se asienta).</summary>
        public static decimal Materializar(int idCliente, int? idUsuario, SqlTransaction trx)
        {
            // Returns 0 without writing when the client id is not positive or the transaction has
            // no connection, so callers can pass unchecked values.
            if (idCliente <= 0 || trx?.Connection == null) return 0m;
            // Checked before any read, so a base where SiempreLocalTienda.EstaBaseLoEs() is true
            // never takes the row lock.
            if (!SeAsientaAqui) return 0m;
            return MaterializarAqui(idCliente, idUsuario, trx);
        }

        /// <summary>
        /// Indica si en esta base se asienta el saldo inicial: no se asienta cuando
        /// <c>SiempreLocalTienda.EstaBaseLoEs()</c> es verdadero.</summary>
        internal static bool SeAsientaAqui
            => !IxriZo.Sincronizacion.SiempreLocalTienda.EstaBaseLoEs();

        /// <summary>
        /// El saldo inicial de la ficha que todavía no tiene asiento en el libro.
        /// 0 si no hay saldo inicial o si el asiento ya existe.
        /// </summary>
        internal static decimal PendienteEnFicha(int idCliente, SqlConnection cnn, SqlTransaction? trx)
        {
            if (idCliente <= 0 || cnn == null) return 0m;
            // Reads without a lock: the result is only a hint and can be stale by the time a
            // caller acts on it.
            var fila = LeerInicial(idCliente, cnn, trx, bloquear: false);
            // A missing row, a zero or negative opening balance and an entry that already exists
            // all count as nothing pending.
            if (fila == null || fila.Value.Inicial <= 0m
                || fila.Value.YaEsta)
                return 0m;
            return fila.Value.Inicial;
        }

        /// <summary>
        /// Escribe el asiento del saldo inicial sin consultar <see cref="SeAsientaAqui"/>.
        /// Bloquea la fila del cliente mientras decide.
        /// </summary>
        internal static decimal MaterializarAqui(int idCliente, int? idUsuario, SqlTransaction trx)
        {
            if (idCliente <= 0 || trx?.Connection == null) return 0m;
            // The UPDLOCK read holds the client row until the transaction ends, so two concurrent
            // calls cannot both see the entry as missing and post it twice.
            var fila = LeerInicial(idCliente, trx.Connection, trx, bloquear: true);
            if (fila == null) return 0m;
            var inicial = fila.Value.Inicial;
            // This check is what makes the method idempotent: once the entry exists, repeated
            // calls post nothing and return 0.
            if (inicial <= 0m || fila.Value.YaEsta) return 0m;

            // Misma forma que el resto de los asientos automáticos: se registra sin materializar.
            MovimientosClientesService.RegistrarAsientoSinMaterializar(
                idCliente: idCliente,
                concepto: "SaldoInicial",
                monto: inicial,
                idVenta: null,
                referencia: "SALDO INICIAL",
                observaciones: "Saldo inicial de la ficha del cliente, registrado en el libro",
                idUsuario: idUsuario,
                trx: trx);
            // The posted amount is the full opening balance; if the balance changes later, an
            // adjustment entry is posted instead of rewriting this one.
            return inicial;
        }

        /// <summary>Saldo inicial de la ficha que aún falta en el libro, sin escribir nada.
        /// 0 si no falta nada o si en esta base no se asienta.</summary>
        public static decimal PendienteDeLibro(int idCliente)
        {
            if (idCliente <= 0) return 0m;
            if (!SeAsientaAqui) return 0m;
            // The read uses its own connection and no transaction, so it never waits on or joins a
            // caller's transaction.
            using var cnn = SqlConnectionFactory.OpenNew(nameof(PendienteDeLibro));
            var fila = LeerInicial(idCliente, cnn, null, bloquear: false);
            if (fila == null ||
                fila.Value.Inicial <= 0m || fila.Value.YaEsta)
                return 0m;
            return fila.Value.Inicial;
        }

        /// <summary>
        /// Saldo inicial tecleado en la ficha + si el asiento del libro ya existe.
        /// Null cuando no hay nada que leer (tabla, columna o fila ausente).
        /// </summary>
        private static (decimal Inicial, bool YaEsta)?
            LeerInicial(int idCliente, SqlConnection cnn, SqlTransaction? trx, bool bloquear)
        {
            // Sin la tabla del libro no hay consulta posible.
            if (!MovimientosClientesService.TablaExisteEnLibro("MovimientosClientes", trx))
                return null;

            // Two spellings of the opening-balance column are accepted; if neither exists, the
            // method returns null and callers treat it as nothing pending.
            string colInicial = MovimientosClientesService.ColumnaExiste("Clientes", "SaldoInicial", trx) ? "SaldoInicial"
                : MovimientosClientesService.ColumnaExiste("Clientes", "saldo_inicial", trx) ? "saldo_inicial"
                : null!;
            if (string.IsNullOrWhiteSpace(colInicial)) return null;

            // Falls back to "id" without checking that it exists, so a schema with neither id
            // column makes the query fail instead of returning null.
            string colIdCliente = MovimientosClientesService.ColumnaExiste("Clientes", "IdCliente", trx) ? "IdCliente" : "id";
            // Con la columna Concepto, el asiento también se reconoce por su concepto "SaldoInicial".
            string? conceptoCheck = MovimientosClientesService.ColumnaExiste("MovimientosClientes", "Concepto", trx)
                ? " OR LTRIM(RTRIM(ISNULL(m.Concepto, ''))) = 'SaldoInicial'" : string.Empty;

            // Con bloquear, UPDLOCK+ROWLOCK toma la fila del cliente hasta el fin de la transacción.
            using var cmd = new SqlCommand($@"
SELECT ISNULL(c.[{colInicial}], 0) AS Inicial,
       CASE WHEN EXISTS (
            SELECT 1
            FROM dbo.MovimientosClientes m
            WHERE m.IdCliente = @IdCliente
              AND ISNULL(m.Activo, 1) = 1
              AND m.TipoMovimiento = 'Cargo'
              AND (UPPER(LTRIM(RTRIM(ISNULL(m.Referencia, '')))) = @RefInicial{conceptoCheck})
       ) THEN 1 ELSE 0 END AS YaEsta
FROM Clientes c{(bloquear ? " WITH (UPDLOCK, ROWLOCK)" : string.Empty)}
WHERE c.[{colIdCliente}] = @IdCliente", cnn, trx);
            // Both values go in as parameters; only column names, which come from fixed lists, are
            // spliced into the SQL text.
            cmd.Parameters.AddWithValue("@IdCliente", idCliente);
            // Referencia is trimmed and upper-cased before the comparison, so " saldo inicial "
            // also counts as the existing entry.
            cmd.Parameters.AddWithValue("@RefInicial", "SALDO INICIAL");

            using var rd = cmd.ExecuteReader();
            // No client row returns null, not zero, so callers can tell a missing client from a
            // zero balance; all current callers return 0 for both.
            if (!rd.Read()) return null;

            // ISNULL already maps a null column to 0; the DBNull check is a second guard on the
            // reader side.
            decimal inicial = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0));
            bool yaEsta = !rd.IsDBNull(1) && Convert.ToInt32(rd.GetValue(1)) == 1;
            return (inicial, yaEsta);
        }

        /// <summary>
        /// Resincroniza el asiento del saldo inicial con el valor que la ficha del cliente trae
        /// AHORA, después de una edición, en una transacción propia, y recalcula el saldo
        /// del cliente. Devuelve el ajuste asentado (negativo si el saldo inicial bajó).
        /// </summary>
        public static decimal AplicarEdicionDeFicha(int idCliente, decimal anterior, decimal nuevo,
            int? idUsuario)
        {
            // An unchanged value returns before any connection is opened, so saving a form without
            // edits costs no round trip.
            if (idCliente <= 0 || anterior == nuevo || !SeAsientaAqui) return 0m;
            using var cnn = SqlConnectionFactory.OpenNew(nameof(AplicarEdicionDeFicha));
            using var trx = cnn.BeginTransaction();
            try
            {
                var ajuste = AjustarPorEdicionDeFicha(idCliente, anterior, nuevo, idUsuario, trx);
                // The balance is recalculated in the same transaction, so a failure rolls back
                // both the adjustment entry and the new balance.
                MovimientosClientesService.RecalcularSaldo(idCliente, trx);
                trx.Commit();
                return ajuste;
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is the one
                // rethrown.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Misma resincronización del saldo inicial, pero dentro de una transacción ya
        /// abierta, para que el ajuste del asiento y la escritura de <c>Clientes</c> se
        /// confirmen o deshagan JUNTOS.
        /// </summary>
        public static decimal AjustarPorEdicionDeFicha(
            int idCliente, decimal anterior, decimal nuevo, int? idUsuario, SqlTransaction trx)
        {
            // Unlike Materializar, this method does not check SeAsientaAqui; the caller decides
            // whether this base posts entries.
            if (idCliente <= 0 || anterior == nuevo || trx?.Connection == null) return 0m;
            if (!MovimientosClientesService.TablaExisteEnLibro("MovimientosClientes", trx)) return 0m;

            // El cliente se lee con UPDLOCK/ROWLOCK antes de la decisión, para que dos
            // ediciones concurrentes del mismo cliente no apliquen el ajuste dos veces.
            string colId = MovimientosClientesService.ColumnaExiste("Clientes", "IdCliente", trx)
                ? "IdCliente" : "id";
            // This command only takes the lock; its result is ignored. It must run before
            // LeerAsientosDeSaldoInicial so the entries read cannot change until commit.
            using (var lockCmd = new SqlCommand(
                $"SELECT TOP 1 1 FROM Clientes WITH (UPDLOCK, ROWLOCK) WHERE [{colId}] = @id",
                trx.Connection, trx))
            {
                lockCmd.Parameters.AddWithValue("@id", idCliente);
                lockCmd.ExecuteScalar();
            }

            // La decisión aritmética vive en Core (ReversaSaldoPlan.AjusteSaldoInicialPorEdicion).
            var plan = ReversaSaldoPlan.AjusteSaldoInicialPorEdicion(
                LeerAsientosDeSaldoInicial(idCliente, trx), anterior, nuevo);
            // When the plan does not apply, nothing is written and the return is 0.
            if (!plan.Aplica) return 0m;

            MovimientosClientesService.RegistrarAsientoSinMaterializar(
                idCliente: idCliente,
                concepto: plan.Concepto,
                monto: plan.Monto,
                idVenta: null,
                referencia: "AJUSTE SALDO INICIAL",
                observaciones: $"Ajuste del saldo inicial de la ficha: {anterior:N2} → {nuevo:N2}",
                idUsuario: idUsuario,
                trx: trx);

            // plan.Monto is returned as positive when the balance rose and negated when it fell.
            // For example, a change from 500 to 300 with a plan amount of 200 returns -200.
            return nuevo > anterior ? plan.Monto : -plan.Monto;
        }

        /// <summary>
        /// Lee los asientos activos de saldo inicial y de su ajuste. Concepto vacío
        /// (esquemas viejos sin la columna) se arma desde TipoMovimiento para que el
        /// asiento legacy siga entrando en el plan.</summary>
        private static List<ReversaSaldoPlan.Asiento> LeerAsientosDeSaldoInicial(
            int idCliente, SqlTransaction trx)
        {
            var asientos = new List<ReversaSaldoPlan.Asiento>();
            // Older schemas have no Concepto column; every row then reaches the classification
            // below with an empty concept.
            bool conConcepto = MovimientosClientesService.ColumnaExiste("MovimientosClientes", "Concepto", trx);
            string selectConcepto = conConcepto
                ? "ISNULL(m.Concepto,'')"
                : "''";
            using var cmd = new SqlCommand($@"
SELECT {selectConcepto}                       AS Concepto,
       ISNULL(m.TipoMovimiento,'')          AS TipoMovimiento,
       ISNULL(m.Monto, 0)                   AS Monto,
       ISNULL(m.Referencia,'')              AS Referencia
FROM dbo.MovimientosClientes m
WHERE m.IdCliente = @id
  AND ISNULL(m.Activo, 1) = 1
  AND (UPPER(LTRIM(RTRIM(ISNULL(m.Referencia,'')))) IN (@RefInicial, @RefAjuste)
       {(conConcepto ? "OR LTRIM(RTRIM(ISNULL(m.Concepto,''))) = 'SaldoInicial'" : "")})", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@id", idCliente);
            cmd.Parameters.AddWithValue("@RefInicial", "SALDO INICIAL");
            cmd.Parameters.AddWithValue("@RefAjuste", "AJUSTE SALDO INICIAL");

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string concepto = rd["Concepto"]?.ToString() ?? string.Empty;
                // An empty Concept is rebuilt from TipoMovimiento: an "Abono" becomes OtrosAbonos
                // and anything else becomes SaldoInicial, so older rows still enter the plan.
                if (string.IsNullOrWhiteSpace(concepto))
                {
                    // Sin concepto: un abono cuenta como otros abonos; lo demás, como saldo inicial.
                    concepto = string.Equals(rd["TipoMovimiento"]?.ToString(), "Abono", StringComparison.OrdinalIgnoreCase)
                        ? "OtrosAbonos"
                        : "SaldoInicial";
                }
                asientos.Add(new ReversaSaldoPlan.Asiento(
                    concepto: concepto,
                    monto: rd["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Monto"]),
                    referencia: rd["Referencia"]?.ToString(),
                    activo: true));
            }
            return asientos;
        }

        /// <summary>Garantiza el asiento del saldo inicial en una conexión y transacción
        /// propias. Devuelve el importe asentado (0 si no hizo falta).</summary>
        public static decimal Materializar(int idCliente, int? idUsuario)
        {
            if (idCliente <= 0) return 0m;
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Materializar));
            using var trx = cnn.BeginTransaction();
            try
            {
                // Calls the overload that checks SeAsientaAqui, so this path also writes nothing
                // where entries are not posted.
                var pendiente = Materializar(idCliente, idUsuario, trx);
                trx.Commit();
                return pendiente;
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }
    }
}
