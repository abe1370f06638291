/*
 * Handles joining dining tables onto an open order and splitting them again. It also assigns
 * per-waiter sequential folios, reads and saves order notes, and loads an order's live lines with
 * their kit components and inventory modifiers. Each public method opens its own connection
 * through Abrir. Multi-row writes run inside one ReadCommitted transaction that is rolled back and
 * rethrown on any error. UnirMesaAComanda locks the order, validates the target table, moves any
 * open order on that table into this one and closes it, then groups both tables through
 * ObtenerOCrearGrupo and RenombrarGrupo; SepararMesas dissolves that group.
 */
using Dapper;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Restaurante.Models;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace IxriZo.Restaurante;

public sealed partial class ComandaService
{
    /// <summary>
    /// Builds one PartidaSalida per order line whose status is not 5 (a NULL status counts as 1).
    /// Two follow-up queries on the same connection then attach kit items and inventory-affecting
    /// modifiers. The porId dictionary maps each line id to the same object held in the list, so
    /// child rows found later mutate the entries that are returned.
    /// </summary>
    private List<PartidaSalida> LeerPartidasSalida(int idComanda)
    {
        var salen = new List<PartidaSalida>();
        var porId = new Dictionary<int, PartidaSalida>();

        using var cnn = Abrir();

        using (var cmd = new SqlCommand(@"
                SELECT IdDetalleComanda, IdArticulo, ISNULL(Cantidad, 0), ISNULL(Status, 1)
                FROM   dbo.DetalleComandas
                WHERE  IdComanda = @id AND ISNULL(Status, 1) <> 5", cnn))
        {
            cmd.Parameters.AddWithValue("@id", idComanda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var p = new PartidaSalida
                {
                    IdDetalle = Convert.ToInt32(rd.GetValue(0)),
                    IdArticulo = rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1)),
                    Cantidad = Convert.ToDecimal(rd.GetValue(2)),
                    Status = Convert.ToInt32(rd.GetValue(3))
                };
                salen.Add(p);
                // Indexer assignment rather than Add, so a repeated id overwrites the lookup entry
                // instead of throwing, while the list keeps both objects.
                porId[p.IdDetalle] = p;
            }
        }
        if (salen.Count == 0) return salen;     // cuenta vacía — no hay nada que armar

        // The IF OBJECT_ID guard means no SELECT runs when the kit table does not exist, so the
        // reader yields no rows and the loop does nothing.
        using (var cmd = new SqlCommand(@"
                IF OBJECT_ID('dbo.DetalleComandaKitItems','U') IS NOT NULL
                    SELECT k.IdDetalleComanda, k.IdArticulo, ISNULL(k.Cantidad, 0)
                    FROM   dbo.DetalleComandaKitItems k
                    INNER  JOIN dbo.DetalleComandas dc ON dc.IdDetalleComanda = k.IdDetalleComanda
                    WHERE  dc.IdComanda = @id AND ISNULL(dc.Status, 1) <> 5", cnn))
        {
            cmd.Parameters.AddWithValue("@id", idComanda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Kit rows without an article id are dropped, and rows whose line is not in porId
                // are ignored.
                if (rd.IsDBNull(1)) continue;
                if (porId.TryGetValue(Convert.ToInt32(rd.GetValue(0)), out var p))
                    p.Kit.Add((Convert.ToInt32(rd.GetValue(1)), Convert.ToDecimal(rd.GetValue(2))));
            }
        }

        // Only modifiers flagged AfectaInventario = 1 that name a supply article are read. The
        // join repeats the status filter, so modifiers of excluded lines never arrive.
        using (var cmd = new SqlCommand(@"
                IF OBJECT_ID('dbo.DetalleComandaModificadores','U') IS NOT NULL
                    SELECT m.IdDetalleComanda, m.IdArticuloInsumo, ISNULL(m.CantidadDelta, 0), m.Tipo
                    FROM   dbo.DetalleComandaModificadores m
                    INNER  JOIN dbo.DetalleComandas dc ON dc.IdDetalleComanda = m.IdDetalleComanda
                    WHERE  dc.IdComanda = @id AND ISNULL(dc.Status, 1) <> 5
                      AND  m.AfectaInventario = 1 AND m.IdArticuloInsumo IS NOT NULL", cnn))
        {
            cmd.Parameters.AddWithValue("@id", idComanda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // A NULL Tipo skips the row because it cannot be cast; otherwise the value is read
                // as a byte and cast to TipoModificador.
                if (rd.IsDBNull(3)) continue;
                if (porId.TryGetValue(Convert.ToInt32(rd.GetValue(0)), out var p))
                    p.Modificadores.Add((Convert.ToInt32(rd.GetValue(1)),
                                         Convert.ToDecimal(rd.GetValue(2)),
                                         (TipoModificador)Convert.ToByte(rd.GetValue(3))));
            }
        }

        // EsKit is looked up only for lines that received kit items, which saves one query per
        // plain line; other lines keep whatever EsKit PartidaSalida starts with.
        foreach (var p in salen)
            if (p.Kit.Count > 0) p.EsKit = EsArticuloKit(p.IdArticulo, cnn, null);

        return salen;
    }

    /// <summary>
    /// Caches only a positive answer in the static _hayColumnaFolioMesero, shared by all instances.
    /// Once the column is seen it is never queried again, while a missing column is re-checked on
    /// every call. COL_LENGTH gives NULL for an absent column, which maps to 0 here. The optional
    /// transaction lets the check run inside a caller's open transaction.
    /// </summary>
    private static bool HayColumnaFolioMesero(SqlConnection cnn, SqlTransaction? tx)
    {
        if (_hayColumnaFolioMesero) return true;
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.MaestroComandas','FolioMesero') IS NULL THEN 0 ELSE 1 END", cnn, tx);
        _hayColumnaFolioMesero = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        return _hayColumnaFolioMesero;
    }
    /// <summary>
    /// Returns null when the FolioMesero column does not exist, when no order row matches, or when
    /// the order has no folio.
    /// </summary>
    public int? ObtenerFolioMesero(int idComanda)
    {
        using var cnn = Abrir();
        if (!HayColumnaFolioMesero(cnn, null)) return null;
        using var cmd = new SqlCommand(
            "EXEC sp_executesql N'SELECT FolioMesero FROM dbo.MaestroComandas WHERE IdComanda = @id', N'@id INT', @id = @id", cnn);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;
        var v = cmd.ExecuteScalar();
        return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
    }
    /// <summary>
    /// Gives the order the next per-waiter folio for the current operating day, inside the caller's
    /// transaction. It returns null without writing when casilla is false, the waiter id is not
    /// positive, or the column is missing. The day cut-off defaults to
    /// OpcionesRestauranteConfig.CorteDelDia, and passing corte overrides it.
    /// </summary>
    internal static int? AsignarFolioMeseroEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda,
        int idMesero, bool casilla, (int Hora, int Minuto)? corte = null)
    {
        if (!casilla || idMesero <= 0 || !HayColumnaFolioMesero(cnn, tx)) return null;

        var (hora, minuto) = corte ?? OpcionesRestauranteConfig.CorteDelDia();
        // The day-start SQL expression is pasted inside the N'...' literal given to sp_executesql,
        // so its single quotes are doubled; a fragment 'x' becomes ''x'' within that literal.
        var inicio = TurnoRestaurante.InicioDiaOperacionSql(HorarioSistema.SqlAhora(), hora, minuto)
                                  .Replace("'", "''");

        // sp_getapplock owned by the transaction serialises folio assignment per waiter. A second
        // caller for the same waiter waits up to 10000 ms. The lock lasts until commit or
        // rollback, so the MAX read and the UPDATE below cannot interleave with another caller's.
        using (var bloqueo = new SqlCommand(@"DECLARE @r INT; EXEC @r = sp_getapplock @Resource = @res,
                    @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 10000; SELECT @r;", cnn, tx))
        {
            bloqueo.Parameters.Add("@res", SqlDbType.NVarChar, 255).Value = "IxriZo.FolioMesero." + idMesero;
            // sp_getapplock returns 0 or 1 when granted and a negative code on timeout, deadlock
            // or error. A null scalar is mapped to -1, so it also counts as failure and the
            // exception aborts the caller.
            if (Convert.ToInt32(bloqueo.ExecuteScalar() ?? -1) < 0)
                throw new InvalidOperationException("Otra caja está abriendo una cuenta del mismo mesero en este momento. Intente de nuevo.");
        }

        int? ultimo;
        // Takes the highest folio among the waiter's other orders opened since the start of the
        // operating day. This order is excluded so its own current folio, if any, is not counted.
        // No rows gives NULL, which becomes null.
        using (var cmd = new SqlCommand(@"
                EXEC sp_executesql N'
                    SELECT MAX(FolioMesero) FROM dbo.MaestroComandas
                    WHERE IdMesero = @m AND IdComanda <> @id AND FolioMesero IS NOT NULL
                      AND FechaApertura >= " + inicio + @"',
                    N'@m INT, @id INT', @m = @m, @id = @id", cnn, tx))
        {
            cmd.Parameters.Add("@m", SqlDbType.Int).Value = idMesero;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;
            var v = cmd.ExecuteScalar();
            ultimo = v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
        }

        // The new number comes from FolioMesero.Siguiente applied to the last folio, or to null
        // when the waiter has none yet today.
        int folio = FolioMesero.Siguiente(ultimo);
        using (var w = new SqlCommand(
            "EXEC sp_executesql N'UPDATE dbo.MaestroComandas SET FolioMesero = @f WHERE IdComanda = @id', N'@f INT, @id INT', @f = @f, @id = @id",
            cnn, tx))
        {
            w.Parameters.Add("@f", SqlDbType.Int).Value = folio;
            w.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;
            w.ExecuteNonQuery();
        }
        return folio;
    }
    /// <summary>
    /// Merges a table into an order. If the table already has an open order, that order's live
    /// lines and active timers move into this one and it is closed; in every case both tables end
    /// up in one group. When either id is not positive it returns an empty ResultadoUnion and does
    /// nothing. Validation failures throw InvalidOperationException after the rollback.
    /// </summary>
    public ResultadoUnion UnirMesaAComanda(int idComanda, int idMesaQueSeUne, int idUsuario)
    {
        var r = new ResultadoUnion();
        if (idComanda <= 0 || idMesaQueSeUne <= 0) return r;

        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            int idMesaActual; int statusActual; string folio;
            // UPDLOCK with HOLDLOCK keeps the order row locked until commit, so a concurrent join
            // or close of the same order waits instead of acting on a stale status.
            using (var cmd = new SqlCommand(@"
                    SELECT IdMesa, Status, Folio FROM dbo.MaestroComandas WITH (UPDLOCK, HOLDLOCK)
                    WHERE IdComanda = @id", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idComanda);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) throw new InvalidOperationException("No se encontró la cuenta.");
                idMesaActual = rd.IsDBNull(0) ? 0 : rd.GetInt32(0);
                statusActual = Convert.ToInt32(rd.GetValue(1));
                folio = rd.IsDBNull(2) ? "" : rd.GetString(2);
            }

            // Statuses 5 and 6 are both treated as closed, and 6 is also the status an absorbed
            // order receives below.
            if (statusActual == 5 || statusActual == 6)
                throw new InvalidOperationException("Esta cuenta ya está cerrada; no se le pueden unir mesas.");
            if (idMesaActual <= 0)
                throw new InvalidOperationException("Esta cuenta no está en una mesa (es para llevar o a domicilio).");
            if (idMesaQueSeUne == idMesaActual)
                throw new InvalidOperationException("Esa ya es la mesa de esta cuenta.");

            // Locks the target table row too. A missing row and Activa = false produce different
            // messages.
            using (var chk = new SqlCommand("SELECT Activa FROM dbo.Mesas WITH (UPDLOCK, HOLDLOCK) WHERE IdMesa = @m", cnn, tx))
            {
                chk.Parameters.AddWithValue("@m", idMesaQueSeUne);
                var a = chk.ExecuteScalar();
                if (a == null || a == DBNull.Value) throw new InvalidOperationException("No se encontró la mesa.");
                if (!Convert.ToBoolean(a)) throw new InvalidOperationException("Esa mesa está dada de baja.");
            }

            // When TiendaDeComanda yields a store, the table is validated against it; when it
            // yields null, no store check is made.
            var tiendaCuenta = MesasTiendaService.TiendaDeComanda(cnn, tx, idComanda);
            if (tiendaCuenta is int tienda)
                MesasTiendaService.ValidarMesaParaCuenta(cnn, tx, idMesaQueSeUne, tienda);

            int idComandaMesa = 0;
            // Picks the newest open order on the target table by highest IdComanda and records its
            // folio and total as absorbed. If there is none, idComandaMesa stays 0 and only the
            // grouping below runs.
            using (var cmdOcupada = new SqlCommand(@"
                    SELECT TOP 1 IdComanda, Folio, Total FROM dbo.MaestroComandas WITH (UPDLOCK, HOLDLOCK)
                    WHERE IdMesa = @m AND Status NOT IN (5, 6)
                    ORDER BY IdComanda DESC", cnn, tx))
            {
                cmdOcupada.Parameters.AddWithValue("@m", idMesaQueSeUne);
                using var rd = cmdOcupada.ExecuteReader();
                if (rd.Read())
                {
                    idComandaMesa = rd.GetInt32(0);
                    r.FolioAbsorbido = rd.IsDBNull(1) ? "" : rd.GetString(1);
                    r.ImporteAbsorbido = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2);
                }
            }

            if (idComandaMesa > 0 && idComandaMesa != idComanda)
            {
                int baseLinea;
                // Moved lines are numbered after this order's current highest Linea, and an order
                // with no lines starts from 0.
                using (var cmd = new SqlCommand("SELECT ISNULL(MAX(Linea), 0) FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @d", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@d", idComanda);
                    baseLinea = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }

                // Renumbers the moved lines by their old Linea, then by id: with baseLinea 4 and
                // three moved lines, they become 5, 6 and 7. Lines with status 5 stay on the
                // absorbed order. The affected row count becomes PartidasMovidas.
                using (var mov = new SqlCommand(@"
                            WITH x AS (
                                SELECT IdDetalleComanda,
                                       ROW_NUMBER() OVER (ORDER BY Linea, IdDetalleComanda) AS rn
                                FROM   dbo.DetalleComandas
                                WHERE  IdComanda = @o AND ISNULL(Status, 1) <> 5)
                            UPDATE d
                               SET d.IdComanda = @d, d.Linea = @base + x.rn
                            FROM dbo.DetalleComandas d
                            INNER JOIN x ON x.IdDetalleComanda = d.IdDetalleComanda;", cnn, tx))
                {
                    mov.Parameters.AddWithValue("@o", idComandaMesa);
                    mov.Parameters.AddWithValue("@d", idComanda);
                    mov.Parameters.AddWithValue("@base", baseLinea);
                    r.PartidasMovidas = mov.ExecuteNonQuery();
                }

                // Only timers with Activo = 1 move to this order, and the OBJECT_ID guard skips
                // the update when the timer table does not exist.
                using (var mov = new SqlCommand(@"
                            IF OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NOT NULL
                            UPDATE dbo.ComandaTiempos SET IdComanda = @d
                             WHERE IdComanda = @o AND Activo = 1;", cnn, tx))
                {
                    mov.Parameters.AddWithValue("@o", idComandaMesa);
                    mov.Parameters.AddWithValue("@d", idComanda);
                    r.RelojesMovidos = mov.ExecuteNonQuery();
                }

                // Closes the absorbed order with status 6 and the current server time, and appends
                // a note with this order's folio; LEFT caps Observaciones at 500 characters.
                using (var upd = new SqlCommand(@"
                            UPDATE dbo.MaestroComandas
                               SET Status = 6, FechaCierre = " + HorarioSistema.SqlAhora() + @",
                                   Observaciones = LEFT(Observaciones + ' | UNIDA a la cuenta ' + @f, 500)
                         WHERE IdComanda = @o;", cnn, tx))
                {
                    upd.Parameters.AddWithValue("@o", idComandaMesa);
                    upd.Parameters.AddWithValue("@f", folio);
                    upd.ExecuteNonQuery();
                }

                // Totals are recomputed for both orders. The absorbed one now holds only its
                // leftover lines, and this one has its promotions reconciled first so its totals
                // include them.
                RecalcularTotalesComanda(idComandaMesa, cnn, tx);

                ReconciliarPromocionesEnTx(idComanda, cnn, tx);
                RecalcularTotalesComanda(idComanda, cnn, tx);
            }

            // The group is keyed on the order's own table, so an existing group is reused and a
            // third joined table is added to it rather than starting a new group.
            int idGrupo = ObtenerOCrearGrupo(idMesaActual, cnn, tx);
            using (var cmd = new SqlCommand(
                "UPDATE dbo.Mesas SET IdGrupoMesa = @g, Status = 2 WHERE IdMesa IN (@m, @b)", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@g", idGrupo);
                cmd.Parameters.AddWithValue("@m", idMesaQueSeUne);
                cmd.Parameters.AddWithValue("@b", idMesaActual);
                cmd.ExecuteNonQuery();
            }
            // The rename must follow the update above so the name lists every table now in the
            // group.
            RenombrarGrupo(idGrupo, cnn, tx);

            // A table number that cannot be found is written as '?'.
            using (var cmd = new SqlCommand(@"
                    UPDATE dbo.MaestroComandas
                       SET Observaciones = LEFT(Observaciones + ' | Mesa unida: '
                           + ISNULL((SELECT Numero FROM dbo.Mesas WHERE IdMesa = @m), '?'), 500)
                     WHERE IdComanda = @c;", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@m", idMesaQueSeUne);
                cmd.Parameters.AddWithValue("@c", idComanda);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
            return r;
        }
        catch
        {
            // Rollback errors are swallowed so the original exception is the one rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }
    /// <summary>
    /// Dissolves the group that contains the order's table and returns how many other tables were
    /// freed. It returns 0 when the id is not positive, the order has no table, or the table is in
    /// no group. Those early returns skip Commit, and disposing the uncommitted transaction rolls
    /// it back.
    /// </summary>
    public int SepararMesas(int idComanda)
    {
        if (idComanda <= 0) return 0;
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            int idMesaActual;
            using (var cmd = new SqlCommand("SELECT IdMesa FROM dbo.MaestroComandas WHERE IdComanda = @id", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idComanda);
                var v = cmd.ExecuteScalar();
                if (v == null || v == DBNull.Value) return 0;
                idMesaActual = Convert.ToInt32(v);
            }

            var idGrupo = ObtenerIdGrupoMesa(idMesaActual, cnn, tx);
            if (idGrupo == null) return 0;

            int liberadas;
            // Another table is ungrouped and set to status 1 only when it has no open order of its
            // own. A table that still holds an open order keeps its group id and status, even
            // though the group is deactivated below.
            using (var libera = new SqlCommand(@"
                    UPDATE m
                       SET m.IdGrupoMesa = NULL, m.Status = 1
                    FROM dbo.Mesas m
                    WHERE m.IdGrupoMesa = @g
                      AND m.IdMesa <> @base
                      AND NOT EXISTS (SELECT 1 FROM dbo.MaestroComandas mc
                                      WHERE mc.IdMesa = m.IdMesa AND mc.Status NOT IN (5,6));", cnn, tx))
            {
                libera.Parameters.AddWithValue("@g", idGrupo.Value);
                libera.Parameters.AddWithValue("@base", idMesaActual);
                liberadas = libera.ExecuteNonQuery();
            }
            // The order's own table only leaves the group; its status is left unchanged.
            using (var base_ = new SqlCommand("UPDATE dbo.Mesas SET IdGrupoMesa = NULL WHERE IdMesa = @b", cnn, tx))
            {
                base_.Parameters.AddWithValue("@b", idMesaActual);
                base_.ExecuteNonQuery();
            }
            // The group row is marked inactive rather than deleted.
            using (var cmd = new SqlCommand("UPDATE dbo.MesasGrupos SET Activo = 0 WHERE IdGrupoMesa = @g", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@g", idGrupo.Value);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
            return liberadas;
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }
    /// <summary>
    /// Lists the numbers of every table in the same group as the order's table, that table
    /// included, ordered by Numero. If the order's table has no group, the subquery gives NULL, the
    /// equality fails and the list is empty. Any error is logged at debug level, and the numbers
    /// gathered so far are returned.
    /// </summary>
    public List<string> ObtenerMesasUnidas(int idComanda)
    {
        var nums = new List<string>();
        if (idComanda <= 0) return nums;
        try
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand(@"
                    SELECT m.Numero
                    FROM   dbo.Mesas m
                    WHERE  m.IdGrupoMesa IS NOT NULL
                      AND  m.IdGrupoMesa = (SELECT b.IdGrupoMesa FROM dbo.Mesas b
                                            INNER JOIN dbo.MaestroComandas mc ON mc.IdMesa = b.IdMesa
                                            WHERE mc.IdComanda = @c)
                    ORDER BY m.Numero", cnn);
            cmd.Parameters.AddWithValue("@c", idComanda);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) nums.Add(rd["Numero"]?.ToString() ?? "");
        }
        catch (Exception ex) { AppLogger.Debug("[ComandaService] mesas unidas: " + ex.Message, null); }
        return nums;
    }
    /// <summary>
    /// Builds the pick list for joining. It includes each active table (NULL Activa counts as
    /// active), except the order's own, restricted by the clause from FiltroTienda. Each row gets a
    /// display text and an Ocupada flag of 0 or 1. A free table reads as Numero · Zona  (libre),
    /// while an occupied one adds its newest open order's folio and total rounded to two decimals.
    /// </summary>
    public DataTable ObtenerMesasParaOperacion(int idComanda)
    {
        var dt = new DataTable();
        using var cnn = Abrir();
        string filtro = MesasTiendaService.FiltroTienda(cnn, null, "m");
        using var da = new SqlDataAdapter($@"
                DECLARE @idTiendaMesas INT =
                    (SELECT IdTienda FROM dbo.MaestroComandas WHERE IdComanda = @c);
                SELECT m.IdMesa,
                       m.Numero + ' · ' + ISNULL(m.Zona,'')
                         + CASE WHEN mc.IdComanda IS NULL THEN '  (libre)'
                                ELSE '  (ocupada · ' + ISNULL(mc.Folio,'') + ' · '
                                     + CONVERT(NVARCHAR(20), CAST(ISNULL(mc.Total,0) AS DECIMAL(18,2))) + ')'
                           END AS Texto,
                       CASE WHEN mc.IdComanda IS NULL THEN 0 ELSE 1 END AS Ocupada
                FROM   dbo.Mesas m
                OUTER APPLY (SELECT TOP 1 c.IdComanda, c.Folio, c.Total
                             FROM   dbo.MaestroComandas c
                             WHERE  c.IdMesa = m.IdMesa AND c.Status NOT IN (5,6)
                             ORDER BY c.IdComanda DESC) mc
                WHERE  ISNULL(m.Activa,1) = 1{filtro}
                  AND  m.IdMesa <> ISNULL((SELECT IdMesa FROM dbo.MaestroComandas WHERE IdComanda = @c), 0)
                ORDER BY m.Zona, m.Numero", cnn);
        da.SelectCommand!.Parameters.AddWithValue("@c", idComanda);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// Returns the group that already holds the table. Otherwise it inserts an active MesasGrupos
    /// row with a placeholder name and that table as master, and returns the new identity from
    /// SCOPE_IDENTITY. RenombrarGrupo later replaces the placeholder name.
    /// </summary>
    private static int ObtenerOCrearGrupo(int idMesaMaestra, SqlConnection cnn, SqlTransaction tx)
    {
        var existente = ObtenerIdGrupoMesa(idMesaMaestra, cnn, tx);
        if (existente != null) return existente.Value;

        using var cmd = new SqlCommand(@"
                INSERT INTO dbo.MesasGrupos (Nombre, IdMesaMaestra, Activo)
                VALUES (@n, @im, 1);
                SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, tx);
        cmd.Parameters.AddWithValue("@n", "Mesas unidas");
        cmd.Parameters.AddWithValue("@im", idMesaMaestra);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Names the group 'Mesas ' followed by the member numbers joined with '+' in Numero order, cut
    /// to 60 characters. FOR XML PATH builds '+1+2+5' and STUFF drops the leading '+', giving
    /// 'Mesas 1+2+5'.
    /// </summary>
    private static void RenombrarGrupo(int idGrupo, SqlConnection cnn, SqlTransaction tx)
    {
        using var cmd = new SqlCommand(@"
                UPDATE g
                   SET g.Nombre = LEFT('Mesas ' + STUFF((
                        SELECT '+' + m.Numero FROM dbo.Mesas m
                        WHERE m.IdGrupoMesa = @g ORDER BY m.Numero
                        FOR XML PATH('')), 1, 1, ''), 60)
                FROM dbo.MesasGrupos g
                WHERE g.IdGrupoMesa = @g;", cnn, tx);
        cmd.Parameters.AddWithValue("@g", idGrupo);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing order and NULL notes both yield an empty string.
    /// </summary>
    public string LeerObservacionesComanda(int idComanda)
    {
        using var cnn = Abrir();
        using var cmd = new SqlCommand(
            "SELECT ISNULL(Observaciones, N'') FROM dbo.MaestroComandas WHERE IdComanda = @id", cnn);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

    /// <summary>
    /// Runs GuardarObservacionesComandaEnTx in its own transaction and returns the text it reports
    /// as saved. Any failure rolls back and rethrows.
    /// </summary>
    public string GuardarObservacionesComanda(int idComanda, string? texto, int? idUsuario)
    {
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            string clean = GuardarObservacionesComandaEnTx(cnn, tx, idComanda, texto, idUsuario);
            tx.Commit();
            return clean;
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }
}
