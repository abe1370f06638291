using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Cobranza;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Límite de crédito a nivel de Cliente.
    /// IxriZo guarda el límite en dbo.ControlCredito (1:1 por IdCliente); se auto-contempla por si el esquema
    /// migra a dbo.Clientes.LimiteCredito. Sin límite (0 / sin fila) = SIN LÍMITE.
    /// </summary>
    internal static class LimiteCreditoCliente
    {
        /// <summary>Límite del cliente. trx opcional; si viene, lectura dentro de la transacción.</summary>
        internal static decimal Obtener(int idCliente, SqlTransaction trx = null)
        {
            // Any failure yields 0, which means no limit, so a database error lets the sale
            // through instead of blocking it.
            try
            {
                if (idCliente <= 0) return 0m;
                if (trx?.Connection != null) return Leer(trx.Connection, trx, idCliente);
                using var cnn = SqlConnectionFactory.OpenNew();
                return Leer(cnn, null, idCliente);
            }
            catch (Exception ex) { AppLogger.Debug("[LimiteCreditoCliente] " + ex.Message); return 0m; }
        }

        private static decimal Leer(SqlConnection cnn, SqlTransaction trx, int idCliente)
        {
            // 1) ControlCredito.LimiteCredito (esquema IxriZo vigente)
            if (ColumnaExiste(cnn, trx, "ControlCredito", "LimiteCredito"))
            {
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(LimiteCredito,0) FROM dbo.ControlCredito WHERE IdCliente=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idCliente);
                object v = cmd.ExecuteScalar();
                // A row with a NULL limit comes back as 0 through ISNULL and stops here; only a
                // missing row falls through to the Clientes column.
                if (v != null && v != DBNull.Value) return Convert.ToDecimal(v);
            }
            // 2) Fallback: Clientes.LimiteCredito si el esquema lo trae
            if (ColumnaExiste(cnn, trx, "Clientes", "LimiteCredito"))
            {
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(LimiteCredito,0) FROM dbo.Clientes WHERE IdCliente=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idCliente);
                object v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value) return Convert.ToDecimal(v);
            }
            // No row in either table, or neither column present, is treated as having no limit.
            return 0m; // sin límite
        }

        /// <summary>Evalúa el candado antes de registrar el cobro a crédito.</summary>
        internal static CandadoCreditoCobro.Veredicto Revisar(int idCliente, decimal importeCredito)
        {
            // Zero or negative amounts and invalid ids are evaluated as an empty charge, so a sale
            // with no credit portion never reads the database.
            if (idCliente <= 0 || importeCredito <= 0m)
                return CandadoCreditoCobro.Evaluar(0m, 0m, 0m, false, null);
            decimal limite = Obtener(idCliente);                                            // fresco (read-only, sin trx)
            // The balance is read only when a limit exists, since a limit of zero means no limit
            // and the balance would not change the verdict.
            decimal saldo = limite > 0 ? MovimientosClientesService.ObtenerSaldoActual(idCliente) : 0m;
            var blq = LeerBloqueo(idCliente);
            return CandadoCreditoCobro.Evaluar(importeCredito, limite, saldo, blq.bloqueado, blq.motivo);
        }

        /// <summary>
        /// Como Revisar pero intra-transacción: serializa el concurrente leyendo el saldo y limite
        /// frescos dentro del cobro atómico (UPDLOCK, HOLDLOCK sobre la fila del cliente), de modo que
        /// dos terminales simultáneas no pueden pasar el candado a la vez.
        /// </summary>
        internal static CandadoCreditoCobro.Veredicto RevisarEnTransaccion(int idCliente, decimal importeCredito, SqlTransaction trx)
        {
            // Without a live transaction connection there is nothing to lock, so the check falls
            // back to the empty verdict rather than an unlocked read.
            if (idCliente <= 0 || importeCredito <= 0m || trx?.Connection == null)
                return CandadoCreditoCobro.Evaluar(0m, 0m, 0m, false, null);
            // Lock dummy sobre la fila Clientes: cualquier otra terminal que intente cobrar este
            // cliente bloquea hasta que liberemos (commit/rollback). Sin esto, el SaldoActual que
            // leemos abajo puede quedar stale si otra terminal acaba de insertar un cargo.
            using (var lck = new SqlCommand(
                "SELECT TOP 1 1 FROM dbo.Clientes WITH (UPDLOCK, HOLDLOCK) WHERE IdCliente=@id",
                trx.Connection, trx))
            {
                // The lock is scoped to the transaction: HOLDLOCK keeps it until commit or
                // rollback, so the caller must run the charge insert in this same trx for the
                // serialization to cover it.
                lck.Parameters.AddWithValue("@id", idCliente);
                // Forzamos un round-trip para tomar el lock ANTES de leer
                // ControlCredito o calcular saldo.
                lck.ExecuteScalar();
            }
            // Reads pass trx so they run on the locked connection; opening a new connection here
            // would read outside the lock and could block on our own held row.
            decimal limite = Obtener(idCliente, trx);                                       // fresco, con la trx
            decimal saldo = limite > 0 ? MovimientosClientesService.ObtenerSaldoActual(idCliente, trx) : 0m;
            var blq = LeerBloqueo(idCliente, trx);
            return CandadoCreditoCobro.Evaluar(importeCredito, limite, saldo, blq.bloqueado, blq.motivo);
        }

        /// <summary>Lee solo el estado de bloqueo (dbo.ControlCredito tiene Bloqueado/MotivoBloqueo, 0/1). Fail-open.</summary>
        internal static (bool bloqueado, string motivo) LeerBloqueo(int idCliente, SqlTransaction trx = null)
        {
            // Fail-open as well: errors report the customer as not blocked.
            try
            {
                if (idCliente <= 0) return (false, null);
                if (trx?.Connection != null) return LeerBloqueo(trx.Connection, trx, idCliente);
                using var cnn = SqlConnectionFactory.OpenNew();
                return LeerBloqueo(cnn, null, idCliente);
            }
            catch (Exception ex) { AppLogger.Debug("[LimiteCreditoCliente] bloqueo: " + ex.Message); return (false, null); }
        }

        private static (bool, string) LeerBloqueo(SqlConnection cnn, SqlTransaction trx, int idCliente)
        {
            if (!ColumnaExiste(cnn, trx, "ControlCredito", "Bloqueado")) return (false, null);
            // When MotivoBloqueo is absent a typed NULL keeps the reader at two columns, so index
            // 1 is always valid.
            string colMotivo = ColumnaExiste(cnn, trx, "ControlCredito", "MotivoBloqueo") ? "MotivoBloqueo" : "CAST(NULL AS NVARCHAR(1))";
            using var cmd = new SqlCommand(
                "SELECT TOP 1 CAST(ISNULL(Bloqueado,0) AS INT), " + colMotivo + " FROM dbo.ControlCredito WHERE IdCliente=@id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idCliente);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return (false, null);
            // Only the value 1 counts as blocked; any other number is read as not blocked.
            bool bloq = !r.IsDBNull(0) && r.GetInt32(0) == 1;
            string motivo = r.IsDBNull(1) ? null : r.GetValue(1)?.ToString();
            return (bloq, motivo);
        }

        /// <summary>
        /// Checked on every call with no caching, so schema changes are picked up without restart;
        /// any error reports the column as missing.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
                // COL_LENGTH needs the schema-qualified name; a bare table name could resolve to
                // the caller's default schema.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
    }
}
