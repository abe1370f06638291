/*
 * Finds cash movements of one opening whose id_forma_pago is NULL or points to no FormasPago row,
 * and assigns them a payment form. ListarDelTurno resolves the current store and register to an
 * opening id and delegates to ListarPorApertura. Listing errors are logged and yield empty lists.
 * Asignar runs in one transaction: it validates the request, conditionally updates the movement,
 * writes an audit row to MovimientosCajaFormaAsignada, and optionally adjusts a closing's expected
 * cash by the computed impact. It then returns that impact to the caller.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;

namespace IxriZo.Cajas;

internal static class MovimientosSinFormaService
{
    internal const string TablaModerna = "movimientos_caja";
    internal const string TablaLegacy = "MovimientosCaja";

    /// <summary>
    /// Row data for a pending movement. It carries Tipo, Monto and Motivo so Asignar can validate
    /// the movement and copy them into the audit row without rereading.
    /// </summary>
    internal sealed class MovimientoSinForma
    {
        public int Id;
        public string TablaOrigen = TablaModerna;
        public string Tipo = "";
        public decimal Monto;
        public string Motivo = "";
        public DateTime Fecha;
        public int? AperturaId;
    }

    /// <summary>
    /// Null arguments fall back to CajaService.TiendaActual and CajaActual. When no current cut id
    /// is found, an empty list is returned.
    /// </summary>
    internal static List<MovimientoSinForma> ListarDelTurno(int? idTienda = null, int? idCaja = null)
    {
        var tienda = idTienda ?? CajaService.TiendaActual;
        var caja   = idCaja   ?? CajaService.CajaActual;
        try
        {
            var corteId = CajaService.ObtenerIdCorteCajaActual(tienda, caja);
            return corteId.HasValue
                ? ListarPorApertura(corteId.Value)
                : new List<MovimientoSinForma>();
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[MovimientosSinForma] turno abierto: {ex.Message}");
            return new List<MovimientoSinForma>();
        }
    }

    internal static List<MovimientoSinForma> ListarPorApertura(int aperturaId)
    {
        var lista = new List<MovimientoSinForma>();
        // Ids of zero or below return an empty list without opening a connection.
        if (aperturaId <= 0) return lista;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ListarPorApertura");

            // If movimientos_caja lacks id_forma_pago, nothing is queried and the list stays
            // empty.
            if (ColumnaExiste(cnn, TablaModerna, "id_forma_pago"))
            {
                // Only Retiro, Incremento and Devuelto movements are listed, ordered by date and
                // then id. An id_forma_pago that no longer exists in FormasPago counts as missing,
                // the same as NULL.
                using var cmdMod = new SqlCommand(@"
SELECT mc.id                 AS Id,
       mc.tipo_movimiento    AS Tipo,
       mc.monto              AS Monto,
       ISNULL(mc.motivo, '') AS Motivo,
       mc.fecha              AS Fecha,
       mc.apertura_id        AS AperturaId
FROM dbo.movimientos_caja mc
WHERE mc.apertura_id = @Apertura
  AND mc.tipo_movimiento IN ('Retiro','Incremento','Devuelto')
  AND (mc.id_forma_pago IS NULL
       OR NOT EXISTS (SELECT 1 FROM dbo.FormasPago fp WHERE fp.IdFormaPago = mc.id_forma_pago))
ORDER BY mc.fecha, mc.id", cnn);
                cmdMod.Parameters.AddWithValue("@Apertura", aperturaId);
                using var rdr = cmdMod.ExecuteReader();
                // A NULL Monto becomes 0, and a NULL Fecha becomes DateTime.MinValue.
                while (rdr.Read())
                    lista.Add(new MovimientoSinForma
                    {
                        Id          = Convert.ToInt32(rdr["Id"]),
                        TablaOrigen = TablaModerna,
                        Tipo        = rdr["Tipo"]?.ToString() ?? "",
                        Monto       = rdr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["Monto"]),
                        Motivo      = rdr["Motivo"]?.ToString() ?? "",
                        Fecha       = rdr["Fecha"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(rdr["Fecha"]),
                        AperturaId  = rdr["AperturaId"] != DBNull.Value ? Convert.ToInt32(rdr["AperturaId"]) : (int?)null,
                    });
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[MovimientosSinForma] listar apertura {aperturaId}: {ex.Message}");
        }
        return lista;
    }

    /// <summary>
    /// Runs the full list query just to test whether it is empty.
    /// </summary>
    internal static bool HayPendientes(int? idTienda = null, int? idCaja = null)
        => ListarDelTurno(idTienda, idCaja).Count > 0;

    internal static bool HayPendientesEnApertura(int aperturaId)
        => ListarPorApertura(aperturaId).Count > 0;

    /// <summary>
    /// Returns null when cierres_caja has no apertura_id column, the row is missing, the value is
    /// NULL, or the query fails.
    /// </summary>
    internal static int? AperturaDelCierre(int cierreId)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("AperturaDelCierre");
            if (!ColumnaExiste(cnn, "cierres_caja", "apertura_id")) return null;
            using var cmd = new SqlCommand("SELECT apertura_id FROM dbo.cierres_caja WHERE id = @id", cnn);
            cmd.Parameters.AddWithValue("@id", cierreId);
            var v = cmd.ExecuteScalar();
            return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[MovimientosSinForma] apertura del cierre {cierreId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Validation happens before any connection is opened. An unknown idFormaPago reaches Validar
    /// as "does not exist", and a false result throws its message.
    /// </summary>
    internal static decimal Asignar(MovimientoSinForma movimiento, int idFormaPago,
                                    int? idUsuario = null, int? cierreIdParaResellar = null)
    {
        if (movimiento == null) throw new ArgumentNullException(nameof(movimiento));
        var fp = FormasPagoFlags.De(idFormaPago);
        var (ok, motivo) = AsignacionFormaMovimiento.Validar(
            movimiento.Id, idFormaPago, fp != null, movimiento.Tipo);
        if (!ok) throw new InvalidOperationException(motivo);

        using var cnn = SqlConnectionFactory.OpenNew("Asignar");
        using var trx = cnn.BeginTransaction();
        try
        {
            // The WHERE repeats the pending condition. If another user assigned a valid form since
            // the list was read, no row changes and the exception below rolls back the
            // transaction.
            using (var upd = new SqlCommand(@"
UPDATE dbo.movimientos_caja
   SET id_forma_pago = @Forma
 WHERE id = @Id
   AND (id_forma_pago IS NULL
        OR NOT EXISTS (SELECT 1 FROM dbo.FormasPago fp WHERE fp.IdFormaPago = movimientos_caja.id_forma_pago))", cnn, trx))
            {
                upd.Parameters.AddWithValue("@Forma", idFormaPago);
                upd.Parameters.AddWithValue("@Id", movimiento.Id);
                if (upd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException(
                        "Ese movimiento ya tiene forma de pago (alguien más pudo asignársela). Vuelva a consultar la lista.");
            }

            // The audit row always records NULL as the previous form, since only pending movements
            // reach this point.
            using (var cmd = new SqlCommand(@"
INSERT INTO dbo.MovimientosCajaFormaAsignada
    (IdMovimientoCaja, TablaOrigen, IdFormaPagoAnterior, IdFormaPagoNueva,
     TipoMovimiento, Monto, Motivo, IdAperturaCorte, IdUsuario, Fecha)
VALUES (@Id, @Tabla, NULL, @Forma, @Tipo, @Monto, @Motivo, @Apertura, @Usuario, @Fecha)", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@Id", movimiento.Id);
                cmd.Parameters.AddWithValue("@Tabla", movimiento.TablaOrigen ?? TablaModerna);
                cmd.Parameters.AddWithValue("@Forma", idFormaPago);
                cmd.Parameters.AddWithValue("@Tipo", (object?)movimiento.Tipo ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Monto", movimiento.Monto);
                cmd.Parameters.AddWithValue("@Motivo", string.IsNullOrWhiteSpace(movimiento.Motivo)
                                                           ? DBNull.Value : movimiento.Motivo);
                cmd.Parameters.AddWithValue("@Apertura", movimiento.AperturaId.HasValue
                                                           ? movimiento.AperturaId.Value : DBNull.Value);
                // Falls back to the logged-in user, and to NULL when neither is set.
                cmd.Parameters.AddWithValue("@Usuario", (object?)(idUsuario ?? Program.UsuarioActual?.IdUsuario)
                                                           ?? DBNull.Value);
                // The timestamp comes from the server through the same connection and transaction.
                cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(cnn, trx));
                cmd.ExecuteNonQuery();
            }

            // The impact depends on movement type, amount and whether the chosen form is cash. An
            // unknown form counts as non-cash.
            var impacto = AsignacionFormaMovimiento.ImpactoEnEfectivoEsperado(
                movimiento.Tipo, movimiento.Monto, fp?.EsEfectivo ?? false);

            // The closing is adjusted only when an id is given and the impact is nonzero. It is
            // adjusted inside the same transaction, so the assignment and the adjustment commit or
            // roll back together.
            if (cierreIdParaResellar.HasValue && impacto != 0m)
                ResellarArqueo(cnn, trx, cierreIdParaResellar.Value, impacto);

            trx.Commit();
            return impacto;
        }
        catch
        {
            // A failing rollback is ignored so that the original exception is the one rethrown.
            try { trx.Rollback(); } catch { /* sin información adicional */ }
            throw;
        }
    }

    private static void ResellarArqueo(SqlConnection cnn, SqlTransaction trx, int cierreId, decimal impacto)
    {
        using var cmd = new SqlCommand(@"
UPDATE dbo.cierres_caja
   SET efectivo_esperado = ISNULL(efectivo_esperado, 0) + @Impacto,
       diferencia        = ISNULL(efectivo_contado, 0) - (ISNULL(efectivo_esperado, 0) + @Impacto)
 WHERE id = @Cierre", cnn, trx);
        cmd.Parameters.AddWithValue("@Impacto", impacto);
        cmd.Parameters.AddWithValue("@Cierre", cierreId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The table name is prefixed with dbo. and both names go in as parameters. Any error reads as
    /// "column absent".
    /// </summary>
    private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
    {
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }
}
