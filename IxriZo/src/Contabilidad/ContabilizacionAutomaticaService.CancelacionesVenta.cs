using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad
{
    public static partial class ContabilizacionAutomaticaService
    {
        /// <summary>
        /// Las ventas canceladas revierten su asiento de venta y su costo.
        /// </summary>
        private static void CancelacionesDeVentas(
            bool escribir, Resultado r, RazonSocialDeDocumentos rc)
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            // Con la tabla de devoluciones se saben cuáles documentos ya se
            // contraasentaron. Sin ella la reversa serviría una segunda vez sobre
            // los mismos artículos (un Ticket parcial y luego cancelado).
            bool devolucionesDisponibles = SondearDevoluciones(cnn).Disponible;

            // Las notas de crédito de una cancelación (la venta a crédito) ya se
            // contraasentaron al registrar la nota, así que su asiento se aplica al
            // de la venta igual que una devolución: si no, la cancelación
            // contraasentaba también lo que la nota de crédito ya revirtió.
            var opcionesNotas = SondearNotas(cnn);

            const string tipoVenta = "Venta", tipoCosto = "VentaCosto";
            const string motivoPolizaHuerfana =
                "La póliza del día de esa venta se anuló: este contra-asiento de su cancelación la revertiría dos veces.";

            // Sale and cost are handled as two independent passes with the same steps. Each pass
            // pairs its document type with its own ledger, origins and return/credit-note types,
            // so the six values of a row must stay aligned.
            foreach (var (documento, cuentaLibro, origen, descripcion, origenDevolucion, origenNota) in new[]
            {
                (tipoVenta,  "Ingresos", "CancelacionVenta",      "ingreso", "DevolucionVenta",      "NotaCreditoCliente"),
                (tipoCosto,  "Costo",    "CancelacionVentaCosto", "costo",   "DevolucionVentaCosto", "NotaCreditoClienteCosto")
            })
            {
                // All rows are read before posting starts. The command uses the same connection,
                // and its reader must be closed before the per-sale queries run.
                var canceladas = new List<(int idVenta, string folio, string asiento, DateTime fecha,
                    decimal importe, int? idTienda)>();

                using (var cmd = new SqlCommand(
                    ContabilizacionAutomaticaSql.CanceladasPorRevertir, cnn))
                {
                    cmd.Parameters.AddWithValue("@t", documento);
                    cmd.Parameters.AddWithValue("@m", cuentaLibro);
                    cmd.Parameters.AddWithValue("@o", origen);
                    using var dr = cmd.ExecuteReader();
                    while (dr.Read())
                        canceladas.Add((Convert.ToInt32(dr["IdVenta"]),
                            dr["Folio"]?.ToString() ?? "",
                            dr["Asiento"] != DBNull.Value ? dr["Asiento"].ToString() ?? "" : "",
                            Convert.ToDateTime(dr["FechaVenta"]),
                            Convert.ToDecimal(dr["Importe"]),
                            dr["IdTienda"] != DBNull.Value ? Convert.ToInt32(dr["IdTienda"]) : (int?)null));
                }

                foreach (var v in canceladas)
                {
                    var partidas = ContabilizacionAutomatica.Deserializar(v.asiento);
                    // An entry that cannot be read or does not balance is never reversed
                    // automatically, because its counter-entry could not balance either.
                    if (!ContabilizacionAutomatica.Cuadra(partidas))
                    {
                        r.Renglones.Add(new RenglonLote("CancelacionVenta", v.idVenta, v.folio, v.fecha,
                            v.importe, ResultadoRenglon.Fallido,
                            "La venta se canceló y no se pudo leer el asiento de su " + descripcion
                            + " que se guardó al contabilizarla: no se revierte a ciegas. " +
                            "Capture el contra-asiento a mano.", IdTienda: v.idTienda));
                        continue;
                    }

                    // Las recargas y los pagos de servicio no se reversan: el saldo de
                    // la recarga ya lo descontó el proveedor y su monto se cobró. El
                    // contra-asiento le devolvería al libro un dinero que ya se gastó.
                    // La comisión se reversa aparte, a mano, junto con su IVA.
                    var pagosProveedor = partidas
                        .Where(x => x.Concepto == "Recargas y pagos de servicio entregados (saldo del proveedor)")
                        .Sum(x => x.Abono - x.Cargo);
                    // Any nonzero net on the provider-balance line sends the whole ticket to
                    // manual review. A partial reversal would still return balance that was
                    // already spent. The concept text must match the stored line exactly, or the
                    // check never fires.
                    if (pagosProveedor != 0m)
                    {
                        r.Renglones.Add(new RenglonLote("CancelacionVenta", v.idVenta, v.folio, v.fecha,
                            v.importe, ResultadoRenglon.Fallido,
                            $"El ticket se canceló y cobró recargas o pagos de servicio por {pagosProveedor:N2} que el proveedor no reversa: " +
                            "su contra-asiento le devolvería al saldo de recargas un dinero que ya se consumió. " +
                            "Capture la cancelación a mano: la comisión y el IVA al revés, y el monto de la recarga " +
                            "como pérdida o como reclamo al proveedor.", IdTienda: v.idTienda));
                        continue;
                    }

                    // With no returns table, only the credit notes are subtracted. The list is a
                    // fresh instance because AddRange below mutates it.
                    var revertidas = devolucionesDisponibles
                        ? AsientosDeDevoluciones(cnn, origenDevolucion, v.idVenta)
                        : new List<IReadOnlyList<PartidaIngreso>>();
                    revertidas.AddRange(AsientosDeNotas(cnn, opcionesNotas, origenNota, v.idVenta));

                    // Lo que queda del asiento de venta después de las devoluciones, y el
                    // contra-asiento de eso, no de toda la venta: revertirla completa
                    // después de haberse devuelto completa la dejaba en debe abierto.
                    var restoDeVenta = PolizaDevolucionVentaPlan.ContraDeCancelacion(partidas, revertidas);
                    // An empty remainder means returns or credit notes already cancelled the full
                    // entry. It is reported with a zero amount so it adds nothing to totals.
                    if (restoDeVenta.Count == 0)
                    {
                        r.Renglones.Add(new RenglonLote("CancelacionVenta", v.idVenta, v.folio, v.fecha, 0m,
                            ResultadoRenglon.Fallido,
                            "El ticket se canceló después de devolverse completo: su " + descripcion
                            + " ya lo regresaron sus devoluciones y no queda nada que revertir.",
                            IdTienda: v.idTienda));
                        continue;
                    }

                    // The remainder is checked separately from the original, because subtracting
                    // partial returns can leave debits and credits that no longer match.
                    if (!ContabilizacionAutomatica.Cuadra(restoDeVenta))
                    {
                        r.Renglones.Add(new RenglonLote("CancelacionVenta", v.idVenta, v.folio, v.fecha,
                            v.importe, ResultadoRenglon.Fallido,
                            "La venta se canceló y lo que queda de su " + descripcion
                            + ", restando sus devoluciones, no cuadra: no se revierte a ciegas. " +
                            "Capture el contra-asiento a mano.", IdTienda: v.idTienda));
                        continue;
                    }

                    DateTime? fechaCancelada;
                    try { fechaCancelada = FechaCancelacion(cnn, v.idVenta); }
                    catch (Exception ex)
                    {
                        r.Renglones.Add(new RenglonLote("CancelacionVenta", v.idVenta, v.folio, v.fecha,
                            v.importe, ResultadoRenglon.Fallido,
                            "No se pudo leer la fecha en que se canceló el ticket, así que no se sabe en qué mes va su reversa: "
                            + ex.Message, IdTienda: v.idTienda));
                        continue;
                    }
                    // Without a cancellation date in the log, the reversal is dated today. This
                    // can put it in a later period than the one where the cancellation happened.
                    var fechaReversa = fechaCancelada ?? HorarioSistema.Ahora().Date;
                    // La reversa nunca va antes del día de la venta.
                    if (fechaReversa.Date < v.fecha.Date) fechaReversa = v.fecha.Date;
                    var concepto = $"Cancelación del ticket {v.folio} ({descripcion}; vendido el {v.fecha:dd/MM/yyyy}"
                                 + (revertidas.Count > 0 ? ", menos lo ya devuelto o acreditado)" : ")");

                    // In a dry run each row shows the date it would be posted with, and nothing is
                    // written.
                    if (!escribir)
                    {
                        r.Renglones.Add(new RenglonLote("CancelacionVenta", v.idVenta, v.folio, fechaReversa,
                            v.importe, ResultadoRenglon.PorContabilizar, concepto + ": se invierte lo que se asentó.",
                            IdTienda: v.idTienda));
                        continue;
                    }

                    // El asiento se inserta con su cabecera en Polizas (y, en firme, con su
                    // póliza contable y la afectación a los saldos).
                    var idAsiento = PolizaLibro.Registrar(cuentaLibro, origen, v.idVenta, "CAN-" + v.folio,
                        concepto, restoDeVenta.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(),
                        out var mensaje, v.idTienda, fechaReversa, TipoPoliza.Diario, false, false,
                        rc.DeLiga(cnn, documento, v.idVenta, null));
                    // La reversa lleva a quién se asentó su venta, no el destinatario
                    // vigente: la del agente, cuando la venta se cobró a la agencia.
                    r.Renglones.Add(new RenglonLote("CancelacionVenta", v.idVenta, v.folio, fechaReversa, v.importe,
                        idAsiento is null ? ResultadoRenglon.Fallido
                        : PolizaLibro.YaEstaba(mensaje) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                        idAsiento is null ? mensaje : concepto, idAsiento, IdTienda: v.idTienda));
                }

                // Un contra-asiento de cancelación cuya póliza del día de la venta ya se
                // anuló revertiría la venta dos veces: se anula.
                var cancelacionesHuerfanas = new List<(int idPoliza, int idVenta, string folio, DateTime fecha)>();
                using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.CancelacionesHuerfanas, cnn))
                {
                    cmd.Parameters.AddWithValue("@t", documento);
                    cmd.Parameters.AddWithValue("@m", cuentaLibro);
                    cmd.Parameters.AddWithValue("@o", origen);
                    using var dr = cmd.ExecuteReader();
                    while (dr.Read())
                        cancelacionesHuerfanas.Add((Convert.ToInt32(dr["IdPoliza"]),
                            Convert.ToInt32(dr["IdVenta"]),
                            dr["Folio"]?.ToString() ?? "",
                            Convert.ToDateTime(dr["Fecha"])));
                }
                // Orphan rows carry no store and a zero amount. They void an existing voucher and
                // do not move any new money.
                foreach (var (idPoliza, idVenta, folio, fecha) in cancelacionesHuerfanas)
                {
                    if (!escribir)
                    {
                        r.Renglones.Add(new RenglonLote("CancelacionVenta", idVenta, folio, fecha, 0m,
                            ResultadoRenglon.PorContabilizar, $"Se anula la póliza #{idPoliza}: {motivoPolizaHuerfana}"));
                        continue;
                    }
                    // A null id means the void failed, and the message returned through m is shown
                    // for manual review.
                    var idAnulada = PolizaLibro.Anular(idPoliza, motivoPolizaHuerfana, out var m);
                    r.Renglones.Add(new RenglonLote("CancelacionVenta", idVenta, folio, fecha, 0m,
                        idAnulada is null ? ResultadoRenglon.Fallido : ResultadoRenglon.Contabilizado,
                        idAnulada is null ? m : $"Se anuló la póliza #{idPoliza}: {motivoPolizaHuerfana}", idAnulada));
                }
            }
        }

        /// <summary>
        /// Las devoluciones de la venta que ya se contraasentaron, con su asiento. La
        /// reversa de la venta lo descuenta para no dejar la venta revertida dos veces.
        /// </summary>
        private static List<IReadOnlyList<PartidaIngreso>> AsientosDeDevoluciones(
            SqlConnection cnn, string tipo, int idVenta)
        {
            var lista = new List<IReadOnlyList<PartidaIngreso>>();
            const string sql = @"
SELECT pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.movimientos_inventario mi ON mi.id = pd.IdDocumento
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1
   AND mi.origen_documento = N'Devolucion' AND mi.id_documento = @v";
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@t", tipo);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(ContabilizacionAutomatica.Deserializar(
                    dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString()));
            return lista;
        }

        /// <summary>
        /// Lo asentado de las notas de crédito de esta venta. Lo usa la reversa: una
        /// nota ya descargó la venta al registrarla, así que si la cancelación
        /// volviera a revertirlo todo se duplicaba.
        /// </summary>
        private static List<IReadOnlyList<PartidaIngreso>> AsientosDeNotas(
            SqlConnection cnn, ContabilizacionAutomaticaSql.OpcionesNotasCredito o, string tipo, int idVenta)
        {
            var lista = new List<IReadOnlyList<PartidaIngreso>>();
            // When the credit-note tables are absent or no query can be built, no credit notes are
            // subtracted.
            var sql = o.Disponible ? ContabilizacionAutomaticaSql.NotasAsentadasDeVenta(o) : "";
            if (sql.Length == 0) return lista;
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@t", tipo);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(ContabilizacionAutomatica.Deserializar(
                    dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString()));
            return lista;
        }

        /// <summary>
        /// El día real en que se canceló la venta, que es el único dato que dice en qué
        /// periodo va su reversa. Se lee de la bitácora con sondeo: si la bitácora
        /// falta, no hay cancelaciones que leer y cae a null.
        /// </summary>
        private static DateTime? FechaCancelacion(SqlConnection cnn, int idVenta)
        {
            // The SELECT runs through sp_executesql inside the IF so the batch still compiles on
            // databases without dbo.AuditLog. In that case nothing is returned and ExecuteScalar
            // yields null.
            const string sql = @"
IF OBJECT_ID(N'dbo.AuditLog','U') IS NOT NULL
    EXEC sp_executesql N'SELECT MIN(a.Fecha) FROM dbo.AuditLog a
                          WHERE a.EntidadTipo = N''Venta'' AND a.EntidadId = @e AND a.Accion = N''Cancelar''',
                       N'@e NVARCHAR(50)', @e = @e;";
            using var cmd = new SqlCommand(sql, cnn);
            // The log keys its entities by text, so the id is passed as an invariant-culture
            // string to match the NVARCHAR(50) parameter.
            cmd.Parameters.AddWithValue("@e", idVenta.ToString(CultureInfo.InvariantCulture));
            var x = cmd.ExecuteScalar();
            // MIN takes the earliest "Cancelar" entry, so a sale cancelled more than once dates
            // its reversal from the first cancellation. The result is cut to the day, and it is
            // null both when the log table is missing and when no matching row exists.
            return x == null || x == DBNull.Value ? null : Convert.ToDateTime(x).Date;
        }

        /// <summary>
        /// El sondeo de la tabla de movimientos de clientes y de las columnas que usan
        /// los cobros.
        /// </summary>
        private static ContabilizacionAutomaticaSql.OpcionesCobros SondearCobros(SqlConnection cnn)
        {
            const string sql = @"
SELECT CASE WHEN OBJECT_ID('dbo.MovimientosClientes','U') IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Concepto')    IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdFormaPago') IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdVenta')     IS NULL THEN 0 ELSE 1 END AS V,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Activo')      IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Referencia')  IS NULL THEN 0 ELSE 1 END AS R,
       CASE WHEN OBJECT_ID('dbo.Clientes','U') IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdTienda')    IS NULL THEN 0 ELSE 1 END AS TD,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdPago')      IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','IdCaja')      IS NULL THEN 0 ELSE 1 END AS CJ,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Observaciones') IS NULL THEN 0 ELSE 1 END AS OB";
            using var cmd = new SqlCommand(sql, cnn);
            using var dr = cmd.ExecuteReader();
            // An empty result gives the default options, which work like "table not available".
            if (!dr.Read()) return default;
            return new ContabilizacionAutomaticaSql.OpcionesCobros(
                dr.GetInt32(0) == 1, dr.GetInt32(1) == 1, dr.GetInt32(2) == 1, dr.GetInt32(3) == 1,
                dr.GetInt32(4) == 1, dr.GetInt32(5) == 1, dr.GetInt32(6) == 1, dr.GetInt32(7) == 1,
                dr.GetInt32(8) == 1, dr.GetInt32(9) == 1, dr.GetInt32(10) == 1);
        }

        /// <summary>
        /// Lo pagado al momento de una venta parte en efectivo y parte a crédito ya lo
        /// asienta la póliza de ventas de ese día. Una póliza de cobro que lo metía a
        /// Caja por segunda vez se anula.
        /// </summary>
        private static void CobrosEnElActo(SqlConnection cnn,
            List<(long idMov, DateTime fecha, decimal total, string ticket, bool disponibles, int? idTienda)> abonos,
            bool escribir, Resultado r)
        {
            foreach (var (idMov, fecha, total, ticket, disponibles, idTienda) in abonos)
            {
                // Polizas.IdDocumento on the result row holds only an int. Movement ids above
                // int.MaxValue still get their row, but it carries a null origin id instead of a
                // truncated one.
                int? idOrigen = idMov <= int.MaxValue ? (int?)idMov : null;
                var folio = PolizaCobroClientePlan.Folio(idMov);
                var concepto = "Lo pagado al momento de la venta " + ticket + " (venta parte en efectivo y parte a crédito)";
                // When the columns needed to tie the movement to its sale are absent, nothing is
                // voided. The row only records that the day's sales voucher already covers this
                // amount.
                if (!disponibles)
                {
                    r.Renglones.Add(new RenglonLote("CobroCliente", idOrigen, folio, fecha.Date, total,
                        ResultadoRenglon.Fallido, concepto + ": lo asienta la póliza de ventas de ese día, no se asienta como cobro.",
                        IdTienda: idTienda));
                    continue;
                }
                var pendientes = new List<int>();
                // Only cobro vouchers for this movement that have not already been counter-posted
                // are taken, so running the batch again does not void the same voucher twice.
                using (var cmd = new SqlCommand(
                    "SELECT p.IdPoliza FROM dbo.Polizas p\r\n WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @d AND "
                        + PolizaLibroSql.SinContraAsiento("p"), cnn))
                {
                    cmd.Parameters.AddWithValue("@m", "Clientes");
                    cmd.Parameters.AddWithValue("@o", "CobroCliente");
                    cmd.Parameters.AddWithValue("@d", idMov);
                    using var dr = cmd.ExecuteReader();
                    while (dr.Read()) pendientes.Add(dr.GetInt32(0));
                }
                // Every matching voucher is voided, not just the first, since each one put the
                // same cash into Caja a second time.
                foreach (var idPoliza in pendientes)
                {
                    var motivo = $"{concepto}: su póliza de cobro #{idPoliza} lo metía a Caja por segunda vez (ya lo asienta la póliza de ventas)";
                    if (!escribir)
                    {
                        r.Renglones.Add(new RenglonLote("CobroCliente", idOrigen, folio, fecha.Date, total,
                            ResultadoRenglon.PorContabilizar, motivo + ": se anula.", IdTienda: idTienda));
                        continue;
                    }
                    var anulada = PolizaLibro.Anular(idPoliza, motivo, out var mensaje);
                    r.Renglones.Add(new RenglonLote("CobroCliente", idOrigen, folio, fecha.Date, total,
                        anulada is null ? ResultadoRenglon.Fallido : ResultadoRenglon.Contabilizado,
                        anulada is null ? motivo + ": " + mensaje : motivo + ": se anuló.", anulada,
                        IdTienda: idTienda));
                }
            }
        }
    }
}
