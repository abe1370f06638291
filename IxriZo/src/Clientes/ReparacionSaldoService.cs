/*
 * Finds and fixes customer-ledger cases of two kinds: cancelled sales whose movements in
 * MovimientosClientes are still active, and non-cancelled tickets whose SaldoPendiente the ledger
 * no longer supports. Diagnosticar only reads, over every client, and PendientesSinDeudaDe does
 * the same for one client. Reparar then applies the chosen cases, each in its own transaction.
 * RepararPendientesDelClienteEnTx does the same repair inside a transaction the caller owns. All
 * paths build CasoDetectado rows and send them through Aplicar, which chooses the UPDATE by Clase.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Cobranza;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Diagnóstico y reparación de movimientos que no llegaron al estado de cuenta: ventas
    /// canceladas con asientos vivos y tickets que siguen pendientes aunque el libro del cliente
    /// ya no los cobra. Las reglas son de <see cref="ReparacionCxcPlan"/>.
    /// </summary>
    internal static class ReparacionSaldoService
    {
        /// <summary>Un caso encontrado, listo para la vista previa.</summary>
        internal sealed class CasoDetectado
        {
            public ReparacionCxcPlan.Tipo Clase { get; init; }
            public int IdVenta { get; init; }
            public int IdCliente { get; init; }
            public string Folio { get; init; } = string.Empty;
            public DateTime? Fecha { get; init; }
            public string Cliente { get; init; } = string.Empty;
            public decimal Importe { get; init; }
            public decimal SaldoHoy { get; init; }
            public decimal SaldoTrasReparar { get; init; }
            public string Motivo { get; init; } = string.Empty;
            /// <summary>
            /// Any class not listed, including the pending-without-debt one, falls through to
            /// «Pendiente sin deuda».
            /// </summary>
            public string Descripcion => Clase switch
            {
                ReparacionCxcPlan.Tipo.VentaCanceladaConAsientosVivos => "Venta cancelada",
                ReparacionCxcPlan.Tipo.DevolucionSinAbono => "Devolución sin abono",
                ReparacionCxcPlan.Tipo.ComplementoSinVenta => "Complemento sin venta",
                _ => "Pendiente sin deuda"
            };
        }

        /// <summary>Lo que dejó una corrida de reparación.</summary>
        internal sealed class ResultadoReparacion
        {
            public int Reparados { get; set; }
            public int Fallidos { get; set; }
            public decimal TotalAplicado { get; set; }
            /// <summary>
            /// One text per failed case, made of description, folio and the exception message.
            /// </summary>
            public List<string> Mensajes { get; } = new();
        }

        /// <summary>Lo ya compensado al cliente por una venta: abonado a su cuenta y regresado por caja o vale.</summary>
        internal sealed class Compensado
        {
            /// <summary>
            /// Filled by LeerCompensado.
            /// </summary>
            public decimal Abonado { get; set; }
            /// <summary>
            /// LeerCompensado never sets this, so it stays 0 in its results.
            /// </summary>
            public decimal Regresado { get; set; }
        }

        /// <summary>
        /// Lo compensado por devolución a las ventas de <paramref name="inV"/> (lista de parámetros
        /// que <paramref name="parametros"/> llena), por IdVenta.
        /// </summary>
        internal static Dictionary<int, Compensado> LeerCompensado(SqlConnection cnn, SqlTransaction trx,
            string inV, Action<SqlCommand> parametros)
        {
            // Keyed by IdVenta. A sale with no active return movements gets no entry, so callers
            // must read a missing key as nothing compensated.
            var res = new Dictionary<int, Compensado>();
            // inV goes into the IN list as raw text, so it must hold only the parameter names that
            // the parametros callback adds to the command.
            using var cmd = new SqlCommand($@"
SELECT m.IdVenta, ISNULL(SUM(m.Monto), 0)
  FROM dbo.MovimientosClientes m
 WHERE m.IdVenta IN ({inV}) AND m.Concepto = @dev AND ISNULL(m.Activo, 1) = 1
 GROUP BY m.IdVenta", cnn, trx);
            parametros(cmd);
            cmd.Parameters.AddWithValue("@dev", CobranzaSaldoCalculo.Devolucion);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                res[rd.GetInt32(0)] = new Compensado { Abonado = Convert.ToDecimal(rd.GetValue(1)) };
            return res;
        }

        /// <summary>Todos los casos de todos los clientes. Sin escritura.</summary>
        internal static List<CasoDetectado> Diagnosticar()
        {
            using var cnn = SqlConnectionFactory.OpenNew("ReparacionSaldo");
            var casos = new List<CasoDetectado>();

            // Ventas canceladas con asientos activos en el libro
            var asientos = new Dictionary<int, List<ReversaSaldoPlan.Asiento>>();
            // Filled from every movement row of a sale. The sale columns repeat on those rows, so
            // overwriting the entry keeps the same values.
            var datos = new Dictionary<int, (int IdCliente, string Folio, DateTime? Fecha, string Cliente)>();
            using (var cmd = new SqlCommand(@"
SELECT v.IdVenta, v.IdCliente, CONVERT(VARCHAR(30), v.Folio), v.Fecha, c.Nombre, m.Concepto, m.Monto
  FROM dbo.Ventas v
 INNER JOIN dbo.MovimientosClientes m ON m.IdVenta = v.IdVenta AND ISNULL(m.Activo, 1) = 1
  LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
 WHERE ISNULL(v.Cancelada, 0) = 1", cnn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                {
                    int id = rd.GetInt32(0);
                    // Groups the sale's active movements into one list of entries for the plan.
                    if (!asientos.TryGetValue(id, out var l)) asientos[id] = l = new();
                    l.Add(new ReversaSaldoPlan.Asiento(rd.GetString(5), Convert.ToDecimal(rd.GetValue(6)), id));
                    // With no folio, the IdVenta is shown as text instead; a missing client name
                    // becomes an empty string.
                    datos[id] = (rd.GetInt32(1), rd.IsDBNull(2) ? id.ToString() : rd.GetString(2),
                        rd.IsDBNull(3) ? null : rd.GetDateTime(3), rd.IsDBNull(4) ? "" : rd.GetString(4));
                }
            foreach (var par in asientos)
            {
                var caso = ReparacionCxcPlan.VentaCancelada(true, par.Value);
                // The plan decides from the movements whether the sale is a case at all; sales it
                // rejects are skipped.
                if (!caso.Aplica) continue;
                var d = datos[par.Key];
                // A client with no readable ledger balance is shown with balance 0.
                decimal saldo = DevolucionSaldoFavorService.SaldoLibro(cnn, null, d.IdCliente) ?? 0m;
                casos.Add(new CasoDetectado
                {
                    Clase = caso.Clase, IdVenta = par.Key, IdCliente = d.IdCliente, Folio = d.Folio, Fecha = d.Fecha,
                    Cliente = d.Cliente, Importe = caso.Importe, SaldoHoy = saldo,
                    SaldoTrasReparar = ReparacionCxcPlan.SaldoTrasReparar(saldo, new[] { caso }), Motivo = caso.Motivo
                });
            }

            // Tickets pendientes que el libro ya no cobra, cliente por cliente
            var clientes = new List<int>();
            // Collects the clients that have at least one open ticket at or above the threshold,
            // so the check per client below runs only for them.
            using (var cmd = new SqlCommand(@"
SELECT DISTINCT v.IdCliente FROM dbo.Ventas v
 WHERE v.IdCliente > 0 AND ISNULL(v.Cancelada, 0) = 0 AND ISNULL(v.SaldoPendiente, 0) >= @u", cnn))
            {
                cmd.Parameters.AddWithValue("@u", ReparacionCxcPlan.Umbral);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) clientes.Add(rd.GetInt32(0));
            }
            foreach (int idCliente in clientes)
                casos.AddRange(PendientesSinDeuda(cnn, null, idCliente));
            return casos;
        }

        /// <summary>Tickets del cliente que siguen pendientes aunque su libro ya no los cobra.</summary>
        internal static List<CasoDetectado> PendientesSinDeudaDe(int idCliente)
        {
            using var cnn = SqlConnectionFactory.OpenNew("ReparacionSaldo");
            return PendientesSinDeuda(cnn, null, idCliente);
        }

        /// <summary>
        /// The ledger balance is read once per client, and the plan compares it with all of the
        /// client's open tickets to pick the ones that no longer reflect a debt.
        /// </summary>
        private static List<CasoDetectado> PendientesSinDeuda(SqlConnection cnn, SqlTransaction? trx, int idCliente)
        {
            var casos = new List<CasoDetectado>();
            decimal? saldo = DevolucionSaldoFavorService.SaldoLibro(cnn, trx, idCliente);
            var tickets = new List<ReparacionCxcPlan.TicketPendiente>();
            var folios = new Dictionary<int, string>();
            // Filled from any row with a non-null name, since every row belongs to the same
            // client.
            string cliente = "";
            using (var cmd = new SqlCommand(@"
SELECT v.IdVenta, v.Fecha, ISNULL(v.SaldoPendiente, 0), CONVERT(VARCHAR(30), v.Folio), c.Nombre
  FROM dbo.Ventas v LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
 WHERE v.IdCliente = @c AND ISNULL(v.Cancelada, 0) = 0 AND ISNULL(v.SaldoPendiente, 0) >= @u", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@c", idCliente);
                cmd.Parameters.AddWithValue("@u", ReparacionCxcPlan.Umbral);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int id = rd.GetInt32(0);
                    tickets.Add(new ReparacionCxcPlan.TicketPendiente(id,
                        rd.IsDBNull(1) ? null : rd.GetDateTime(1), Convert.ToDecimal(rd.GetValue(2))));
                    folios[id] = rd.IsDBNull(3) ? id.ToString() : rd.GetString(3);
                    if (!rd.IsDBNull(4)) cliente = rd.GetString(4);
                }
            }
            // Las cesiones entre clientes no se revisan aquí (tieneCesiones = false).
            foreach (var (idVenta, caso) in ReparacionCxcPlan.PendienteSinDeuda(saldo, false, tickets))
            {
                // The plan returns only IdVenta and the case, so the ticket's date comes from the
                // list read above.
                var t = tickets.Find(x => x.IdVenta == idVenta);
                casos.Add(new CasoDetectado
                {
                    Clase = caso.Clase, IdVenta = idVenta, IdCliente = idCliente, Folio = folios[idVenta],
                    Fecha = t.Fecha, Cliente = cliente, Importe = caso.Importe, SaldoHoy = saldo ?? 0m,
                    SaldoTrasReparar = saldo ?? 0m, Motivo = caso.Motivo
                });
            }
            return casos;
        }

        /// <summary>Aplica los casos elegidos, cada uno en su propia transacción.</summary>
        internal static ResultadoReparacion Reparar(List<CasoDetectado> casos)
        {
            var res = new ResultadoReparacion();
            using var cnn = SqlConnectionFactory.OpenNew("ReparacionSaldo");
            // One connection serves the whole run. A failure rolls back only its own case; earlier
            // commits stay and the loop moves on.
            foreach (var c in casos)
            {
                using var trx = cnn.BeginTransaction();
                try
                {
                    Aplicar(cnn, trx, c);
                    trx.Commit();
                    res.Reparados++;
                    // Adds the case's detected Importe, the same amount that Aplicar subtracted or
                    // whose movements it deactivated.
                    res.TotalAplicado += c.Importe;
                    AppLogger.Info($"[ReparacionSaldo] {c.Descripcion} {c.Folio}: {c.Importe:N2}");
                }
                catch (Exception ex)
                {
                    trx.Rollback();
                    res.Fallidos++;
                    res.Mensajes.Add($"{c.Descripcion} {c.Folio}: {ex.Message}");
                    AppLogger.Warn($"[ReparacionSaldo] {c.Folio}: {ex.Message}");
                }
            }
            return res;
        }

        /// <summary>
        /// Baja lo que sobra de los tickets pendientes del cliente dentro de la transacción de
        /// quien llama. Devuelve los tickets tocados.
        /// </summary>
        internal static IReadOnlyList<(int IdTicket, string Tipo, decimal Faltante)> RepararPendientesDelClienteEnTx(
            SqlConnection cnn, SqlTransaction trx, int idCliente, string origen)
        {
            var hechos = new List<(int, string, decimal)>();
            // Detection runs inside the caller's transaction, so it sees the caller's uncommitted
            // writes. Nothing is caught here: an exception reaches the caller, who decides whether
            // to roll back.
            foreach (var c in PendientesSinDeuda(cnn, trx, idCliente))
            {
                Aplicar(cnn, trx, c);
                AppLogger.Info($"[ReparacionSaldo:{origen}] {c.Descripcion} {c.Folio}: {c.Importe:N2}");
                // Tipo is the enum member's name taken from Clase.
                hechos.Add((c.IdVenta, c.Clase.ToString(), c.Importe));
            }
            return hechos;
        }

        private static void Aplicar(SqlConnection cnn, SqlTransaction trx, CasoDetectado c)
        {
            // A cancelled sale has every active movement of it deactivated. Any other class lowers
            // the ticket's pending amount; for example SaldoPendiente 150 with Importe 150 leaves
            // 0.
            string sql = c.Clase == ReparacionCxcPlan.Tipo.VentaCanceladaConAsientosVivos
                ? "UPDATE dbo.MovimientosClientes SET Activo = 0 WHERE IdVenta = @v AND ISNULL(Activo, 1) = 1"
                : "UPDATE dbo.Ventas SET SaldoPendiente = ISNULL(SaldoPendiente, 0) - @imp WHERE IdVenta = @v";
            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.AddWithValue("@v", c.IdVenta);
            // Always added; the deactivation statement simply does not use it.
            cmd.Parameters.AddWithValue("@imp", c.Importe);
            cmd.ExecuteNonQuery();
        }
    }
}
