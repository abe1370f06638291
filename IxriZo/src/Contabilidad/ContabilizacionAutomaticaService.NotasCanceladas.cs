using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

/// <summary>
/// Service-side de la contabilización automática de ventas: el cableado con SQL y las pólizas,
/// sobre la lógica pura de <see cref="ContabilizacionAutomatica"/>.
/// Las pólizas van por <see cref="PolizaLibro"/>.
/// </summary>
public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Las notas de crédito que se cancelaron después de contabilizarse: se invierte lo que se
    /// asentó (ingreso y costo) en una póliza de reverso.
    /// </summary>
    private static void NotasCreditoCanceladas(
        bool escribir, Resultado r, RazonSocialDeDocumentos rc)
    {
        using var cn = SqlConnectionFactory.OpenNew("NotasCreditoCanceladas");
        // When the probe reports the data as unavailable, nothing is read and no row is added to
        // the result.
        var sonde = SondearNotas(cn);
        if (!sonde.Disponible) { return; }

        // All rows are read into memory first. The reader has to be closed before this connection
        // is used again, because DeLiga runs on it for each note.
        var canceladas = new List<(int Id, string Folio, string Asiento, string AsientoCosto,
            DateTime? FechaCan, DateTime FechaNota, decimal Imp, int? Tienda)>();
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.NotasCanceladasPorRevertir(sonde), cn))
        {
            // These codes must match the link and origin types used when the note and its cost
            // were posted. Otherwise the query cannot find the saved entries or the reversals
            // already made.
            cmd.Parameters.AddWithValue("@ti", "NotaCreditoCliente");
            cmd.Parameters.AddWithValue("@tc", "NotaCreditoClienteCosto");
            cmd.Parameters.AddWithValue("@m", "Ingresos");
            cmd.Parameters.AddWithValue("@o", "CancelacionNotaCreditoCliente");
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                canceladas.Add((
                    Convert.ToInt32(dr["IdFactura"]),
                    dr["Folio"]?.ToString() ?? "",
                    dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString() ?? "",
                    dr["AsientoCosto"] == DBNull.Value ? "" : dr["AsientoCosto"].ToString() ?? "",
                    dr["FechaCancelacion"] == DBNull.Value ? null : Convert.ToDateTime(dr["FechaCancelacion"]),
                    Convert.ToDateTime(dr["FechaNota"]),
                    Convert.ToDecimal(dr["Importe"]),
                    Int(dr["IdTienda"])));
            }
        }

        foreach (var nc in canceladas)
        {
            // Income and cost entries are added together first and then inverted as one. The
            // reversal is a single balanced entry that undoes both.
            var inv = ContabilizacionAutomatica.Invertir(ContabilizacionAutomatica.Sumar(new[] {
                ContabilizacionAutomatica.Deserializar(nc.Asiento),
                ContabilizacionAutomatica.Deserializar(nc.AsientoCosto) }));

            // No hay nada que revertir a ciegas: si no se pudo leer lo que se asentó, requiere
            // contra-asiento manual.
            if (!ContabilizacionAutomatica.Cuadra(inv)) {
                r.Renglones.Add(new RenglonLote("NotaCreditoCliente", nc.Id, nc.Folio,
                    nc.FechaNota, nc.Imp, ResultadoRenglon.Fallido,
                    "La nota se canceló y no se pudo leer el asiento que se guardó al "
                    + "contabilizarla: no se revierte a ciegas. Capture el contra-asiento a mano.", null,
                    1, nc.Tienda));
                continue;
            }

            // Fecha de la cancelación (o la de hoy si no se registró), nunca antes de la nota.
            var posterior = nc.FechaCan ?? HorarioSistema.Ahora();
            // Only the date is kept, so the time of day from the cancellation or from the clock
            // does not affect the posting date.
            var fechaContable = posterior.Date;
            // A reversal dated before its credit note would land in an earlier period than the
            // entry it undoes. For example, a note dated 10/03 with a recorded cancellation of
            // 08/03 is posted on 10/03.
            if (fechaContable < nc.FechaNota.Date) { fechaContable = nc.FechaNota.Date; }

            var concepto = $"Cancelación de la nota de crédito {nc.Folio} (emitida el {nc.FechaNota:dd/MM/yyyy})";

            // Calcular no mueve nada: aquí el reverso todavía no existe.
            if (!escribir)
            {
                r.Renglones.Add(new RenglonLote("NotaCreditoCliente", nc.Id, nc.Folio,
                    fechaContable, nc.Imp, ResultadoRenglon.PorContabilizar,
                    concepto + ": se invierte lo que se asentó.", null,
                    1, nc.Tienda));
                continue;
            }

            // The "CAN-" prefix keeps the reversal's folio apart from the folio of the note's
            // original entry.
            var idPol = PolizaLibro.Registrar(
                "Ingresos",
                "CancelacionNotaCreditoCliente",
                nc.Id, "CAN-" + nc.Folio, concepto,
                inv.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList(),
                out var motivo, idTienda: nc.Tienda, fecha: fechaContable,
                tipo: TipoPoliza.Diario,
                idRazonSocial: rc.DeLiga(cn, "NotaCreditoCliente", nc.Id));

            // A null policy goes to manual review with the reason from PolizaLibro. A policy that
            // already existed is reported as already posted, not as new, so repeated runs do not
            // look like new postings.
            r.Renglones.Add(new RenglonLote("NotaCreditoCliente", nc.Id, nc.Folio, fechaContable, nc.Imp,
                idPol is null ? ResultadoRenglon.Fallido
                : PolizaLibro.YaEstaba(motivo) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                idPol is null ? motivo : concepto, idPol,
                1, nc.Tienda));
        }
    }

    /// <summary>
    /// Registra la póliza y deja en <c>ContabilidadLigas</c> un renglón por cada asiento que
    /// contabilizó (ingreso y costo).
    /// </summary>
    /// <remarks>
    /// La póliza y sus ligas van con su propia conexión y dentro de una transacción local.
    /// </remarks>
    private static int? RegistrarConLigas(
        string origen, int idDoc, string folio, string concepto,
        IReadOnlyList<PartidaIngreso> partidas,
        string tipoIngreso, IReadOnlyList<PartidaIngreso> ingreso,
        string tipoCosto, IReadOnlyList<PartidaIngreso> costo,
        DateTime fecha, int? tienda, TipoPoliza tipo,
        int? idLote, out string motivo, int? idRazonSocial)
    {
        motivo = "";
        // The outer try turns any failure, including opening the connection, into null plus a
        // reason, so one document cannot stop the batch.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew("RegistrarConLigas");
            using var trx = cn.BeginTransaction();
            try
            {
                var pol = PolizaLibro.RegistrarEnTrx(
                    cn, trx, "Ingresos", origen, idDoc, folio,
                    concepto, partidas.Select(p => new PolizaLibro.Partida(
                        p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                    out motivo, idTienda: tienda, fecha: fecha, tipo: tipo, idRazonSocial: idRazonSocial);
                // A null policy means it was not registered. Rolling back here leaves no links
                // written without their policy, and the reason is already in motivo.
                if (pol is null) { trx.Rollback(); return null; }
                // Duplicado: la póliza ya estaba ligada a esta factura, así que sus
                // renglones también. No se vuelven a registrar.
                if (!PolizaLibro.YaEstaba(motivo))
                {
                    InsertarLiga(cn, trx, pol.Value, tipoIngreso, idDoc, folio,
                        ContabilizacionAutomatica.Importe(ingreso),
                        ContabilizacionAutomatica.Serializar(ingreso), idLote);
                    // The cost link is written only when cost entries exist. The income link is
                    // always written for a new policy.
                    if (costo.Count > 0)
                    {
                        InsertarLiga(cn, trx, pol.Value, tipoCosto, idDoc, folio,
                            ContabilizacionAutomatica.Importe(costo),
                            ContabilizacionAutomatica.Serializar(costo), idLote);
                    }
                }
                trx.Commit();
                return pol;
            }
            catch
            {
                // The rollback is wrapped so that a failed rollback on a dead connection cannot
                // hide the original exception, which is rethrown next.
                try { trx.Rollback(); } catch { /* el rollback puede fallar si la tx ya murió */ }
                throw;
            }
        }
        catch (SqlException sqlEx) when (sqlEx.Number is 2601 or 2627)
        {
            // Llave única violada: otra corrida contabilizó este documento al mismo tiempo.
            motivo = "Otra corrida la contabilizó al mismo tiempo: no se duplicó. Vuelva a consultar.";
            return null;
        }
        catch (Exception ex)
        {
            motivo = "No se pudo registrar la póliza: " + ex.Message;
            AppLogger.Error($"[ContabilizacionAutomatica] {folio}: {ex.Message}", ex);
            return null;
        }
    }
}
