using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Aprovisionamiento de la sincronización: Change Tracking, semillas de catálogos, bandas de
    /// identidad y marca de documentos nacidos sin conexión.
    /// </summary>
    public static class SyncProvision
    {
        // Centinela en SyncEstado que registra que las semillas ya se vaciaron en esta BD.
        internal const string CentinelaSemillas = "__semillas";
        /// <summary>
        /// Habilita Change Tracking en la BD origen (retención de 7 días por defecto) y en cada tabla que
        /// aún no lo tenga (idempotente). Con una retención explícita, amplía la de la BD si es menor. Un
        /// fallo al enrolar una tabla se registra y se sigue con la siguiente.
        /// </summary>
        public static void AsegurarChangeTrackingOrigen(string csOrigen,
            IReadOnlyList<string>? tablas = null, bool siempreLocal = false,
            int? retencionDias = null)
        {
            // Null means "use the default without widening"; only an explicit value can raise an
            // existing retention. Zero and negatives are rejected before any connection is opened.
            if (retencionDias is < 1)
                throw new ArgumentOutOfRangeException(nameof(retencionDias),
                    "La retención va en días, mínimo 1.");
            var retencionFija = retencionDias.HasValue;
            int retencion = retencionDias ?? 7;
            using var cn = new SqlConnection(csOrigen);
            cn.Open();
            using (var cmd = new SqlCommand(@"
SELECT retention_period, retention_period_units_desc
FROM sys.change_tracking_databases WHERE database_id = DB_ID()", cn))
            {
                int? periodo = null;
                string? unidad = null;
                using (var rd = cmd.ExecuteReader())
                    if (rd.Read())
                    {
                        // Convert handles whichever integer type the DMV column returns. The unit
                        // may be NULL, and MinutosDeRetencion then treats it as days.
                        periodo = Convert.ToInt32(rd.GetValue(0));
                        unidad = rd.IsDBNull(1) ? null : rd.GetString(1);
                    }
                // No row in sys.change_tracking_databases means tracking is off for the database.
                // It must be on at database level before any table can be enrolled below.
                if (periodo == null)
                    using (var set = new SqlCommand($"ALTER DATABASE CURRENT SET CHANGE_TRACKING = ON " +
                        $"(CHANGE_RETENTION = {retencion} DAYS, AUTO_CLEANUP = ON);", cn) { CommandTimeout = 120 })
                    {
                        set.ExecuteNonQuery();
                        AppLogger.Info($"[SyncProvision] Change Tracking habilitado a nivel BD " +
                                       $"(retención {retencion} días).");
                    }
                else if (retencionFija && MinutosDeRetencion(periodo.Value, unidad) < retencion * 1440L)
                    // Retención actual menor que la pedida: se amplía sin tocar filas.
                    using (var set = new SqlCommand(
                        $"ALTER DATABASE CURRENT SET CHANGE_TRACKING (CHANGE_RETENTION = {retencion} DAYS);",
                        cn) { CommandTimeout = 120 })
                    {
                        set.ExecuteNonQuery();
                        AppLogger.Info($"[SyncProvision] retención de Change Tracking ampliada a " +
                                       $"{retencion} días (tenía {periodo} {unidad}).");
                    }
            }
            // Cada tabla existente sin Change Tracking se enrola; un fallo se registra y se sigue.
            foreach (var t in tablas ?? SyncTablas.ConBandaDeIdentidad(siempreLocal).ToList())
                try
                {
                    using (var chkCt = new SqlCommand(
                        "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN -1 " +
                        "WHEN EXISTS (SELECT 1 FROM sys.change_tracking_tables WHERE object_id = OBJECT_ID(@t)) THEN 1 " +
                        "ELSE 0 END", cn))
                    {
                        // OBJECT_ID takes the schema-qualified name as a parameter. The ALTER
                        // below builds the name into the text because DDL cannot take it as a
                        // parameter.
                        chkCt.Parameters.AddWithValue("@t", "dbo." + t);
                        // A result of -1 means the table does not exist and 1 means it is already
                        // tracked; only 0 enrolls. This keeps repeated runs from failing on
                        // already tracked tables.
                        if (Convert.ToInt32(chkCt.ExecuteScalar() ?? -1) == 0)
                            using (var enroll = new SqlCommand(
                                "ALTER TABLE dbo.[" + t + "] ENABLE CHANGE_TRACKING;", cn)
                            { CommandTimeout = 120 })
                                enroll.ExecuteNonQuery();
                    }
                }
                catch (Exception eCt) { AppLogger.Debug($"[SyncProvision.{t}] {eCt.Message}"); }
        }

        /// <summary>Período de retención de Change Tracking en minutos, según la unidad del DMV
        /// (MINUTES, HOURS; cualquier otra se toma como DAYS).</summary>
        internal static long MinutosDeRetencion(int periodo, string? unidad)
            => (unidad ?? "").Trim().ToUpperInvariant() switch
            {
                "MINUTES" => periodo,
                "HOURS" => (long)periodo * 60,
                _ => (long)periodo * 1440 // DAYS y cualquier otra unidad
            };

        /// <summary>
        /// Vacía, una sola vez por BD, las semillas locales de los catálogos antes de la primera bajada y
        /// deja el centinela en SyncEstado. Se pospone si falta SyncEstado, si la cadena local apunta a
        /// Azure o si la BD tiene historial sin haber sincronizado nunca. Borra hijo antes que padre, con
        /// contexto de sync y en una sola transacción: o se vacía todo o no se mueve nada.
        /// </summary>
        public static bool AsegurarSemillasFuera(string csLocal)
        {
            using var cn = new SqlConnection(csLocal);
            cn.Open();
            // Sin SyncEstado las migraciones todavía no corrieron aquí: no se vacía nada.
            using (var chkEst = new SqlCommand(
                "SELECT OBJECT_ID(N'dbo.SyncEstado','U')", cn))
            {
                var te = chkEst.ExecuteScalar();
                if (te is DBNull || te == null)
                {
                    AppLogger.Warn(
                        "[SyncProvision] sin SyncEstado (V321): bajada de catálogos pospuesta.");
                    return false;
                }
            }
            // Centinela presente: las semillas ya se vaciaron en esta BD.
            using (var chk = new SqlCommand(
                "SELECT COUNT(1) FROM dbo.SyncEstado WHERE Tabla=@t AND Direccion='bajada'", cn))
            {
                chk.Parameters.AddWithValue("@t", CentinelaSemillas);
                // The sentinel row shares SyncEstado with real tables under a reserved name. Its
                // presence alone ends the method with true, and later calls only cost this query.
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) > 0)
                    return true;
            }
            // Any catalog with a previous download means this BD is already a replica. In that
            // case only the sentinel is written inside the transaction below, and no catalog rows
            // are deleted.
            bool algunaBajada = false;
            foreach (var t in SyncTablas.NombresCatalogos())
            {
                using var chk = new SqlCommand(
                    "SELECT COUNT(1) FROM dbo.SyncEstado WHERE Tabla=@t AND Direccion='bajada'", cn);
                chk.Parameters.AddWithValue("@t", t);
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) > 0)
                {
                    algunaBajada = true;
                    break;
                }
            }
            if (!algunaBajada)
            {
                // La base «local» no puede ser la nube: vaciar semillas ahí dejaría la nube sin catálogos.
                string src = cn.DataSource ?? "";
                // The match is on the server name in the connection string. This check only runs
                // when no catalog has been downloaded yet, so an already syncing store is not
                // blocked by it.
                if (src.IndexOf("database.windows.net", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AppLogger.Warn(
                        "[SyncProvision] la cadena LOCAL apunta a Azure: catálogos NO tocados " +
                        "(revisar conexion.ini/SYNC_REMOTO_CS).");
                    return false;
                }
                // Una BD con historial de ventas que nunca ha sincronizado no se convierte en réplica
                // automáticamente.
                foreach (var pista in new[] { "Ventas", "CorteCaja", "movimientos_inventario" })
                    using (var chkHist = new SqlCommand(
                        $"IF OBJECT_ID(N'dbo.{pista}','U') IS NULL SELECT 0 " +
                        $"ELSE SELECT COUNT(*) FROM (SELECT TOP 1 1 AS x FROM dbo.[{pista}]) q", cn))
                    {
                        if (Convert.ToInt32(chkHist.ExecuteScalar() ?? 0) > 0)
                        {
                            AppLogger.Warn(
                                $"[SyncProvision] la BD local tiene historial ({pista}) y nunca ha " +
                                $"sincronizado: catálogos NO tocados; convertirla a réplica requiere " +
                                $"onboarding manual.");
                            // Returning false without writing the sentinel means the same checks
                            // run again on every call until a download exists or the BD is
                            // converted by hand.
                            return false;
                        }
                    }
            }
            using var tx = cn.BeginTransaction();
            try
            {
                if (!algunaBajada)
                {
                    var hijoAntesDePadre = new List<string>(SyncTablas.NombresCatalogos());
                    // NombresCatalogos is taken as listing parents before children. Reversing it
                    // deletes children first, so foreign keys from child rows do not block the
                    // delete of their parents.
                    hijoAntesDePadre.Reverse();
                    foreach (var tabla in hijoAntesDePadre)
                    {
                        // The check runs inside the transaction because a command on a connection
                        // with an open transaction must be enlisted in it.
                        using var chk = new SqlCommand("SELECT OBJECT_ID(@t,'U')", cn, tx);
                        chk.Parameters.AddWithValue("@t", "dbo." + tabla);
                        var o = chk.ExecuteScalar();
                        if (o is DBNull || o == null)
                            continue; // no existe en esta BD
                        using var del = new SqlCommand(
                            SyncSqlBuilder.DeclararContexto() + "\n" +
                            "WITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
                            "DELETE FROM dbo.[" + tabla + "];", cn, tx) { CommandTimeout = 120 };
                        int n = del.ExecuteNonQuery();
                        if (n > 0)
                            AppLogger.Info($"[SyncProvision] semillas de {tabla} vaciadas ({n}) " +
                                           $"antes de la primera bajada.");
                    }
                }
                // Centinela: las semillas no se vuelven a vaciar en esta BD.
                using (var mk = new SqlCommand(
                    "INSERT INTO dbo.SyncEstado (Tabla, Direccion, MarcaAgua, UltimaCorrida, FilasAcum) " +
                    "VALUES (@t, 'bajada', 0x0000000000000000, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ", 0);", cn, tx))
                {
                    mk.Parameters.AddWithValue("@t", CentinelaSemillas);
                    mk.ExecuteNonQuery();
                }
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Se revierte todo: los catálogos quedan intactos esta ronda y el reintento es seguro.
                try { tx.Rollback(); } catch { }
                AppLogger.Warn("[SyncProvision] vaciado de semillas falló (se reintenta; catálogos " +
                               "NO tocados esta ronda): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-clampa (al ALZA) los identities LOCALES de las tablas con banda que se pasaron del fin de su
        /// banda, al objetivo que calcula <c>SyncBandas.ObjetivoReclampLocal</c> a partir del máximo dentro
        /// de la banda (nunca baja). Tablas sin identity se omiten; un fallo por tabla se registra y sigue.
        /// </summary>
        public static void ReclamparBandasIdentidadLocal(string csLocal, int idTienda, bool siempreLocal = false)
            => ReclamparBandasIdentidadLocal(csLocal, idTienda,
                SyncTablas.ConBandaDeIdentidad(siempreLocal));

        /// <summary>Variante con lista explícita de tablas.</summary>
        public static void ReclamparBandasIdentidadLocal(string csLocal, int idTienda,
            IEnumerable<string> tablas)
        {
            // Without a store id there is no band, so the method returns silently. The null check
            // on tablas comes after it, so a null list with idTienda 0 does not throw.
            if (idTienda <= 0)
                return;
            if (tablas == null)
                throw new ArgumentNullException(nameof(tablas));
            using var cn = new SqlConnection(csLocal);
            cn.Open();
            // Duplicate names that differ only in case are processed once, so the same table is
            // not reseeded twice in one call.
            foreach (var t in tablas.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string? pk = null, tipo = null;
                    using (var pkQ = new SqlCommand(
                        "SELECT TOP 1 c.name, ty.name\n" +
                        "FROM sys.identity_columns c\n" +
                        "JOIN sys.types ty ON ty.user_type_id = c.user_type_id\n" +
                        "WHERE c.object_id = OBJECT_ID(@t)", cn))
                    {
                        pkQ.Parameters.AddWithValue("@t", "dbo." + t);
                        using var pkRd = pkQ.ExecuteReader();
                        if (pkRd.Read()) { pk = pkRd.GetString(0); tipo = pkRd.GetString(1); }
                    }
                    if (pk == null) continue;
                    bool big = string.Equals(tipo, "bigint", StringComparison.OrdinalIgnoreCase);
                    // ISNULL turns a missing table into 0. CAST to BIGINT lets the same read serve
                    // int and bigint identities.
                    using var idQ = new SqlCommand("SELECT CAST(ISNULL(IDENT_CURRENT(@t), 0) AS BIGINT)", cn);
                    idQ.Parameters.AddWithValue("@t", "dbo." + t);
                    long ident = Convert.ToInt64(idQ.ExecuteScalar() ?? 0L);
                    // Only tables whose identity has passed the end of the store's band are
                    // touched. A value inside or below the band is left to
                    // AsegurarBandasIdentidadLocal.
                    if (ident <= SyncBandas.Fin(idTienda, big)) continue; // no excedido
                    long lo = SyncBandas.Inicio(idTienda, big), hi = SyncBandas.Fin(idTienda, big);
                    using var maxQ = new SqlCommand(
                        $"SELECT MAX(CAST([{pk}] AS BIGINT)) FROM dbo.[{t}] WHERE [{pk}] BETWEEN @i AND @f", cn);
                    maxQ.Parameters.AddWithValue("@i", lo);
                    maxQ.Parameters.AddWithValue("@f", hi);
                    var mx = maxQ.ExecuteScalar();
                    long? bendMax = mx is DBNull || mx == null ? null : Convert.ToInt64(mx);
                    long? obj = SyncBandas.ObjetivoReclampLocal(ident, bendMax, idTienda, big);
                    // A null target from ObjetivoReclampLocal means there is no upward move to
                    // make, and the table is skipped without reseeding.
                    if (obj == null) continue;
                    using var rs = new SqlCommand(
                        $"DBCC CHECKIDENT ('dbo.[{t}]', RESEED, {obj.Value});", cn)
                    { CommandTimeout = 60 };
                    rs.ExecuteNonQuery();
                    AppLogger.Info($"[SyncProvision] identity de {t} re-clampado a la banda de la " +
                                   $"tienda {idTienda} ({ident:N0} → {obj.Value:N0}).");
                }
                catch (Exception ex)
                {
                    // The error is logged at Debug and the loop moves on, so one broken table does
                    // not stop the rest.
                    AppLogger.Debug($"[SyncProvision.Reclamp.{t}] {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Re-clampa (al ALZA) el identity NATIVO de una tabla de Azure dentro de la transacción del lote:
        /// si IDENT_CURRENT alcanzó el corte de banda (1.05e9 en int, 1e12 en bigint), lo lleva al objetivo
        /// de <c>SyncBandas.ObjetivoReclampAzure</c> según el máximo por debajo del corte. NO baja jamás.
        /// </summary>
        internal static void ReclamparIdentidadNativa(SqlConnection cnnAzure, SqlTransaction tx,
            string tabla, string pk)
        {
            using var tyQ = new SqlCommand(
                "SELECT TOP 1 ty.name\n" +
                "FROM sys.identity_columns c\n" +
                "JOIN sys.types ty ON ty.user_type_id = c.user_type_id\n" +
                "WHERE c.object_id = OBJECT_ID(@t) AND c.name = @c", cnnAzure, tx);
            tyQ.Parameters.AddWithValue("@t", "dbo." + tabla);
            tyQ.Parameters.AddWithValue("@c", pk);
            // No identity column with that name, or a non-string result, means there is nothing to
            // reseed and the batch goes on unchanged.
            if (tyQ.ExecuteScalar() is not string tipo)
                return;
            bool big = string.Equals(tipo, "bigint", StringComparison.OrdinalIgnoreCase);
            using var idQ = new SqlCommand("SELECT CAST(ISNULL(IDENT_CURRENT(@t), 0) AS BIGINT)", cnnAzure, tx);
            idQ.Parameters.AddWithValue("@t", "dbo." + tabla);
            long ident = Convert.ToInt64(idQ.ExecuteScalar() ?? 0L);
            // The cut sits above the band space: 1050000000 for int (below the int maximum of
            // 2147483647) and 1000000000000 for bigint. An IDENT_CURRENT below it means native
            // Azure rows have not yet reached the bands, so nothing is reseeded.
            long corte = big ? 1000000000000L : 1050000000L;
            // Reseeding only at or past the cut means this method can only move the identity
            // upward.
            if (ident < corte)
                return;
            using var maxQ = new SqlCommand(
                $"SELECT MAX(CAST([{pk}] AS BIGINT)) FROM dbo.[{tabla}] WITH (UPDLOCK, HOLDLOCK) " +
                $"WHERE [{pk}] < @b", cnnAzure, tx);
            maxQ.Parameters.AddWithValue("@b", corte);
            var mx = maxQ.ExecuteScalar();
            long? bendMax = mx is DBNull || mx == null ? null : Convert.ToInt64(mx);
            long? obj = SyncBandas.ObjetivoReclampAzure(ident, bendMax, big);
            if (obj == null) return;
            using var rs = new SqlCommand($"DBCC CHECKIDENT ('dbo.[{tabla}]', RESEED, {obj.Value});",
                cnnAzure, tx) { CommandTimeout = 60 };
            rs.ExecuteNonQuery();
            AppLogger.Info($"[SyncProvision] identity NATIVO de {tabla} en Azure re-clampado " +
                           $"({ident:N0} → {obj.Value:N0}).");
        }

        /// <summary>
        /// Asegura en la BD local el DEFAULT (1) de NacioSinConexion en las tablas de documentos sin
        /// conexión (IxriZo.Configuracion.Migrations.TablasDocumentoSinConexion) que en la nube ya tienen
        /// esa columna. Rechaza una base local que sea la nube o Azure SQL Database. Aditivo e idempotente:
        /// no toca las filas existentes. Devuelve true si todas las tablas de la nube tienen la columna y
        /// todas quedaron con su DEFAULT aquí.
        /// </summary>
        public static bool AsegurarMarcaSinConexionLocal(string csLocal, string csRemoto)
        {
            // This is refused before any query runs, so the remote BD is never read or changed
            // when both strings name the same database.
            if (ConexionRouter.MismaBaseDeDatos(csLocal, csRemoto))
                throw new InvalidOperationException("La base local es la misma que la nube: no se marca nada.");
            const string columna = "NacioSinConexion";
            string[] tablas = IxriZo.Configuracion.Migrations.TablasDocumentoSinConexion;
            // Solo las tablas que en la nube ya tienen la columna llevan la marca aquí.
            var conLaMarca = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int existentes = 0;
            using (var cn = new SqlConnection(csRemoto))
            {
                cn.Open();
                var parametros = new List<string>();
                using (var cmd = cn.CreateCommand())
                {
                    // Each table name becomes its own parameter (@t0, @t1, ...) so the IN list
                    // stays parameterised whatever the array length.
                    for (int i = 0; i < tablas.Length; i++)
                    {
                        parametros.Add("@t" + i);
                        cmd.Parameters.AddWithValue("@t" + i, tablas[i]);
                    }
                    cmd.CommandText =
                        "SELECT t.name, CASE WHEN COL_LENGTH(N'dbo.' + QUOTENAME(t.name), 'NacioSinConexion') IS NULL THEN 0 ELSE 1 END " +
                        "FROM sys.tables t WHERE t.schema_id = SCHEMA_ID(N'dbo') AND t.name IN (" +
                        string.Join(", ", parametros) + ");";
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        // existentes counts only tables present in the cloud. A listed table
                        // missing there lowers neither count and does not cause false.
                        existentes++;
                        if (rd.GetInt32(1) == 1)
                            conLaMarca.Add(rd.GetString(0));
                    }
                }
            }
            // La marca nunca va en Azure: EngineEdition=5 identifica Azure SQL Database.
            using var cnLocal = new SqlConnection(csLocal);
            cnLocal.Open();
            using (var chk = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int)", cnLocal))
                if (Convert.ToInt32(chk.ExecuteScalar()) == 5)
                    throw new InvalidOperationException($"La base «local» es Azure SQL Database: " +
                        "la marca de sin conexión nunca va en Azure.");
            int presentesAqui = 0;
            // Aditivo e idempotente: solo añade el DEFAULT que falta; una que ya lo lleva se
            // deja en paz.
            foreach (var t in conLaMarca)
            {
                // The IF makes the ALTER a no-op when the column is missing locally or a default
                // already exists. The trailing SELECT reports 1 whether the default was just added
                // or was already there.
                using var cmd = new SqlCommand(
                    $"IF COL_LENGTH(N'dbo.[{t}]', '" + columna + "') IS NOT NULL " +
                    $"   AND NOT EXISTS (SELECT 1 FROM sys.default_constraints dc " +
                    $"                   JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id " +
                    $"                   WHERE dc.parent_object_id = OBJECT_ID(N'dbo.[{t}]') AND c.name = '" + columna + "') " +
                    $"    ALTER TABLE dbo.[{t}] ADD CONSTRAINT [DF_{t}_NacioSinConexion] DEFAULT (1) FOR " + columna + ";\r\n" +
                    $"SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.default_constraints dc " +
                    $"                   JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id " +
                    $"                   WHERE dc.parent_object_id = OBJECT_ID(N'dbo.[{t}]') AND c.name = '" + columna + "') THEN 1 ELSE 0 END;", cnLocal);
                cmd.CommandTimeout = 60;
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 1) presentesAqui++;
            }
            // True requires every cloud table to have the column and every one of those to end
            // with a default here. For example, with 3 cloud tables of which 2 carry the column
            // and both get their default, the result is false.
            return conLaMarca.Count == existentes && presentesAqui == conLaMarca.Count;
        }

        /// <summary>
        /// Lleva al inicio de la banda de la tienda el identity LOCAL de cada tabla con banda que aún esté
        /// por debajo. RESEED hacia ARRIBA no toca los datos existentes. Tablas sin identity se omiten; un
        /// fallo por tabla se registra y sigue.
        /// </summary>
        public static void AsegurarBandasIdentidadLocal(string csLocal, int idTienda, bool siempreLocal = false)
            => AsegurarBandasIdentidadLocal(csLocal, idTienda, SyncTablas.ConBandaDeIdentidad(siempreLocal));

        /// <summary>Variante con lista explícita de tablas.</summary>
        public static void AsegurarBandasIdentidadLocal(string csLocal, int idTienda,
            IEnumerable<string> tablas)
        {
            // A missing store id is logged as a warning here, unlike the silent return in the
            // reclamp method, because without it no band start can be computed.
            if (idTienda <= 0)
            {
                AppLogger.Warn("[SyncProvision] sin IdTienda: bandas de identidad omitidas.");
                return;
            }
            if (tablas == null)
                throw new ArgumentNullException(nameof(tablas));
            using var cn = new SqlConnection(csLocal);
            cn.Open();
            foreach (var t in tablas.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string? tipo;
                    using (var pkQ = new SqlCommand(
                        "SELECT TOP 1 ty.name\n" +
                        "FROM sys.identity_columns ic\n" +
                        "JOIN sys.types ty ON ty.user_type_id = ic.user_type_id\n" +
                        "WHERE ic.object_id = OBJECT_ID(@t)", cn))
                    {
                        pkQ.Parameters.AddWithValue("@t", "dbo." + t);
                        tipo = pkQ.ExecuteScalar() as string;
                    }
                    if (tipo == null) continue;
                    bool big = string.Equals(tipo, "bigint", StringComparison.OrdinalIgnoreCase);
                    long ancla = SyncBandas.Inicio(idTienda, big);
                    // Unlike the reclamp query, there is no CAST here; Convert.ToInt64 takes the
                    // numeric value that IDENT_CURRENT returns.
                    using var idQ = new SqlCommand("SELECT ISNULL(IDENT_CURRENT(@t), 0)", cn);
                    idQ.Parameters.AddWithValue("@t", "dbo." + t);
                    long ident = Convert.ToInt64(idQ.ExecuteScalar() ?? 0L);
                    // A value at or above the band start is never lowered here, so this method
                    // only moves an identity up to the band start. Values past the band end are
                    // handled by ReclamparBandasIdentidadLocal.
                    if (ident >= ancla) continue; // ya dentro o por encima de su banda
                    using var rs = new SqlCommand(
                        $"DBCC CHECKIDENT ('dbo.[{t}]', RESEED, {ancla});", cn)
                    { CommandTimeout = 60 };
                    rs.ExecuteNonQuery();
                }
                catch (Exception ex) { AppLogger.Debug($"[SyncProvision.Bandas.{t}] {ex.Message}"); }
            }
            AppLogger.Info($"[SyncProvision] bandas de identidad de la tienda {idTienda} verificadas.");
        }
    }
}
