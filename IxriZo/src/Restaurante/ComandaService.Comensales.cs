/*
 * Records each price-list change for a sales channel in an audit table and reads the latest
 * changes back as formatted history lines. It also manages how many diners an order has and which
 * diner each line item belongs to. Both audit methods check for the table first, so an
 * installation without it skips the write and gets null from the read. Adding a diner raises the
 * count in one statement, then passes the new count to ActualizarComensales to resync the order.
 * Seat assignment and the diner increment both touch only orders whose status is not 5 or 6.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaService
    {
        // ════════════════════════════════════════════════════════════
        //  BITÁCORA DE CAMBIO DE LISTA POR CANAL (APP / WEB)
        //  Quién CAMBIÓ la lista y QUIÉN AUTORIZÓ (este último es nulo
        //  cuando lo cambia un cajero — ahí no hay supervisor).
        // ════════════════════════════════════════════════════════════

        /// <summary>Registra un cambio de lista de un canal dentro de la
        /// transacción recibida. En instalaciones sin la tabla resulta
        /// inocuo.</summary>
        private static void EscribirBitacoraCanalEnTx(
            SqlConnection cnn, SqlTransaction tx,
            int tipoServicio, int? idPlataforma, string? canal,
            int? idAnterior, int? idNueva, int? idAutoriza)
        {
            // If the check reports the table missing, the method returns without writing or
            // throwing, so the caller's transaction goes on unchanged.
            if (!TablaExisteTx(cnn, tx, "BitacoraListaPrecioCanal")) return;
            const string sql = @"
INSERT INTO dbo.BitacoraListaPrecioCanal
    (Fecha, TipoServicio, IdPlataforma, Canal, IdListaAnterior, ListaAnterior, IdListaNueva, ListaNueva,
     IdUsuario, IdAutoriza, IdCaja, IdTienda, Equipo)
VALUES
    (";
            // The timestamp comes from SQL text returned by HorarioSistema.SqlAhora(). Both list
            // names are copied in by subqueries at insert time, so the row keeps the names as they
            // were when the change happened.
            using var cmd = new SqlCommand(sql + IxriZo.Configuracion.HorarioSistema.SqlAhora()
    + @", @tipo, @plat, @canal, @la,
     (SELECT Nombre FROM dbo.ListasPrecios WHERE IdListaPrecio = @la), @ln,
     (SELECT Nombre FROM dbo.ListasPrecios WHERE IdListaPrecio = @ln), @u, @aut, @caja, @tienda, @eq);", cnn, tx);
            // A null channel becomes an empty string before trimming. Further down it is cut to
            // the 80-character parameter size, so a 100-character channel keeps only its first 80.
            var c = (canal ?? string.Empty).Trim();
            var equipo = System.Environment.MachineName ?? string.Empty;
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.Int).Value = tipoServicio;
            cmd.Parameters.Add("@plat", System.Data.SqlDbType.Int).Value = (object?)idPlataforma ?? System.DBNull.Value;
            cmd.Parameters.Add("@canal", System.Data.SqlDbType.NVarChar, 80)
                .Value = c.Length > 80 ? c.Substring(0, 80) : c;
            cmd.Parameters.Add("@la", System.Data.SqlDbType.Int).Value = (object?)idAnterior ?? System.DBNull.Value;
            cmd.Parameters.Add("@ln", System.Data.SqlDbType.Int).Value = (object?)idNueva ?? System.DBNull.Value;
            // The user comes from RoleGuard.UsuarioEvaluado, then Program.UsuarioActual, and is
            // stored as NULL when neither is set.
            cmd.Parameters.Add("@u", System.Data.SqlDbType.Int)
                .Value = (object?)(IxriZo.Security.RoleGuard.UsuarioEvaluado?.IdUsuario
                                   ?? Program.UsuarioActual?.IdUsuario)
                         ?? System.DBNull.Value;
            cmd.Parameters.Add("@aut", System.Data.SqlDbType.Int).Value = (object?)idAutoriza ?? System.DBNull.Value;
            cmd.Parameters.Add("@caja", System.Data.SqlDbType.Int).Value = (object?)Program.IdCaja ?? System.DBNull.Value;
            // A store id of 0 or below is stored as NULL rather than as a number.
            cmd.Parameters.Add("@tienda", System.Data.SqlDbType.Int).Value = Program.IdTienda > 0 ? (object)Program.IdTienda : System.DBNull.Value;
            cmd.Parameters.Add("@eq", System.Data.SqlDbType.NVarChar, 120).Value = equipo.Length > 120 ? equipo.Substring(0, 120) : equipo;
            cmd.ExecuteNonQuery();
        }

        /// <summary>Los últimos cambios de lista por canal, para el
        /// monitor de Servicios operativos. Null si la instalación no
        /// tiene la tabla (sin datos que poner, nada se rompe).</summary>
        public System.Collections.Generic.List<string>? UltimosCambiosListaCanal(int cuantos = 5)
        {
            using var cnn = Abrir();
            // Returning null instead of an empty list lets the monitor tell a missing table apart
            // from a table with no rows.
            if (!TablaExisteTx(cnn, null, "BitacoraListaPrecioCanal")) return null;
            using var cmd = new SqlCommand(@"
SELECT TOP (@n) b.Fecha, b.TipoServicio, b.Canal, b.ListaAnterior, b.ListaNueva,
       ISNULL(NULLIF(u.Nombre, N''), ISNULL(u.Usuario, N'')) AS Quien,
       ISNULL(NULLIF(a.Nombre, N''), ISNULL(a.Usuario, N'')) AS Autoriza
FROM dbo.BitacoraListaPrecioCanal b
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = b.IdUsuario
LEFT JOIN dbo.Usuarios a ON a.IdUsuario = b.IdAutoriza
ORDER BY b.Fecha DESC, b.IdBitacora DESC;", cnn);
            // A count of zero or less is raised to 1, so cuantos = -3 runs TOP (1).
            cmd.Parameters.Add("@n", System.Data.SqlDbType.Int).Value = System.Math.Max(1, cuantos);
            var salida = new System.Collections.Generic.List<string>();
            using var rd = cmd.ExecuteReader();
            // Reader ordinals follow the SELECT list. The arguments go in as date, channel (built
            // from TipoServicio and Canal), who changed it (5), old list (3), new list (4) and who
            // authorized it (6). A NULL column becomes a null argument.
            while (rd.Read())
                salida.Add(IxriZo.Core.Restaurante.CanalesPedido.RenglonHistorial(
                    IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(
                        System.Convert.ToDateTime(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)),
                    IxriZo.Core.Restaurante.CanalesPedido.Canal(
                        System.Convert.ToInt32(rd.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
                        rd.IsDBNull(2) ? null : rd.GetString(2)),
                    rd.IsDBNull(5) ? null : rd.GetString(5),
                    rd.IsDBNull(3) ? null : rd.GetString(3),
                    rd.IsDBNull(4) ? null : rd.GetString(4),
                    rd.IsDBNull(6) ? null : rd.GetString(6)));
            return salida;
        }

        // ════════════════════════════════════════════════════════════
        //  COMENSALES POR PARTIDA
        //  Se registra a qué comensal corresponde cada artículo.
        // ════════════════════════════════════════════════════════════

        /// <summary>Indica si DetalleComandas ya tiene la columna NumLugar;
        /// una vez hallada se recuerda.</summary>
        public static bool TieneColumnaLugar()
        {
            // Only a true result short-circuits. A false result queries again on the next call, so
            // a column added later is still found.
            if (_hayColumnaLugar) return true;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("TieneColumnaLugar", "C:\\ixrizo-inst\\IxriZo\\Restaurante\\ComandaService.Comensales.cs");
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.DetalleComandas','NumLugar') IS NULL THEN 0 ELSE 1 END", cnn);
                _hayColumnaLugar = System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (System.Exception ex)
            {
                // On failure the error is logged and the last known value is returned, which stays
                // false unless the column was found earlier.
                AppLogger.Debug("[ComandaService] columna NumLugar: " + ex.Message);
            }
            return _hayColumnaLugar;
        }

        /// <summary>Número de comensales de la cuenta (mínimo 1).</summary>
        public int ObtenerComensales(int idComanda)
        {
            try
            {
                using var cnn = Abrir();
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(NumPersonas, 1) FROM dbo.MaestroComandas WHERE IdComanda = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idComanda);
                var v = cmd.ExecuteScalar();
                // A missing order or a NULL NumPersonas becomes 1 before
                // ComensalesComanda.Comensales applies its rules. Any exception also yields 1.
                return IxriZo.Core.Restaurante.ComensalesComanda.Comensales(
                    v == null || v == System.DBNull.Value ? 1 : System.Convert.ToInt32(v));
            }
            catch (System.Exception ex)
            {
                AppLogger.Debug($"[ComandaService] comensales de {idComanda}: {ex.Message}");
                return 1;
            }
        }

        /// <summary>Incrementa el número de comensales y aplica el
        /// cover afectable de la lista al total nuevo.</summary>
        public int? AgregarComensal(int idComanda, decimal tasaIva = 0m)
        {
            using var cnn = Abrir();
            // The UPDATE raises the count and returns it through OUTPUT in one statement. It
            // matches only open orders whose count is below @max, so an order already at 99
            // matches no row.
            using var cmd = new SqlCommand(@"
                UPDATE dbo.MaestroComandas
                   SET NumPersonas = ISNULL(NumPersonas, 1) + 1
                OUTPUT inserted.NumPersonas
                 WHERE IdComanda = @id AND Status NOT IN (5,6) AND ISNULL(NumPersonas, 1) < @max", cnn);
            cmd.Parameters.AddWithValue("@id", idComanda);
            cmd.Parameters.AddWithValue("@max", 99);
            var nuevo = cmd.ExecuteScalar();
            // Null here means the order is missing, closed or cancelled, or already at the cap; in
            // that case the cover line is left alone.
            if (nuevo == null || nuevo == System.DBNull.Value) return null;
            int n = System.Convert.ToInt32(nuevo);
            // ActualizarComensales writes n again and sets the cover line's quantity to n, using
            // the same tasaIva.
            ActualizarComensales(idComanda, n, tasaIva);
            return n;
        }

        /// <summary>Asigna una partida a un comensal. Lugar 0 la deja
        /// sin comensal.</summary>
        public bool CambiarComensalPartida(int idDetalle, int lugar)
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand(@"
                UPDATE dc SET dc.NumLugar = @l
                  FROM dbo.DetalleComandas dc
                  JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
                 WHERE dc.IdDetalleComanda = @d AND ISNULL(dc.Status, 1) <> 5 AND mc.Status NOT IN (5,6)", cnn);
            // A negative seat is clamped to 0, the value that leaves the line without a diner.
            // Lines with status 5 are skipped, a NULL line status counts as 1, and the parent
            // order must be open.
            cmd.Parameters.AddWithValue("@l", System.Math.Max(0, lugar));
            cmd.Parameters.AddWithValue("@d", idDetalle);
            // False means no row matched: the line is missing, has status 5, or its order is
            // closed or cancelled.
            return cmd.ExecuteNonQuery() > 0;
        }
    }
}
