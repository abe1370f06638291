using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;

namespace IxriZo.Inventario;

/// <summary>
/// Expresiones SQL para resolver el costo actual de un artículo a partir del costo
/// promedio de <c>Existencias</c> y, como respaldo, del costo de <c>Articulos</c>.
/// </summary>
public static class CostoActualSql
{
    /// <summary>
    /// Expresión del costo de un artículo. Toma el mayor costo promedio positivo entre
    /// sus existencias (opcionalmente de un almacén) y, si no hay, cae al campo Costo
    /// positivo del artículo; en último caso 0. Solo usa las columnas que existen.
    /// </summary>
    public static string Expresion(SqlConnection cnn, string aliasArticulo = "a", string? paramIdAlmacen = null)
    {
        // Each call runs two catalog queries, so the expression adapts to databases where either
        // column is absent.
        bool tienePromedio = HayColumna(cnn, "Existencias", "CostoPromedio");
        bool tieneCosto = HayColumna(cnn, "Articulos", "Costo");
        if (!tienePromedio && !tieneCosto)
        {
            // With neither column present, the cost expression is the literal 0 so the caller's
            // SQL still parses.
            return "0";
        }
        // paramIdAlmacen is pasted into the SQL as is, so it is expected to be a parameter name or
        // an expression, not a user value.
        string whereEx = paramIdAlmacen != null ? " AND e.IdAlmacen = " + paramIdAlmacen : "";
        string exprExistencias = tienePromedio
            ? $"(SELECT MAX(NULLIF(e.CostoPromedio,0)) FROM dbo.Existencias e WHERE e.IdArticulo = {aliasArticulo}.IdArticulo{whereEx})"
            : "";
        // NULLIF turns a zero cost into NULL so COALESCE moves on to the next source.
        string exprArticulo = tieneCosto ? "NULLIF(" + aliasArticulo + ".Costo,0)" : "";
        string partes = tienePromedio && tieneCosto
            ? exprExistencias + ", " + exprArticulo
            : tienePromedio ? exprExistencias : exprArticulo;
        // For example, with no positive average and Articulos.Costo 12.5, the result is 12.5. When
        // both sources are NULL or zero, the result is 0.
        return "COALESCE(" + partes + ", 0)";
    }

    private static bool HayColumna(SqlConnection cnn, string tabla, string columna)
    {
        try
        {
            // Table and column are interpolated into the literal, so only fixed names from this
            // class belong here. Any error reports the column as missing.
            using var cmd = new SqlCommand(
                $"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','{columna}') IS NULL THEN 0 ELSE 1 END", cnn);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }
}
