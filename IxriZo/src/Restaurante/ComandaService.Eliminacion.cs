using Microsoft.Data.SqlClient;
using System;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// Servicio de persistencia para comandas (mesa y barra). Ajustado al esquema real:
///   MaestroComandas
///   DetalleComandas (una fila por artículo; precios NO son NULL -> se calculan)
///   DetalleComandaKitItems (componentes de kits por línea)
/// </summary>
public sealed partial class ComandaService
{
    /// <summary>
    /// ELIMINA una línea que aún NO se ha enviado a cocina.
    /// • Solo aplica a líneas pendientes (Status=1).
    /// • Queda registrado en BitacoraComandaAcciones con el usuario y quien autoriza.
    /// • Si es un kit / combinado, se eliminan también sus componentes.
    /// </summary>
    public void EliminarLinea(int idDetalleComanda, string motivo = null, int? idUsuario = null, int? idAutoriza = null)
    {
        // The reason is checked before a connection is opened, so a rejected request never starts
        // a transaction.
        motivo = ExigirMotivoPartida(OperacionPartida.Eliminar, motivo);
        using var cnn = Abrir();
        using var tx = cnn.BeginTransaction();
        try
        {
            var det = LeerLineaParaBitacora(idDetalleComanda, cnn, tx);

            // Regla estricta: sólo se puede eliminar mientras NO se haya enviado a cocina.
            if (det.Status != 1)
                throw new InvalidOperationException(
                    "Solo se puede ELIMINAR una línea que aún NO se ha enviado a cocina. Use Cancelar para líneas ya ordenadas.");

            // The log row is written before the deletes, because the line's data is gone
            // afterwards. It is inside the same transaction, so a later failure also removes the
            // log entry.
            RegistrarAccionComanda(cnn, tx, "Eliminada", det.IdComanda, idDetalleComanda,
                det.IdArticulo, det.Articulo, det.Cantidad, det.Total, motivo, idUsuario, idAutoriza);

            // Kit components are deleted before their parent line, so no component row is ever
            // left pointing at a removed line.
            using (var cmdK = new SqlCommand("DELETE FROM dbo.DetalleComandaKitItems WHERE IdDetalleComanda=@id", cnn, tx))
            { cmdK.Parameters.AddWithValue("@id", idDetalleComanda); cmdK.ExecuteNonQuery(); }

            using (var cmd = new SqlCommand("DELETE FROM dbo.DetalleComandas WHERE IdDetalleComanda=@id", cnn, tx))
            { cmd.Parameters.AddWithValue("@id", idDetalleComanda); cmd.ExecuteNonQuery(); }

            // Se reconcilian las promociones de la comanda antes de recalcular el total.
            ReconciliarPromocionesEnTx(det.IdComanda, cnn, tx);
            // Totals are recalculated after the promotions are reconciled, so they reflect the
            // adjusted promotions. Both run in the same transaction as the delete.
            RecalcularTotalesComanda(det.IdComanda, cnn, tx);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    private static (int IdComanda, int IdArticulo, string Articulo, decimal Cantidad, decimal Total, int Status)
        LeerLineaParaBitacora(int idDetalle, SqlConnection cnn, SqlTransaction tx)
    {
        // A NULL Status reads as 1, so a line with no status counts as pending and can be removed.
        // NULL quantity and total are logged as 0.
        using var cmd = new SqlCommand(@"
                SELECT d.IdComanda, d.IdArticulo, ISNULL(a.Nombre,''), ISNULL(d.Cantidad,0), ISNULL(d.Total,0), ISNULL(d.Status,1)
                FROM dbo.DetalleComandas d LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
                WHERE d.IdDetalleComanda = @id", cnn, tx);
        cmd.Parameters.AddWithValue("@id", idDetalle);
        // This reader stays open until the method returns. The caller only issues new commands
        // after that.
        using var r = cmd.ExecuteReader();
        // A missing line throws, and the caller rolls back the whole transaction.
        if (!r.Read()) throw new InvalidOperationException("La línea ya no existe en la comanda.");
        return (Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1)), Convert.ToString(r.GetValue(2)) ?? "",
                Convert.ToDecimal(r.GetValue(3)), Convert.ToDecimal(r.GetValue(4)), Convert.ToInt32(r.GetValue(5)));
    }

    /// <summary>
    /// Bitácora de comandas: registra una acción sobre una línea dejando
    /// QUIÉN lo hizo (idUsuario: cajero/mesero, idAutoriza: supervisor), el motivo y el
    /// dato operativo (mesa, mesero, tienda, caja). Si la tabla no existe no rompe nada.
    /// </summary>
    private static void RegistrarAccionComanda(SqlConnection cnn, SqlTransaction tx, string accion,
        int idComanda, int idDetalle, int idArticulo, string articulo, decimal cantidad, decimal importe,
        string motivo, int? idUsuario, int? idAutoriza)
    {
        // If the log table does not exist, the method returns quietly and the removal still goes
        // ahead without any record.
        using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.BitacoraComandaAcciones','U') IS NULL THEN 0 ELSE 1 END", cnn, tx))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return;

        string referencia = "";
        int? idMesero = null, idTienda = null, idCaja = null;
        // A NULL table number is logged as 'S/Mesa'. If the order header row is missing, the
        // reference stays empty and the waiter, store and register are logged as NULL.
        using (var q = new SqlCommand(@"
                SELECT ISNULL(NULLIF(CAST(m.IdMesa AS NVARCHAR(20)),''), 'S/Mesa'), m.IdMesero, m.IdTienda, m.IdCaja
                FROM dbo.MaestroComandas m WHERE m.IdComanda=@c", cnn, tx))
        {
            q.Parameters.AddWithValue("@c", idComanda);
            // This reader is closed when the block ends, before the insert runs on the same
            // connection. SqlClient allows only one open reader per connection unless MARS is
            // enabled.
            using var r = q.ExecuteReader();
            if (r.Read())
            {
                referencia = Convert.ToString(r.GetValue(0)) ?? "";
                idMesero = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1));
                idTienda = r.IsDBNull(2) ? null : Convert.ToInt32(r.GetValue(2));
                idCaja = r.IsDBNull(3) ? null : Convert.ToInt32(r.GetValue(3));
            }
        }

        using var cmd = new SqlCommand(@"
                INSERT INTO dbo.BitacoraComandaAcciones
                    (Accion, IdComanda, IdDetalle, IdArticulo, Articulo, Cantidad, Importe, Motivo, Referencia, IdMesero, IdUsuario, IdAutoriza, IdTienda, IdCaja)
                VALUES (@a,@com,@det,@art,@nom,@cant,@imp,@mot,@ref,@mes,@usu,@aut,@ti,@ca)", cnn, tx);
        cmd.Parameters.AddWithValue("@a", accion);
        cmd.Parameters.AddWithValue("@com", idComanda);
        cmd.Parameters.AddWithValue("@det", idDetalle);
        // An item id of zero or less is stored as NULL instead of a non-existent item id.
        cmd.Parameters.AddWithValue("@art", idArticulo > 0 ? (object)idArticulo : DBNull.Value);
        cmd.Parameters.AddWithValue("@nom", (object?)articulo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cant", cantidad);
        cmd.Parameters.AddWithValue("@imp", importe);
        cmd.Parameters.AddWithValue("@mot", (object?)motivo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ref", (object?)referencia ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@mes", (object?)idMesero ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@usu", (object?)idUsuario ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@aut", (object?)idAutoriza ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ti", (object?)idTienda ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ca", (object?)idCaja ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
