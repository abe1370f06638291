using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Lo que se le quitó a una comanda, para mostrarlo en la consulta: cuándo, quién lo
    /// pidió, quién lo autorizó, el artículo, la cantidad, el importe y el motivo.
    ///
    /// Son los movimientos marcados con el motivo (<see cref="MotivoPartida"/>), y se leen
    /// sobre la comanda (<c>BitacoraComandaAcciones</c>).
    /// </summary>
    public static class PartidasQuitadasService
    {
        /// <summary>Cuántas quitadas tiene una comanda (para saber si vale la pena pedir el detalle).</summary>
        public static int Contar(int idComanda)
        {
            // Any failure, including a missing database, is logged and turned into -1, so callers
            // can tell "could not count" apart from zero.
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();

                // Si la bitácora de la comanda no existe todavía, no hay quitadas registradas
                // y no consultamos.
                using (var chk = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID('dbo.BitacoraComandaAcciones','U') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    // A missing log table means nothing was ever removed, so the count is 0 rather
                    // than an error from querying a table that isn't there.
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return 0;
                }

                // Shares SqlBase with Leer, so the count and the detail list always apply the same
                // removal filter.
                using var cmd = new SqlCommand("SELECT COUNT(*) " + SqlBase, cnn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[PartidasQuitadas] contar: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Todas las quitadas de la comanda.
        /// Las fechas vienen en la hora del restaurante.
        /// </summary>
        public static DataTable Leer(int idComanda)
        {
            var dt = new DataTable();

            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();

            using (var chk = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.BitacoraComandaAcciones','U') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                // With no log table the result is still a table with the full set of columns, so
                // the screen can bind the same columns whether or not there are rows.
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return Esquema(dt);
            }

            using var cmd = new SqlCommand(@"
SELECT b.Fecha, b.Accion, ISNULL(b.Articulo,'') AS Articulo, b.Cantidad, b.Importe,
       ISNULL(b.Motivo,'') AS Motivo,
       ISNULL(us.Nombre, ISNULL(us.Usuario,'')) AS Usuario,
       ISNULL(au.Nombre, ISNULL(au.Usuario,'')) AS Autorizo" + SqlBase + @"
ORDER BY b.Fecha DESC, b.IdAccion DESC", cnn);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = idComanda;

            // Unlike Contar, errors here are not caught and reach the caller.
            new SqlDataAdapter(cmd).Fill(dt);

            // La fecha del movimiento se pasa a la hora del restaurante.
            int desfase;
            // The offset is read from the same database once and added to every row; a row with a
            // null Fecha is left as it is.
            using (var dfc = new SqlCommand("SELECT " + BitacoraComandaHora.SqlDesfaseMinutos(), cnn))
                desfase = Convert.ToInt32(dfc.ExecuteScalar() ?? 0);

            // Example: with an offset of -360, a move stored at 18:00 is shown at 12:00.
            foreach (DataRow r in dt.Rows)
                if (r["Fecha"] is DateTime f) r["Fecha"] = f.AddMinutes(desfase);

            return dt;
        }

        private static DataTable Esquema(DataTable dt)
        {
            dt.Columns.Add("Fecha", typeof(DateTime));
            dt.Columns.Add("Accion", typeof(string));
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal));
            dt.Columns.Add("Importe", typeof(decimal));
            dt.Columns.Add("Motivo", typeof(string));
            dt.Columns.Add("Usuario", typeof(string));
            dt.Columns.Add("Autorizo", typeof(string));
            return dt;
        }

        // Con el filtro por motivo solo pasan las acciones que se marcan como quitadas.
        private static readonly string SqlBase = @"
FROM dbo.BitacoraComandaAcciones b
LEFT JOIN dbo.Usuarios us ON us.IdUsuario = b.IdUsuario
LEFT JOIN dbo.Usuarios au ON au.IdUsuario = b.IdAutoriza
WHERE b.IdComanda = @id AND " + MotivoPartida.CondicionQuitadasSql("b");
    }
}
