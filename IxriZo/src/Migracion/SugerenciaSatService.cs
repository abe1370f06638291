using System.Data;
using IxriZo.Helpers;

namespace IxriZo.Migracion;

/// <summary>
/// Asignador masivo de claves SAT (ClaveProdServ) sobre artículos ya existentes.
/// La sugerencia la genera la IA (<see cref="IAMigracionService.SugerirClaveProdServAsync"/>);
/// aquí solo se consultan los artículos y se aplican (UPDATE) los cambios aprobados.
/// La columna real de la clave SAT varía por instalación y se resuelve dinámicamente.
/// </summary>
public static class SugerenciaSatService
{
    /// <summary>Columna existente donde vive la clave SAT del producto, o null si no hay ninguna.</summary>
    public static string? ColumnaClaveSat()
        => PrimeraCol("Articulos", "ClaveProdServSAT", "ClaveProdServ", "ClaveProductoSAT", "ClaveProductoServicio");

    /// <summary>
    /// Each call re-probes the schema, which takes up to four queries.
    /// </summary>
    public static bool HayColumnaClaveSat() => ColumnaClaveSat() != null;

    /// <summary>Artículos candidatos a sugerencia. Con soloSinClave = sin clave SAT asignada.</summary>
    public static DataTable ObtenerArticulos(bool soloSinClave)
    {
        var dt = new DataTable();
        string? colSat = ColumnaClaveSat();
        // An empty table without columns is returned when no SAT key column exists.
        if (colSat == null) return dt; // la instalación no tiene columna de clave SAT

        string whereSat = soloSinClave
            ? $" AND (a.[{colSat}] IS NULL OR LTRIM(RTRIM(a.[{colSat}])) = '')"
            : "";
        // A NULL Activo counts as active. A table without an Activo column returns every article.
        string activoExpr = ColExiste("Articulos", "Activo") ? "ISNULL(a.Activo,1)" : "1";

        string sql = $@"
SELECT a.IdArticulo,
       ISNULL(a.Clave,'')        AS Clave,
       ISNULL(a.Nombre,'')       AS Nombre,
       ISNULL(a.[{colSat}],'')      AS ClaveActual
FROM dbo.Articulos a
WHERE {activoExpr} = 1 {whereSat}
ORDER BY a.Nombre";

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerArticulos));
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn) { CommandTimeout = 120 };
            // On error the table may be empty or partially filled. The error is only logged.
            new Microsoft.Data.SqlClient.SqlDataAdapter(cmd).Fill(dt);
        }
        catch (Exception ex) { AppLogger.Warn("[SugerenciaSatService.Obtener] " + ex.Message); }
        return dt;
    }

    /// <summary>Aplica los cambios aprobados. Devuelve (aplicados, omitidos por catálogo inválido, error).</summary>
    public static (int aplicados, int omitidos, string? error) Aplicar(IEnumerable<(int idArticulo, string clave)> cambios)
    {
        string? colSat = ColumnaClaveSat();
        // The first candidate that exists is used, matching the order in
        // MigracionService.Candidatas.
        if (colSat == null) return (0, 0, "La tabla Articulos no tiene columna de clave SAT (ClaveProdServSAT/ClaveProdServ)." );

        int aplicados = 0, omitidos = 0;
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Aplicar));
        using var trx = cnn.BeginTransaction();
        try
        {
            foreach (var (id, clave) in cambios)
            {
                // Invalid ids, blank keys and keys outside the catalog are counted as omitted and
                // do not abort the batch.
                if (id <= 0 || string.IsNullOrWhiteSpace(clave)) { omitidos++; continue; }
                // NUNCA aplicar una clave que no exista en el catálogo SAT
                if (!IAMigracionService.ClaveProdServExiste(clave)) { omitidos++; continue; }
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "UPDATE dbo.Articulos SET [" + colSat + "]=@k WHERE IdArticulo=@id", cnn, trx);
                cmd.Parameters.AddWithValue("@k", clave.Trim());
                cmd.Parameters.AddWithValue("@id", id);
                // The count reflects affected rows, so a nonexistent IdArticulo adds 0 and is not
                // counted as omitted.
                aplicados += cmd.ExecuteNonQuery();
            }
            trx.Commit();
            return (aplicados, omitidos, null);
        }
        catch (Exception ex)
        {
            try { trx.Rollback(); } catch { }
            AppLogger.Error("[SugerenciaSatService.Aplicar]", ex);
            // On failure everything is rolled back. The omitted count reflects only the rows seen
            // before the error.
            return (0, omitidos, ex.Message);
        }
    }

    private static bool ColExiste(string tabla, string col)
    {
        try
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(ColExiste));
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    private static string? PrimeraCol(string tabla, params string[] cands)
        => Array.Find(cands, c => ColExiste(tabla, c));
}
