using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System.Linq;
using IxriZo.Core.Franquicias;

namespace IxriZo.Franquicias
{
    /// <summary>
    /// Filtro de visibilidad por franquicia.
    ///
    /// Reglas:
    ///   · Tienda con EsFranquicia = 0 → operación normal: se muestran TODOS los
    ///     reportes.
    ///   · Tienda con EsFranquicia = 1 → modo franquicia: un reporte solo aparece
    ///     si está en la lista blanca de esa tienda Y el usuario lo tiene por rol.
    ///   · Si la tienda no se puede leer → aplica el candado
    ///     (si dudamos, NO mostramos: es la opción segura para un tenant ajeno).
    ///
    /// La identidad de cada reporte es "Rpt_" + los caracteres alfanuméricos de su
    /// caption.
    /// </summary>
    public static class FranquiciaReportGuard
    {
        /// <summary>Catálogo de reportes descubiertos en el arranque (maestro).</summary>
        private static readonly List<ReporteInfo> _catalogo = new();

        // Caché en memoria de "esta tienda es franquicia y qué puede ver".
        // Se invalida con InvalidarCache().
        private static int _cacheTienda = -1;
        private static bool _cacheEsFranquicia;
        private static int _cacheWlTienda = -1;
        private static HashSet<string>? _cacheWl;

        public sealed record ReporteInfo(string Clave, string Caption, string Grupo, string Permiso);

        public sealed record Alcance(bool Restringido, HashSet<int> Tiendas, bool Agrupado, bool SinLectura = false);

