/*
 * Builds a supplier's statement of account from the supplier row, the VW_MovimientosProveedor view
 * and the overdue-balance SQL defined in the main partial. Steps run in order on one connection:
 * supplier data (null if missing), opening balance before desde, period movements with a running
 * balance, the overdue balance, and currency balances at the cut date. The CandadoCxP row clause
 * filters both the opening balance and the movements, so the two read the same set of rows.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Helpers;
using IxriZo.Proveedores;

namespace IxriZo.CuentasPorPagar;
public sealed partial class CuentasPorPagarService
{
    // El estado de cuenta del proveedor: sus datos, el saldo anterior al periodo, los movimientos del
    // periodo con su saldo acumulado, el saldo vencido y los saldos en moneda al corte. Devuelve null
    // si el proveedor no existe.
    public async Task<EstadoCuentaProveedor?> GenerarEstadoCuentaAsync(int idProveedor, CandadoCxP candado,
        DateTime? desde = null, DateTime? hasta = null)
    {
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            ClausulasCxP cl = candado.Resolver(cnn);
            string renglon = cl.RenglonVista("m");
            // With no hasta, the cut date is today, and it is also stored as FechaCorte.
            hasta ??= HorarioSistema.Ahora().Date;

            EstadoCuentaProveedor edo;
            using (var cmdProv = new SqlCommand(@"
                    SELECT p.IdProveedor, ISNULL(p.Nombre,''), ISNULL(p.RFC,''),
                           ISNULL(p.Email,''), ISNULL(p.Telefono,'')
                    FROM dbo.Proveedores p WHERE p.IdProveedor = @id", cnn))
            {
                cmdProv.Parameters.AddWithValue("@id", idProveedor);
                using var r = cmdProv.ExecuteReader();
                // Returning null here makes the task's result null, and no other queries run.
                if (!r.Read()) return null;
                edo = new EstadoCuentaProveedor
                {
                    IdProveedor     = r.GetInt32(0),
                    NombreProveedor = r.GetString(1),
                    RFC             = r.GetString(2),
                    Email           = r.GetString(3),
                    Telefono        = r.GetString(4),
                    FechaCorte      = hasta.Value
                };
            }

            // Without desde there is no opening balance: SaldoAnterior keeps its default, and
            // movements are read from the start.
            if (desde.HasValue)
            {
                // The filter is strictly before desde, while the movements use >= desde, so no row
                // is counted twice. With no matching rows the sums are NULL, which becomes 0.
                using var cmdAnt = new SqlCommand(@"
                        SELECT ISNULL(SUM(m.Cargo) - SUM(m.Abono),0)
                        FROM dbo.VW_MovimientosProveedor m
                        WHERE m.IdProveedor = @id AND m.Fecha < @desde" + renglon, cnn);
                cmdAnt.Parameters.AddWithValue("@id", idProveedor);
                cmdAnt.Parameters.AddWithValue("@desde", desde.Value);
                object? ant = cmdAnt.ExecuteScalar();
                edo.SaldoAnterior = ant is not null && ant != DBNull.Value ? Convert.ToDecimal(ant) : 0m;
            }

            var where = new StringBuilder("WHERE m.IdProveedor = @id");
            if (desde.HasValue) where.Append(" AND m.Fecha >= @desde");
            where.Append(" AND m.Fecha <= @hasta");
            where.Append(renglon);
            // ImporteMoneda is read only when the view has that column; otherwise it comes back as
            // NULL.
            bool conMoneda = ReporteFiltros.ColExiste(cnn, "VW_MovimientosProveedor", "ImporteMoneda");
            string sql = $@"
                    SELECT m.IdMovimiento, m.IdProveedor, m.NombreProveedor, m.RFC,
                           m.Fecha, m.TipoDoc, m.SubTipo, m.Folio,
                           m.Cargo, m.Abono, m.Moneda, m.TipoCambio, m.ImporteMXN, m.UUID,
                           {(conMoneda ? "m.ImporteMoneda" : "CAST(NULL AS DECIMAL(18,2))")} AS ImporteMoneda
                    FROM dbo.VW_MovimientosProveedor m
                    {where}
                    ORDER BY m.Fecha, m.TipoDoc";

            // The running balance starts from the opening balance.
            decimal saldo = edo.SaldoAnterior;
            using (var cmdMov = new SqlCommand(sql, cnn))
            {
                cmdMov.Parameters.AddWithValue("@id", idProveedor);
                if (desde.HasValue) cmdMov.Parameters.AddWithValue("@desde", desde.Value);
                // Todo el día de corte: hasta el último segundo.
                cmdMov.Parameters.AddWithValue("@hasta", hasta.Value.Date.AddDays(1).AddSeconds(-1));
                using var r = cmdMov.ExecuteReader();
                while (r.Read())
                {
                    var m = new MovimientoProveedor
                    {
                        IdMovimiento    = Convert.ToInt64(r.GetValue(0)),
                        IdProveedor     = r.GetInt32(1),
                        NombreProveedor = r.GetString(2),
                        RFC             = r.GetString(3),
                        Fecha           = r.GetDateTime(4),
                        TipoDoc         = r.GetString(5),
                        SubTipo         = r.GetString(6),
                        Folio           = r.GetString(7),
                        Cargo           = r.GetDecimal(8),
                        Abono           = r.GetDecimal(9),
                        Moneda          = r.GetString(10),
                        TipoCambio      = r.GetDecimal(11),
                        ImporteMXN      = r.GetDecimal(12),
                        UUID            = r.GetString(13),
                        ImporteMoneda   = r.IsDBNull(14) ? null : r.GetDecimal(14)
                    };
                    // Example: opening 1000, then a 500 charge gives 1500, then a 300 payment
                    // gives 1200. The order by Fecha, then TipoDoc, decides each row's running
                    // value.
                    saldo += m.Cargo - m.Abono;
                    m.SaldoAcumulado = saldo;
                    edo.Movimientos.Add(m);
                    edo.TotalCargos += m.Cargo;
                    edo.TotalAbonos += m.Abono;
                }
            }

            // The overdue balance compares due dates with today (SqlAhora), not with hasta, and
            // adds the overdue credit expenses to the purchase sum.
            using var cmdVenc = new SqlCommand(
                SaldoVencidoSql(VenceCompra(cnn), cl.Compras, GastosVencidosSql(cnn, cl.Gastos)), cnn);
            cmdVenc.Parameters.AddWithValue("@id", idProveedor);
            object? venc = cmdVenc.ExecuteScalar();
            edo.SaldoVencido = venc is not null && venc != DBNull.Value ? Convert.ToDecimal(venc) : 0m;
            // Currency balances are taken at the cut date and filtered by the lock's ledger
            // clause.
            edo.SaldosEnMoneda = MonedaLibroProveedor.SaldosEnMoneda(cnn, idProveedor, hasta.Value, cl.Libro, null);
            return edo;
        });
    }
}
