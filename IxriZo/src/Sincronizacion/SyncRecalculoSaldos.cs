/*
 * Recalculates the client balance column from MovimientosClientes for a set of client ids, inside
 * one transaction on the caller's connection. Column names are matched against the live schema,
 * and the method accepts either spelling of each name. The ids are bulk-copied into a temporary
 * table. When asked, initial balances are posted first so that the recalculation includes them.
 * The temporary table is then dropped and the work committed; any failure rolls back and rethrows.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Core.Sincronizacion;
using System.Data;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Recalcula <c>Clientes.SaldoActual</c> a partir de <c>MovimientosClientes</c>
/// sobre una conexión de la ronda de sincronización, sin abrir conexión aparte.
/// Opcionalmente asienta antes el saldo inicial de los clientes que aún no lo
/// tienen en el libro.
/// </summary>
internal static class SyncRecalculoSaldos
{
    public static int RecalcularClientes(SqlConnection cnnDestino, IReadOnlyCollection<long> idsCliente, bool asentarSaldoInicial = false)
    {
        if (idsCliente == null || idsCliente.Count == 0) return 0;
        // Drops non-positive and duplicate ids, so {5, 5, 0, -3, 9} becomes [5, 9].
        List<long> ids = idsCliente.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return 0;

        List<string> columnasClientes = SyncDb.Columnas(cnnDestino, "Clientes");
        List<string> columnasMov = SyncDb.Columnas(cnnDestino, "MovimientosClientes");
        // Either table reporting no columns means nothing can be recalculated, so the method
        // returns 0 before any transaction opens.
        if (columnasClientes.Count == 0 || columnasMov.Count == 0) return 0;

        string? saldoClientes = Primera(columnasClientes, "SaldoActual", "saldo_actual");
        string? idClientes = Primera(columnasClientes, "IdCliente", "id");
        if (saldoClientes == null || idClientes == null) return 0;

        // Initial balance is optional: when it is null, the posting step is skipped and null is
        // passed to the recalculation SQL.
        string? saldoInicialClientes = Primera(columnasClientes, "SaldoInicial", "saldo_inicial");
        bool tieneConcepto = Primera(columnasMov, "Concepto") != null;

        using SqlTransaction trans = cnnDestino.BeginTransaction();
        try
        {
            using (SqlCommand ce = new SqlCommand(SyncSaldosSql.CrearTemporalClientes(), cnnDestino, trans))
            {
                ce.ExecuteNonQuery();
            }

            DataTable dtIds = new DataTable();
            dtIds.Columns.Add("Id", typeof(long));
            foreach (long id in ids) dtIds.Rows.Add(id);
            // The bulk copy must enlist in trans, because the connection already has an open
            // transaction.
            using (SqlBulkCopy bc = new SqlBulkCopy(cnnDestino, SqlBulkCopyOptions.Default, trans))
            {
                bc.DestinationTableName = "#sync_saldo_clientes";
                bc.WriteToServer(dtIds);
            }

            // Primero se asienta el saldo inicial de los clientes que aún no lo tienen
            // en el libro; el recálculo posterior ya lo incluye.
            if (asentarSaldoInicial && saldoInicialClientes != null)
            {
                List<int> conInicialPendiente = new();
                using (SqlCommand cmd = new SqlCommand(
                    SyncSaldosSql.ClientesConInicialPendiente(idClientes, saldoInicialClientes, tieneConcepto), cnnDestino, trans))
                {
                    cmd.CommandTimeout = 300;
                    using SqlDataReader rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        // Ids come back as Int32 here, although the input ids are long.
                        conInicialPendiente.Add(Convert.ToInt32(rd.GetValue(0)));
                    }
                }

                foreach (int idCliente in conInicialPendiente)
                {
                    // Passing trans makes each posting roll back together with the recalculation.
                    SaldoInicialLibro.MaterializarAqui(idCliente, null, trans);
                }
            }

            int resultado;
            using (SqlCommand cmd = new SqlCommand(
                SyncSaldosSql.RecalculoSaldoClientes(idClientes, saldoClientes, saldoInicialClientes, tieneConcepto), cnnDestino, trans))
            {
                cmd.CommandTimeout = 300;
                resultado = cmd.ExecuteNonQuery();
            }

            // A temporary table lives for the whole session, and this connection keeps serving the
            // sync round after the call.
            using (SqlCommand cmd = new SqlCommand("DROP TABLE #sync_saldo_clientes;", cnnDestino, trans))
            {
                cmd.ExecuteNonQuery();
            }

            trans.Commit();
            // ExecuteNonQuery returns -1 when row counts are suppressed, which clamps to 0.
            return Math.Max(resultado, 0);
        }
        catch
        {
            // A failing rollback is swallowed so that the original exception is the one rethrown.
            try { trans.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Returns the first candidate present, compared case-insensitively, spelled as the schema
    /// spells it, or null when none match.
    /// </summary>
    private static string? Primera(List<string> columnas, params string[] candidatas)
    {
        foreach (string c in candidatas)
        {
            string? hit = columnas.FirstOrDefault(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }
        return null;
    }
}
