using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    public static class VerificacionArticulosService
    {
        public static DataTable ObtenerReporte(int? idAlmacen)
        {
            var dt = new DataTable();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Returns an empty table with no columns when either table is missing.
                if (!Tabla(cnn, "Existencias") || !Tabla(cnn, "movimientos_inventario"))
                    return dt;

                // Auxiliary quantities are used only when both columns exist. Otherwise they are
                // reported as 0.
                bool hayAux = Col(cnn, "Existencias", "ExistenciaAuxiliar")
                           && Col(cnn, "movimientos_inventario", "cantidad_auxiliar");
                string colArt   = Col(cnn, "Articulos", "Clave")        ? "a.[Clave]" : "CAST(a.IdArticulo AS NVARCHAR(20))";
                string descArt  = Col(cnn, "Articulos", "Descripcion")  ? "COALESCE(NULLIF(LTRIM(RTRIM(a.[Descripcion])),''), a.[Nombre])"
                                : Col(cnn, "Articulos", "Nombre")       ? "a.[Nombre]"
                                : "CAST(a.IdArticulo AS NVARCHAR(20))";
                string auxSistema = hayAux ? "ISNULL(e.ExistenciaAuxiliar,0)" : "0";
                string where = idAlmacen != null ? "WHERE e.IdAlmacen = @IdAlmacen" : "";

                bool hayTalla = HayTalla(cnn);
                bool hayTtxt  = hayTalla && Col(cnn, "ArticulosTalla", "IdTalla") && Col(cnn, "Tallas", "Valor");
                string exprTalla = TallaExistencia(hayTalla);

                // Uses the same CTEs as the recalculations, so ExistRecalc matches what
                // AplicarRecalculo would write for anchored series.
                string sql = CtesRecalculo(hayAux, false, hayTalla) + $@"
SELECT e.IdArticulo, {colArt} AS Clave, {descArt} AS Descripcion,
       {(hayTalla ? "e.IdArticuloTalla" : "CAST(NULL AS INT)")} AS IdArticuloTalla,
       {(hayTtxt ? "ISNULL(tl.Valor, N'')" : "CAST(N'' AS NVARCHAR(50))")} AS Talla,
       e.IdAlmacen, ISNULL(al.Nombre, CAST(e.IdAlmacen AS NVARCHAR(20))) AS Almacen,
       ISNULL(e.Existencia,0)        AS ExistSistema,
       ISNULL(r.Reg,0)               AS ExistRecalc,
       ISNULL(r.Reg,0) - ISNULL(e.Existencia,0)        AS Diferencia,
       {auxSistema}                      AS AuxSistema,
       ISNULL(r.Aux,0)               AS AuxRecalc,
       ISNULL(r.Aux,0) - {auxSistema}    AS DiferenciaAux,
       CASE WHEN r.Art IS NULL THEN 0 ELSE 1 END AS TieneMovs
FROM dbo.Existencias e
INNER JOIN dbo.Articulos a ON a.IdArticulo = e.IdArticulo
LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = e.IdAlmacen
{(hayTtxt ? "LEFT JOIN dbo.ArticulosTalla atl ON atl.IdArticuloTalla = e.IdArticuloTalla\nLEFT JOIN dbo.Tallas tl ON tl.IdTalla = atl.IdTalla\n" : "")}LEFT JOIN Rec r ON r.Art = e.IdArticulo AND r.Alm = e.IdAlmacen AND r.Tal = {exprTalla}
{where}
ORDER BY {descArt}, Almacen, Talla";
                using var cmd = new SqlCommand(sql, cnn);
                if (idAlmacen != null) cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[VerificacionArticulosService.ObtenerReporte] " + ex.Message, ex);
                throw new InvalidOperationException("No se pudo generar la verificación: " + ex.Message, ex);
            }
            return dt;
        }

        /// <summary>Compatibilidad: recalcula y devuelve los afectados, sin el contador de series sin saldo inicial.</summary>
        public static int AplicarRecalculo(int? idAlmacen, out int sinMovimientos)
        {
            // Discards the count of series without an opening balance.
            return AplicarRecalculo(idAlmacen, out sinMovimientos, out _);
        }

        private const string ObsAnclaReFechable = "Saldo inicial (verificación de artículos)";

        // ------------------------------ SQL compartido de talla ------------------------------
        /// <summary>
        /// ¿La BD usa la dimensión talla? Existen la columna
        /// id_articulo_talla en movimientos_inventario y IdArticuloTalla en Existencias. En BD viejas
        /// (o durante una actualización a medias) ambas son false y todo cae al comportamiento plano de
        /// antes — el código nuevo no rompe nada.
        /// </summary>
        private static bool HayTalla(SqlConnection cnn, SqlTransaction trx = null)
            => Col(cnn, "movimientos_inventario", "id_articulo_talla", trx)
            && Col(cnn, "Existencias", "IdArticuloTalla", trx);

        /// <summary>Expresión SQL de la clave de talla de una ancla/existencia; 0 si la BD no tiene talla.</summary>
        private static string TallaExistencia(bool hayTalla) => hayTalla ? "ISNULL(e.IdArticuloTalla,0)" : "0";

        /// <summary>
        /// CTEs Mov / Rec / Primero / Ancla de la verificación. Lo reusan el reporte (ObtenerReporte),
        /// los recálculos (completo, por almacén y por pares en #paresrec) y los saldos iniciales
        /// — una sola fórmula.
        /// soloPares=true filtra Mov a los pares que contiene #paresrec.
        /// </summary>
        private static string CtesRecalculo(bool hayAux, bool soloPares, bool hayTalla = false)
        {
            // Any null size counts as 0 here and in TallaExistencia. Both sides of every join on
            // Tal must use this same rule, or sizeless stock would never match its movements.
            string tal     = hayTalla ? "ISNULL(m.id_articulo_talla,0)" : "0";
            string aux     = hayAux ? "ISNULL(m.cantidad_auxiliar,0)" : "0";
            string filtMov = soloPares ? @"
    WHERE EXISTS (SELECT 1 FROM #paresrec p WHERE p.Art = m.id_articulo AND p.Alm = m.id_almacen)" : "";
            // When the scope is limited to pairs, the destination leg is filtered by the
            // destination warehouse, not the source. That way a transfer into a listed pair still
            // counts even if its source pair is not listed.
            string filtDes = soloPares ? @"
      AND EXISTS (SELECT 1 FROM #paresrec p WHERE p.Art = m.id_articulo AND p.Alm = m.id_almacen_destino)" : "";
            // The CTE text starts with ';', so it can follow a previous statement in the same
            // batch. SqlAnclasMalFechadas uses the same pattern, while
            // EstablecerSaldosInicialesEnTx appends more CTEs after a comma.
            return $@"
;WITH Mov AS (
    SELECT m.id_articulo AS Art, m.id_almacen AS Alm, {tal} AS Tal,
           CASE WHEN m.tipo_movimiento IN ('C','D','P','E','I') THEN m.cantidad
                WHEN m.tipo_movimiento IN ('T','F','S','M','W','X') THEN -m.cantidad ELSE 0 END AS Reg,
           CASE WHEN m.tipo_movimiento IN ('C','D','P','E','I') THEN {aux}
                WHEN m.tipo_movimiento IN ('T','F','S','M','W','X') THEN -{aux} ELSE 0 END AS Aux
    FROM dbo.movimientos_inventario m{filtMov}
    UNION ALL
    SELECT m.id_articulo, m.id_almacen_destino, {tal}, m.cantidad, {aux}
    FROM dbo.movimientos_inventario m
    WHERE m.tipo_movimiento = 'X' AND m.id_almacen_destino IS NOT NULL{filtDes}
),
Rec AS (
    SELECT Art, Alm, Tal, SUM(Reg) AS Reg, SUM(Aux) AS Aux, COUNT(*) AS NumMovs FROM Mov GROUP BY Art, Alm, Tal
),
Primero AS (
    SELECT m.id_articulo AS Art, m.id_almacen AS Alm, {tal} AS Tal, m.tipo_movimiento AS Tipo,
           ROW_NUMBER() OVER (PARTITION BY m.id_articulo, m.id_almacen, {tal} ORDER BY m.fecha, m.id) AS rn
    FROM dbo.movimientos_inventario m{filtMov}
),
Ancla AS (
    SELECT Art, Alm, Tal FROM Primero WHERE rn = 1 AND Tipo IN ('I','C','P','E')
)";
        }

        /// <summary>
        /// Recalcula las existencias a partir de los movimientos. El ancla (primer movimiento legítimo)
        /// es por ARTÍCULO+ALMACÉN+TALLA. Solo se actualizan las series con movimientos cuyo primer
        /// movimiento es un ancla; si la serie no trae ancla, se deja el registro como está y se cuenta
        /// en sinSaldoInicial. sinMovimientos cuenta las existencias con stock y sin ningún movimiento.
        /// </summary>
        public static int AplicarRecalculo(int? idAlmacen, out int sinMovimientos, out int sinSaldoInicial)
        {
            sinMovimientos = 0; sinSaldoInicial = 0; int actualizados = 0;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                bool hayAux = Col(cnn, "Existencias", "ExistenciaAuxiliar", trx) && Col(cnn, "movimientos_inventario", "cantidad_auxiliar", trx);
                string setAux = hayAux ? ", e.ExistenciaAuxiliar = r.Aux" : "";
                bool hayTalla = HayTalla(cnn, trx);
                string tal = TallaExistencia(hayTalla);
                string filtAlm = idAlmacen != null ? "AND e.IdAlmacen = @IdAlmacen" : "";

                // Only stock rows whose series has movements AND starts with an anchor are
                // overwritten. Rows without movements, or without an anchor, keep their value.
                string sqlUpd = CtesRecalculo(hayAux, false, hayTalla) + $@"
UPDATE e
   SET e.Existencia = r.Reg{setAux},
       e.FechaUltimoMovimiento = {IxriZo.Configuracion.HorarioSistema.SqlAhora()}
FROM dbo.Existencias e
INNER JOIN Rec r   ON r.Art  = e.IdArticulo AND r.Alm  = e.IdAlmacen AND r.Tal = {tal}   -- solo CON movimientos
INNER JOIN Ancla a ON a.Art  = e.IdArticulo AND a.Alm  = e.IdAlmacen AND a.Tal = {tal}   -- solo series ancladas
WHERE 1 = 1 {filtAlm}";
                using (var cmdUpd = new SqlCommand(sqlUpd, cnn, trx))
                {
                    if (idAlmacen != null) cmdUpd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
                    actualizados = cmdUpd.ExecuteNonQuery();
                }

                // This counts series that have movements but no anchor and that would change if
                // recalculated. Series whose sum already matches are not counted.
                string sqlSin = CtesRecalculo(hayAux, false, hayTalla) + $@"
SELECT COUNT(*)
FROM dbo.Existencias e
INNER JOIN Rec r   ON r.Art = e.IdArticulo AND r.Alm = e.IdAlmacen AND r.Tal = {tal}
LEFT  JOIN Ancla a ON a.Art = e.IdArticulo AND a.Alm = e.IdAlmacen AND a.Tal = {tal}
WHERE a.Art IS NULL
  AND r.Reg <> ISNULL(e.Existencia,0) {filtAlm}";
                using (var cmdSin = new SqlCommand(sqlSin, cnn, trx))
                {
                    if (idAlmacen != null) cmdSin.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
                    sinSaldoInicial = Convert.ToInt32(cmdSin.ExecuteScalar() ?? 0);
                }

                string filtAlmE = idAlmacen != null ? "AND e.IdAlmacen = @IdAlmacen" : "";
                // Existencia sin ningún movimiento (por talla si la BD tiene talla: la clave de cada serie).
                string sqlMovs = $@"
SELECT COUNT(*) FROM dbo.Existencias e
WHERE NOT EXISTS (SELECT 1 FROM dbo.movimientos_inventario m
                  WHERE m.id_articulo = e.IdArticulo
                    AND (m.id_almacen = e.IdAlmacen OR m.id_almacen_destino = e.IdAlmacen)
                    {(hayTalla ? "AND ISNULL(m.id_articulo_talla,0) = ISNULL(e.IdArticuloTalla,0)" : "")})
  AND ISNULL(e.Existencia,0) <> 0 {filtAlmE}";
                using (var cmdMovs = new SqlCommand(sqlMovs, cnn, trx))
                {
                    if (idAlmacen != null) cmdMovs.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
                    sinMovimientos = Convert.ToInt32(cmdMovs.ExecuteScalar() ?? 0);
                }

                trx.Commit();
            }
            catch (Exception ex)
            {
                try { trx.Rollback(); } catch { }
                AppLogger.Error("[VerificacionArticulosService.AplicarRecalculo] " + ex.Message, ex);
                throw new InvalidOperationException("No se pudo aplicar el recálculo: " + ex.Message, ex);
            }
            return actualizados;
        }

        /// <summary>
        /// Recalcula las existencias SOLO de los pares (artículo, almacén) dados, con exactamente el mismo
        /// saldo que AplicarRecalculoTodo pero sin recorrer toda la BD. Pensado para llamarse al final
        /// de una mutación, con los pares ya conocidos. Abre y confirma su propia transacción.
        /// </summary>
        public static int AplicarRecalculoPares(SqlConnection cnn, IReadOnlyCollection<(int Art, int Alm)> pares)
        {
            // Pairs with non-positive ids are discarded and duplicates are merged, because
            // #paresrec has a primary key on (Art, Alm). An empty or null list opens no
            // transaction.
            if (pares == null || pares.Count == 0) return 0;
            var unicos = new HashSet<(int, int)>();
            foreach (var (art, alm) in pares) if (art > 0 && alm > 0) unicos.Add((art, alm));
            if (unicos.Count == 0) return 0;

            // The caller's connection must not have an open transaction, since this method begins
            // and commits its own.
            using var trx = cnn.BeginTransaction();
            try
            {
                int act = AplicarRecalculoParesEnTx(cnn, trx, unicos);
                trx.Commit();
                return act;
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        /// <summary>Núcleo del recálculo por pares (#paresrec); el llamador conoce la tx.</summary>
        internal static int AplicarRecalculoParesEnTx(SqlConnection cnn, SqlTransaction trx,
            IEnumerable<(int Art, int Alm)> unicos)
        {
            // #paresrec is a session temp table. It is dropped only on success, so after an
            // exception the caller's connection keeps it and a second call on the same session
            // fails on CREATE.
            using (var c = new SqlCommand("CREATE TABLE #paresrec (Art INT NOT NULL, Alm INT NOT NULL, PRIMARY KEY (Art, Alm));", cnn, trx))
                c.ExecuteNonQuery();
            var dt = new DataTable();
            dt.Columns.Add("Art", typeof(int)); dt.Columns.Add("Alm", typeof(int));
            foreach (var (art, alm) in unicos) dt.Rows.Add(art, alm);
            using (var bc = new SqlBulkCopy(cnn, SqlBulkCopyOptions.Default, trx) { DestinationTableName = "#paresrec" })
                bc.WriteToServer(dt);

            bool hayAux = Col(cnn, "Existencias", "ExistenciaAuxiliar", trx) && Col(cnn, "movimientos_inventario", "cantidad_auxiliar", trx);
            string setAux = hayAux ? ", e.ExistenciaAuxiliar = r.Aux" : "";
            bool hayTalla = HayTalla(cnn, trx);
            string tal    = TallaExistencia(hayTalla);
            using var cmd = new SqlCommand(CtesRecalculo(hayAux, true, hayTalla) + $@"
UPDATE e
   SET e.Existencia = r.Reg{setAux},
       e.FechaUltimoMovimiento = {IxriZo.Configuracion.HorarioSistema.SqlAhora()}
FROM dbo.Existencias e
INNER JOIN #paresrec pr ON pr.Art = e.IdArticulo AND pr.Alm = e.IdAlmacen
INNER JOIN Rec r   ON r.Art  = e.IdArticulo AND r.Alm  = e.IdAlmacen AND r.Tal = {tal}   -- solo CON movimientos
INNER JOIN Ancla a ON a.Art  = e.IdArticulo AND a.Alm  = e.IdAlmacen AND a.Tal = {tal}   -- solo series ancladas", cnn, trx);
            cmd.CommandTimeout = 300;
            int act = cmd.ExecuteNonQuery();
            using (var drop = new SqlCommand("DROP TABLE #paresrec;", cnn, trx)) drop.ExecuteNonQuery();
            return act;
        }

        /// <summary>
        /// Un solo statement: recalcula TODAS las existencias con movimientos (y sus auxiliares) en una
        /// pasada de agregación. El anclaje es IGUAL a ObtenerReporte/AplicarRecalculo.
        /// Existencias sin movimientos se tocan aparte (EstablecerSaldosInicialesFaltantes).
        /// </summary>
        public static int AplicarRecalculoTodo(SqlConnection cnn)
        {
            using var trx = cnn.BeginTransaction();
            try
            {
                bool hayAux = Col(cnn, "Existencias", "ExistenciaAuxiliar", trx)
                           && Col(cnn, "movimientos_inventario", "cantidad_auxiliar", trx);
                string setAux = hayAux ? ", e.ExistenciaAuxiliar = r.Aux" : "";
                bool hayTalla = HayTalla(cnn, trx);
                string tal    = TallaExistencia(hayTalla);

                string sql = CtesRecalculo(hayAux, false, hayTalla) + $@"
UPDATE e
   SET e.Existencia = r.Reg{setAux},
       e.FechaUltimoMovimiento = {IxriZo.Configuracion.HorarioSistema.SqlAhora()}
FROM dbo.Existencias e
INNER JOIN Rec r   ON r.Art  = e.IdArticulo AND r.Alm  = e.IdAlmacen AND r.Tal = {tal}
INNER JOIN Ancla a ON a.Art  = e.IdArticulo AND a.Alm  = e.IdAlmacen AND a.Tal = {tal}";
                using var cmd = new SqlCommand(sql, cnn, trx);
                // A longer timeout is used because this aggregates every movement in the database.
                cmd.CommandTimeout = 600;
                int act = cmd.ExecuteNonQuery();
                trx.Commit();
                return act;
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Expresión SQL (contexto del UPDATE/JOIN de "e" Existencias y "a" Articulos) para dar fecha a un
        /// movimiento 'I' sintético: FechaUltimoMovimiento, luego FechaCreacion del artículo y, si no hay
        /// ninguna de las dos columnas, la hora del sistema.
        /// </summary>
        private static string ExprFechaSaldoInicial(SqlConnection cnn, SqlTransaction trx = null)
        {
            bool hayFu   = Col(cnn, "Existencias",            "FechaUltimoMovimiento", trx);
            bool hayFc   = Col(cnn, "Articulos",              "FechaCreacion",         trx);

            // Falls back in order: last movement date, then the article's creation date, then the
            // system time, depending on which columns exist.
            if (hayFu && hayFc) return "ISNULL(e.FechaUltimoMovimiento, a.FechaCreacion)";
            if (hayFu)          return "ISNULL(e.FechaUltimoMovimiento, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ")";
            if (hayFc)          return "a.FechaCreacion";   // e.FechaUltimoMovimiento no existe en la BD
            return IxriZo.Configuracion.HorarioSistema.SqlAhora() ?? "";
        }

        /// <summary>Inserta movimientos 'I' sintéticos para existencias con stock pero sin ningún movimiento.</summary>
        public static int EstablecerSaldosInicialesFaltantes(int? idAlmacen)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                int n = EstablecerSaldosInicialesEnTx(cnn, trx, idAlmacen);
                trx.Commit();
                return n;
            }
            catch (Exception ex)
            {
                try { trx.Rollback(); } catch { }
                AppLogger.Error("[VerificacionArticulosService.EstablecerSaldosInicialesFaltantes] " + ex.Message, ex);
                throw new InvalidOperationException("No se pudieron establecer los saldos iniciales: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Núcleo de EstablecerSaldosInicialesFaltantes ANIDADO en una transacción ajena.
        /// Con la talla la clave de existencia/movimiento es
        /// (artículo, almacén, talla) y el filtro "ya tiene movimientos" tanto en el SELECT como en el
        /// NOT EXISTS es por la MISMA tupla.
        /// </summary>
        internal static int EstablecerSaldosInicialesEnTx(SqlConnection cnn, SqlTransaction trx, int? idAlmacen)
        {
            bool hayAux = Col(cnn, "Existencias", "ExistenciaAuxiliar", trx) && Col(cnn, "movimientos_inventario", "cantidad_auxiliar", trx);
            string auxC = hayAux ? ", cantidad_auxiliar, existencia_aux_anterior, existencia_aux_nueva" : "";
            string auxV = hayAux ? ", ISNULL(e.ExistenciaAuxiliar,0), 0, ISNULL(e.ExistenciaAuxiliar,0)" : "";
            string filtAlm = idAlmacen != null ? "AND e.IdAlmacen = @IdAlmacen" : "";
            string exprFecha = ExprFechaSaldoInicial(cnn, trx);
            bool hayTalla = HayTalla(cnn, trx);
            string tCol = hayTalla ? ", id_articulo_talla" : "";
            string tVal = hayTalla ? ", e.IdArticuloTalla" : "";
            string joinTal = hayTalla ? " AND ISNULL(m.id_articulo_talla,0) = ISNULL(e.IdArticuloTalla,0)" : "";

            // Without a current user, movements are recorded under user id 1.
            int usuario = Program.UsuarioActual?.IdUsuario ?? 1;
            int n = 0;
            // Only series with nonzero stock and no movement in either direction (source or
            // destination) for the same key get the synthetic 'I'. The NOT EXISTS check makes a
            // repeat run insert nothing for series it already covered.
            string sql = $@"
INSERT INTO dbo.movimientos_inventario
    (fecha, tipo_movimiento, id_articulo, id_almacen, cantidad,
     existencia_anterior, existencia_nueva, id_documento, origen_documento,
     usuario_id, observaciones{auxC}{tCol})
SELECT {exprFecha}, 'I', e.IdArticulo, e.IdAlmacen, ISNULL(e.Existencia,0),
       0, ISNULL(e.Existencia,0), NULL, 'SaldoInicial',
       @usuario, 'Saldo inicial (verificación de artículos)'{auxV}{tVal}
FROM dbo.Existencias e
JOIN dbo.Articulos a ON a.IdArticulo = e.IdArticulo
WHERE ISNULL(e.Existencia,0) <> 0
  AND NOT EXISTS (SELECT 1 FROM dbo.movimientos_inventario m
                  WHERE m.id_articulo = e.IdArticulo
                    AND (m.id_almacen = e.IdAlmacen OR m.id_almacen_destino = e.IdAlmacen){joinTal})
  {filtAlm}";
            using (var cmd = new SqlCommand(sql, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@usuario", usuario);
                if (idAlmacen != null) cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
                n = cmd.ExecuteNonQuery();
            }

            // Series con movimientos cuyo primer movimiento no es un ancla: se inserta un saldo inicial
            // 1 s antes del primer movimiento por la diferencia entre el sistema y lo recalculado.
            string auxSint     = hayAux ? ", cantidad_auxiliar, existencia_aux_anterior, existencia_aux_nueva" : "";
            string auxSintVal  = hayAux ? ", (ISNULL(e.ExistenciaAuxiliar,0) - rec.Aux), 0, (ISNULL(e.ExistenciaAuxiliar,0) - rec.Aux)" : "";
            string filtAlmAnc  = idAlmacen != null ? "AND e.IdAlmacen = @IdAlmacen" : "";
            string tPm    = hayTalla ? "ISNULL(m.id_articulo_talla,0)" : "0";
            string talEsp = TallaExistencia(hayTalla);
            string sqlAnc = CtesRecalculo(hayAux, false, hayTalla) + $@",
PF AS (
    SELECT m.id_articulo AS Art, m.id_almacen AS Alm, {tPm} AS Tal, MIN(m.fecha) AS PrimeraFecha
    FROM dbo.movimientos_inventario m GROUP BY m.id_articulo, m.id_almacen, {tPm}
),
NoAnclados AS (
    SELECT Art, Alm, Tal FROM Primero WHERE rn = 1 AND Tipo NOT IN ('I','C','P','E')
)
INSERT INTO dbo.movimientos_inventario
    (fecha, tipo_movimiento, id_articulo, id_almacen, cantidad,
     existencia_anterior, existencia_nueva, id_documento, origen_documento,
     usuario_id, observaciones{auxSint}{tCol})
SELECT DATEADD(SECOND, -1, pf.PrimeraFecha), 'I', e.IdArticulo, e.IdAlmacen,
       (ISNULL(e.Existencia,0) - rec.Reg),
       0, (ISNULL(e.Existencia,0) - rec.Reg), NULL, 'SaldoInicial',
       @usuario, 'Saldo inicial retroactivo (anclaje de verificación)'{auxSintVal}{tVal}
FROM dbo.Existencias e
INNER JOIN Rec rec        ON rec.Art = e.IdArticulo AND rec.Alm = e.IdAlmacen AND rec.Tal = {talEsp}
INNER JOIN PF  pf         ON pf.Art  = e.IdArticulo AND pf.Alm  = e.IdAlmacen AND pf.Tal  = {talEsp}
INNER JOIN NoAnclados na  ON na.Art  = e.IdArticulo AND na.Alm  = e.IdAlmacen AND na.Tal  = {talEsp}
WHERE (ISNULL(e.Existencia,0) - rec.Reg) <> 0 {filtAlmAnc}";
            using (var cmdAnc = new SqlCommand(sqlAnc, cnn, trx))
            {
                cmdAnc.Parameters.AddWithValue("@usuario", usuario);
                if (idAlmacen != null) cmdAnc.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
                n += cmdAnc.ExecuteNonQuery();
            }
            return n;
        }

        // ------------------------------------------------------------------
        //  Corrección de anclas de saldo inicial mal fechadas
        //  (ancla fechada DESPUÉS de movimientos del mismo par).
        //  Reporte = preview; botón = re-fechar.
        // ------------------------------------------------------------------

        /// <summary>
        /// Cláusula con CTEs COMUNES a preview y updater. Cand = anclas ('I' con la
        /// observación del saldo inicial) por artículo+almacén; FechaPropuesta = 1 s antes del primer
        /// movimiento NO-ancla del mismo par si éste no es posterior a la fecha de respaldo
        /// (ExprFechaSaldoInicial); si no, la fecha de respaldo.
        /// </summary>
        private static string SqlAnclasMalFechadas(SqlConnection cnn, SqlTransaction trx, string whereAlm)
        {
            string exprFecha = ExprFechaSaldoInicial(cnn, trx);
            string joinTal = HayTalla(cnn, trx) ? " AND ISNULL(e.IdArticuloTalla,0) = ISNULL(m.id_articulo_talla,0)" : "";
            // La fecha de respaldo sale de la existencia/artículo, nunca de la fecha actual del ancla.
            return $@"
;WITH Otros AS (
    -- El movimiento más viejo del par que NO es este ancla: el ancla no puede quedar después.
    SELECT o.id_articulo, o.id_almacen, MIN(o.fecha) AS PrimeraOtra
    FROM dbo.movimientos_inventario o
    WHERE NOT (o.tipo_movimiento = 'I' AND ISNULL(o.observaciones,'') = @obs)
    GROUP BY o.id_articulo, o.id_almacen
),
Cand AS (
    SELECT m.id                                        AS IdMov,
           m.id_articulo, m.id_almacen, m.cantidad, m.fecha AS FechaActual,
           CASE WHEN ot.PrimeraOtra IS NOT NULL AND ot.PrimeraOtra <= {exprFecha}
                THEN DATEADD(SECOND, -1, ot.PrimeraOtra)
                ELSE {exprFecha} END                  AS FechaPropuesta
    FROM dbo.movimientos_inventario m
    JOIN dbo.Existencias e ON e.IdArticulo = m.id_articulo AND e.IdAlmacen = m.id_almacen{joinTal}
    JOIN dbo.Articulos   a ON a.IdArticulo = m.id_articulo
    LEFT JOIN Otros ot     ON ot.id_articulo = m.id_articulo AND ot.id_almacen = m.id_almacen
    WHERE m.tipo_movimiento = 'I'
      AND ISNULL(m.observaciones,'') = @obs
      {whereAlm}
)";
        }

        /// <summary>Preview de los anclajes a re-fechar (no modifica nada).</summary>
        public static DataTable PreviewReFechadoSaldosIniciales(int? idAlmacen)
        {
            var dt = new DataTable();
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!Tabla(cnn, "Existencias") || !Tabla(cnn, "movimientos_inventario")) return dt;

            string colArt  = Col(cnn, "Articulos", "Clave")        ? "a.[Clave]" : "CAST(a.IdArticulo AS NVARCHAR(20))";
            string descArt = Col(cnn, "Articulos", "Descripcion")  ? "COALESCE(NULLIF(LTRIM(RTRIM(a.[Descripcion])),''), a.[Nombre])"
                           : Col(cnn, "Articulos", "Nombre")       ? "a.[Nombre]"
                           : "CAST(a.IdArticulo AS NVARCHAR(20))";
            string filtAlm = idAlmacen != null ? "AND m.id_almacen = @IdAlmacen" : "";
            string sql = SqlAnclasMalFechadas(cnn, null, filtAlm) + $@"
SELECT {colArt}                                        AS Clave,
       {descArt}                                         AS Descripcion,
       ISNULL(al.Nombre, CAST(c.id_almacen AS NVARCHAR(20))) AS Almacen,
       CAST(c.cantidad AS DECIMAL(18,4))                 AS Unidades,
       c.FechaActual                                     AS FechaActual,
       c.FechaPropuesta                                  AS FechaPropuesta,
       DATEDIFF(DAY, c.FechaPropuesta, c.FechaActual)    AS DiasAtras
FROM Cand c
JOIN dbo.Articulos a       ON a.IdArticulo = c.id_articulo
LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = c.id_almacen
WHERE c.FechaActual > c.FechaPropuesta
ORDER BY DiasAtras DESC, Descripcion";
            using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@obs", ObsAnclaReFechable);
            if (idAlmacen != null) cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Mueve a su fecha propuesta los anclajes mal fechados (UPDATE de dbo.movimientos_inventario.fecha).
        /// Es seguro contra reincidencia: un ancla ya re-fechada NO vuelve a cumplir
        /// "fecha posterior a la propuesta" al re-correr. Una tx por corrida.
        /// </summary>
        public static int ReFecharSaldosIniciales(int? idAlmacen)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                string filtAlm = idAlmacen != null ? "AND m.id_almacen = @IdAlmacen" : "";
                string sql = SqlAnclasMalFechadas(cnn, trx, filtAlm) + @"
UPDATE m
   SET m.fecha = c.FechaPropuesta
FROM dbo.movimientos_inventario m
JOIN Cand c ON c.IdMov = m.id
WHERE c.FechaActual > c.FechaPropuesta";
                using var cmd = new SqlCommand(sql, cnn, trx) { CommandTimeout = 300 };
                cmd.Parameters.AddWithValue("@obs", ObsAnclaReFechable);
                if (idAlmacen != null) cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
                int n = cmd.ExecuteNonQuery();
                trx.Commit();
                return n;
            }
            catch (Exception ex)
            {
                try { trx.Rollback(); } catch { }
                AppLogger.Error("[VerificacionArticulosService.ReFecharSaldosIniciales] " + ex.Message, ex);
                throw new InvalidOperationException("No se pudieron re-fechar los saldos iniciales: " + ex.Message, ex);
            }
        }

        public static DataTable ObtenerAlmacenes() => KardexService.ObtenerAlmacenes();

        private static bool Tabla(SqlConnection cnn, string tabla, SqlTransaction trx = null)
        {
            // OBJECT_ID with type 'U' only recognises user tables under the dbo schema.
            using var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            c.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }

        private static bool Col(SqlConnection cnn, string tabla, string col, SqlTransaction trx = null)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so both
            // cases give false.
            using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            c.Parameters.AddWithValue("@t", "dbo." + tabla);
            c.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
    }
}
