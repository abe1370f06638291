using Microsoft.Data.SqlClient;

namespace IxriZo.Helpers;

/// <summary>
/// Preguntas de sí/no sobre el esquema (¿existe la tabla?, ¿tiene la columna?) que se recuerdan
/// por base durante la sesión. Solo se recuerda el sí: una pieza que falta puede aparecer al
/// aplicar las migraciones sin reiniciar. Si la consulta falla, la excepción llega al llamador.
/// </summary>
internal static class EsquemaSabido
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _sabidos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>¿Existe la tabla (o vista) en la base de la conexión?</summary>
    public static bool Tabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
        => Preguntar(cnn, trx, "T|" + tabla,
            "SELECT CASE WHEN OBJECT_ID(@t) IS NOT NULL THEN 1 ELSE 0 END",
            cmd => cmd.Parameters.AddWithValue("@t", Calificada(tabla)));

    /// <summary>¿Tiene la tabla esa columna?</summary>
    public static bool Columna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        => Preguntar(cnn, trx, "C|" + tabla + "." + columna,
            "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NOT NULL THEN 1 ELSE 0 END",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@t", Calificada(tabla));
                cmd.Parameters.AddWithValue("@c", columna);
            });

    /// <summary>Una consulta propia que devuelve 1 (sí) o 0, recordada bajo <paramref name="clave"/>.</summary>
    public static bool Si(SqlConnection cnn, SqlTransaction? trx, string clave, string sqlUnoCero)
        => Preguntar(cnn, trx, "S|" + clave, sqlUnoCero, null);

    private static bool Preguntar(SqlConnection cnn, SqlTransaction? trx, string clave, string sql,
                                  Action<SqlCommand>? parametros)
    {
        string llave = cnn.DataSource + "|" + cnn.Database + "|" + clave;
        if (_sabidos.ContainsKey(llave)) return true;
        using var cmd = new SqlCommand(sql, cnn, trx);
        parametros?.Invoke(cmd);
        var o = cmd.ExecuteScalar();
        bool si = o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        if (si) _sabidos[llave] = true;
        return si;
    }

    /// <summary>Sin esquema escrito se pregunta por dbo.</summary>
    private static string Calificada(string tabla) => tabla.Contains('.') ? tabla : "dbo." + tabla;
}
