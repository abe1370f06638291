using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// Operaciones de mesero contra la cuenta: dividir una partida en partes
/// iguales, transferir partidas a la cuenta de otra mesa, catálogo de motivos
/// de ajuste, notas de partida y bitácora de acceso de supervisor.
/// </summary>
public sealed partial class ComandaService
{
    // ---------------------------------------------------------- Dividir partida

    /// <summary>
    /// Divide una partida en N líneas iguales (entre comensales).
    ///
    /// El descuento previo se reparte igual; el centavo de redondeo va en la
    /// primera parte para que la suma sea exacta. Cada nueva línea queda marcada
    /// en Notas como “Dividido k/N” y nace con Status normal.
    /// Devuelve el número de líneas totales en que quedó la partida.
    /// </summary>
    public int DividirPartida(int idDetalle, int partes, int? idUsuario, int? idAutoriza)
    {
        // The limits bound how many rows one split inserts and keep each share from rounding to
        // nothing on small amounts.
        if (partes < 2)
            throw new InvalidOperationException("Hay que partir en 2 o más.");
        if (partes > 20)
            throw new InvalidOperationException("No se puede partir en más de 20.");

        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction();
        try
        {
            int idComanda, idArticulo;
            decimal cantidad, precio, descuento, subtotal, iva, total;
            string notas;

            // UPDLOCK with HOLDLOCK keeps the row locked until commit, so a concurrent split or
            // transfer of the same line waits instead of reading the amounts before they are
            // rewritten.
            using (var cmd = new SqlCommand(
                "SELECT IdComanda, IdArticulo, Cantidad, PrecioUnitario, ISNULL(Descuento,0), " +
                "       Subtotal, IVA, Total, ISNULL(Notas,''), ISNULL(Status,1) " +
                "FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) " +
                "WHERE IdDetalleComanda = @id", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idDetalle);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                    throw new InvalidOperationException("La partida ya no existe.");
                if (Convert.ToInt32(r[9]) == 5)
                    throw new InvalidOperationException("La partida está cancelada.");

                idComanda = Convert.ToInt32(r[0]);
                idArticulo = Convert.ToInt32(r[1]);
                cantidad = Convert.ToDecimal(r[2]);
                precio = Convert.ToDecimal(r[3]);
                descuento = Convert.ToDecimal(r[4]);
                subtotal = Convert.ToDecimal(r[5]);
                iva = Convert.ToDecimal(r[6]);
                total = Convert.ToDecimal(r[7]);
                notas = r[8]?.ToString() ?? string.Empty;
            }

            // Checked after the row is locked and before any write, so a bill charged in between
            // is never split.
            ExigirCuentaSinCobrarEnTx(cnn, tx, idComanda);

            // Reparto exacto: lo que sobra del redondeo va a la primera parte,
            // así la suma de líneas es idéntica al original.
            var totales = Repartir(total, partes);
            // Each column is split on its own, so subtotal plus IVA per part can be off by a cent
            // from that part's total; the column sums always match the original.
            var subtotales = Repartir(subtotal, partes);
            var ivas = Repartir(iva, partes);
            var descuentos = Repartir(descuento, partes);

            // La original se queda con la primera parte.
            using (var upd = new SqlCommand(
                "UPDATE dbo.DetalleComandas SET Subtotal=@s, IVA=@i, Total=@t, Descuento=@d " +
                "WHERE IdDetalleComanda = @id", cnn, tx))
            {
                upd.Parameters.AddWithValue("@s", subtotales[0]);
                upd.Parameters.AddWithValue("@i", ivas[0]);
                upd.Parameters.AddWithValue("@t", totales[0]);
                upd.Parameters.AddWithValue("@d", descuentos[0]);
                upd.Parameters.AddWithValue("@id", idDetalle);
                upd.ExecuteNonQuery();
            }

            // Las partes nuevas se acomodan al final de la cuenta (UPDLOCK/HOLDLOCK
            // para que nadie tome el mismo número de línea a la vez).
            int lineaBase;
            using (var cmd = new SqlCommand(
                "SELECT ISNULL(MAX(Linea),0) + 1 FROM dbo.DetalleComandas WITH (UPDLOCK, HOLDLOCK) " +
                "WHERE IdComanda = @c", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@c", idComanda);
                lineaBase = Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
            }

            // Starts at 1 because part 0 stays in the original row. The new rows take consecutive
            // Linea values from lineaBase.
            for (int k = 1; k < partes; k++)
            {
                // Las partes nuevas van con Cantidad 0.
                using var ins = new SqlCommand(@"
                        INSERT INTO dbo.DetalleComandas
                            (IdComanda, IdArticulo, Linea, Cantidad, PrecioUnitario,
                             Descuento, Subtotal, IVA, Total, Status, Notas)
                        VALUES (@c, @a, @l, 0, @p, @d, @s, @i, @t, 1, @n)", cnn, tx);
                ins.Parameters.AddWithValue("@c", idComanda);
                ins.Parameters.AddWithValue("@a", idArticulo);
                ins.Parameters.AddWithValue("@l", lineaBase + k - 1);
                ins.Parameters.AddWithValue("@p", precio);
                ins.Parameters.AddWithValue("@d", descuentos[k]);
                ins.Parameters.AddWithValue("@s", subtotales[k]);
                ins.Parameters.AddWithValue("@i", ivas[k]);
                ins.Parameters.AddWithValue("@t", totales[k]);
                // Existing notes are kept in front of the "Dividido k/N" marker. The original
                // row's Notas is not changed.
                ins.Parameters.AddWithValue("@n", (notas.Length > 0 ? notas + " · " : "") +
                    $"Dividido {k + 1}/{partes}");
                ins.ExecuteNonQuery();
            }

            // Promotions are reconciled before totals are recalculated, so the bill totals include
            // whatever that step changes.
            ReconciliarPromocionesEnTx(idComanda, cnn, tx);
            RecalcularTotalesComanda(idComanda, cnn, tx);

            tx.Commit();
            // This is always equal to the requested count, since every part is written or the
            // whole transaction is rolled back.
            return partes;
        }
        catch
        {
            // A rollback error is only logged, so the exception that caused it is the one
            // rethrown.
            try { tx.Rollback(); } catch (Exception ex) { AppLogger.Debug("[Dividir] " + ex.Message); }
            throw;
        }
    }

    /// <summary>Reparto exacto: la primera parte absorbe el centavo de redondeo.</summary>
    private static decimal[] Repartir(decimal importe, int n)
    {
        var partes = new decimal[n];
        // Every part but the first gets the same rounded share; the first takes the remainder.
        // Example: 100.00 in 3 gives 33.33, 33.33 and 33.34, which sums back to 100.00 exactly.
        var baseParte = Math.Round(importe / n, 2, MidpointRounding.AwayFromZero);
        var sumado = 0m;
        // Starts at 1 on purpose: index 0 is left for the remainder computed after the loop.
        for (int i = 1; i < n; i++)
        {
            partes[i] = baseParte;
            sumado += baseParte;
        }
        // The remainder can differ from the shared part by more than one cent when n is large.
        // Example: 0.10 in 20 rounds each share to 0.01, so parts 1..19 sum to 0.19 and the first
        // part becomes -0.09.
        partes[0] = Math.Round(importe - sumado, 2, MidpointRounding.AwayFromZero);
        return partes;
    }

    // ----------------------------------------------------- Transferir partidas

    /// <summary>
    /// Partidas vigentes (no canceladas) de la cuenta abierta en la mesa;
    /// idComanda sale con el id de esa cuenta. Nada si la mesa no tiene cuenta abierta.
    /// </summary>
    public IReadOnlyList<int> ObtenerPartidasVigentesDeMesa(int idMesa, out int idComanda)
    {
        idComanda = 0;
        var ids = new List<int>();
        // A non-positive table id returns an empty list with idComanda still 0, and no query is
        // run.
        if (idMesa <= 0) return ids;

        using var cnn = Abrir();
        using (var cmd = new SqlCommand(
            "SELECT TOP 1 IdComanda FROM dbo.MaestroComandas " +
            "WHERE IdMesa = @m AND ISNULL(Status,1) NOT IN (5,6) ORDER BY IdComanda DESC", cnn))
        {
            cmd.Parameters.AddWithValue("@m", idMesa);
            var r = cmd.ExecuteScalar();
            if (r == null || r == DBNull.Value) return ids;
            idComanda = Convert.ToInt32(r);
        }
        using (var cmd = new SqlCommand(
            "SELECT IdDetalleComanda FROM dbo.DetalleComandas " +
            "WHERE IdComanda = @c AND ISNULL(Status,1) <> 5 ORDER BY IdDetalleComanda", cnn))
        {
            cmd.Parameters.AddWithValue("@c", idComanda);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(Convert.ToInt32(r[0]));
        }
        return ids;
    }

    /// <summary>
    /// Mueve partidas de una cuenta a la cuenta abierta de otra mesa (se crea si
    /// no existe) y recalcula los totales de ambas. Devuelve el id de la cuenta destino.
    /// </summary>
    public int TransferirPartidas(int idComandaOrigen, IReadOnlyList<int> idsDetalle, int idMesaDestino,
                                  int idMesero, int idTienda, int idCaja, int? idUsuario, int? idAutoriza)
    {
        if (idsDetalle == null || idsDetalle.Count == 0)
            throw new InvalidOperationException("No se eligió ninguna partida.");

        // Tienda del origen antes de mover nada.
        using (var cnn0 = Abrir())
        {
            // The store check with no destination lets a transfer fail before any destination bill
            // is opened.
            var origen = LeerTiendaYFolio(cnn0, null, idComandaOrigen);
            ExigirTiendaParaTransferir(cnn0, null, origen, default, idTienda);
        }

        // Resolver (o crear) la cuenta destino fuera de la transacción: abrir la
        // comanda maneja su propia conexión.
        var idComandaDestino = ResolverComandaDeMesa(idMesaDestino);
        if (idComandaDestino <= 0)
            idComandaDestino = AbrirComanda(idMesaDestino, idMesero, 1, idTienda, idCaja,
                                            "Abierta al transferir partidas");
        // This is checked after the lookup because the table's open bill can be the source bill
        // itself.
        if (idComandaDestino == idComandaOrigen)
            throw new InvalidOperationException("El origen y el destino son la misma cuenta.");

        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            (int? idTienda, string folio) destino, origen;
            // ¿la cuenta destino sigue en pie? (pudo cobrarse o cancelarse entremedio)
            using (var cmd = new SqlCommand(
                "SELECT Status, IdVenta, IdTienda, Folio FROM dbo.MaestroComandas " +
                "WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @d", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@d", idComandaDestino);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                    throw new InvalidOperationException("La cuenta destino ya no existe.");
                destino = (
                    r["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdTienda"]),
                    r["Folio"] == DBNull.Value ? null : Convert.ToString(r["Folio"]));
                int stDest = Convert.ToInt32(r["Status"]);
                bool ventDest = r["IdVenta"] != DBNull.Value;
                // A sale id blocks the transfer even when Status still looks open.
                if (stDest is 5 or 6 || ventDest)
                    throw new InvalidOperationException(
                        "La cuenta destino ya fue cobrada o cancelada: vuelva a intentar la " +
                        "transferencia (se abrirá una cuenta nueva en esa mesa).");
            }
            // la cuenta origen: no se mueve nada de una cuenta ya cerrada por otra caja
            using (var cmd = new SqlCommand(
                "SELECT Status, IdVenta, IdTienda, Folio FROM dbo.MaestroComandas " +
                "WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda = @o", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@o", idComandaOrigen);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                    throw new InvalidOperationException("La cuenta origen ya no existe.");
                origen = (
                    r["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdTienda"]),
                    r["Folio"] == DBNull.Value ? null : Convert.ToString(r["Folio"]));
                int stOrig = Convert.ToInt32(r["Status"]);
                bool ventOrig = r["IdVenta"] != DBNull.Value;
                if (stOrig is 5 or 6 || ventOrig)
                    throw new InvalidOperationException(
                        "La cuenta origen ya fue cobrada o cancelada: sus partidas ya no se " +
                        "pueden transferir.");
            }

            // origen y destino deben ser de una tienda permitida para esta caja
            ExigirTiendaParaTransferir(cnn, tx, origen, destino, idTienda);

            int lineaBase;
            // Unlike the split, no +1 is added here: the counter is incremented before each use,
            // so moved lines start at MAX+1.
            using (var cmd = new SqlCommand(
                "SELECT ISNULL(MAX(Linea),0) FROM dbo.DetalleComandas " +
                "WITH (UPDLOCK, HOLDLOCK) WHERE IdComanda=@d", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@d", idComandaDestino);
                lineaBase = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }

            int movidas = 0;
            foreach (var idDetalle in idsDetalle)
            {
                var linea = LeerLinea(cnn, tx, idDetalle);
                // If any line belongs to another bill, the whole batch is rejected, not only that
                // line.
                if (linea.IdComanda != idComandaOrigen)
                    throw new InvalidOperationException("Una de las partidas ya no pertenece a esta cuenta.");
                // A cancelled line is skipped without consuming a line number.
                if (linea.Status == 5) continue; // cancelada desde que se abrió la pantalla

                lineaBase++;
                using (var upd = new SqlCommand(
                    "UPDATE dbo.DetalleComandas SET IdComanda=@d, Linea=@l WHERE IdDetalleComanda=@id", cnn, tx))
                {
                    upd.Parameters.AddWithValue("@d", idComandaDestino);
                    upd.Parameters.AddWithValue("@l", lineaBase);
                    upd.Parameters.AddWithValue("@id", idDetalle);
                    upd.ExecuteNonQuery();
                }
                // One audit entry is written per bill, so each bill's log shows the move from its
                // own side.
                RegistrarAccionComanda(cnn, tx, "Transferida", idComandaOrigen, idDetalle,
                    linea.IdArticulo, linea.Articulo, linea.Cantidad, linea.Total,
                    $"Enviada a la cuenta #{idComandaDestino}", idUsuario, idAutoriza);
                RegistrarAccionComanda(cnn, tx, "Recibida", idComandaDestino, idDetalle,
                    linea.IdArticulo, linea.Articulo, linea.Cantidad, linea.Total,
                    $"Recibida de la cuenta #{idComandaOrigen}", idUsuario, idAutoriza);
                movidas++;
            }
            // An all-cancelled selection is rejected, which rolls back the locks and any audit
            // rows.
            if (movidas == 0)
                throw new InvalidOperationException("No se movió ninguna partida.");

            // Both bills are rebuilt because promotions that depended on the moved lines can
            // change on either side.
            ReconciliarPromocionesEnTx(idComandaOrigen, cnn, tx);
            RecalcularTotalesComanda(idComandaOrigen, cnn, tx);
            ReconciliarPromocionesEnTx(idComandaDestino, cnn, tx);
            RecalcularTotalesComanda(idComandaDestino, cnn, tx);

            tx.Commit();
            return idComandaDestino;
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>Tienda y folio de una cuenta (null donde no aplica).</summary>
    private static (int? idTienda, string folio) LeerTiendaYFolio(SqlConnection cnn, SqlTransaction? tx, int idComanda)
    {
        using var cmd = new SqlCommand("SELECT IdTienda, Folio FROM dbo.MaestroComandas WHERE IdComanda = @c", cnn, tx);
        cmd.Parameters.AddWithValue("@c", idComanda);
        using var r = cmd.ExecuteReader();
        // A missing bill gives (null, null), the same as a bill with no store or folio.
        if (!r.Read()) return (null, null);
        return (r.IsDBNull(0) ? (int?)null : Convert.ToInt32(r.GetValue(0)),
                r.IsDBNull(1) ? null : Convert.ToString(r.GetValue(1)));
    }

    /// <summary>
    /// Exige que la transferencia entre las tiendas de origen y destino esté
    /// permitida para la tienda de la caja; si no, el mensaje lleva los nombres.
    /// </summary>
    private static void ExigirTiendaParaTransferir(SqlConnection cnn, SqlTransaction? tx,
        (int? idTienda, string folio) origen, (int? idTienda, string folio) destino, int idTiendaCaja)
    {
        // The first call passes no store names to avoid two lookups when the transfer is allowed.
        // Names are loaded only to build the rejection message.
        var c = TiendaRestaurante.PartidasParaTransferir(
            origen.folio, origen.idTienda, null!,
            destino.folio, destino.idTienda, null!, idTiendaCaja);
        if (c.Permitido) return;
        throw new InvalidOperationException(TiendaRestaurante.PartidasParaTransferir(
            origen.folio, origen.idTienda, NombreTienda(cnn, tx, origen.idTienda),
            destino.folio, destino.idTienda, NombreTienda(cnn, tx, destino.idTienda),
            idTiendaCaja).Explicacion);
    }

    private static string? NombreTienda(SqlConnection cnn, SqlTransaction? tx, int? idTienda)
    {
        // A null or non-positive store id gives a null name without a query.
        if (idTienda is not (int id and > 0)) return null;
        using var cmd = new SqlCommand("SELECT Nombre FROM dbo.Tiendas WHERE IdTienda = @t", cnn, tx);
        cmd.Parameters.AddWithValue("@t", id);
        var n = cmd.ExecuteScalar();
        return n == null || n == DBNull.Value ? null : Convert.ToString(n);
    }

    /// <summary>Cuenta abierta más reciente de la mesa, o 0 si no hay.</summary>
    private int ResolverComandaDeMesa(int idMesa)
    {
        using var cnn = Abrir();
        using var cmd = new SqlCommand(@"
                SELECT TOP 1 IdComanda FROM dbo.MaestroComandas
                WHERE IdMesa = @m AND Status NOT IN (5,6) ORDER BY IdComanda DESC", cnn);
        cmd.Parameters.AddWithValue("@m", idMesa);
        var r = cmd.ExecuteScalar();
        return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
    }

    // ----------------------------------------------------------------- Motivos

    /// <summary>Catálogo de motivos de cortesía / descuento / cancelación.</summary>
    public DataTable ObtenerMotivosAjuste(bool soloActivos = true, int? tipo = null)
    {
        var dt = new DataTable();
        try
        {
            using var cnn = Abrir();
            using var da = new SqlDataAdapter(@"
                    SELECT m.IdMotivoAjuste, m.Nombre, m.Tipo, m.PorcentajeSugerido,
                           m.RequiereAutorizacion, m.Orden, m.Activo,
                           CASE m.Tipo WHEN 1 THEN 'Cortesía (no se cobra)'
                                       WHEN 2 THEN 'Descuento'
                                       ELSE 'Cancelación' END AS TipoTexto
                    FROM   dbo.MotivosAjusteComanda m
                    WHERE  (@act = 0 OR m.Activo = 1)
                      AND  (@tipo IS NULL OR m.Tipo = @tipo)
                    ORDER  BY m.Orden, m.Nombre", cnn);
            da.SelectCommand.Parameters.AddWithValue("@act", soloActivos ? 1 : 0);
            da.SelectCommand.Parameters.AddWithValue("@tipo", (object?)tipo ?? DBNull.Value);
            da.Fill(dt);
        }
        catch (Exception ex) { AppLogger.Debug("[ComandaService] motivos: " + ex.Message); }
        return dt;
    }

    /// <summary>Inserta (id 0) o actualiza un motivo. Devuelve su Id.</summary>
    public int GuardarMotivoAjuste(int id, string nombre, int tipo, decimal porcentaje,
                                   bool requiereAutorizacion, int orden, bool activo)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            throw new InvalidOperationException("El motivo necesita nombre.");
        if (tipo is < 1 or > 3)
            throw new InvalidOperationException("Tipo de motivo no válido.");
        if (porcentaje is < 0 or > 100)
            throw new InvalidOperationException("El porcentaje sugerido va de 0 a 100.");
        using var cnn = Abrir();
        // With an id above 0 the command returns that id even when no row matched, so an unknown
        // id is not reported.
        using var cmd = new SqlCommand(id > 0
            ? @"
                UPDATE dbo.MotivosAjusteComanda
                   SET Nombre=@n, Tipo=@t, PorcentajeSugerido=@p,
                       RequiereAutorizacion=@a, Orden=@o, Activo=@ac
                 WHERE IdMotivoAjuste=@id;
                SELECT @id;"
            : @"
                INSERT INTO dbo.MotivosAjusteComanda
                    (Nombre, Tipo, PorcentajeSugerido, RequiereAutorizacion, Orden, Activo)
                VALUES (@n, @t, @p, @a, @o, @ac);
                SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@n", nombre.Trim());
        // The type is sent as a byte. It was already limited to 1..3 above, so the cast is safe.
        cmd.Parameters.AddWithValue("@t", (byte)tipo);
        cmd.Parameters.AddWithValue("@p", porcentaje);
        cmd.Parameters.AddWithValue("@a", requiereAutorizacion);
        cmd.Parameters.AddWithValue("@o", orden);
        cmd.Parameters.AddWithValue("@ac", activo);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Borra el motivo si no lo usa ninguna partida; si no, lo retira.</summary>
    public bool BorrarODesactivarMotivoAjuste(int id)
    {
        using var cnn = Abrir();
        int usos;
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.DetalleComandas WHERE IdMotivoAjuste = @id", cnn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            usos = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        // The count and the delete run without a transaction, so a line that takes the reason in
        // between is not seen. Reasons already in use are deactivated instead of deleted, so those
        // lines keep a valid reference.
        using var del = new SqlCommand(usos == 0
            ? "DELETE FROM dbo.MotivosAjusteComanda WHERE IdMotivoAjuste = @id"
            : "UPDATE dbo.MotivosAjusteComanda SET Activo = 0 WHERE IdMotivoAjuste = @id", cnn);
        del.Parameters.AddWithValue("@id", id);
        del.ExecuteNonQuery();
        return usos == 0;
    }

    // ------------------------------------------------- Notas de una partida

    /// <summary>Notas (forma de la carne, sin cebolla…) de la partida, o vacío.</summary>
    public string ObtenerNotasLinea(int idDetalle)
    {
        using var cnn = Abrir();
        using var cmd = new SqlCommand(
            "SELECT ISNULL(Notas,'') FROM dbo.DetalleComandas WHERE IdDetalleComanda = @d", cnn);
        cmd.Parameters.AddWithValue("@d", idDetalle);
        // A missing line and a line with no notes both give an empty string.
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

    /// <summary>Guarda las notas de una partida (niveles, aderezos…).</summary>
    public void ActualizarNotasLinea(int idDetalle, string notas)
    {
        using var cnn = Abrir();
        using var cmd = new SqlCommand(@"
                UPDATE dbo.DetalleComandas SET Notas = @n
                 WHERE IdDetalleComanda = @d AND Status <> 5", cnn);
        cmd.Parameters.AddWithValue("@n", (notas ?? "").Trim());
        cmd.Parameters.AddWithValue("@d", idDetalle);
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("Esa partida ya no existe o está cancelada.");
    }

    // ------------------------------------------------- Acceso de supervisor

    /// <summary>
    /// Anota en la bitácora de la cuenta el acceso sin PIN del mesero: quién
    /// entró a la cuenta y qué supervisor lo autorizó. Si la anotación falla,
    /// solo se registra el error.
    /// </summary>
    public void RegistrarAccesoSupervisor(int idComanda, int idSupervisor)
    {
        try
        {
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction();
            // Zero and empty values stand for an entry that refers to the whole bill and not to
            // any line.
            RegistrarAccionComanda(cnn, tx, "SupervisorMesa", idComanda,
                0, 0, "", 0, 0,
                "Acceso a la cuenta sin PIN del mesero (autorización de supervisor)",
                Program.UsuarioActual?.IdUsuario,
                idSupervisor > 0 ? idSupervisor : (int?)null);
            tx.Commit();
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Error("[ComandaService] bitácora de acceso supervisor", ex);
        }
    }
}
