/*
 * Builds a SELECT column list for a table or view that leaves out image columns and varbinary(max)
 * columns. The list is read from sys.columns in column order, with each name bracket-quoted. It is
 * cached per database and object name, and falls back to "*" when no columns are found or the
 * lookup fails.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Helpers;

internal static class SqlColumnas
{
    /// <summary>
    /// Keys compare case-insensitively, and no entry is ever removed, so a column list stays fixed
    /// for the life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static string SelectSinBlobs(SqlConnection cnn, string objeto)
    {
        // The database name keeps the same object name in different databases under separate
        // entries.
        string llave = cnn.Database + "|" + objeto;
        // Concurrent first calls may run Construir more than once, but only one result is kept. A
        // "*" fallback is cached like any other result.
        return _cache.GetOrAdd(llave, _ => Construir(cnn, objeto));
    }

    private static string Construir(SqlConnection cnn, string objeto)
    {
        try
        {
            var cols = new System.Collections.Generic.List<string>();
            using (var cmd = new SqlCommand(@"
SELECT c.name, t.name AS tipo, c.max_length
FROM sys.columns c
JOIN sys.types  t ON t.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID(@o)
ORDER BY c.column_id", cnn))
            {
                cmd.Parameters.AddWithValue("@o", objeto);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var nombre = rd.GetString(0);
                    var tipo   = rd.GetString(1);
                    // max_length is a smallint in sys.columns, and -1 there marks a MAX-length
                    // column.
                    var maxLen = rd.GetInt16(2);
                    bool blob  = tipo.Equals("image", StringComparison.OrdinalIgnoreCase)
                              || (tipo.Equals("varbinary", StringComparison.OrdinalIgnoreCase) && maxLen == -1);
                    if (!blob) cols.Add(nombre);
                }
            }
            // An unknown object gives a null OBJECT_ID and therefore no rows, so the caller
            // selects everything.
            if (cols.Count == 0) return "*";
            var sb = new System.Text.StringBuilder();
            foreach (var c in cols)
            {
                if (sb.Length > 0) sb.Append(", ");
                // Closing brackets are doubled, so a column named a]b is written as [a]]b].
                sb.Append('[').Append(c.Replace("]", "]]")).Append(']');
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[SqlColumnas] no se pudo resolver '{objeto}': {ex.Message}");
            return "*";
        }
    }
}
