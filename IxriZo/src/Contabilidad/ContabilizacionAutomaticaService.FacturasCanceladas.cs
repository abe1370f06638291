/*
 * Reverses direct invoices that were cancelled after being posted, and reads the data that credit
 * notes of direct invoices need. FacturasDirectasCanceladas probes the schema, then loads the
 * cancelled invoices still to reverse. For each one it rebuilds the stored entry, subtracts what
 * credit notes already credited, and either previews the reversal or registers a Diario policy on
 * the cancellation date. The reading methods share PorLotes batching over one open connection.
 * They return empty dictionaries when the probe lacks the needed flag or no ids are given, and
 * they key rows by ids parsed from observation text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Core;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Contabilización automática (Microsoft.Data.SqlClient): los planes y las sentencias SQL
    /// viven en Core; aquí quedan las consultas y el registro de las pólizas.
    /// </summary>
    public static partial class ContabilizacionAutomaticaService
    {
        // ════════════════════════════════════════════════════════════════════════════════
        //  FACTURAS DIRECTAS: las canceladas después de haberse contabilizado. La cancelación
        //  se contabiliza por el contra-asiento del que se contabilizó.
        // ════════════════════════════════════════════════════════════════════════════════
        private static void FacturasDirectasCanceladas(
            bool escribir, Resultado r, RazonSocialDeDocumentos rc)
        {
            using var cnn = SqlConnectionFactory.OpenNew("FacturasDirectasCanceladas",
                "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\ContabilizacionAutomaticaService.FacturasDirectas.cs");

            // When the probe reports the direct-invoice data as unavailable, the method returns
            // without adding any row to the result.
            var opc = SondearFacturasDirectas(cnn);
            if (!opc.Disponible)
                return;

            var canceladas = new List<(int Id, string Folio, string Art, string Amort,
                DateTime? Fc, DateTime El, decimal Total, int? Tienda)>();

            // @ti and @tc carry the sale and cost entry tags. @m and @o carry the same module and
            // origin strings that PolizaLibro.Registrar receives below.
            using (var q = new SqlCommand(ContabilizacionAutomaticaSql.FacturasDirectasCanceladasPorRevertir(opc), cnn))
            {
                q.Parameters.AddWithValue("@ti", "FacturaDirecta");
                q.Parameters.AddWithValue("@tc", "FacturaDirectaCosto");
                q.Parameters.AddWithValue("@m", "Ingresos");
                q.Parameters.AddWithValue("@o", "CancelacionFacturaDirecta");
                using var dr = q.ExecuteReader();
                // Null Asiento or AsientoCosto become empty strings, while a null FechaCancelacion
                // stays null and is resolved when the date is chosen.
                while (dr.Read())
                    canceladas.Add((
                        Convert.ToInt32(dr["IdFactura"]),
                        dr["Folio"]?.ToString() ?? "",
                        dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString() ?? "",
                        dr["AsientoCosto"] == DBNull.Value ? "" : dr["AsientoCosto"].ToString() ?? "",
                        dr["FechaCancelacion"] == DBNull.Value ? null : Convert.ToDateTime(dr["FechaCancelacion"]),
                        Convert.ToDateTime(dr["FechaFactura"]),
                        Convert.ToDecimal(dr["Importe"]),
                        Int(dr["IdTienda"])));
            }

            // Lo que las notas de crédito ya acreditaron de la factura se resta de su contra-asiento.
            var asNotas = ContabilizacionAutomaticaSql.NotasAsentadasDeFactura(opc);

            foreach (var f in canceladas)
            {
                // The sale entry and the cost entry are deserialized separately and summed into
                // one set of lines. If that sum does not balance, the invoice is reported as
                // Fallido with its total and is skipped.
                var original = ContabilizacionAutomatica.Sumar([
                    ContabilizacionAutomatica.Deserializar(f.Art),
                    ContabilizacionAutomatica.Deserializar(f.Amort)]);
                if (!ContabilizacionAutomatica.Cuadra(original))
                {
                    r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id, f.Folio, f.El, f.Total,
                        ResultadoRenglon.Fallido,
                        "La factura se canceló y no se pudo leer el asiento que se guardó al contabilizarla: " +
                        "no se revierte a ciegas. Capture el contra-asiento a mano.", null, 1, f.Tienda));
                    continue;
                }

                // Every invoice in the loop adds exactly one row to r.Renglones, whichever branch
                // it takes.
                var ntsAcreditadas = new List<IReadOnlyList<PartidaIngreso>>();
                // When NotasAsentadasDeFactura returns an empty statement, no query runs and
                // ContraDeCancelacion receives an empty list of credited entries.
                if (asNotas.Length > 0)
                    using (var q = new SqlCommand(asNotas, cnn))
                    {
                        q.Parameters.AddWithValue("@tn", "NotaCreditoCliente");
                        q.Parameters.AddWithValue("@tnc", "NotaCreditoClienteCosto");
                        // This query runs once per cancelled invoice on the shared connection, and
                        // each reader is disposed before the next command opens.
                        q.Parameters.AddWithValue("@f", f.Id);
                        using var dr = q.ExecuteReader();
                        while (dr.Read())
                            ntsAcreditadas.Add(ContabilizacionAutomatica.Deserializar(
                                dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString()!));
                    }

                // The contra-entry is built from the original minus the notes. An empty plan means
                // nothing is left to reverse, so the row is Omitido with amount 0m rather than the
                // invoice total.
                var plan = PolizaDevolucionVentaPlan.ContraDeCancelacion(original, ntsAcreditadas);
                if (plan.Count == 0)
                {
                    r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id, f.Folio, f.El, 0m,
                        ResultadoRenglon.Omitido,
                        "La factura se canceló después de acreditarse completa con sus notas de crédito: " +
                        "no queda nada que revertir.", null, 1, f.Tienda));
                    continue;
                }
                // A non-empty remainder that does not balance is refused rather than posted.
                if (!ContabilizacionAutomatica.Cuadra(plan))
                {
                    r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id, f.Folio, f.El, f.Total,
                        ResultadoRenglon.Fallido,
                        "La factura se canceló y lo que queda de su asiento, restando sus notas de crédito, " +
                        "no cuadra: no se revierte a ciegas. Capture el contra-asiento a mano.", null, 1, f.Tienda));
                    continue;
                }

                // Al día de la cancelación, nunca antes de la emisión de la factura.
                DateTime fechaCancel = (f.Fc ?? HorarioSistema.Ahora()).Date;
                // A missing cancellation date falls back to the current system time, and the
                // result is clamped to the issue day. An invoice issued 10/03 with a recorded
                // cancellation of 08/03 is posted on 10/03.
                if (fechaCancel < f.El.Date) fechaCancel = f.El.Date;

                // For folio "FD-120" issued 05/02/2024 with one credit note, the concept reads
                // "Cancelación de la factura directa 120 (emitida el 05/02/2024, menos lo ya
                // acreditado)".
                string concepto = $"Cancelación de la factura directa {f.Folio.Replace("FD-", "")} " +
                    $"(emitida el {f.El:dd/MM/yyyy}" + (ntsAcreditadas.Count > 0 ? ", menos lo ya acreditado)" : ")");

                // In preview mode nothing is written. The row carries the computed cancellation
                // date and the invoice total as PorContabilizar.
                if (!escribir)
                {
                    r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id, f.Folio, fechaCancel, f.Total,
                        ResultadoRenglon.PorContabilizar, concepto + ": se invierte lo que se asentó.", null, 1, f.Tienda));
                    continue;
                }

                // Registrar returns null on failure and leaves its message in yaQueda. A non-null
                // id whose yaQueda passes YaEstaba marks a policy that was already there.
                int? idP = PolizaLibro.Registrar("Ingresos",
                    "CancelacionFacturaDirecta", f.Id,
                    PolizaFacturaDirectaPlan.FolioCancelacion(f.Folio), concepto,
                    plan.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(),
                    out string yaQueda, f.Tienda, fechaCancel, TipoPoliza.Diario, false, false,
                    rc.DeLiga(cnn, "FacturaDirecta", f.Id));

                // The row message is yaQueda on failure and the concept otherwise. The row is
                // dated on the cancellation date, not the issue date.
                r.Renglones.Add(new RenglonLote("FacturaDirecta", f.Id, f.Folio, fechaCancel, f.Total,
                    idP == null ? ResultadoRenglon.Fallido
                    : PolizaLibro.YaEstaba(yaQueda) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                    idP == null ? yaQueda : concepto, idP, 1, f.Tienda));
            }
        }

        // ════════════════════════════════════════════════════════════════════════════════
        //  LECTURAS
        //
        //  Lo que se lee de las facturas directas para sus notas de crédito: su origen, sus
        //  salidas, la mercancía de sus notas y sus abonos.
        // ════════════════════════════════════════════════════════════════════════════════

        private static Dictionary<int, FacturaOrigenNota> LeerFacturasOrigen(SqlConnection cnn, IReadOnlyCollection<int> ids)
        {
            // The dictionary is keyed by invoice id and holds one entry per invoice the query
            // returned.
            var res = new Dictionary<int, FacturaOrigenNota>();
            var o = SondearFacturasDirectas(cnn);
            if (!o.Disponible || ids.Count == 0)
                return res;

            var leidas = new List<(int Id, string Folio, DateTime Fecha, bool Cancelada, string Asiento, bool ConCosto)>();
            // PorLotes builds one statement per batch of ids. The final callback adds the same two
            // entry tags that the cancellation query uses.
            PorLotes(cnn, ids, lote => ContabilizacionAutomaticaSql.FacturasOrigenDeNotas(o, lote),
                dr => leidas.Add((Convert.ToInt32(dr["IdFactura"]), dr["Folio"]?.ToString()?.Trim() ?? "",
                    Convert.ToDateTime(dr["Fecha"]), Convert.ToBoolean(dr["Cancelada"]),
                    dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString() ?? "",
                    Convert.ToBoolean(dr["ConCosto"]))),
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@ti", "FacturaDirecta");
                    cmd.Parameters.AddWithValue("@tc", "FacturaDirectaCosto");
                });

            // Outgoing records are read for the invoices actually found, and only the first tuple
            // element of each is kept. An invoice with none still gets an entry with an empty
            // list.
            var salidas = LeerSalidasDeFacturas(cnn, o, leidas.Select(x => x.Id).ToList());
            foreach (var f in leidas)
                res[f.Id] = new FacturaOrigenNota(f.Id, f.Folio, f.Fecha, f.Cancelada, f.Asiento, f.ConCosto,
                    salidas.TryGetValue(f.Id, out var s) ? s.Select(y => y.Item1).ToList() : new List<SalidaFacturaDirecta>());
            return res;
        }

        /// <summary>
        /// Agrupa, por la nota que nombra su observación, la mercancía del kardex ligada a las
        /// notas de crédito de las facturas directas dadas.
        /// </summary>
        private static Dictionary<int, List<(int IdArticulo, decimal Cantidad, int? IdAlmacen)>>
            LeerMercanciaDeNotasDeFacturas(SqlConnection cnn, IReadOnlyCollection<int> facturas)
        {
            var res = new Dictionary<int, List<(int IdArticulo, decimal Cantidad, int? IdAlmacen)>>();
            var o = SondearFacturasDirectas(cnn);
            // This read is gated by the Kardex flag rather than Disponible.
            if (!o.Kardex || facturas.Count == 0)
                return res;

            PorLotes(cnn, facturas, lote => ContabilizacionAutomaticaSql.MercanciaDeNotasDeFacturas(o, lote),
                dr =>
                {
                    // Rows are grouped by the credit note named in Observaciones, not by invoice.
                    // Rows whose text names no note are dropped.
                    if (NotaDelTexto(dr["Observaciones"]?.ToString()) is not int id)
                        return;
                    // The list for a note is created on its first row and shared by later rows of
                    // the same note, across batches.
                    if (!res.TryGetValue(id, out var l)) res[id] = l = new();
                    l.Add((Convert.ToInt32(dr["IdArticulo"]), Convert.ToDecimal(dr["Cantidad"]), Int(dr["IdAlmacen"])));
                });
            return res;
        }

        /// <summary>
        /// Los abonos de cada factura directa, con su fecha y su monto, según la factura que
        /// nombra la observación del movimiento.
        /// </summary>
        private static Dictionary<int, List<(DateTime Fecha, decimal Monto)>> LeerAbonosDeFacturas(
            SqlConnection cnn, ContabilizacionAutomaticaSql.OpcionesNotasCredito o, IReadOnlyCollection<int> clientes)
        {
            var res = new Dictionary<int, List<(DateTime Fecha, decimal Monto)>>();
            // Unlike the other readers, this one takes client ids and works only when the probe's
            // ObservacionesCuenta flag is set.
            if (!o.ObservacionesCuenta || clientes.Count == 0)
                return res;

            PorLotes(cnn, clientes, lote => ContabilizacionAutomaticaSql.AbonosDeFacturas(o, lote),
                dr =>
                {
                    // Each movement is filed under the invoice parsed from its observation, so one
                    // client batch can fill several invoices. Movements naming no invoice are
                    // ignored.
                    if (PolizaFacturaDirectaPlan.FacturaDelTexto(dr["Observaciones"]?.ToString()) is not int id)
                        return;
                    if (!res.TryGetValue(id, out var l)) res[id] = l = new();
                    l.Add((Convert.ToDateTime(dr["Fecha"]), Convert.ToDecimal(dr["Monto"])));
                });
            return res;
        }

    }
}
