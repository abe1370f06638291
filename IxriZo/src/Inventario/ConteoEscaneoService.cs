/*
 * Scanned inventory-count readings are written straight to the database: each reading adds a row
 * to dbo.ConteoInventarioCaptura and adds its quantity to a column of dbo.ConteoInventarioDetalle.
 * Optional columns are probed once per process with COL_LENGTH, the results are cached in static
 * nullable flags, and every SELECT, INSERT and UPDATE is then built to include only the columns
 * that exist. Read methods open their own connection and return a row snapshot or a list of
 * captures. Registrar, AnularRenglon and Deshacer each open one connection and one transaction,
 * change the detail row's accumulated column (picked by ConteoDobleCaptura.ColumnaDeCaptura from
 * the magnitude and the pass) and the capture log together, and roll back on any failure. Writes
 * for the first pass also clear the second-pass figure of the same magnitude through
 * InvalidarVerificacionSql.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Captura por escaneo del conteo de inventario.
    ///
    /// La captura ES la ficha: cada lectura se persiste inmediatamente en
    /// <c>dbo.ConteoInventarioCaptura</c> y su cantidad se acumula directamente en
    /// <c>dbo.ConteoInventarioDetalle.CantidadContada</c>. NO hay panel intermedio: un archivo
    /// corrupto o un cierre inesperado no puede perder lo capturado. Deshacer (<see cref="Deshacer"/>)
    /// es la única forma de revertir una lectura equivocada.
    /// </summary>
    internal static class ConteoEscaneoService
    {
        // ───────────────────────────────────────────────────────────────────
        // ESQUEMA: ¿la BD trae las columnas opcionales del conteo?
        // Cachea por proceso — el esquema no cambia corriendo la app.
        // ───────────────────────────────────────────────────────────────────

        private static bool? _capturaTieneUbicacion;
        /// <summary>
        /// These flags and _capturaTieneUbicacion above share one rule: null means the column has
        /// not been probed yet, and after the first probe the true or false result is kept for the
        /// rest of the process. A probe that throws caches false, and that value is never
        /// re-checked.
        /// </summary>
        private static bool? _detalleTieneAuxiliar;
        private static bool? _detalleTieneSegunda;
        private static bool? _capturaTienePasada;
        private static bool? _detalleTieneTalla;

        /// <summary>Variante para el código que ya trae su conexión: la del caller participa de su transacción sin crear otra.</summary>
        private static bool CapturaTieneColumnasV460(SqlConnection cnn, SqlTransaction? tx)
        {
            // A cached answer returns at once and issues no query. Despite its name, this one
            // probe also gates every extended capture column in Registrar's INSERT
            // (CantidadCapturada, FactorAplicado, EsEntrada, EsAuxiliar) and the EsAuxiliar filter
            // in FiltroMagnitudPasada.
            if (_capturaTieneUbicacion.HasValue) return _capturaTieneUbicacion.Value;
            try
            {
                // The command is enlisted in the caller's transaction when one is passed, because
                // SqlClient requires every command on a connection with an open transaction to
                // carry that transaction.
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.ConteoInventarioCaptura','IdUbicacion') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                // COL_LENGTH yields NULL when the column or table is missing, and the CASE turns
                // that into 0 or 1. A null scalar also falls back to 0, so any result other than
                // exactly 1 means the column is absent.
                _capturaTieneUbicacion = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService] COL_LENGTH ubicacion: {ex.Message}");
                // A failed probe is stored as false, so the optional feature stays off for the
                // whole process even if the failure was transient.
                _capturaTieneUbicacion = false;
            }
            return _capturaTieneUbicacion.Value;
        }

        /// <summary>Caché del proceso; usa la conexión (y transacción) del caller.</summary>
        internal static bool DetalleTieneColumnaAuxiliar(SqlConnection cnn, SqlTransaction? tx)
        {
            // This uses the same cache-then-probe pattern as the ubicación probe, here for the
            // auxiliary counted column on the detail table.
            if (_detalleTieneAuxiliar.HasValue) return _detalleTieneAuxiliar.Value;
            try
            {
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.ConteoInventarioDetalle','CantidadContadaAuxiliar') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                _detalleTieneAuxiliar = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService] COL_LENGTH auxiliar: {ex.Message}");
                _detalleTieneAuxiliar = false;
            }
            return _detalleTieneAuxiliar.Value;
        }

        /// <summary>
        /// ¿La BD ya tiene la columna de la existencia auxiliar? Mientras no, la opción
        /// de auxiliar se mantiene oculta — sin columna no hay dónde guardarla.
        /// </summary>
        public static bool EsquemaAuxiliarDisponible()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // A connection is opened even when the flag is already cached, because the cache
                // check happens inside the call.
                return DetalleTieneColumnaAuxiliar(cnn, null);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService.EsquemaAuxiliarDisponible] {ex.Message}");
                // This branch is reached mainly when the connection cannot be opened. The probe
                // itself never ran, so nothing is cached and the next call tries again.
                return false;
            }
        }

        /// <summary>
        /// When CantidadContada2 exists, the rest of this file also assumes
        /// CantidadContada2Auxiliar, IdUsuarioConteo1 and IdUsuarioConteo2 exist: BuscarRenglon and
        /// LeerRenglon select them and Registrar writes them based on this flag alone.
        /// </summary>
        internal static bool DetalleTieneSegundaPasada(SqlConnection cnn, SqlTransaction? tx)
        {
            if (_detalleTieneSegunda.HasValue) return _detalleTieneSegunda.Value;
            try
            {
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.ConteoInventarioDetalle','CantidadContada2') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                _detalleTieneSegunda = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService] COL_LENGTH segunda pasada: {ex.Message}");
                _detalleTieneSegunda = false;
            }
            return _detalleTieneSegunda.Value;
        }

        /// <summary>
        /// This probes the Pasada column of the capture log. Registrar appends Pasada to its INSERT
        /// only when the probe finds it, and FiltroMagnitudPasada filters on Pasada only when it
        /// exists.
        /// </summary>
        private static bool CapturaTienePasada(SqlConnection cnn, SqlTransaction? tx)
        {
            if (_capturaTienePasada.HasValue) return _capturaTienePasada.Value;
            try
            {
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.ConteoInventarioCaptura','Pasada') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                _capturaTienePasada = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService] COL_LENGTH pasada: {ex.Message}");
                _capturaTienePasada = false;
            }
            return _capturaTienePasada.Value;
        }

        /// <summary>¿La BD ya tiene la columna de la segunda captura?</summary>
        public static bool EsquemaDobleConteoDisponible()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Like EsquemaAuxiliarDisponible, this returns false without caching when the
                // connection itself fails.
                return DetalleTieneSegundaPasada(cnn, null);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService.EsquemaDobleConteoDisponible] {ex.Message}");
                return false;
            }
        }

        /// <summary>Filtro de magnitud y pasada para el SELECT de capturas activas.</summary>
        private static string FiltroMagnitudPasada(SqlConnection cnn, SqlTransaction? tx, bool esAuxiliar, int pasada,
                                                   string alias = "")
        {
            // The fragment starts empty, so a database with neither column gets no extra filter,
            // and captures of every magnitude and pass match. Only the constants 0, 1 and 2 are
            // interpolated, never caller text. Example: esAuxiliar true, pasada 2, alias "cap."
            // gives " AND ISNULL(cap.EsAuxiliar,0) = 1 AND ISNULL(cap.Pasada,1) = 2".
            string s = "";
            if (CapturaTieneColumnasV460(cnn, tx)) s += $" AND ISNULL({alias}EsAuxiliar,0) = {(esAuxiliar ? 1 : 0)}";
            // ISNULL makes legacy rows with NULL EsAuxiliar count as base and rows with NULL
            // Pasada count as pass 1. Any pasada other than 2 is treated as 1, so pasada 3 filters
            // for pass 1.
            if (CapturaTienePasada(cnn, tx)) s += $" AND ISNULL({alias}Pasada,1) = {(pasada == 2 ? 2 : 1)}";
            return s;
        }

        /// <summary>
        /// Al capturar la PRIMERA pasada de una magnitud, la verificación se invalida: si había una
        /// segunda guardada para la misma magnitud, deja de coincidir y hay que volver a verificar —
        /// porque esa segunda captura se hizo sobre la cifra anterior, no sobre la nueva.
        /// </summary>
        private static string InvalidarVerificacionSql(SqlConnection cnn, SqlTransaction? tx, bool esAuxiliar, int pasada)
        {
            // Only first-pass writes invalidate anything. Without the second-pass columns there is
            // nothing to clear, and the empty string leaves the caller's SET list unchanged.
            if (pasada != 1) return "";
            if (!DetalleTieneSegundaPasada(cnn, tx)) return "";

            var mag = esAuxiliar ? MagnitudCaptura.Auxiliar : MagnitudCaptura.Base;
            var magMismo = esAuxiliar ? MagnitudCaptura.Base : MagnitudCaptura.Auxiliar;

            // colQ is the second-pass column of the magnitude being written, and colMismo is the
            // second-pass column of the other magnitude. Example: for a base write, the base
            // second-pass figure is set to NULL, and IdUsuarioConteo2 is cleared too unless the
            // auxiliary second-pass figure is still present. The leading comma lets callers append
            // this to an existing SET list.
            string colQ = ConteoDobleCaptura.ColumnaDeCaptura(mag, 2);
            string colMismo = ConteoDobleCaptura.ColumnaDeCaptura(magMismo, 2);
            return $", {colQ} = NULL" +
                   $", IdUsuarioConteo2 = CASE WHEN {colMismo} IS NULL THEN NULL ELSE IdUsuarioConteo2 END";
        }

        /// <summary>
        /// This probes the talla column of the detail table. When the column is absent, both row
        /// lookups and the existence query in AgregarRenglon ignore talla entirely.
        /// </summary>
        private static bool DetalleTieneColumnaTalla(SqlConnection cnn, SqlTransaction? tx)
        {
            if (_detalleTieneTalla.HasValue) return _detalleTieneTalla.Value;
            try
            {
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.ConteoInventarioDetalle','IdArticuloTalla') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                _detalleTieneTalla = Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService] COL_LENGTH talla: {ex.Message}");
                _detalleTieneTalla = false;
            }
            return _detalleTieneTalla.Value;
        }

        // ───────────────────────────────────────────────────────────────────
        // LECTURA
        // ───────────────────────────────────────────────────────────────────

        /// <summary>
        /// Datos de un artículo dentro del conteo: existencia del sistema + lo contado hasta ahora.
        /// <c>null</c> si no está en el conteo.
        /// </summary>
        public static RenglonConteo? BuscarRenglon(int idConteo, int idArticulo, int? idArticuloTalla = null)
        {
            // Unlike LeerRenglon, this public overload has no try/catch, so connection or query
            // errors reach the caller.
            using var cnn = SqlConnectionFactory.OpenNew();
            return BuscarRenglon(cnn, null, idConteo, idArticulo, idArticuloTalla);
        }

        private static RenglonConteo? BuscarRenglon(SqlConnection cnn, SqlTransaction? tx, int idConteo, int idArticulo,
                                                    int? idArticuloTalla = null)
        {
            // The three cases are: no talla column means no filter; a talla id matches that talla
            // only; no talla id matches only rows without a talla. NumeroLote IS NULL excludes lot
            // rows, and TOP 1 returns the first matching row.
            bool hasTalla = DetalleTieneColumnaTalla(cnn, tx);
            string filtroTalla = !hasTalla ? ""
                : idArticuloTalla.HasValue ? " AND IdArticuloTalla = @iat"
                : " AND IdArticuloTalla IS NULL";

            // Optional columns are added to the SELECT only when they exist. The reader then
            // checks with TieneCol before reading each one, so absent columns map to null instead
            // of throwing.
            string extraAux = DetalleTieneColumnaAuxiliar(cnn, tx) ? ", CantidadContadaAuxiliar" : "";
            string extraP2 = DetalleTieneSegundaPasada(cnn, tx) ? ", CantidadContada2, CantidadContada2Auxiliar" : "";

            using var cmd = new SqlCommand($@"
                SELECT TOP 1 IdDetalle, IdArticulo, Clave, Nombre, ExistenciaSistema, CantidadContada{extraAux}{extraP2}
                FROM dbo.ConteoInventarioDetalle
                WHERE IdConteo = @c AND IdArticulo = @a AND NumeroLote IS NULL{filtroTalla}", cnn, tx);
            cmd.Parameters.AddWithValue("@c", idConteo);
            cmd.Parameters.AddWithValue("@a", idArticulo);
            if (hasTalla && idArticuloTalla.HasValue)
                cmd.Parameters.AddWithValue("@iat", idArticuloTalla.Value);

            using var dr = cmd.ExecuteReader();
            // No matching row gives null, which callers use to mean the article is not in this
            // count.
            if (!dr.Read()) return null;
            // A NULL ExistenciaSistema becomes 0, but the counted quantities stay null, so a row
            // that was never counted stays distinct from one counted as zero.
            return new RenglonConteo
            {
                IdDetalle = Convert.ToInt32(dr["IdDetalle"]),
                IdArticulo = Convert.ToInt32(dr["IdArticulo"]),
                Clave = dr["Clave"]?.ToString() ?? "",
                Nombre = dr["Nombre"]?.ToString() ?? "",
                ExistenciaSistema = dr["ExistenciaSistema"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["ExistenciaSistema"]),
                CantidadContada = dr["CantidadContada"] != DBNull.Value ? Convert.ToDecimal(dr["CantidadContada"]) : (decimal?)null,
                CantidadContadaAuxiliar = TieneCol(dr, "CantidadContadaAuxiliar") && dr["CantidadContadaAuxiliar"] != DBNull.Value
                    ? Convert.ToDecimal(dr["CantidadContadaAuxiliar"]) : (decimal?)null,
                CantidadContada2 = TieneCol(dr, "CantidadContada2") && dr["CantidadContada2"] != DBNull.Value
                    ? Convert.ToDecimal(dr["CantidadContada2"]) : (decimal?)null,
                CantidadContada2Auxiliar = TieneCol(dr, "CantidadContada2Auxiliar") && dr["CantidadContada2Auxiliar"] != DBNull.Value
                    ? Convert.ToDecimal(dr["CantidadContada2Auxiliar"]) : (decimal?)null,
            };
        }

        /// <summary>
        /// Agrega un renglón para un artículo que NO estaba en el conteo, con la existencia del almacén
        /// para esa talla (o sin talla, si no se indica).
        /// </summary>
        public static RenglonConteo AgregarRenglon(int idConteo, int idAlmacen, int idArticulo, string clave, string nombre,
                                                   int? idArticuloTalla = null, string? talla = null)
        {
            // This method runs with no transaction and no try/catch: the existence query and the
            // INSERT are separate statements, and any error propagates.
            using var cnn = SqlConnectionFactory.OpenNew();
            bool hasTalla = DetalleTieneColumnaTalla(cnn, null);

            decimal existencia = 0;
            // The query is chosen the same way as the talla filter in BuscarRenglon.
            // ISNULL(SUM(...),0) returns 0 when the warehouse has no existence rows, so existencia
            // is 0 and not null.
            using (var c = new SqlCommand(hasTalla && idArticuloTalla.HasValue
                ? "SELECT ISNULL(SUM(Existencia),0) FROM dbo.Existencias WHERE IdArticulo=@a AND IdAlmacen=@al AND IdArticuloTalla=@iat"
                : hasTalla
                    ? "SELECT ISNULL(SUM(Existencia),0) FROM dbo.Existencias WHERE IdArticulo=@a AND IdAlmacen=@al AND IdArticuloTalla IS NULL"
                    : "SELECT ISNULL(SUM(Existencia),0) FROM dbo.Existencias WHERE IdArticulo=@a AND IdAlmacen=@al", cnn))
            {
                c.Parameters.AddWithValue("@a", idArticulo);
                c.Parameters.AddWithValue("@al", idAlmacen);
                if (hasTalla && idArticuloTalla.HasValue)
                    c.Parameters.AddWithValue("@iat", idArticuloTalla.Value);
                var r = c.ExecuteScalar();
                if (r != null && r != DBNull.Value) existencia = Convert.ToDecimal(r);
            }

            // Running the INSERT and SCOPE_IDENTITY in one batch returns the new IdDetalle from
            // the same scope. Talla and IdArticuloTalla are written only when the talla column
            // exists.
            using var ins = new SqlCommand(hasTalla ? @"
                INSERT INTO dbo.ConteoInventarioDetalle
                    (IdConteo, IdArticulo, Clave, Nombre, ExistenciaSistema, IdArticuloTalla, Talla)
                VALUES (@c, @a, @cl, @n, @e, @iat, @tl);
                SELECT CAST(SCOPE_IDENTITY() AS INT);" : @"
                INSERT INTO dbo.ConteoInventarioDetalle
                    (IdConteo, IdArticulo, Clave, Nombre, ExistenciaSistema)
                VALUES (@c, @a, @cl, @n, @e);
                SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn);
            ins.Parameters.AddWithValue("@c", idConteo);
            ins.Parameters.AddWithValue("@a", idArticulo);
            ins.Parameters.AddWithValue("@cl", clave ?? "");
            ins.Parameters.AddWithValue("@n", nombre ?? "");
            ins.Parameters.AddWithValue("@e", existencia);
            if (hasTalla)
            {
                // A missing talla id is stored as NULL, and a blank or whitespace talla text is
                // stored as NULL rather than an empty string. The text parameter is declared
                // NVarChar(30).
                ins.Parameters.Add("@iat", System.Data.SqlDbType.Int).Value = (object?)idArticuloTalla ?? DBNull.Value;
                ins.Parameters.Add("@tl", System.Data.SqlDbType.NVarChar, 30).Value = string.IsNullOrWhiteSpace(talla) ? DBNull.Value : talla;
            }

            // The returned row is built locally rather than re-read. It carries Agregado = true, a
            // null count and no auxiliary or second-pass values.
            int idDetalle = Convert.ToInt32(ins.ExecuteScalar());
            return new RenglonConteo { IdDetalle = idDetalle, IdArticulo = idArticulo, Clave = clave ?? "", Nombre = nombre ?? "",
                                       ExistenciaSistema = existencia, CantidadContada = null, Agregado = true };
        }

        /// <summary>Relee un renglón por su PK.</summary>
        public static RenglonConteo? LeerRenglon(int idDetalle)
        {
            // The lookup uses the primary key alone, with no talla or lot filter. Every failure
            // returns null, so a caller cannot tell a missing row from a database error.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                string extraAux = DetalleTieneColumnaAuxiliar(cnn, null) ? ", CantidadContadaAuxiliar" : "";
                string extraP2 = DetalleTieneSegundaPasada(cnn, null) ? ", CantidadContada2, CantidadContada2Auxiliar" : "";
                using var cmd = new SqlCommand(@"
                    SELECT TOP 1 IdDetalle, IdArticulo, Clave, Nombre, ExistenciaSistema, CantidadContada" + extraAux + extraP2 + @"
                    FROM dbo.ConteoInventarioDetalle WHERE IdDetalle = @d", cnn);
                cmd.Parameters.AddWithValue("@d", idDetalle);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) return null;
                return new RenglonConteo
                {
                    IdDetalle = Convert.ToInt32(dr["IdDetalle"]),
                    IdArticulo = Convert.ToInt32(dr["IdArticulo"]),
                    Clave = dr["Clave"]?.ToString() ?? "",
                    Nombre = dr["Nombre"]?.ToString() ?? "",
                    ExistenciaSistema = dr["ExistenciaSistema"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["ExistenciaSistema"]),
                    CantidadContada = dr["CantidadContada"] != DBNull.Value ? Convert.ToDecimal(dr["CantidadContada"]) : (decimal?)null,
                    CantidadContadaAuxiliar = TieneCol(dr, "CantidadContadaAuxiliar") && dr["CantidadContadaAuxiliar"] != DBNull.Value
                        ? Convert.ToDecimal(dr["CantidadContadaAuxiliar"]) : (decimal?)null,
                    CantidadContada2 = TieneCol(dr, "CantidadContada2") && dr["CantidadContada2"] != DBNull.Value
                        ? Convert.ToDecimal(dr["CantidadContada2"]) : (decimal?)null,
                    CantidadContada2Auxiliar = TieneCol(dr, "CantidadContada2Auxiliar") && dr["CantidadContada2Auxiliar"] != DBNull.Value
                        ? Convert.ToDecimal(dr["CantidadContada2Auxiliar"]) : (decimal?)null,
                };
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService.LeerRenglon] {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Todas las capturas de un renglón (activas e inactivas). Para la auditoría y para reconstruir
        /// el panel de la sesión. <paramref name="esAuxiliar"/> filtra por magnitud; en '<c>false</c>'
        /// vienen solo las capturas de principal. Solo aplica si la BD ya tiene la columna.
        /// </summary>
        public static List<CapturaEscaneo> ObtenerCapturas(int idDetalle, bool esAuxiliar = false, int pasada = 1)
        {
            // Inactive captures are included here. The magnitude and pass filter applies only when
            // those columns exist; otherwise every capture of the row is returned whatever
            // esAuxiliar and pasada say.
            var lista = new List<CapturaEscaneo>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                bool hasUb = CapturaTieneColumnasV460(cnn, null);
                string extra = hasUb ? ", IdUbicacion" : "";
                string filtro = FiltroMagnitudPasada(cnn, null, esAuxiliar, pasada);
                using var cmd = new SqlCommand(
                    $"SELECT IdCaptura, Cantidad, Activo{extra} FROM dbo.ConteoInventarioCaptura WHERE IdDetalle=@d{filtro} ORDER BY IdCaptura", cnn);
                cmd.Parameters.AddWithValue("@d", idDetalle);
                using var dr = cmd.ExecuteReader();
                // Rows arrive in IdCaptura order. If an error occurs mid-read, the catch keeps
                // whatever was already added, so the list may be partial rather than empty.
                while (dr.Read())
                    lista.Add(new CapturaEscaneo(
                        Convert.ToInt64(dr["IdCaptura"]),
                        Convert.ToDecimal(dr["Cantidad"]),
                        Convert.ToBoolean(dr["Activo"]),
                        hasUb && dr["IdUbicacion"] != DBNull.Value ? Convert.ToInt32(dr["IdUbicacion"]) : (int?)null));
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService.ObtenerCapturas] {ex.Message}");
            }
            return lista;
        }

        /// <summary>
        /// Capturas activas de un conteo, con la ubicación con la que se capturaron.
        /// Alimenta el carril lateral: localizar artículos por ubicación es el sentido del conteo.
        /// </summary>
        public static List<CapturaEscaneo> ObtenerCapturasDelConteo(int idConteo)
        {
            // Only active captures are returned, across every magnitude and pass of the count,
            // since no FiltroMagnitudPasada is applied.
            var lista = new List<CapturaEscaneo>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                bool hasUb = CapturaTieneColumnasV460(cnn, null);
                string extra = hasUb ? ", IdUbicacion" : "";
                using var cmd = new SqlCommand(
                    $"SELECT IdCaptura, Cantidad, Activo{extra} FROM dbo.ConteoInventarioCaptura WHERE IdConteo=@c AND Activo=1 ORDER BY IdCaptura", cnn);
                cmd.Parameters.AddWithValue("@c", idConteo);
                using var dr = cmd.ExecuteReader();
                // Activo is passed as true because the WHERE clause already keeps active rows
                // only.
                while (dr.Read())
                    lista.Add(new CapturaEscaneo(
                        Convert.ToInt64(dr["IdCaptura"]),
                        Convert.ToDecimal(dr["Cantidad"]),
                        true,
                        hasUb && dr["IdUbicacion"] != DBNull.Value ? Convert.ToInt32(dr["IdUbicacion"]) : (int?)null));
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService.ObtenerCapturasDelConteo] {ex.Message}");
            }
            return lista;
        }

        /// <summary>
        /// Ubicaciones con las que se capturó cada artículo de este conteo. Si un artículo se leyó en
        /// varias ubicaciones hay varias entradas.
        /// </summary>
        public static Dictionary<int, List<int?>> UbicacionesCapturadasPorArticulo(int idConteo)
        {
            // Without the ubicación column the empty map is returned before any query runs.
            var mapa = new Dictionary<int, List<int?>>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (!CapturaTieneColumnasV460(cnn, null)) return mapa;

                using var cmd = new SqlCommand(
                    "SELECT IdArticulo, IdUbicacion FROM dbo.ConteoInventarioCaptura " +
                    "WHERE IdConteo = @c AND Activo = 1", cnn);
                cmd.Parameters.AddWithValue("@c", idConteo);
                using var dr = cmd.ExecuteReader();
                // Duplicates are kept on purpose and NULL locations are added as null. Example: an
                // article scanned three times in location 7 and once with no location maps to [7,
                // 7, 7, null].
                while (dr.Read())
                {
                    var idArticulo = Convert.ToInt32(dr["IdArticulo"]);
                    var idUb = dr["IdUbicacion"] != DBNull.Value ? Convert.ToInt32(dr["IdUbicacion"]) : (int?)null;
                    // The list is created on the article's first appearance and reused for its
                    // later captures.
                    if (!mapa.TryGetValue(idArticulo, out var lista))
                        mapa[idArticulo] = lista = [];
                    lista.Add(idUb);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService.UbicacionesCapturadasPorArticulo] {ex.Message}");
            }
            return mapa;
        }

        /// <summary>
        /// La última captura activa del conteo (para Ctrl+Z y para el badge "Último escaneo").
        /// </summary>
        public static CapturaReciente? UltimaCapturaActiva(int idConteo, bool esAuxiliar = false, int pasada = 1)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The "cap." alias is needed because the joined detail table has IdDetalle too,
                // and an unqualified filter column could become ambiguous.
                string filtro = FiltroMagnitudPasada(cnn, null, esAuxiliar, pasada, "cap.");
                // The LEFT JOIN keeps a capture even when its detail row is gone, and ISNULL then
                // gives an empty Clave and Nombre. Ordering by IdCaptura DESC with TOP 1 picks the
                // highest id among active captures of the requested magnitude and pass.
                using var cmd = new SqlCommand($@"
                    SELECT TOP 1 cap.IdCaptura, cap.IdDetalle, cap.Cantidad,
                           ISNULL(d.Clave,'') AS Clave, ISNULL(d.Nombre,'') AS Nombre
                    FROM dbo.ConteoInventarioCaptura cap
                    LEFT JOIN dbo.ConteoInventarioDetalle d ON d.IdDetalle = cap.IdDetalle
                    WHERE cap.IdConteo = @c AND cap.Activo = 1{filtro}
                    ORDER BY cap.IdCaptura DESC", cnn);
                cmd.Parameters.AddWithValue("@c", idConteo);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) return null;
                return new CapturaReciente
                {
                    IdCaptura = Convert.ToInt64(dr["IdCaptura"]),
                    IdDetalle = Convert.ToInt32(dr["IdDetalle"]),
                    Cantidad = Convert.ToDecimal(dr["Cantidad"]),
                    Clave = dr["Clave"]?.ToString() ?? "",
                    Nombre = dr["Nombre"]?.ToString() ?? "",
                };
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoEscaneoService.UltimaCapturaActiva] {ex.Message}");
                // Errors return null, the same as "no active capture", so callers handle both the
                // same way.
                return null;
            }
        }

        // ───────────────────────────────────────────────────────────────────
        // ESCRITURA — cada lectura queda persistida al instante en la ficha
        // ───────────────────────────────────────────────────────────────────

        /// <summary>
        /// Registra una captura en la ficha. Inserta la bitácora y acumula la cantidad en
        /// <c>CantidadContada</c> en UNA transacción: si cualquiera de las dos falla, no queda nada a
        /// medias. Devuelve la captura creada y el acumulado resultante.
        ///
        /// EsAuxiliar separa la magnitud: la auxiliar se acumula en su propia columna sin tocar la
        /// contada principal.
        /// </summary>
        public static (long idCaptura, decimal nuevoAcumulado) Registrar(int idConteo, int idDetalle, int idArticulo,
                                              string codigoLeido, decimal cantidad,
                                              int? idUbicacion = null,
                                              decimal? cantidadCapturada = null,
                                              decimal? factorAplicado = null,
                                              bool esEntrada = false,
                                              bool esAuxiliar = false,
                                              int pasada = 1)
        {
            // All four probes run on the plain connection before the transaction starts. Later
            // calls inside the transaction, such as InvalidarVerificacionSql, find the answers
            // already cached.
            using var cnn = SqlConnectionFactory.OpenNew();
            bool hasUb = CapturaTieneColumnasV460(cnn, null);
            bool hasAux = DetalleTieneColumnaAuxiliar(cnn, null);
            bool hasDouble = DetalleTieneSegundaPasada(cnn, null);
            bool hasPasada = CapturaTienePasada(cnn, null);

            // These guards throw before any transaction or write, so asking for a magnitude or
            // pass the schema cannot store leaves the database untouched.
            if (esAuxiliar && !hasAux)
                throw new InvalidOperationException(
                    "Esta base todavía no tiene la columna de existencia auxiliar del conteo. "
                    + "Ejecute Verificar/Reparar tablas y vuelva a intentar.");
            if (pasada == 2 && !hasDouble)
                throw new InvalidOperationException(
                    "Esta base todavía no tiene las columnas de la segunda captura del conteo. "
                    + "Ejecute Verificar/Reparar tablas y vuelva a intentar.");

            // From here on, both statements run in this transaction.
            using var tx = cnn.BeginTransaction();
            try
            {
                // ── Acumular en el renglón ──
                var magRenglon = esAuxiliar ? MagnitudCaptura.Auxiliar : MagnitudCaptura.Base;

                // Con la segunda captura en la BD, se guarda también a qué usuario se atribuye cada pasada.
                string? colUsr = hasDouble ? (pasada == 2 ? "IdUsuarioConteo2" : "IdUsuarioConteo1") : null;
                // ISNULL keeps the first user credited for a pass. Later scans by other users in
                // that pass add quantity but do not replace the credited user. Without the
                // second-pass columns no user column is written.
                string setUsr = hasDouble ? $", {colUsr} = ISNULL({colUsr}, @usr)" : "";
                decimal nuevoAcumulado;
                {
                    // ISNULL(col,0) + @q turns the first scan of an uncounted row into just its
                    // quantity. OUTPUT INSERTED returns the post-update total from the same
                    // statement, with no second read. Example: a total of 5 plus a scan of 3
                    // returns 8; a NULL total plus 3 returns 3.
                    string colq = ConteoDobleCaptura.ColumnaDeCaptura(magRenglon, pasada);
                    using var upd = new SqlCommand($@"
                    UPDATE dbo.ConteoInventarioDetalle
                    SET    {colq} = ISNULL({colq}, 0) + @q{setUsr}{InvalidarVerificacionSql(cnn, tx, esAuxiliar, pasada)}
                    OUTPUT INSERTED.{colq}
                    WHERE  IdDetalle = @d", cnn, tx);
                    upd.Parameters.Add("@q", System.Data.SqlDbType.Decimal).Value = cantidad;
                    upd.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = idDetalle;
                    // The user parameter is added only when setUsr references it. A missing
                    // current user writes NULL, and ISNULL then leaves the column NULL for the
                    // next scan to fill.
                    if (hasDouble) upd.Parameters.AddWithValue("@usr", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
                    // No output row means no detail row matched IdDetalle. The throw sends control
                    // to the catch below, so no log row is inserted for a vanished row.
                    var scalar = upd.ExecuteScalar();
                    if (scalar == null || scalar == DBNull.Value)
                        throw new InvalidOperationException("El renglón del conteo ya no existe.");
                    nuevoAcumulado = Convert.ToDecimal(scalar);
                }

                // ── Bitácora ──
                string insCols = hasUb
                    ? "(IdConteo, IdDetalle, IdArticulo, CodigoLeido, Cantidad, IdUsuario, IdCaja, IdUbicacion, CantidadCapturada, FactorAplicado, EsEntrada, EsAuxiliar)"
                    : "(IdConteo, IdDetalle, IdArticulo, CodigoLeido, Cantidad, IdUsuario, IdCaja)";
                string insVals = hasUb
                    ? "(@c, @d, @a, @cod, @q, @u, @caja, @ubi, @qcap, @fac, @ent, @aux)"
                    : "(@c, @d, @a, @cod, @q, @u, @caja)";
                // Inserting at Length - 1 puts the new column just before the closing parenthesis
                // in both lists. Example: "(..., IdCaja)" becomes "(..., IdCaja, Pasada)",
                // matching "(..., @caja, @pas)".
                if (hasPasada) { insCols = insCols.Insert(insCols.Length - 1, ", Pasada"); insVals = insVals.Insert(insVals.Length - 1, ", @pas"); }

                using var ins = new SqlCommand($@"
                    INSERT INTO dbo.ConteoInventarioCaptura {insCols}
                    VALUES {insVals};
                    SELECT CAST(SCOPE_IDENTITY() AS BIGINT);", cnn, tx);
                ins.Parameters.AddWithValue("@c", idConteo);
                ins.Parameters.AddWithValue("@d", idDetalle);
                ins.Parameters.AddWithValue("@a", idArticulo);
                // The code read is trimmed and cut to 100 characters, and a blank code is stored
                // as NULL.
                ins.Parameters.AddWithValue("@cod", Recortar(codigoLeido, 100) ?? (object)DBNull.Value);
                ins.Parameters.Add("@q", System.Data.SqlDbType.Decimal).Value = cantidad;
                ins.Parameters.AddWithValue("@u", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
                // No current cash register or user is stored as NULL instead of failing.
                ins.Parameters.AddWithValue("@caja", CajaService.CajaActual ?? (object)DBNull.Value);
                // The log stores pass 2 only for pasada 2; every other value is logged as 1, as
                // FiltroMagnitudPasada expects.
                if (hasPasada) ins.Parameters.Add("@pas", System.Data.SqlDbType.TinyInt).Value = pasada == 2 ? 2 : 1;
                if (hasUb)
                {
                    ins.Parameters.Add("@ubi", System.Data.SqlDbType.Int).Value = (object?)idUbicacion ?? DBNull.Value;
                    ins.Parameters.Add("@qcap", System.Data.SqlDbType.Decimal).Value = (object?)cantidadCapturada ?? DBNull.Value;
                    ins.Parameters.Add("@fac", System.Data.SqlDbType.Decimal).Value = (object?)factorAplicado ?? DBNull.Value;
                    ins.Parameters.Add("@ent", System.Data.SqlDbType.Bit).Value = esEntrada;
                    ins.Parameters.Add("@aux", System.Data.SqlDbType.Bit).Value = esAuxiliar;
                }
                long idCaptura = Convert.ToInt64(ins.ExecuteScalar());

                // The commit comes only after both the total and the log row are written, so the
                // returned pair always reflects committed data.
                tx.Commit();
                return (idCaptura, nuevoAcumulado);
            }
            catch
            {
                // Rollback is wrapped so a failing rollback cannot hide the original exception,
                // which the bare throw re-raises with its stack trace.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Anula todas las capturas activas de un renglón: las marca inactivas y
        /// deja en NULL el acumulado de la ficha. Conserva la bitácora — nada se borra físicamente. Devuelve
        /// cuántas capturas se anularon.
        /// </summary>
        public static int AnularRenglon(int idDetalle, bool esAuxiliar = false, int pasada = 1)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            bool hasAux = DetalleTieneColumnaAuxiliar(cnn, null);

            // These early exits return 0 without opening a transaction, the same answer as a row
            // with no captures.
            if (esAuxiliar && !hasAux) return 0; // sin la columna auxiliar no hay nada que anular
            if (pasada == 2 && !DetalleTieneSegundaPasada(cnn, null)) return 0; // ídem, sin la columna no hay nada que anular

            using var tx = cnn.BeginTransaction();
            try
            {
                int anuladas;
                // When the capture table has neither filter column, the fragment is empty and
                // every active capture of the row is deactivated.
                string filtro = FiltroMagnitudPasada(cnn, tx, esAuxiliar, pasada);
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.ConteoInventarioCaptura SET Activo = 0 WHERE IdDetalle = @d AND Activo = 1" + filtro, cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@d", idDetalle);
                    // The affected-row count is the number of captures deactivated, and it becomes
                    // the return value.
                    anuladas = cmd.ExecuteNonQuery();
                }

                // The total is set to NULL rather than 0, so the row reads as not counted. For the
                // first pass, the invalidation fragment also clears the matching second-pass
                // figure.
                string colq = ConteoDobleCaptura.ColumnaDeCaptura(esAuxiliar ? MagnitudCaptura.Auxiliar : MagnitudCaptura.Base, pasada);
                using (var upd = new SqlCommand(
                    "UPDATE dbo.ConteoInventarioDetalle SET " + colq + " = NULL" + InvalidarVerificacionSql(cnn, tx, esAuxiliar, pasada) + " WHERE IdDetalle = @d", cnn, tx))
                {
                    upd.Parameters.AddWithValue("@d", idDetalle);
                    upd.ExecuteNonQuery();
                }

                tx.Commit();
                return anuladas;
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Marca una captura como inactiva y descuenta su cantidad del acumulado del renglón; si no queda nada positivo se escribe <paramref name="acumuladoNuevo"/> (null deja la columna en NULL).
        /// Conserva el registro en la bitácora — nada se borra físicamente.
        /// </summary>
        public static void Deshacer(long idCaptura, int idDetalle, decimal? acumuladoNuevo, bool esAuxiliar = false, int pasada = 1)
        {
            // The capture's quantity is subtracted from the current total in the same statement.
            // When nothing positive remains, the caller's value is written; null clears the column.
            using var cnn = SqlConnectionFactory.OpenNew();
            // No schema probe runs here; the column comes straight from the magnitude and pass, so
            // the caller must only undo captures made in a magnitude and pass the schema supports.
            string colq = ConteoDobleCaptura.ColumnaDeCaptura(esAuxiliar ? MagnitudCaptura.Auxiliar : MagnitudCaptura.Base, pasada);
            using var tx = cnn.BeginTransaction();
            try
            {
                // Deactivating first with the Activo = 1 guard makes each capture undoable once. A
                // second attempt matches no row and throws before the total is touched, and the
                // catch rolls back.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.ConteoInventarioCaptura SET Activo = 0 WHERE IdCaptura = @id AND Activo = 1", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idCaptura);
                    if (cmd.ExecuteNonQuery() == 0)
                        throw new InvalidOperationException("Ese escaneo ya se había deshecho.");
                }

                // The subquery still finds the capture's Cantidad because the row was only
                // deactivated, not deleted. Example: a total of 8 minus a capture of 3 gives 5,
                // which is written. A total of 3 minus 3 gives 0, which is not positive, so @q is
                // written instead, and a null acumuladoNuevo leaves the column NULL.
                string restado = "ISNULL(" + colq + ", 0) - (SELECT Cantidad FROM dbo.ConteoInventarioCaptura WHERE IdCaptura = @id)";
                using (var upd = new SqlCommand(
                    "UPDATE dbo.ConteoInventarioDetalle SET " + colq + " = CASE WHEN " + restado + " > 0 THEN " + restado + " ELSE @q END" + InvalidarVerificacionSql(cnn, tx, esAuxiliar, pasada) + " WHERE IdDetalle = @d", cnn, tx))
                {
                    upd.Parameters.Add("@q", System.Data.SqlDbType.Decimal).Value =
                        acumuladoNuevo.HasValue ? (object)acumuladoNuevo.Value : DBNull.Value;
                    upd.Parameters.AddWithValue("@d", idDetalle);
                    upd.Parameters.AddWithValue("@id", idCaptura);
                    upd.ExecuteNonQuery();
                }

                // Both the deactivation and the new total become visible together here.
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        // ───────────────────────────────────────────────────────────────────
        // HELPERS
        // ───────────────────────────────────────────────────────────────────

        private static bool TieneCol(SqlDataReader dr, string nombre)
        {
            // The SELECT lists vary with the schema, so each optional column is checked by name,
            // ignoring case, before it is read. The scan is linear over the reader's fields on
            // every call.
            for (int i = 0; i < dr.FieldCount; i++)
                if (string.Equals(dr.GetName(i), nombre, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string? Recortar(string? texto, int max)
        {
            // Blank or whitespace text returns null so callers can store DBNull. Otherwise the
            // text is trimmed and then cut. Example: "  ABC  " with max 2 gives "AB".
            if (string.IsNullOrWhiteSpace(texto)) return null;
            var t = texto.Trim();
            return t.Length <= max ? t : t[..max];
        }

        /// <summary>Fila del detalle del conteo vista por el escáner.</summary>
        internal sealed class RenglonConteo
        {
            public int IdDetalle;
            public int IdArticulo;
            public string Clave = "";
            public string Nombre = "";
            public decimal ExistenciaSistema;
            /// <summary>
            /// Null means the row has not been counted in that magnitude and pass. The auxiliary
            /// and second-pass fields stay null when their columns do not exist.
            /// </summary>
            public decimal? CantidadContada;
            public decimal? CantidadContadaAuxiliar;
            public decimal? CantidadContada2;
            public decimal? CantidadContada2Auxiliar;
            /// <summary>
            /// Only AgregarRenglon sets this, marking rows created during the count rather than
            /// loaded with it.
            /// </summary>
            public bool Agregado;
        }

        /// <summary>
        /// This holds the snapshot UltimaCapturaActiva returns. Clave and Nombre are empty strings
        /// when the capture's detail row no longer exists.
        /// </summary>
        internal sealed class CapturaReciente
        {
            public long IdCaptura;
            public int IdDetalle;
            public decimal Cantidad;
            public string Clave = "";
            public string Nombre = "";
        }
    }
}
