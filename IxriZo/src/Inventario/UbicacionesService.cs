using System.Data;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Mapa de tienda: el catálogo de ubicaciones físicas (Pasillo A, Estante 3, Tarima Norte…) y la
    /// liga artículo↔sitio. Sin tocar existencias — es un eje ADICIONAL del inventario, no un
    /// segundo inventario.
    /// </summary>
    public static class UbicacionesService
    {
        /// <summary>
        /// Cache del "¿existen las tablas?". Se calcula una sola vez por sesión: los llamadores no
        /// repiten la consulta por cada formulario. Se invalida con <see cref="Invalidar"/>.
        /// </summary>
        private static bool? _disponible;

        public static bool Disponible()
        {
            // After the first call the cached answer is returned without touching the database,
            // even if the tables are created later, until Invalidar resets it.
            if (_disponible.HasValue) return _disponible.Value;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID('dbo.UbicacionesAlmacen','U') IS NULL THEN 0 ELSE 1 END", cnn);
                // OBJECT_ID with 'U' only looks for a user table, so the check reports
                // availability of dbo.UbicacionesAlmacen alone; ArticuloUbicacion is assumed to
                // exist alongside it.
                _disponible = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[UbicacionesService.Disponible] " + ex.Message);
                // A failure is cached as false too, so one connection error hides the feature for
                // the rest of the session unless Invalidar is called.
                _disponible = false;   // ante la duda, se oculta la función completa
            }
            return _disponible.Value;
        }

        /// <summary>Tras "Verificar/Reparar tablas": vuelve a mirar el catálogo la próxima vez.</summary>
        public static void Invalidar() => _disponible = null;

        /// <summary>Catálogo de ubicaciones de un almacén, en el orden del recorrido.</summary>
        public static DataTable ObtenerUbicaciones(int idAlmacen, bool soloActivas = true)
        {
            var dt = new DataTable();
            if (!Disponible()) return dt;

            string filtro = soloActivas ? " AND Activo = 1" : "";
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT IdUbicacion, IdAlmacen, Codigo, Nombre, Orden, Activo
                FROM dbo.UbicacionesAlmacen
                WHERE IdAlmacen = @al" + filtro + @"
                ORDER BY Orden, Codigo", cnn);
            cmd.Parameters.AddWithValue("@al", idAlmacen);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Almacenes para poblar el combo de ubicaciones — TAMBIÉN filtrados por franquicia.
        /// </summary>
        public static DataTable ObtenerAlmacenes()
        {
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand("SELECT IdAlmacen, Clave, Nombre FROM dbo.Almacenes ORDER BY Nombre", cnn))
            using (var da = new SqlDataAdapter(cmd))
                da.Fill(dt);
            // The franchise filter runs on the filled table in memory, after the query, so the SQL
            // returns every warehouse and rows are removed here.
            Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "IdAlmacen");
            return dt;
        }

        /// <summary>Cuántos registros usan una ubicación (ligaduras de artículos + capturas de conteo).</summary>
        public static int ContarUsos(int idUbicacion)
        {
            if (!Disponible()) return 0;
            int n = 0;
            using var cnn = SqlConnectionFactory.OpenNew();
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.ArticuloUbicacion WHERE IdUbicacion = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idUbicacion);
                n += Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            // The capture table may lack the IdUbicacion column; the check runs the count through
            // sp_executesql so the batch still compiles when the column is absent, and any error
            // only drops this part of the count.
            try
            {
                using var cmd = new SqlCommand(@"
                    IF COL_LENGTH('dbo.ConteoInventarioCaptura','IdUbicacion') IS NOT NULL
                        EXEC sp_executesql N'SELECT COUNT(*) FROM dbo.ConteoInventarioCaptura WHERE IdUbicacion = @id',
                                           N'@id INT', @id = @id;
                    ELSE SELECT 0;", cnn);
                cmd.Parameters.AddWithValue("@id", idUbicacion);
                object? o = cmd.ExecuteScalar();
                // The total is links plus captures, so a location with 3 linked articles and 2
                // count captures returns 5.
                if (o != null && o != DBNull.Value) n += Convert.ToInt32(o);
            }
            catch (Exception ex) { AppLogger.Debug("[UbicacionesService.ContarUsos] " + ex.Message); }
            return n;
        }

        /// <summary>Baja lógica: sale del mapa pero los registros viejos siguen apuntando a ella.</summary>
        public static void Desactivar(int idUbicacion)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("UPDATE dbo.UbicacionesAlmacen SET Activo = 0 WHERE IdUbicacion = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idUbicacion);
            cmd.ExecuteNonQuery();
        }

        public static void Eliminar(int idUbicacion)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("DELETE FROM dbo.UbicacionesAlmacen WHERE IdUbicacion = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idUbicacion);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Guarda el grid completo de un almacén: inserta las filas nuevas y actualiza las existentes.
        /// Las filas borradas del grid se saltan.
        /// </summary>
        public static int Guardar(DataTable dt, int idAlmacen)
        {
            if (!Disponible())
                throw new InvalidOperationException("Esta base todavía no tiene el catálogo de ubicaciones. Ejecute Verificar/Reparar tablas.");
            int n = 0;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                foreach (DataRow r in dt.Rows)
                {
                    // Deleted rows are skipped here and nothing deletes them in the database;
                    // removing a location goes through Desactivar or Eliminar.
                    if (r.RowState == DataRowState.Deleted) continue;
                    string codigo = (r["Codigo"]?.ToString() ?? string.Empty).Trim();
                    string nombre = (r["Nombre"]?.ToString() ?? string.Empty).Trim();
                    // Rows with a blank code are treated as the grid's empty new-row and are not
                    // counted in the returned total.
                    if (codigo.Length == 0) continue;       // fila vacía del new-row
                    // A blank name falls back to the code, so every saved location has a non-empty
                    // Nombre.
                    if (nombre.Length == 0) nombre = codigo;
                    bool nueva = r["IdUbicacion"] == DBNull.Value;

                    using var cmd = new SqlCommand(
                        nueva
                        ? @"INSERT INTO dbo.UbicacionesAlmacen (IdAlmacen, Codigo, Nombre, Orden, Activo)
                            VALUES (@al, @c, @n, @o, @act)"
                        : @"UPDATE dbo.UbicacionesAlmacen
                               SET Codigo = @c, Nombre = @n, Orden = @o, Activo = @act
                             WHERE IdUbicacion = @id", cnn, trx);
                    cmd.Parameters.AddWithValue("@al", idAlmacen);
                    // Largos del esquema: el grid no acota, así que acotamos acá.
                    cmd.Parameters.AddWithValue("@c", codigo.Length > 20 ? codigo.Substring(0, 20) : codigo);
                    cmd.Parameters.AddWithValue("@n", nombre.Length > 100 ? nombre.Substring(0, 100) : nombre);
                    // A null Orden is saved as 0, which sorts the location first on the route.
                    cmd.Parameters.AddWithValue("@o", r["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]));
                    // A null Activo is saved as active, so new rows default to visible in the map.
                    cmd.Parameters.AddWithValue("@act", r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"]));
                    if (!nueva) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdUbicacion"]));
                    cmd.ExecuteNonQuery();
                    n++;
                }
                trx.Commit();
            }
            catch
            {
                // Rollback can fail if the connection already dropped; that error is swallowed so
                // the original exception is the one rethrown.
                try { trx.Rollback(); } catch { }
                throw;
            }
            // The count includes both inserts and updates, but not skipped blank or deleted rows.
            return n;
        }

        // ── Ligadura artículo ↔ ubicación ──

        /// <summary>
        /// Ubicaciones de un artículo en un almacén, las activas y las inactivas, con la principal primero.
        /// </summary>
        public static DataTable ObtenerUbicacionesDeArticulo(int idArticulo, int idAlmacen)
        {
            var dt = new DataTable();
            if (!Disponible()) return dt;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT au.IdArticuloUbicacion, au.IdUbicacion, au.EsPrincipal,
                       u.Codigo, u.Nombre, u.Orden, u.Activo
                FROM dbo.ArticuloUbicacion au
                INNER JOIN dbo.UbicacionesAlmacen u ON u.IdUbicacion = au.IdUbicacion
                WHERE au.IdArticulo = @a AND au.IdAlmacen = @al
                ORDER BY au.EsPrincipal DESC, u.Orden, u.Codigo", cnn);
            cmd.Parameters.AddWithValue("@a", idArticulo);
            cmd.Parameters.AddWithValue("@al", idAlmacen);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Liga un artículo a una ubicación. Si es la principal, baja la principal anterior de ese
        /// artículo en ese almacén (la "dirección" del producto es una sola).
        /// </summary>
        public static void LigarArticulo(int idArticulo, int idAlmacen, int idUbicacion, bool esPrincipal)
        {
            if (!Disponible()) return;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // Clearing the old principal must run before setting the new one inside the same
                // transaction, so the article never has two principals in this warehouse and a
                // failure leaves the old one in place.
                if (esPrincipal)
                {
                    using var q = new SqlCommand(@"
                        UPDATE dbo.ArticuloUbicacion SET EsPrincipal = 0
                        WHERE IdArticulo = @a AND IdAlmacen = @al AND EsPrincipal = 1", cnn, trx);
                    q.Parameters.AddWithValue("@a", idArticulo);
                    q.Parameters.AddWithValue("@al", idAlmacen);
                    q.ExecuteNonQuery();
                }
                // The existence check matches on article and location only, not warehouse, so an
                // existing link keeps its stored IdAlmacen and only EsPrincipal changes.
                using var cmd = new SqlCommand(@"
                    IF EXISTS (SELECT 1 FROM dbo.ArticuloUbicacion
                               WHERE IdArticulo = @a AND IdUbicacion = @u)
                        UPDATE dbo.ArticuloUbicacion SET EsPrincipal = @p
                         WHERE IdArticulo = @a AND IdUbicacion = @u;
                    ELSE
                        INSERT INTO dbo.ArticuloUbicacion (IdArticulo, IdAlmacen, IdUbicacion, EsPrincipal)
                        VALUES (@a, @al, @u, @p);", cnn, trx);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                cmd.Parameters.AddWithValue("@u", idUbicacion);
                // Linking with esPrincipal false on an existing link also clears its principal
                // flag, which can leave the article with no principal.
                cmd.Parameters.AddWithValue("@p", esPrincipal);
                cmd.ExecuteNonQuery();
                trx.Commit();
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Aprende una ubicación NUEVA para un artículo en este almacén. No toca nada si la
        /// ubicación ya le estaba ligada. Defensivo: los errores solo se registran.
        /// </summary>
        public static void AprenderUbicacion(int idArticulo, int idAlmacen, int idUbicacion)
        {
            // Non-positive ids are ignored silently; this method is meant to run alongside other
            // work without ever throwing.
            if (!Disponible() || idArticulo <= 0 || idAlmacen <= 0 || idUbicacion <= 0) return;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The principal flag is decided inside the same statement as the insert, so the
                // first location learned for an article in a warehouse becomes principal and later
                // ones do not.
                using var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.ArticuloUbicacion
               WHERE IdArticulo = @a AND IdUbicacion = @u)
    INSERT INTO dbo.ArticuloUbicacion (IdArticulo, IdAlmacen, IdUbicacion, EsPrincipal)
    SELECT @a, @al, @u,
           -- Principal solo si es la PRIMERA de este artículo en este almacén. El índice único
           -- filtrado rechazaría una segunda, y el rechazo tumbaría el aprendizaje entero.
           CASE WHEN EXISTS (SELECT 1 FROM dbo.ArticuloUbicacion
                             WHERE IdArticulo = @a AND IdAlmacen = @al AND EsPrincipal = 1)
                THEN 0 ELSE 1 END;", cnn);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                cmd.Parameters.AddWithValue("@u", idUbicacion);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug("[UbicacionesService.AprenderUbicacion] " + ex.Message); }
        }

        public static void DesligarArticulo(int idArticulo, int idUbicacion)
        {
            if (!Disponible()) return;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "DELETE FROM dbo.ArticuloUbicacion WHERE IdArticulo = @a AND IdUbicacion = @u", cnn);
            cmd.Parameters.AddWithValue("@a", idArticulo);
            cmd.Parameters.AddWithValue("@u", idUbicacion);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Qué ubicaciones (de ACTIVAS) tiene ligadas cada artículo en un almacén: idArticulo → ids.</summary>
        public static Dictionary<int, List<int>> LigadurasPorArticulo(int idAlmacen)
        {
            var map = new Dictionary<int, List<int>>();
            if (!Disponible()) return map;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
                    SELECT au.IdArticulo, au.IdUbicacion
                    FROM dbo.ArticuloUbicacion au
                    INNER JOIN dbo.UbicacionesAlmacen u ON u.IdUbicacion = au.IdUbicacion
                    WHERE au.IdAlmacen = @al AND u.Activo = 1", cnn);
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int a = Convert.ToInt32(rd["IdArticulo"]);
                    int u = Convert.ToInt32(rd["IdUbicacion"]);
                    // Each article gets its own list the first time it appears; ids arrive in no
                    // guaranteed order since the query has no ORDER BY.
                    if (!map.TryGetValue(a, out var lst)) map[a] = lst = new List<int>();
                    lst.Add(u);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[UbicacionesService.LigadurasPorArticulo] " + ex.Message); }
            return map;
        }

        /// <summary>
        /// Posición de cada artículo en el recorrido de su almacén: idArticulo → (Orden, Código) de
        /// su ubicación PRINCIPAL (a falta de ella, la de mejor Orden que tenga). Solo cuenta
        /// ubicaciones activas.
        /// </summary>
        public static Dictionary<int, (int Orden, string Codigo)> RecorridoPorArticulo(int idAlmacen)
            => RecorridoPorArticulo(idAlmacen, out _);

        /// <summary>
        /// Igual que <see cref="RecorridoPorArticulo(int)"/>, pero distingue "la consulta falló" de
        /// "no hay nada que mostrar". Si la consulta falla, <paramref name="falloConsulta"/> queda en
        /// true y el mapa vuelve VACÍO; el consumidor no debe tratarlo como "ningún artículo tiene sitio".
        /// </summary>
        public static Dictionary<int, (int Orden, string Codigo)> RecorridoPorArticulo(int idAlmacen, out bool falloConsulta)
        {
            falloConsulta = false;
            // Missing tables or a non-positive warehouse give an empty map with falloConsulta
            // false; only an exception sets the flag.
            if (!Disponible() || idAlmacen <= 0) return new Dictionary<int, (int, string)>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                return RecorridoPorArticulo(cnn, null, idAlmacen, out falloConsulta);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[UbicacionesService.RecorridoPorArticulo] " + ex.Message);
                falloConsulta = true;
                return new Dictionary<int, (int, string)>();
            }
        }

        /// <summary>
        /// Variante que USA una conexión ya abierta y, opcionalmente, comparte su transacción.
        /// </summary>
        public static Dictionary<int, (int Orden, string Codigo)> RecorridoPorArticulo(
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction? trx,
            int idAlmacen, out bool falloConsulta)
        {
            falloConsulta = false;
            // ROW_NUMBER elige un único renglón por artículo (el principal; si no hay, el de mejor
            // Orden) y descarta los demás, para que un artículo ligado a varios estantes no dependa
            // del orden de lectura.
            var map = new Dictionary<int, (int, string)>();
            // With a null connection or a non-positive warehouse the map comes back empty and
            // falloConsulta stays false, so this reads as "nothing to show", not as a failure.
            if (cnn == null || idAlmacen <= 0) return map;
            try
            {
                using var cmd = new SqlCommand(@"
                    SELECT au.IdArticulo, u.Orden, u.Codigo,
                           rn = ROW_NUMBER() OVER (PARTITION BY au.IdArticulo
                                                   ORDER BY au.EsPrincipal DESC, u.Orden, u.Codigo)
                    FROM dbo.ArticuloUbicacion au
                    INNER JOIN dbo.UbicacionesAlmacen u ON u.IdUbicacion = au.IdUbicacion
                    WHERE au.IdAlmacen = @al AND u.Activo = 1", cnn, trx);
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // The query returns every linked row ranked per article; only rank 1 is kept,
                    // so the map holds one position per article. Example: an article in shelves
                    // with Orden 5 (principal) and Orden 2 maps to the Orden 5 one, because
                    // EsPrincipal DESC sorts before Orden.
                    if (Convert.ToInt32(rd["rn"]) != 1) continue;
                    map[Convert.ToInt32(rd["IdArticulo"])] =
                        (Convert.ToInt32(rd["Orden"]), Convert.ToString(rd["Codigo"]) ?? string.Empty);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[UbicacionesService.RecorridoPorArticulo] " + ex.Message); falloConsulta = true; }
            return map;
        }

        /// <summary>Texto "A1, Pasillo 2" de las ubicaciones ligadas (orden de recorrido).</summary>
        public static string TextoDeUbicaciones(IEnumerable<int> ids)
        {
            if (!Disponible()) return string.Empty;
            // A null sequence is treated as empty and returns an empty string without querying.
            var lista = new List<int>(ids ?? Array.Empty<int>());
            if (lista.Count == 0) return string.Empty;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    $"SELECT Codigo FROM dbo.UbicacionesAlmacen WHERE IdUbicacion IN ({string.Join(",", lista)}) ORDER BY Orden, Codigo", cnn);
                var partes = new List<string>();
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) partes.Add(rd["Codigo"]?.ToString() ?? "");
                return string.Join(", ", partes);
            }
            catch (Exception ex) { AppLogger.Debug("[UbicacionesService.TextoDeUbicaciones] " + ex.Message); return string.Empty; }
        }

        /// <summary>La ubicación principal de un artículo en un almacén, rotulada para mostrar.</summary>
        public static string TextoPrincipal(int idArticulo, int idAlmacen)
        {
            if (!Disponible()) return string.Empty;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
                    SELECT TOP 1 u.Codigo, u.Nombre
                    FROM dbo.ArticuloUbicacion au
                    INNER JOIN dbo.UbicacionesAlmacen u ON u.IdUbicacion = au.IdUbicacion
                    WHERE au.IdArticulo = @a AND au.IdAlmacen = @al AND u.Activo = 1
                    ORDER BY au.EsPrincipal DESC, u.Orden, u.Codigo", cnn);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                using var rd = cmd.ExecuteReader();
                // With no active link the article shows no location, so a principal that was
                // deactivated falls back to the next active one by Orden.
                if (!rd.Read()) return string.Empty;
                string c = rd["Codigo"]?.ToString() ?? "";
                string n = rd["Nombre"]?.ToString() ?? "";
                // When the name is blank or equals the code ignoring case, only the code is shown;
                // otherwise "A1 — Pasillo 1".
                return string.IsNullOrWhiteSpace(n) || string.Equals(c, n, StringComparison.OrdinalIgnoreCase) ? c : $"{c} — {n}";
            }
            catch (Exception ex) { AppLogger.Debug("[UbicacionesService.TextoPrincipal] " + ex.Message); return string.Empty; }
        }
    }
}