        /// <summary>
        /// Only letters and digits are kept, and null counts as empty. For example, "Ventas por
        /// día" becomes "Rpt_Ventaspordía", and a null title becomes "Rpt_".
        /// </summary>
        public static string Clave(string titulo)
            => "Rpt_" + new string((titulo ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());

        public static void Registrar(string caption, string grupo, string permiso)
        {
            if (string.IsNullOrWhiteSpace(caption)) return;
            var clave = Clave(caption);
            // Keys are compared without case, so the first registration of a key wins and later
            // duplicates are ignored.
            if (_catalogo.Any(r => r.Clave.Equals(clave, StringComparison.OrdinalIgnoreCase))) return;
            _catalogo.Add(new ReporteInfo(clave, caption.Trim(), grupo ?? "", permiso));
        }

        public static IReadOnlyList<ReporteInfo> Catalogo => _catalogo;

        /// <summary>
        /// ¿La tienda actualmente logueada corre en modo franquicia? Es la llamada
        /// barata, la que va en cada tile: usa la caché y solo consulta la BD al
        /// cambiar de tienda. Si no se puede leer, aplica el candado.
        /// </summary>
        public static bool TiendaActualEsFranquicia()
        {
            var idT = Program.IdTienda;
            // Without a session there is no store to check, so nothing is filtered.
            if (idT <= 0) return false; // sin sesión no hay nada que filtrar

            try
            {
                return EsFranquiciaOLanza(idT);
            }
            catch (Exception ex)
            {
                // No pudimos leer (red, columna…): aplicar el candado, nunca asumir abierto.
                AppLogger.Warn($"[FranquiciaReportGuard] no se pudo leer si la tienda {idT} es franquicia; se aplica el candado: {ex.Message}");
                // A failed read counts as franchise mode. PuedeVerReporte then needs the
                // whitelist, and if that read also fails it returns false, so the report stays
                // hidden.
                return true;
            }
        }

        /// <summary>
        /// Igual que <see cref="TiendaActualEsFranquicia"/> pero para una tienda dada y
        /// sin atrapar errores: si la lectura falla, la excepción sube al llamador.
        /// </summary>
        private static bool EsFranquiciaOLanza(int idT)
        {
            if (idT <= 0) return false;
            // The cache holds a single store. Its -1 sentinel can never match, because ids of 0 or
            // less return before this line. Changing store forces a new read.
            if (_cacheTienda == idT) return _cacheEsFranquicia;

            var es = LeerEsFranquicia(idT);
            _cacheEsFranquicia = es;
            _cacheTienda = idT;
            return es;
        }

        private static readonly Alcance _sinRestriccion = new Alcance(false, new HashSet<int>(), false);

        // Caché del alcance
        private static int _cacheAlcanceUser = -1;
        private static int _cacheAlcanceTienda = -1;
        private static Alcance? _cacheAlcance;

        /// <summary>
        /// Las tiendas a las que el usuario logueado tiene acceso por franquicia.
        /// Se cachea por usuario y tienda; si no se puede leer, se acota a la tienda
        /// de la sesión (sin cachear).
        /// </summary>
        public static Alcance AlcanceTiendas()
        {
            var idUser = Program.UsuarioActual?.IdUsuario ?? 0;
            var idT = Program.IdTienda;

            // The cache key is the pair of user and store. Switching either one recalculates the
            // scope, and a session with no user is keyed as user 0.
            if (_cacheAlcanceUser == idUser && _cacheAlcanceTienda == idT && _cacheAlcance is not null)
                return _cacheAlcance;

            Alcance calculado;
            try
            {
                calculado = CalcularAlcance(idUser, idT);
            }
            catch (Exception ex)
            {
                // No pudimos leer (red, columna…) → aplicar la regla de siempre: acotar a la tienda.
                AppLogger.Warn($"[FranquiciaReportGuard] no se pudo leer el alcance de franquicia (usuario {idUser}, tienda {idT}); se acota a la tienda de la sesión: {ex.Message}");
                // The emergency scope is returned without being cached, so the next call reads the
                // database again.
                return AlcanceSinLectura(idT);
            }

            _cacheAlcance = calculado;
            _cacheAlcanceUser = idUser;
            _cacheAlcanceTienda = idT;
            return calculado;
        }

        /// <summary>
        /// Alcance de emergencia: se acota estrictamente a la tienda de la sesión, sin
        /// agrupados; nunca se asume abierto.
        /// </summary>
        private static Alcance AlcanceSinLectura(int idT)
        {
            // Restricted but with no store when there is no session. ClausulaTiendaIn then returns
            // " AND 1=0" and the catalog filters remove every row.
            const bool restringido = true;
            var tiendas = idT > 0 ? new HashSet<int> { idT } : new HashSet<int>();
            const bool agrupado = false;
            return new Alcance(restringido, tiendas, agrupado, SinLectura: true);
        }

        private static Alcance CalcularAlcance(int idUser, int idT)
        {
            // 1) El usuario es gerente de un franquiciatario
            var franqUser = idUser > 0 ? LeerFranquiciatarioDeUsuario(idUser) : 0;
            if (franqUser > 0)
            {
                if (LeerPermiteAgrupados(franqUser))
                {
                    var tiendas = LeerTiendasDeFranquiciatario(franqUser);
                    // The set ignores duplicates, so adding the session store when it already
                    // belongs to the franchisee does not change the count.
                    if (idT > 0) tiendas.Add(idT);
                    // Agrupado = el acceso se extendió más allá de la tienda de la sesión.
                    return new Alcance(true, tiendas, tiendas.Count > 1);
                }
                // sin agrupados → se queda en la tienda de la sesión
                return new Alcance(true, idT > 0 ? new HashSet<int> { idT } : new HashSet<int>(), false);
            }

            // 2) El dueño: la tienda de la sesión, y solo si ella misma es la franquicia
            if (idT <= 0) return _sinRestriccion;
            // This can throw. AlcanceTiendas catches it and falls back to the emergency scope.
            if (!EsFranquiciaOLanza(idT)) return _sinRestriccion;

            var (franq, permite) = LeerFranqDeTienda(idT);
            if (franq > 0 && permite)
            {
                var tiendas = LeerTiendasDeFranquiciatario(franq);
                tiendas.Add(idT);
                return new Alcance(true, tiendas, tiendas.Count > 1);
            }
            return new Alcance(true, new HashSet<int> { idT }, false);
        }

        /// <summary>¿Este reporte se muestra a esta tienda? (clave = "Rpt_" + titulo).</summary>
        public static bool PuedeVerReporte(string clave, string permiso)
        {
            // Non-franchise stores return here without any database access beyond the cached
            // franchise check. The role check comes before the whitelist read, so a missing
            // permission never reaches the database.
            if (!TiendaActualEsFranquicia()) return true; // tienda normal: todo visible

            // En franquicia el usuario debe tener el permiso por rol (si el reporte
            // declara uno) y el reporte debe estar en la lista blanca de la tienda.
            if (!string.IsNullOrWhiteSpace(permiso) && !IxriZo.Security.RoleGuard.HasPermission(permiso))
                return false;

            try
            {
                return ListaBlanca(Program.IdTienda).Contains(clave);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[FranquiciaReportGuard] no se pudo leer la lista de reportes permitidos: {ex.Message}");
                return false; // sin lista → candado
            }
        }

        /// <summary>¿Este reporte se muestra a esta tienda? (por título navegable).</summary>
        public static bool PuedeVerReportePorTitulo(string titulo, string permiso)
            => PuedeVerReporte(Clave(titulo), permiso);

        // ── Lista blanca ────────────────────────────────────────────────

        /// <summary>Claves que la tienda tiene permitido ver, tal como están en BD.</summary>
        public static HashSet<string> ListaBlanca(int idTienda)
        {
            // An invalid store gets a fresh empty set that is never cached.
            if (idTienda <= 0)
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The cached instance itself is returned, and every caller shares it.
            if (_cacheWlTienda == idTienda && _cacheWl != null)
                return _cacheWl;

            _cacheWl = LeerListaBlanca(idTienda);
            _cacheWlTienda = idTienda;
            return _cacheWl;
        }

        /// <summary>
        /// Reemplaza la lista blanca de una tienda. Reemplazo completo: se
        /// borran las filas existentes y se insertan las nuevas, en una
        /// transacción — si algo falla a media escritura no queda a medias.
        /// </summary>
        public static void GuardarListaBlanca(int idTienda, IEnumerable<string> claves)
        {
            if (idTienda <= 0)
                throw new InvalidOperationException("Tienda inválida.");

            // Keys are deduplicated without case, so "Rpt_A" and "rpt_a" produce a single row. A
            // null list deletes every row for the store.
            var limpias = new HashSet<string>(claves ?? Enumerable.Empty<string>(),
                                              StringComparer.OrdinalIgnoreCase);

            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try
            {
                using (var del = new SqlCommand(
                    "DELETE FROM dbo.TiendaReportesPermitidos WHERE IdTienda=@t", cnn, tx))
                {
                    del.Parameters.AddWithValue("@t", idTienda);
                    del.ExecuteNonQuery();
                }

                foreach (var clave in limpias)
                {
                    using var ins = new SqlCommand(
                        "INSERT INTO dbo.TiendaReportesPermitidos (IdTienda, Clave) VALUES (@t, @c)",
                        cnn, tx);
                    ins.Parameters.AddWithValue("@t", idTienda);
                    ins.Parameters.AddWithValue("@c", clave);
                    ins.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch
            {
                // A failing rollback is swallowed, so the original exception is the one rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }

            // This is reached only after Commit. On failure the exception leaves before this line
            // and the cache keeps its earlier values.
            InvalidarCache();
        }

        public static void InvalidarCache()
        {
            // This clears every cache: franchise flag, whitelist, store scope and warehouses. The
            // next call to each reads the database again.
            _cacheTienda = -1;
            _cacheWlTienda = -1;
            _cacheWl = null;

            _cacheAlcanceUser = -1;
            _cacheAlcanceTienda = -1;
            _cacheAlcance = null;
            _cacheAlmUser = -1;
            _cacheAlmTienda = -1;
            _cacheAlm = null;
            _cacheAlmRestringido = false;
        }
        
        /// <summary>
        /// Deja en el catálogo <paramref name="dt"/> solo las tiendas a las que el usuario logueado 
        /// tiene acceso. Si no hay restricción no se toca.
        ///
        /// Convierte la celda en <see cref="int"/> con <c>Convert.ToInt32</c>, no con un cast
        /// directo; una fila sin Id sale del catálogo.
        /// </summary>
        public static void FiltrarCatalogoTiendas(DataTable dt, string colId)
        {
            if (dt is null || string.IsNullOrEmpty(colId) || !dt.Columns.Contains(colId)) return;

            var alcance = AlcanceTiendas();
            if (!alcance.Restringido) return;

            // This loop runs backwards because RemoveAt shifts the later rows down. Going forwards
            // would skip the row that follows each removed one.
            for (var i = dt.Rows.Count - 1; i >= 0; i--)
            {
                var valor = dt.Rows[i][colId];
                // Convert.ToInt32 also accepts other numeric cell types, such as long or decimal.
                // Rows with DBNull are always removed.
                if (valor == DBNull.Value || !alcance.Tiendas.Contains(Convert.ToInt32(valor)))
                    dt.Rows.RemoveAt(i);
            }
        }

        /// <summary>
        /// Los idTienda que se consultarán de verdad: la selección del usuario junto con el
        /// alcance de la franquicia, resueltos por <c>FranquiciaAlcance.Efectivos</c>.
        /// </summary>
        public static List<int> IdsEfectivosTiendas(IEnumerable<int> seleccion)
        {
            var alcance = AlcanceTiendas();
            return FranquiciaAlcance.Efectivos(alcance.Restringido, alcance.Tiendas, seleccion);
        }

        /// <summary>
        /// Cláusula " AND x IN (a,b)" cerrada con el alcance real, para inyectarse en un stored
        /// procedure. Cadena vacía si no hay restricción (el SP no se toca); " AND 1=0" si el
        /// alcance restringido no tiene tiendas.
        /// </summary>
        public static string ClausulaTiendaIn(string colIdTienda)
        {
            var alc = AlcanceTiendas();
            if (!alc.Restringido) return string.Empty;
            // A restricted scope with no stores would produce "IN ()", which is not valid SQL.
            // "1=0" keeps the clause valid and matches no rows.
            if (alc.Tiendas.Count == 0) return " AND 1=0";          // no construible → no jalar de ninguna tienda
            // The store ids are ints, so the list holds only digits and commas. For example, {3,8}
            // with "t.IdTienda" gives " AND t.IdTienda IN (3,8)". The column name goes in exactly
            // as it is passed.
            return $" AND {colIdTienda} IN ({string.Join(",", alc.Tiendas)})";
        }

        // ── INVENTARIO por almacén 

        private static HashSet<int>? _cacheAlm;
        private static int _cacheAlmUser = -1, _cacheAlmTienda = -1;
        private static bool _cacheAlmRestringido;
        /// <summary>
        /// Los almacenes que el usuario puede jalar, derivados del mismo alcance de tiendas.
        /// Si no se pueden leer, queda restringido y sin almacenes.
        /// </summary>
        public static (bool Restringido, HashSet<int> Almacenes) AlcanceAlmacenes()
        {
            var idUser = Program.UsuarioActual?.IdUsuario ?? 0;
            var idT    = Program.IdTienda;

            if (_cacheAlmUser == idUser && _cacheAlmTienda == idT && _cacheAlm is not null)
                return (_cacheAlmRestringido, _cacheAlm);

            var alcance = AlcanceTiendas();
            var almacenes = new HashSet<int>();

            if (alcance.Restringido)
            {
                try
                {
                    // This can return 0 when neither the user nor the store has a franchisee. In
                    // that case only the warehouses of the allowed stores are read.
                    var franq = FranquiciatarioEfectivo(idUser, idT);
                    almacenes = LeerAlmacenesPermitidos(alcance.Tiendas, franq);
                }
                catch (Exception ex)
                {
                    // No pudimos leer → regla de siempre: no dejar construir nada, nunca asumir abierto.
                    AppLogger.Warn($"[FranquiciaReportGuard] no se pudieron leer los almacenes permitidos: {ex.Message}");
                    // Restricted with an empty set, and not cached, so the next call reads again.
                    return (true, new HashSet<int>());
                }
            }

            // Solo cachea si el alcance es el cacheado (no el de emergencia) o no hay restricción
            if (ReferenceEquals(alcance, _cacheAlcance) || !alcance.Restringido)
            {
                _cacheAlmUser = idUser;
                _cacheAlmTienda = idT;
                _cacheAlm = almacenes;
                _cacheAlmRestringido = alcance.Restringido;
            }

            return (alcance.Restringido, almacenes);
        }
        /// <summary>
        /// Deja en el catálogo de almacenes solo a los que el usuario tiene acceso.
        /// Si no hay restricción no se toca.
        /// </summary>
        public static void FiltrarCatalogoAlmacenes(DataTable dt, string colIdAlmacen)
        {
            if (dt is null || string.IsNullOrEmpty(colIdAlmacen) || !dt.Columns.Contains(colIdAlmacen)) return;

            var (restringido, permitidos) = AlcanceAlmacenes();
            if (!restringido) return;

            for (var i = dt.Rows.Count - 1; i >= 0; i--)
            {
                var valor = dt.Rows[i][colIdAlmacen];
                // Same rule as the store filter: a null or unlisted warehouse is removed.
                if (valor == DBNull.Value || !permitidos.Contains(Convert.ToInt32(valor)))
                    dt.Rows.RemoveAt(i);
            }
        }

        /// <summary>
        /// Cláusula " AND x IN (a,b)" de almacenes para inyectarse en un stored procedure,
        /// armada por <c>FranquiciaAlcance.ClausulaIn</c> con el alcance de almacenes y la
        /// selección opcional.
        /// </summary>
        public static string ClausulaAlmacenIn(string colIdAlmacen, IEnumerable<int>? seleccion = null)
        {
            var (restringido, permitidos) = AlcanceAlmacenes();
            return FranquiciaAlcance.ClausulaIn(colIdAlmacen, restringido, permitidos, seleccion);
        }

        /// <summary>
        /// Resuelve la selección de tiendas a la lista REAL con la que se jalará y, si hay
        /// restricción, acompaña las tiendas y almacenes permitidos.
        /// </summary>
        public static TiendasEfectivas TomarTiendasEfectivas(IEnumerable<int> seleccion)
        {
            var alcance = AlcanceTiendas();
            // This calls AlcanceTiendas again. It is normally served from the cache, but after a
            // failed read it may query the database again.
            var tiendas = IdsEfectivosTiendas(seleccion);

            if (!alcance.Restringido)
                return new TiendasEfectivas(tiendas, false, Array.Empty<int>(), Array.Empty<int>());

            // When restricted, both arrays are copies of the scope sets, so the caller does not
            // hold the cached set.
            var (_, permitidos) = AlcanceAlmacenes();
            return new TiendasEfectivas(tiendas, true,
                alcance.Tiendas.ToArray(), permitidos.ToArray());
        }

        /// <summary>
        /// El franquiciatario del usuario (dbo.Usuarios.IdFranquiciatario); 0 si la columna
        /// no existe o el usuario no tiene ninguno.
        /// </summary>
        private static int LeerFranquiciatarioDeUsuario(int idUsuario)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // The column is checked before it is queried. The query itself runs through
            // sp_executesql so that older databases without the column do not fail when the batch
            // is compiled.
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Usuarios','IdFranquiciatario') IS NULL SELECT 0
ELSE EXEC sp_executesql N'SELECT ISNULL(IdFranquiciatario,0) FROM dbo.Usuarios WHERE IdUsuario=@u', N'@u INT', @u=@u;", cnn);
            cmd.Parameters.AddWithValue("@u", idUsuario);
            var v = cmd.ExecuteScalar();
            // A missing user row gives null, and a NULL column gives DBNull. Both map to 0.
            return v is null || v is DBNull ? 0 : Convert.ToInt32(v);
        }

        private static bool LeerPermiteAgrupados(int idFranq)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Franquiciatarios','PermiteReportesAgrupados') IS NULL SELECT CAST(0 AS BIT)
ELSE EXEC sp_executesql N'SELECT ISNULL(PermiteReportesAgrupados,0) FROM dbo.Franquiciatarios WHERE IdFranquiciatario=@f', N'@f INT', @f=@f;", cnn);
            cmd.Parameters.AddWithValue("@f", idFranq);
            var v = cmd.ExecuteScalar();
            return v is not null && v is not DBNull && Convert.ToBoolean(v);
        }

        private static (int IdFranq, bool Permite) LeerFranqDeTienda(int idTienda)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Tiendas','IdFranquiciatario') IS NULL
    SELECT 0, CAST(0 AS BIT)
ELSE IF COL_LENGTH('dbo.Franquiciatarios','PermiteReportesAgrupados') IS NULL
    EXEC sp_executesql N'SELECT ISNULL(IdFranquiciatario,0), CAST(0 AS BIT) FROM dbo.Tiendas WHERE IdTienda=@t', N'@t INT', @t=@t
ELSE
    EXEC sp_executesql N'SELECT ISNULL(t.IdFranquiciatario,0), ISNULL(f.PermiteReportesAgrupados,0)
                           FROM dbo.Tiendas t
                           LEFT JOIN dbo.Franquiciatarios f ON f.IdFranquiciatario = t.IdFranquiciatario
                           WHERE t.IdTienda=@t', N'@t INT', @t=@t;", cnn);
            cmd.Parameters.AddWithValue("@t", idTienda);
            using var r = cmd.ExecuteReader();
            // A store with no row gives (0, false), so no franchisee and no grouping.
            return r.Read() ? (Convert.ToInt32(r.GetValue(0)), Convert.ToBoolean(r.GetValue(1)))
                            : (0, false);
        }

        private static HashSet<int> LeerTiendasDeFranquiciatario(int idFranq)
        {
            var ids = new HashSet<int>();
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Tiendas','IdFranquiciatario') IS NULL SELECT TOP 0 CAST(0 AS INT) AS IdTienda
ELSE EXEC sp_executesql N'SELECT IdTienda FROM dbo.Tiendas WHERE IdFranquiciatario=@f', N'@f INT', @f=@f;", cnn);
            cmd.Parameters.AddWithValue("@f", idFranq);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(Convert.ToInt32(r.GetValue(0)));

            return ids;
        }

        // ══ Helpers de almacenes por franquiciatario ══

        /// <summary>
        /// El franquiciatario EFECTIVO de la sesión: el del usuario; y si el usuario no tiene
        /// ninguno y su tienda es franquicia, el de la tienda.
        /// </summary>
        private static int FranquiciatarioEfectivo(int idUser, int idT)
        {
            var g = idUser > 0 ? LeerFranquiciatarioDeUsuario(idUser) : 0;
            if (g > 0) return g;
            // This is used only when the user has no franchisee and the store is a franchise. It
            // may throw, and AlcanceAlmacenes catches that.
            if (idT > 0 && EsFranquiciaOLanza(idT)) return LeerFranqDeTienda(idT).IdFranq;
            return 0;
        }

        /// <summary>
        /// Los almacenes del alcance: los de las tiendas permitidas más los asignados
        /// directamente al franquiciatario.
        /// </summary>
        private static HashSet<int> LeerAlmacenesPermitidos(HashSet<int> tiendas, int franq)
        {
            var ids = new HashSet<int>();
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

            // Las columnas pueden no existir en bases antiguas.
            bool tieneIdTienda = ColumnaExiste(cnn, "Almacenes", "IdTienda");
            bool tieneFranq = ColumnaExiste(cnn, "Almacenes", "IdFranquiciatario");

            // When there is no store filter, "1=0" keeps the WHERE valid, so only the OR on the
            // franchisee can add warehouses.
            var porTienda = (tieneIdTienda && tiendas.Count > 0)
                ? "a.IdTienda IN (" + string.Join(",", tiendas) + ")"
                : "1=0";
            var sql = "SELECT a.IdAlmacen FROM dbo.Almacenes a WHERE " + porTienda;
            // franq is an int, and the OR is only added when it is above 0 and the column exists.
            if (tieneFranq && franq > 0) sql += $" OR a.IdFranquiciatario = {franq}";

            using var cmd = new SqlCommand(sql, cnn);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(Convert.ToInt32(r.GetValue(0)));
            return ids;
        }

        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string col)
        {
            const string sql = "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END";
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            // COL_LENGTH returns NULL for a missing table or column, which maps to 0, so false.
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        private static bool LeerEsFranquicia(int idTienda)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Tiendas','EsFranquicia') IS NULL SELECT CAST(0 AS BIT)
ELSE EXEC sp_executesql N'SELECT ISNULL(EsFranquicia,0) FROM dbo.Tiendas WHERE IdTienda=@t', N'@t INT', @t=@t;",
                cnn);
            cmd.Parameters.AddWithValue("@t", idTienda);
            var v = cmd.ExecuteScalar();
            return v is not null && v is not DBNull && Convert.ToBoolean(v);
        }

        private static HashSet<string> LeerListaBlanca(int idTienda)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.TiendaReportesPermitidos','U') IS NULL SELECT TOP 0 CAST(N'' AS NVARCHAR(200)) AS Clave
ELSE EXEC sp_executesql N'SELECT Clave FROM dbo.TiendaReportesPermitidos WHERE IdTienda=@t', N'@t INT', @t=@t;",
                cnn);
            cmd.Parameters.AddWithValue("@t", idTienda);
            using var r = cmd.ExecuteReader();
            while (r.Read()) set.Add(r.GetString(0));
            return set;
        }
    }
}
