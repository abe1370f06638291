using System;
using System.Data;
using IxriZo.Helpers;
using IxriZo.Inventario;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>Mermas capturadas a mano: causas y registro del movimiento 'M' con su folio.</summary>
    public static class MermaService
    {
        /// <summary>Causas de merma activas (IdCausa, Nombre) por nombre.</summary>
        public static DataTable ObtenerCausas()
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var da = new SqlDataAdapter(
                "SELECT IdCausa, Nombre FROM dbo.CausasMerma WHERE Activo = 1 ORDER BY Nombre", cnn);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Registra la salida por merma del artículo en el almacén con un folio 'M' nuevo y
        /// devuelve ese folio. La causa es opcional.
        /// </summary>
        public static string RegistrarMerma(int idArticulo, string clave, string nombre, decimal cantidad,
            int idAlmacen, int? idCausa, string observaciones)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            string folio = new IxriZo.Servicios.FolioService().GenerarFolioEnTx(cnn, tx, "M", Program.IdCaja ?? 0);
            InventarioService.RegistrarMovimiento('M', idArticulo, idAlmacen, cantidad,
                null, "Merma", Program.UsuarioActual?.IdUsuario, observaciones, tx,
                idCausaMerma: idCausa, folio: folio);
            tx.Commit();
            AppLogger.Info($"[MermaService] merma {folio}: {cantidad} de {clave} {nombre} en el almacén {idAlmacen}.");
            return folio;
        }
    }
}
