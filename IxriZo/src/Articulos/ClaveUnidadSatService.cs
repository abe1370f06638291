using Microsoft.Data.SqlClient;
using IxriZo.Fiscal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Helpers;

namespace IxriZo.Articulos;

/// <summary>
/// Adopción en masa de la clave del SAT (c_ClaveUnidad) sobre el catálogo.
///
/// El timbrado lee la clave del artículo; este servicio la toma de la unidad
/// del artículo, la escribe en el artículo y deja todo deshacible.
///
/// Resuelve el modelo del esquema: Articulos tiene sus propias columnas de
/// clave del SAT; Unidades tiene ClaveUnidadSAT; y la relación se construye
/// con varias FK posibles (IdUnidadSalida, IdUnidad, IdUnidadMedida, ...).
/// Se resuelve por columna existente, con candidatos, igual que UnidadService.
/// </summary>
internal sealed class ClaveUnidadSatService
{
    private readonly string _cadena;

    public ClaveUnidadSatService() : this(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva())
    {
    }

    public ClaveUnidadSatService(string cadena) => _cadena = cadena;

    internal sealed record Esquema(
        string TablaUnidades, string PkUnidad, string NombreUnidad, string ClaveSatUnidad,
        string TablaArticulos, string PkArticulo, string ClaveSatArticulo,
        string? ClaveArticulo, string? NombreArticulo, IReadOnlyList<string> FksUnidad)
    {
        /// <summary>Expresión T-SQL que da la llave de unidad del artículo, probando cada FK.</summary>
        public string LlaveUnidad => FksUnidad.Count == 1
            ? "a.[" + FksUnidad[0] + "]"
            : "COALESCE(" + string.Join(", ", FksUnidad.Select(f => "a.[" + f + "]")) + ")";
    }

    /// <summary>Resuelve el esquema adaptado al servidor. null si algo crítico no existe.</summary>
    public static Esquema? ResolverEsquema(SqlConnection cnn)
    {
        // Tries both capitalisations so the lookup works on case-sensitive collations.
        string? uni = Tabla(cnn, "Unidades") ?? Tabla(cnn, "unidades");
        string? art = Tabla(cnn, "Articulos") ?? Tabla(cnn, "articulos");
        if (uni == null || art == null) return null;

        // Each Col call returns the first candidate that exists, so the order of candidates is the
        // order of preference.
        string? pkU = Col(cnn, uni, "IdUnidad", "id_unidad", "id");
        string? nomU = Col(cnn, uni, "Nombre", "nombre");
        string? satU = Col(cnn, uni, "ClaveUnidadSAT", "clave_unidad_sat");
        string? pkA = Col(cnn, art, "IdArticulo", "id_articulo", "id");
        string? satA = Col(cnn, art, "ClaveUnidadSAT", "ClaveUnidad", "UnidadSAT");

        // Sin el catálogo de claves no hay nada que adoptar: la columna la crea
        // una migración; si falta aquí, deploy incompleto.
        if (pkU == null || nomU == null || satU == null || pkA == null || satA == null)
            return null;

        // Candidate order is the priority order for LlaveUnidad. Distinct is case-insensitive
        // because, under a case-insensitive collation, COL_LENGTH finds the same column for
        // "IdUnidad" and "id_unidad", and the column would otherwise appear twice in the COALESCE.
        var fks = new[] { "IdUnidadSalida", "id_unidad_salida", "IdUnidad", "id_unidad",
                          "unidad_id", "IdUnidadMedida" }
            .Select(c => Col(cnn, art, c)).Where(c => c != null).Select(c => c!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (fks.Count == 0) return null;

        return new Esquema(uni, pkU, nomU, satU, art, pkA, satA,
            Col(cnn, art, "Clave", "clave", "sku", "SKU"),
            Col(cnn, art, "Nombre", "nombre"),
            fks);
    }

    /// <summary>Fila: el artículo con la clave del SAT conocida (la del artículo o la de su unidad).</summary>
    internal sealed class Fila
    {
        public int IdArticulo { get; init; }
        public string Clave { get; init; } = string.Empty;
        public string Nombre { get; init; } = string.Empty;
        public string Unidad { get; init; } = string.Empty;
        public string ClaveArticulo { get; init; } = string.Empty;
        public string ClaveUnidad { get; init; } = string.Empty;
        public ClaveUnidadCaso Caso { get; init; }
    }

    /// <summary>
    /// Analiza (sin escribir) cuántos artículos ya tienen clave del SAT y su
    /// origen, para confirmar en pantalla antes de aplicar nada.
    /// </summary>
    public List<Fila> Analizar()
    {
        var lista = new List<Fila>();
        using var cnn = new SqlConnection(_cadena);
        cnn.Open();
        var esq = ResolverEsquema(cnn);
        if (esq == null) return lista;

        // The code and name columns are optional. When absent, they are selected as empty strings
        // so the row shape stays the same.
        string claveArtSelect = esq.ClaveArticulo != null
            ? "ISNULL(a.[" + esq.ClaveArticulo + "], '')" : "''";
        string nombreArtSelect = esq.NombreArticulo != null
            ? "ISNULL(a.[" + esq.NombreArticulo + "], '')" : "''";

        using var cmd = new SqlCommand($@"
SELECT a.[{esq.PkArticulo}]                       AS IdArticulo,
       {claveArtSelect}                              AS ClaveArticulo,
       {nombreArtSelect}                             AS NombreArticulo,
       ISNULL(u.[{esq.NombreUnidad}], '')         AS Unidad,
       ISNULL(a.[{esq.ClaveSatArticulo}], '')     AS ClaveArt,
       ISNULL(u.[{esq.ClaveSatUnidad}], '')       AS ClaveUni
  FROM dbo.[{esq.TablaArticulos}] a
  LEFT JOIN dbo.[{esq.TablaUnidades}] u ON u.[{esq.PkUnidad}] = {esq.LlaveUnidad}
 ORDER BY ClaveArticulo", cnn) { CommandTimeout = 120 };
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // ISNULL in the SELECT already turns NULL into ''. Clasificar receives these strings,
            // never NULL.
            string ca = rd["ClaveArt"]?.ToString() ?? string.Empty;
            string cu = rd["ClaveUni"]?.ToString() ?? string.Empty;
            lista.Add(new Fila
            {
                IdArticulo = Convert.ToInt32(rd["IdArticulo"]),
                Clave = rd["ClaveArticulo"]?.ToString() ?? string.Empty,
                Nombre = rd["NombreArticulo"]?.ToString() ?? string.Empty,
                Unidad = rd["Unidad"]?.ToString() ?? string.Empty,
                ClaveArticulo = ca,
                ClaveUnidad = cu,
                Caso = ClaveUnidadSat.Clasificar(ca, cu)
            });
        }
        return lista;
    }

    /// <summary>Unidades del catálogo que aún no tienen clave del SAT (para ocuparlo antes de adoptar).</summary>
    public DataTable UnidadesSinClave()
    {
        // On any error, the failure is logged and an empty table is returned, so the screen shows
        // no pending units instead of failing.
        var dt = new DataTable();
        try
        {
            using var cnn = new SqlConnection(_cadena);
            cnn.Open();
            var esq = ResolverEsquema(cnn);
            if (esq == null) return dt;
            using var da = new SqlDataAdapter($@"
SELECT u.[{esq.PkUnidad}] AS IdUnidad, u.[{esq.NombreUnidad}] AS Unidad,
       (SELECT COUNT(*) FROM dbo.[{esq.TablaArticulos}] a WHERE {esq.LlaveUnidad} = u.[{esq.PkUnidad}]) AS Articulos
  FROM dbo.[{esq.TablaUnidades}] u
 WHERE NULLIF(LTRIM(RTRIM(u.[{esq.ClaveSatUnidad}])), '') IS NULL
 ORDER BY 3 DESC, 2", cnn);
            da.Fill(dt);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ClaveUnidadSat] UnidadesSinClave: {ex.Message}");
        }
        return dt;
    }

    internal sealed record Resultado(string Lote, int Escritos, int Omitidos);

    /// <summary>
    /// Escribe la clave del SAT de la unidad en los artículos indicados, solo
    /// donde la clave actual sigue siendo la que se analizó.
    /// </summary>
    public Resultado Aplicar(IEnumerable<Fila> filas)
    {
        var lista = (filas ?? Enumerable.Empty<Fila>()).ToList();
        // The batch id is the first 20 hex characters of a GUID. It is produced even when there is
        // nothing to apply, so the caller always gets a batch id.
        string lote = Guid.NewGuid().ToString("N").Substring(0, 20);
        // An empty or null input returns without opening a connection.
        if (lista.Count == 0) return new Resultado(lote, 0, 0);

        using var cnn = new SqlConnection(_cadena);
        cnn.Open();
        // Failing here, before the transaction begins, leaves nothing to roll back.
        var esq = ResolverEsquema(cnn) ?? throw new InvalidOperationException(
            "Esta base no tiene la clave del SAT en el catálogo de unidades. Reinicie IxriZo para aplicar las migraciones.");
        using var tx = cnn.BeginTransaction();
        try
        {
            // -----------------------------------------------------------------
            // Todo en conjunto: una tabla temporal llenada con SqlBulkCopy, un
            // solo UPDATE ... FROM y un INSERT ... SELECT de auditoría.
            //
            // La guarda "la clave actual coincide con la analizada" se queda en
            // el WHERE a propósito: el cálculo viene de un análisis previo y
            // entre uno y otro pudieron editarse artículos. Si alguien escribió
            // una clave a mano, esa no se pisa.
            // -----------------------------------------------------------------
            Exec(cnn, tx, @"
CREATE TABLE #adopcion (
    IdArticulo INT           NOT NULL PRIMARY KEY,
    Anterior   NVARCHAR(10)  NULL,
    Nueva      NVARCHAR(10)  NOT NULL,
    Caso       NVARCHAR(20)  NOT NULL,
    Clave      NVARCHAR(50)  NULL);
CREATE TABLE #cambios (
    IdArticulo INT           NOT NULL,
    Anterior   NVARCHAR(10)  NULL,
    Nueva      NVARCHAR(10)  NULL);");

            var dt = new DataTable();
            dt.Columns.Add("IdArticulo", typeof(int));
            dt.Columns.Add("Anterior", typeof(string));
            dt.Columns.Add("Nueva", typeof(string));
            dt.Columns.Add("Caso", typeof(string));
            dt.Columns.Add("Clave", typeof(string));
            foreach (var f in lista)
                dt.Rows.Add(f.IdArticulo,
                    f.ClaveArticulo.Length == 0 ? (object)DBNull.Value : f.ClaveArticulo,
                    f.ClaveUnidad,
                    f.Caso.ToString(),
                    (object?)Recortar(f.Clave, 50) ?? DBNull.Value);
            using (var bcp = new SqlBulkCopy(cnn, SqlBulkCopyOptions.Default, tx)
            { DestinationTableName = "#adopcion" })
            {
                // Columns are mapped by name, so the order of DataTable columns does not need to
                // match the temp table.
                foreach (DataColumn c in dt.Columns)
                    bcp.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                bcp.WriteToServer(dt);
            }

            // Los que sí cambiaron quedan en #cambios (OUTPUT). Con el
            // predicado de abajo, "OUTPUT deleted" ya trae el valor anterior
            // real en el mismo acceso, sin releer la tabla.
            int escritos = Exec(cnn, tx, $@"
UPDATE a
   SET a.[{esq.ClaveSatArticulo}] = t.Nueva
OUTPUT inserted.[{esq.PkArticulo}], deleted.[{esq.ClaveSatArticulo}], inserted.[{esq.ClaveSatArticulo}]
  INTO #cambios (IdArticulo, Anterior, Nueva)
  FROM dbo.[{esq.TablaArticulos}] a
  JOIN #adopcion t ON t.IdArticulo = a.[{esq.PkArticulo}]
 WHERE ISNULL(LTRIM(RTRIM(a.[{esq.ClaveSatArticulo}])), '') = ISNULL(LTRIM(RTRIM(t.Anterior)), '');");

            // Only rows that really changed are logged. The join to #adopcion adds the article
            // code and the case, which #cambios lacks. The audit insert runs in the same
            // transaction as the UPDATE, so the change and its log are committed or rolled back
            // together.
            using (var ins = new SqlCommand(@"
INSERT INTO dbo.BitacoraClaveUnidadSAT
    (Lote, IdArticulo, Clave, ClaveAnterior, ClaveNueva, Caso, Origen, IdUsuario, Usuario, IdCaja, IdTienda, Equipo)
SELECT @lote, c.IdArticulo, t.Clave, c.Anterior, c.Nueva, t.Caso, @origen, @idUsuario, @usuario, @idCaja, @idTienda, @equipo
  FROM #cambios c
  JOIN #adopcion t ON t.IdArticulo = c.IdArticulo;", cnn, tx))
            {
                ins.Parameters.AddWithValue("@lote", lote);
                ins.Parameters.AddWithValue("@origen", "Adopcion");
                AgregarContexto(ins);
                ins.ExecuteNonQuery();
            }

            tx.Commit();
            // Omitted is the number of requested rows not written. For example, 120 requested with
            // 115 written gives 5 omitted.
            return new Resultado(lote, escritos, lista.Count - escritos);
        }
        catch
        {
            // A failure during Rollback is swallowed so that `throw` rethrows the original
            // exception.
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>Último lote de adopción registrado en la bitácora (el más reciente).</summary>
    public (string Lote, DateTime Fecha, int Renglones)? UltimoLote()
    {
        try
        {
            using var cnn = new SqlConnection(_cadena);
            cnn.Open();
            // Undo rows are excluded, so only adoption rows form a batch. Batches with the same
            // latest date are ordered by their highest Id.
            const string q = @"
SELECT TOP 1 Lote, MAX(Fecha) AS Fecha, COUNT(*) AS Renglones
  FROM dbo.BitacoraClaveUnidadSAT
 WHERE ISNULL(Origen,'') <> 'Deshacer'
 GROUP BY Lote
 ORDER BY MAX(Fecha) DESC, MAX(Id) DESC;";
            using var cmd = new SqlCommand(q, cnn);
            using var rd = cmd.ExecuteReader();
            // Returns null when the log has no adoption batch.
            return rd.Read() ? (rd.GetString(0), rd.GetDateTime(1), rd.GetInt32(2)) : (((string, DateTime, int)?)null);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ClaveUnidadSat] UltimoLote: {ex.Message}");
            // Any error, such as a missing log table, is logged and reported as "no batch".
            return ((string, DateTime, int)?)null;
        }
    }

    /// <summary>
    /// Revierte un lote, pero solo los artículos cuya clave sigue siendo la
    /// que puso la adopción: no se sobrescribe lo que el usuario haya
    /// editado después.
    /// </summary>
    public Resultado Deshacer(string lote)
    {
        using var cnn = new SqlConnection(_cadena);
        cnn.Open();
        var esq = ResolverEsquema(cnn) ?? throw new InvalidOperationException("No se pudo resolver el esquema de artículos/unidades.");
        using var tx = cnn.BeginTransaction();
        try
        {
            // Counts the adoption rows of the batch, excluding earlier undo rows, so the omitted
            // figure reflects only articles the batch actually touched.
            int antes = Convert.ToInt32(Escalar(cnn, tx,
                "SELECT COUNT(*) FROM dbo.BitacoraClaveUnidadSAT WHERE Lote = @lote AND ISNULL(Origen,'') <> 'Deshacer'",
                ("@lote", (object)lote)) ?? 0);

            Exec(cnn, tx, "CREATE TABLE #revertidos (IdArticulo INT NOT NULL, Anterior NVARCHAR(10) NULL, Nueva NVARCHAR(10) NULL);");

            int revertidos;
            // A row is reverted only if its current key still equals the one the batch wrote. A
            // later manual edit makes the comparison fail, and that row is left alone. A blank
            // previous key is restored as NULL.
            using (var upd = new SqlCommand($@"
UPDATE a
   SET a.[{esq.ClaveSatArticulo}] = NULLIF(LTRIM(RTRIM(b.ClaveAnterior)), '')
OUTPUT inserted.[{esq.PkArticulo}], deleted.[{esq.ClaveSatArticulo}], inserted.[{esq.ClaveSatArticulo}]
  INTO #revertidos (IdArticulo, Anterior, Nueva)
  FROM dbo.[{esq.TablaArticulos}] a
  JOIN dbo.BitacoraClaveUnidadSAT b ON b.IdArticulo = a.[{esq.PkArticulo}]
 WHERE b.Lote = @lote
   AND ISNULL(b.Origen,'') <> 'Deshacer'
   AND ISNULL(LTRIM(RTRIM(a.[{esq.ClaveSatArticulo}])), '') = ISNULL(LTRIM(RTRIM(b.ClaveNueva)), '');", cnn, tx))
            {
                upd.Parameters.AddWithValue("@lote", lote);
                upd.CommandTimeout = 120;
                revertidos = upd.ExecuteNonQuery();
            }

            // Undo rows reuse the batch id but carry Origen 'Deshacer'. The filters in UltimoLote
            // and Deshacer exclude these rows when counting or reverting.
            using (var ins = new SqlCommand(@"
INSERT INTO dbo.BitacoraClaveUnidadSAT
    (Lote, IdArticulo, Clave, ClaveAnterior, ClaveNueva, Caso, Origen, IdUsuario, Usuario, IdCaja, IdTienda, Equipo)
SELECT @lote, r.IdArticulo, NULL, r.Anterior, r.Nueva, NULL, 'Deshacer', @idUsuario, @usuario, @idCaja, @idTienda, @equipo
  FROM #revertidos r;", cnn, tx))
            {
                ins.Parameters.AddWithValue("@lote", lote);
                AgregarContexto(ins);
                ins.ExecuteNonQuery();
            }
            tx.Commit();
            // Clamped at zero. For example, 10 logged rows with 8 reverted gives 2 omitted, and
            // the result can never be negative.
            return new Resultado(lote, revertidos, Math.Max(0, antes - revertidos));
        }
        catch
        {
            try { tx.Rollback(); } catch { }
            throw;
        }
    }

    private static void AgregarContexto(SqlCommand cmd)
    {
        int? idUsuario = null;
        string? usuario = null;
        int? idCaja = null;
        int? idTienda = null;
        // Each context read is isolated. If the user, till or store is unavailable, that value is
        // stored as NULL and the write still goes ahead.
        try { idUsuario = Program.UsuarioActual?.IdUsuario; } catch { }
        try { usuario = Program.UsuarioActual?.Usuario ?? Program.UsuarioActual?.NombreCompleto; } catch { }
        // Ids of zero or less are treated as absent and stored as NULL.
        try { idCaja = Program.IdCaja is { } c && c > 0 ? (int?)c : (int?)null; } catch { }
        try { int t = Program.IdTienda; idTienda = t > 0 ? (int?)t : (int?)null; } catch { }

        cmd.Parameters.AddWithValue("@idUsuario", (object?)idUsuario ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@usuario", (object?)Recortar(usuario, 50) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@idCaja", (object?)idCaja ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@idTienda", (object?)idTienda ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@equipo", (object?)Recortar(Environment.MachineName, 120) ?? DBNull.Value);
    }

    /// <summary>
    /// Null or empty input gives null, which callers turn into DBNull. Longer text is cut to the
    /// limit. For example, a 60-character code with a limit of 50 keeps its first 50 characters.
    /// </summary>
    private static string? Recortar(string? s, int tope)
        => string.IsNullOrEmpty(s) ? null : s.Length <= tope ? s : s.Substring(0, tope);

    private static int Exec(SqlConnection cnn, SqlTransaction tx, string sql)
    {
        // The long timeout covers the bulk UPDATE over a large catalogue.
        using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 300 };
        return cmd.ExecuteNonQuery();
    }

    private static object? Escalar(SqlConnection cnn, SqlTransaction tx, string sql,
        params (string Nombre, object? Valor)[] ps)
    {
        using var cmd = new SqlCommand(sql, cnn, tx);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        return cmd.ExecuteScalar();
    }

    // ---- Resolución de tablas/columnas (mismo patrón que UnidadService) -----

    private static string? Tabla(SqlConnection cnn, string tabla)
    {
        try
        {
            // With type 'U', only user tables match, and only in the dbo schema.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1 ? tabla : null;
        }
        catch { return null; }
    }

    private static string? Col(SqlConnection cnn, string tabla, params string[] candidatos)
    {
        foreach (var c in candidatos)
        {
            try
            {
                // COL_LENGTH returns NULL when either the table or the column is missing, so both
                // cases count as "not found".
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", c);
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1) return c;
            }
            catch { }
        }
        return null;
    }
}
